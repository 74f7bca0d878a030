/*
 * Turns an XML layout document into PDF bytes and holds the graph settings for that layout.
 * CreatePdfFileData reads environment settings, opens an EvsaVik.PdfFile and walks each page's
 * Items children. Each item goes through DrawPdfItem, which first has GetPdfItemParam flatten the
 * item's XML into a PdfItemParam and then calls the drawing method matching its Type. The nested
 * GraphTagData class keeps one position-and-size slot per graph kind and orientation, and picks a
 * slot from the graph's Type and Style.
 */
using System;
using System.IO;
using System.Drawing;
using System.Collections;
using System.Xml;

namespace lorsaLin
{
	public class GraphUtil
	{
		public EvsaVik.Profile m_pfile;
		public string[] m_cddn;
        public string[] m_seldvd;
        public string[] m_idx;
		public xdbrtlib.XdbServer m_xserver;
		public string m_cdn = "";

		public GraphUtil()
		{
		}

		/// <summary>
		/// Builds a PDF colour from R, G and B children, scaling each 0..255 integer into 0..1; a
		/// missing child counts as 0. For example R=255, G=51, B=0 gives (1.0, 0.2, 0.0). It
		/// returns null when any component is outside 0..255, and GetPdfItemParam relies on that
		/// null to flag bad colours.
		/// </summary>
		private EvsaVik.PdfRGB MakeColor(XmlNode pNode)
		{
			EvsaVik.PdfRGB color = null;
			
			double r = EvsaVik.XmlUtil.GetInnerInt(pNode,"R",0);
			double g = EvsaVik.XmlUtil.GetInnerInt(pNode,"G",0);
			double b = EvsaVik.XmlUtil.GetInnerInt(pNode,"B",0);
			if (0<=r && r<=255 && 0<=g && g<=255 && 0<=b && b<=255) 
			{
				color = new EvsaVik.PdfRGB(r/255,g/255,b/255);
			} 

			return color;
		}
 
		/// <summary>
		/// Reads every setting any item type might use, so unrelated fields keep their defaults.
		/// Geometry defaults to -1, font sizes to 32, font height to 50 and line width to 1. The
		/// result's paramcheck is 0 when the item can be drawn and negative when a colour check
		/// failed.
		/// </summary>
		private PdfItemParam GetPdfItemParam(XmlNode fNode)
		{
			PdfItemParam ret = new PdfItemParam();
			XmlNode tNode = null;
			int i,j;

			ret.type = EvsaVik.XmlUtil.GetInnerText(fNode,"Type","");
			string gstyle = EvsaVik.XmlUtil.GetInnerText(fNode,"Style","");
			bool stackstyle = EvsaVik.XmlUtil.GetInnerBool(fNode,"StackedStyle",false);
			ret.txt = EvsaVik.XmlUtil.GetInnerText(fNode,"Text","");
			ret.x = EvsaVik.XmlUtil.GetInnerInt(fNode,"Position/X",-1);
			ret.y = EvsaVik.XmlUtil.GetInnerInt(fNode,"Position/Y",-1);
			ret.r = EvsaVik.XmlUtil.GetInnerInt(fNode,"Position/R",-1);

			ret.w = EvsaVik.XmlUtil.GetInnerInt(fNode,"Size/Width",-1);
			ret.h = EvsaVik.XmlUtil.GetInnerInt(fNode,"Size/Height",-1);
			ret.t = EvsaVik.XmlUtil.GetInnerInt(fNode,"Size/Tall",-1);

			ret.size = EvsaVik.XmlUtil.GetInnerInt(fNode,"FontSize",32);
			ret.titlefontsize = EvsaVik.XmlUtil.GetInnerInt(fNode,"TitleFontSize",32);
			ret.datafontsize = EvsaVik.XmlUtil.GetInnerInt(fNode,"DataFontSize",32);
			ret.height = EvsaVik.XmlUtil.GetInnerInt(fNode,"FontHeight",50);

			ret.lw = EvsaVik.XmlUtil.GetInnerInt(fNode,"Thin",1);
			ret.rotation = EvsaVik.XmlUtil.GetInnerInt(fNode,"Rotation",0);

			ret.startdeg = EvsaVik.XmlUtil.GetInnerInt(fNode,"Degree/Start",-1);
			ret.enddeg = EvsaVik.XmlUtil.GetInnerInt(fNode,"Degree/End",-1);

			// Each child of Positions becomes an {X, Y} pair, and a missing coordinate becomes -1.
			// When pos is non-null, DrawPdfItem draws a polyline or polygon from it instead of a
			// box.
			tNode = fNode.SelectSingleNode("Positions");
			if(tNode != null)
			{
				ret.pos = new int[tNode.ChildNodes.Count][];
				for(i=0;i<tNode.ChildNodes.Count;i++)
				{
					ret.pos[i] = new int[2];
					ret.pos[i][0] = EvsaVik.XmlUtil.GetInnerInt(tNode.ChildNodes[i],"X",-1);
					ret.pos[i][1] = EvsaVik.XmlUtil.GetInnerInt(tNode.ChildNodes[i],"Y",-1);
				}
			}

			EvsaVik.PdfRGB color;

			// A missing colour element gives black. A colour element that is present but out of
			// range gives null through MakeColor, and only the Line type checks for that null
			// further down.
			tNode = fNode.SelectSingleNode("TextColor");
			if(tNode != null)
			{
				color = MakeColor(tNode);
				ret.textcolor = color;
			}
			else 
			{
				ret.textcolor = new EvsaVik.PdfRGB(0,0,0);
			}

			tNode = fNode.SelectSingleNode("LineColor");
			if(tNode != null)
			{
				color = MakeColor(tNode);
				ret.linecolor = color;
			}
			else 
			{
				ret.linecolor = new EvsaVik.PdfRGB(0,0,0);
			}

			tNode = fNode.SelectSingleNode("FillColor");
			if(tNode != null)
			{
				color = MakeColor(tNode);
				ret.fillcolor = color;
			}
			else 
			{
				ret.fillcolor = new EvsaVik.PdfRGB(0,0,0);
			}
			ret.path = EvsaVik.XmlUtil.GetInnerText(fNode,"Path","");

			tNode = fNode.SelectSingleNode("SubTitles");
			if(tNode != null)
			{
				ret.stitle = new string[tNode.ChildNodes.Count];
				for(i=0;i<tNode.ChildNodes.Count;i++)
				{
					ret.stitle[i] = tNode.ChildNodes[i].InnerText;
				}
			}

			// Colour table entries are HTML colour strings parsed by ColorTranslator.FromHtml. An
			// entry that cannot be parsed becomes black rather than stopping the whole item.
			tNode = fNode.SelectSingleNode("ColorTables");
			if(tNode != null)
			{
				ret.colortable = new EvsaVik.PdfRGB[tNode.ChildNodes.Count];
				for(i=0;i<tNode.ChildNodes.Count;i++)
				{
					try
					{
						System.Drawing.Color cl = System.Drawing.ColorTranslator.FromHtml(tNode.ChildNodes[i].InnerText);
						ret.colortable[i] = new EvsaVik.PdfRGB((double)cl.R/255,(double)cl.G/255,(double)cl.B/255);
					}
					catch
					{
						ret.colortable[i] = new EvsaVik.PdfRGB(0,0,0);
					}
				}
			}

			tNode = fNode.SelectSingleNode("Datas");
			if(tNode != null)
			{
				// The XPath finds any Data child that has a Values element. If none has one, each
				// Data holds a single Value and fills gdat. Otherwise each Data becomes a series
				// in gdats, and a Data without Values leaves its gdats entry null.
				if (tNode.SelectSingleNode("Data/Values") == null) 
				{
					ret.gdat = new int[tNode.ChildNodes.Count];
					ret.gtitle = new string[tNode.ChildNodes.Count];
					for(i=0;i<tNode.ChildNodes.Count;i++)
					{
						ret.gtitle[i] = EvsaVik.XmlUtil.GetInnerText(tNode.ChildNodes[i],"Title","");
						ret.gdat[i] = EvsaVik.XmlUtil.GetInnerInt(tNode.ChildNodes[i],"Value",0);
					}
				} 
				else 
				{
					ret.gdats = new int[tNode.ChildNodes.Count][];
					ret.gtitle = new string[tNode.ChildNodes.Count];
					for(i=0;i<tNode.ChildNodes.Count;i++)
					{
						ret.gtitle[i] = EvsaVik.XmlUtil.GetInnerText(tNode.ChildNodes[i],"Title","");
						XmlNode valNode = tNode.ChildNodes[i].SelectSingleNode("Values");
						if (valNode != null) 
						{
							ret.gdats[i] = new int[valNode.ChildNodes.Count];
							for(j=0;j<valNode.ChildNodes.Count;j++) 
							{
								try 
								{
									// A value that is not an integer is stored as 0, so one bad
									// cell does not drop the series.
									ret.gdats[i][j] = System.Convert.ToInt32(valNode.ChildNodes[j].InnerText);
								} 
								catch 
								{
									ret.gdats[i][j] = 0;
								}
							}
						}
					}
				}
			}
            if (stackstyle)
            {
				// Rescales each series into whole percentages of its own total. Integer division
				// truncates, so 1,1,1 (sum 3) becomes 33,33,33 and the results may not add up to
				// 100. A series summing to zero is left as it is, which avoids dividing by zero.
				for(i=0;i<ret.gdats.Length;i++)
				{
					int sum = 0;
					for(j=0;j<ret.gdats[i].Length;j++)
					{
						sum += ret.gdats[i][j];
					}
					if (sum == 0)
					{
						continue;
					}
					for(j=0;j<ret.gdats[i].Length;j++)
					{
						ret.gdats[i][j] = ret.gdats[i][j] * 100 / sum;
					}
				}

			}
			ret.paramcheck = 0;
			// The colour checks run in sequence, so a later failure overwrites an earlier one.
			// With both a bad text colour and a bad fill colour, paramcheck ends as -4.
			if (ret.type == "Line") 
			{
				if (ret.textcolor == null)
				{
					ret.paramcheck = -2;
				}
				if (ret.linecolor == null)
				{
					ret.paramcheck = -3;
				}
				if (ret.fillcolor == null)
				{
					ret.paramcheck = -4;
				}
			} 
			else if (ret.type == "Image") 
			{
			}
			else if (ret.type == "BarGraph") 
			{
				// VH is 0 for vertical and 1 for horizontal. For BarGraph and LineGraph, an
				// unknown or empty Style stays vertical.
				ret.VH = 0;
				if (gstyle == "Vertical") 
				{
					ret.VH = 0;
				}
				else if (gstyle == "Horizontal") 
				{
					ret.VH= 1;
				}
			} 
			else if (ret.type == "LineGraph") 
			{
				ret.VH = 0;
				if (gstyle == "Vertical") 
				{
					ret.VH = 0;
				}
				else if (gstyle == "Horizontal") 
				{
					ret.VH= 1;
				}
			}
			else if (ret.type == "StackedBarGraph") 
			{
				// Unlike the other graph types, StackedBarGraph treats any Style other than
				// "Vertical", including an empty one, as horizontal.
				ret.VH = 0;
				if (gstyle == "Vertical") 
				{
					ret.VH = 0;
				}
				else 
				{
					ret.VH= 1;
				}
			}

			return ret;
		}

		/// <summary>
		/// Draws one item on the current page with the given font handle. Items with a nonzero
		/// paramcheck are reported on the console and skipped. Types matching no branch are ignored
		/// without any message.
		/// </summary>
		private void DrawPdfItem(EvsaVik.PdfFile pdf,int font,XmlNode fNode)
		{
			PdfItemParam pip;

			pip = GetPdfItemParam(fNode);
		
			if (pip.paramcheck == 0) 
			{
				if (pip.type == "Text") 
				{
					pdf.ShowPdfDrawText(pip.txt,pip.x,pip.y,pip.textcolor,pip.lw,font,pip.size,pip.rotation);
				}
				else if (pip.type  == "TextBox")
				{
					pdf.ShowPdfDrawTextBox(pip.txt,pip.x,pip.y,pip.w,pip.h,font,pip.size,pip.height);
				}
				else if (pip.type == "Line") 
				{
					if (pip.pos != null) 
					{
						pdf.ShowPdfDrawPolyLine(pip.pos,pip.lw,pip.linecolor);
					}
					else {
						pdf.ShowPdfDrawBox(pip.x,pip.y,pip.w,pip.h,pip.lw,pip.linecolor);
					}
				}
				else if (pip.type == "FillLine") 
				{
					if (pip.pos != null) 
					{
						pdf.ShowPdfFillRect(pip.pos,pip.linecolor,pip.fillcolor,pip.lw);
					}
					else {
						pdf.ShowPdfFillBox(pip.x,pip.y,pip.w,pip.h,pip.lw,pip.linecolor,pip.fillcolor);
					}
				}
				else if (pip.type == "Arc") 
				{
					// Either angle left at its -1 default selects the overload without angles.
					if (pip.startdeg != -1 && pip.enddeg != -1) 
					{
						pdf.ShowPdfDrawArc(pip.x,pip.y,pip.r,(double)pip.startdeg,(double)pip.enddeg,pip.linecolor,pip.lw);
					} 
					else 
					{
						pdf.ShowPdfDrawArc(pip.x,pip.y,pip.r,pip.linecolor,pip.lw);
					}
				}
				else if (pip.type == "FillArc") 
				{
					if (pip.startdeg != -1 && pip.enddeg != -1) 
					{
						pdf.ShowPdfFillArc(pip.x,pip.y,pip.r,(double)pip.startdeg,(double)pip.enddeg,pip.linecolor,pip.fillcolor,pip.lw);
					} 
					else 
					{
						pdf.ShowPdfFillArc(pip.x,pip.y,pip.r,pip.linecolor,pip.fillcolor,pip.lw);
					}
				}
				else if (pip.type == "Image") 
				{
					// Only files ending in .jpg or .jpeg, in any letter case, are embedded; other
					// image files are skipped without notice. The whole file is read into memory
					// before GetJPEGSize inspects it.
					FileInfo fi = new FileInfo(pip.path);
					if(fi.Extension.ToLower() == ".jpg" || fi.Extension.ToLower() == ".jpeg")
					{
						try 
						{
							FileStream fs = new FileStream(pip.path,FileMode.Open);
							byte[] bytes = new byte[fs.Length];
							fs.Read(bytes,0,bytes.Length);
							fs.Close();
							if (bytes != null)
							{
								int[] intdata = new int[6];
								int CMYK = 0;
								// GetJPEGSize returning 0 means it filled intdata. The CMYK flag
								// is set to 1 only when intdata[2] is zero. Any exception while
								// reading or embedding is swallowed, so an unreadable image simply
								// leaves no mark.
								if (pdf.GetJPEGSize(bytes,intdata) == 0) 
								{
									if (intdata[2] == 0)
									{
										CMYK = 1;
									}
									pdf.ShowPdfJpegBox(bytes,intdata[1],intdata[0],bytes.Length,pip.x,pip.y,pip.w,pip.h,CMYK);
								}
							}
						} 
						catch
						{
						}					
					}
				} 
				else if (pip.type == "ArcGraph") 
				{
					pdf.ShowPdfCircleGraph(pip.x,pip.y,pip.r,pip.gdat,pip.gtitle,pip.textcolor,pip.linecolor,pip.lw,font,pip.titlefontsize,pip.datafontsize,pip.colortable);
				}
				else if (pip.type == "BarGraph") 
				{
					pdf.ShowPdfBarGraph(pip.x,pip.y,pip.w,pip.h,pip.gdat,pip.gtitle,pip.textcolor,pip.linecolor,pip.lw,pip.VH,font,pip.titlefontsize,pip.datafontsize,pip.colortable);
				}
				else if (pip.type == "LineGraph") 
				{
					pdf.ShowPdfLineGraph(pip.x,pip.y,pip.w,pip.h,pip.gdats,pip.gtitle,pip.stitle,pip.lw,pip.VH,font,pip.titlefontsize,pip.datafontsize,pip.colortable);
				}
				else if (pip.type == "3DBarGraph") 
				{
					pdf.ShowPdf3DBarGraph(pip.x,pip.y,pip.w,pip.t,pip.h,pip.gdats,pip.gtitle,pip.stitle,pip.lw,font,pip.titlefontsize,pip.datafontsize,pip.colortable);
				}
				else if (pip.type == "StackedBarGraph") 
				{
					pdf.ShowPdfStackedBarGraph(pip.x,pip.y,pip.w,pip.h,pip.gdats,pip.gtitle,pip.stitle,pip.lw,pip.VH,font,pip.colortable);
				}
			} 
			else 
			{
				Console.WriteLine("指定PdfItemデータに誤りがあります。("+pip.paramcheck.ToString()+")");
			}
		}

		/// <summary>
		/// Returns the finished PDF bytes, or null in two cases: FontName is not one of the four
		/// accepted names, or makePDF throws. Without a FontName element, Ryumin-Light is used.
		/// </summary>
		public byte[] CreatePdfFileData(XmlDocument doc)
		{
			string fontname = "Ryumin-Light";
            string sbn = "demo";
            string hk = "demo";
			byte[] ret = null;
			XmlNode tNode = null;

			tNode = doc.SelectSingleNode("/top/Environment/FontName");
			if (tNode != null) 
			{
				fontname = tNode.InnerText;
				if (fontname != "Ryumin-Light" && fontname != "GothicBBB-Medium" && fontname != "HeiseiMincho-W3" && fontname != "HeiseiKakuGothic-W5")
				{
					return null;
				}
			}
			// Sn and Hk both default to "demo" when absent. They feed the code comparison that
			// picks the credentials passed to the PdfFile constructor.
			tNode = doc.SelectSingleNode("/top/Environment/Sn");
			if (tNode != null) 
			{
				sbn = tNode.InnerText;
			}
			tNode = doc.SelectSingleNode("/top/Environment/Hk");
			if (tNode != null) 
			{
				hk = tNode.InnerText;
			}

			string[] alphastr = new string[26];
			alphastr[0]="A";
			alphastr[1]="B";
			alphastr[2]="C";
			alphastr[3]="D";
			alphastr[4]="E";
			alphastr[5]="F";
			alphastr[6]="G";
			alphastr[7]="H";
			alphastr[8]="I";
			alphastr[9]="J";
			alphastr[10]="K";
			alphastr[11]="L";
			alphastr[12]="M";
			alphastr[13]="N";
			alphastr[14]="O";
			alphastr[15]="P";
			alphastr[16]="Q";
			alphastr[17]="R";
			alphastr[18]="S";
			alphastr[19]="T";
			alphastr[20]="U";
			alphastr[21]="V";
			alphastr[22]="W";
			alphastr[23]="X";
			alphastr[24]="Y";
			alphastr[25]="Z";

			// Derives a ten-letter code from "PD001," plus Sn. Slot k starts at k, and each
			// character adds its code multiplied by (k + 2). Each slot is then reduced modulo 26
			// and mapped to a letter through alphastr.
			int j,k;
			int[] c = new int[10];
			for (j=0;j<c.Length;j++)
			{
				c[j] = j;
			}
			char[] ary = ("PD001,"+sbn).ToCharArray();
			for(j=0;j<ary.Length;j++)
			{
				for (k=0;k<c.Length;k++)
				{
					c[k] = c[k] + ary[j] * (k + 2);
				}
			}
			string us = "";
			for(j=0;j<c.Length;j++)
			{
				us = us + alphastr[c[j] % 26];
			}
			string dcode = "demo";
			string dpasswd = "demo";
			// Only an exact, case-sensitive match with Hk switches the PdfFile from the demo
			// credentials.
			if (us == hk) 
			{
				dcode = "LICENSE_CODE_PLACEHOLDER";
				dpasswd = "LICENSE_PASSWORD_PLACEHOLDER";
			}
			EvsaVik.PdfFile pdf = new EvsaVik.PdfFile(dcode,dpasswd);
			tNode = doc.SelectSingleNode("/top/Pages");
			if(tNode != null) 
			{
				// createPDF must follow SetPage and come before the font and pages are created.
				// Each page is then bracketed by BeginPdfPage and EndPdfPage. Item coordinates are
				// given in the 2100 by 2970 space passed to BeginPdfPage, not in the 595 by 842
				// page size.
				pdf.SetPage(595,842);
				pdf.createPDF();
				pdf.SetPdfInfo("Patent","Patent Document","Title","PatJust","SampleWorks");
				int font = pdf.CreatePdfFont(fontname,0,"EUC-H");
				// Every child of Pages yields a page, even if it has no Items, in which case the
				// page stays blank.
				for(j=0;j<tNode.ChildNodes.Count;j++)
				{
					pdf.BeginPdfPage(2100,2970);
					XmlNode itemNode = tNode.ChildNodes[j].SelectSingleNode("Items");
					if (itemNode != null) 
					{
						for(k=0;k<itemNode.ChildNodes.Count;k++)
						{
							DrawPdfItem(pdf,font,itemNode.ChildNodes[k]);
						}
					}
					pdf.EndPdfPage();
				}
			}
			try 
			{
				ret = pdf.makePDF();
			}
			catch
			{
			} 
			return ret;
		}
			
		/// <summary>
		/// One graph data entry. Value and Color are kept as the raw text from the XML.
		/// </summary>
		public class GraphItemData 
		{
			public string Title = "";
			public string Value = "";
			public string Color = "";

			public GraphItemData()
			{
			}
		}

		/// <summary>
		/// One class series entry, holding the Title and Siki texts read from a ClassSeriess child.
		/// </summary>
		public class ClassSerieInfo 
		{
			public string Title = "";
			public string Siki = "";

			public ClassSerieInfo()
			{
			}
		}

		/// <summary>
		/// Graph settings read from a graph XML node. Style is false for vertical and true for any
		/// other style. xyrwht holds eight default layout slots chosen through GetXYRWHTNo.
		/// </summary>
		public class GraphTagData 
		{
			public bool Style;
			public bool StackedStyle;
			public int DataType;
			public string Node = "";
			public string Name = "";
			public ArrayList Childs = new ArrayList();
			public string Type = "";
			public string Key = "";
			public bool TimeSeries = true;
			public ArrayList ClassSeries = new ArrayList();

			public bool ByDVD = true;

			public ArrayList xyrwht = new ArrayList();

			public bool Base = true;
			public string BaseKey = "";
			public string BaseValue = "";

			public string DataKey = "";
			public ArrayList Datas = new ArrayList();

			public GraphTagData()
			{
				// Slot order matches GetXYRWHTNo: 0/1 BarGraph, 2 ArcGraph, 3/4 LineGraph, 5
				// 3DBarGraph, 6/7 StackedBarGraph. Within each pair, the first slot is vertical
				// and the second horizontal.
				xyrwht.Add(new LocationSize(400,2200,0,1200,1600,0));
				xyrwht.Add(new LocationSize(500,400,0,1000,1600,0));
				xyrwht.Add(new LocationSize(1000,1200,500,0,0,0));
				xyrwht.Add(new LocationSize(400,2200,0,1200,1600,0));
				xyrwht.Add(new LocationSize(500,700,0,1000,1400,0));
				xyrwht.Add(new LocationSize(700,2000,0,1000,600,1400));
				xyrwht.Add(new LocationSize(400,2200,0,1200,1600,0));
				xyrwht.Add(new LocationSize(500,400,0,1000,1600,0));
			}

			public GraphTagData(XmlNode gNode)
			{
				xyrwht.Add(new LocationSize(400,2200,0,1200,1600,0));
				xyrwht.Add(new LocationSize(500,400,0,1000,1600,0));
				xyrwht.Add(new LocationSize(1000,1200,500,0,0,0));
				xyrwht.Add(new LocationSize(400,2200,0,1200,1600,0));
				xyrwht.Add(new LocationSize(500,700,0,1000,1400,0));
				xyrwht.Add(new LocationSize(700,2000,0,1000,600,1400));
				xyrwht.Add(new LocationSize(400,2200,0,1200,1600,0));
				xyrwht.Add(new LocationSize(500,400,0,1000,1600,0));

				Node = EvsaVik.XmlUtil.GetInnerText(gNode,"Node","");
				Name = EvsaVik.XmlUtil.GetInnerText(gNode,"Name","");
				Type = EvsaVik.XmlUtil.GetInnerText(gNode,"Type","");
				// A missing Style reads as "Vertical", so Style defaults to false.
				string astyle = EvsaVik.XmlUtil.GetInnerText(gNode,"Style","Vertical");
				if (astyle == "Vertical")
				{
					Style = false;
				}
				else 
				{
					Style = true;
				}
                if (Type == "StackedBarGraph")
                {
                    StackedStyle = EvsaVik.XmlUtil.GetInnerBool(gNode, "StackedStyle", false);
                }

				// Must run after Type and Style are set, because both decide which slot the XML
				// Position and Size values overwrite. Only that one slot changes; the other seven
				// keep their defaults.
				SetXYRWHT(gNode);

				TimeSeries = EvsaVik.XmlUtil.GetInnerBool(gNode,"TimeSeries",true);
				ByDVD = EvsaVik.XmlUtil.GetInnerBool(gNode,"ByDvd",true);

				XmlNode csNode = gNode.SelectSingleNode("ClassSeriess");
				if (csNode != null) 
				{
					for(int i=0;i<csNode.ChildNodes.Count;i++)
					{
						ClassSerieInfo ai = new ClassSerieInfo();
						ai.Title = EvsaVik.XmlUtil.GetInnerText(csNode.ChildNodes[i],"Title","");
						ai.Siki = EvsaVik.XmlUtil.GetInnerText(csNode.ChildNodes[i],"Siki","");
						ClassSeries.Add(ai);
					}
				}

				// Read from XML, Base defaults to false, although the field initializer, which the
				// parameterless constructor keeps, is true.
				Base = EvsaVik.XmlUtil.GetInnerBool(gNode,"BaseInfo/Base",false);
				BaseKey = EvsaVik.XmlUtil.GetInnerText(gNode,"BaseInfo/Key","");
				BaseValue = EvsaVik.XmlUtil.GetInnerText(gNode,"BaseInfo/Value","");

				XmlNode datasNode = gNode.SelectSingleNode("Datas");
				for(int j=0;j<datasNode.ChildNodes.Count;j++)
				{
					GraphItemData di = new GraphItemData();
					di.Title = EvsaVik.XmlUtil.GetInnerText(datasNode.ChildNodes[j],"Title","");
					di.Value = EvsaVik.XmlUtil.GetInnerText(datasNode.ChildNodes[j],"Value","");
					di.Color = EvsaVik.XmlUtil.GetInnerText(datasNode.ChildNodes[j],"Color","");
					Datas.Add(di);
				}
			}
			/// <summary>
			/// Maps a graph type and the current Style to a slot index. Any type not listed maps to
			/// slot 0 and so shares the vertical BarGraph layout.
			/// </summary>
			public int GetXYRWHTNo(string type)
			{
				int no = 0;

				if (type == "BarGraph") 
				{
					if (Style == false)
					{
						no = 0;
					} 
					else 
					{
						no = 1;
					}
				}
				else if (type == "ArcGraph") 
				{
					no = 2;
				}
				else if (type == "LineGraph") 
				{
					if (Style == false)
					{
						no = 3;
					}
					else 
					{
						no = 4;
					}
				}
				else if (type == "3DBarGraph") 
				{
					no = 5;
				}
				else if (type == "StackedBarGraph") 
				{
					if (Style == false)
					{
						no = 6;
					}
					else 
					{
						no = 7;
					}
				}
				return no;
			}
			/// <summary>
			/// Each value missing from the XML keeps the slot's current value, because the slot's
			/// own field is passed as the default.
			/// </summary>
			public void SetXYRWHT(XmlNode gNode)
			{
				int no = GetXYRWHTNo(Type);
				LocationSize ls = (LocationSize)xyrwht[no];
				ls.X = EvsaVik.XmlUtil.GetInnerInt(gNode,"Position/X",ls.X);
				ls.Y = EvsaVik.XmlUtil.GetInnerInt(gNode,"Position/Y",ls.Y);
				ls.R = EvsaVik.XmlUtil.GetInnerInt(gNode,"Position/R",ls.R);
				ls.Width = EvsaVik.XmlUtil.GetInnerInt(gNode,"Size/Width",ls.Width);
				ls.Height = EvsaVik.XmlUtil.GetInnerInt(gNode,"Size/Height",ls.Height);
				ls.Tall = EvsaVik.XmlUtil.GetInnerInt(gNode,"Size/Tall",ls.Tall);
			}
			/// <summary>
			/// Returns the stored LocationSize object itself, so changes the caller makes persist
			/// in this GraphTagData. The overload taking a type name still uses this instance's
			/// Style to choose between vertical and horizontal.
			/// </summary>
			public LocationSize GetXYRWHT()
			{
				int no = GetXYRWHTNo(Type);
				return (LocationSize)xyrwht[no];
			}
			public LocationSize GetXYRWHT(string type)
			{
				int no = GetXYRWHTNo(type);
				return (LocationSize)xyrwht[no];
			}

			/// <summary>
			/// A graph's position (X, Y), radius R and size (Width, Height, Tall), in the same
			/// units as the defaults in xyrwht.
			/// </summary>
			public class LocationSize
			{
				public int X;
				public int Y;
				public int R;
				public int Width;
				public int Height;
				public int Tall;

				public LocationSize(int x,int y,int r,int w,int h,int t)
				{
					X = x;
					Y = y;
					R = r;
					Width = w;
					Height = h;
					Tall = t;
				}

			}


		}

		/// <summary>
		/// Flattened settings for one PDF item, filled by GetPdfItemParam and read by DrawPdfItem.
		/// The -1 defaults mark values the XML did not give; for startdeg and enddeg, DrawPdfItem
		/// tests for -1 explicitly.
		/// </summary>
		private class PdfItemParam
		{
			public string type = "";
			public string txt = "";
			public int x = -1;
			public int y = -1;
			public int r = -1;
			public int w = -1;
			public int h = -1;
			public int t = -1;
			public int startdeg = -1;
			public int enddeg = -1;

			/// <summary>
			/// 0 means the item may be drawn; -2, -3 and -4 record a null text, line or fill colour
			/// on a Line item.
			/// </summary>
			public int paramcheck;
			public int lw = 1;
			public int size = 32;
			public int titlefontsize = 32;
			public int datafontsize = 32;
			public int height = 50;
			/// <summary>
			/// Orientation passed to the graph drawing calls: 0 is vertical, 1 is horizontal.
			/// </summary>
			public int VH;
			public int rotation;
			public int[][] pos;
			public EvsaVik.PdfRGB textcolor;
			public EvsaVik.PdfRGB linecolor;
			public EvsaVik.PdfRGB fillcolor;
			public int[] gdat;
			public int[][] gdats;
			public string[] gtitle;
			public string[] stitle;
			public EvsaVik.PdfRGB[] colortable;
			public string path = "";

			public PdfItemParam()
			{
			}
		}
	}
}
