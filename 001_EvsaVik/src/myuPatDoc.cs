using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Xml;

namespace EvsaVik
{
	/// <summary>
	/// One gazette document of a disc: its text (.xml or .txt, EUC-JP), its images (.tif, or .img
	/// holding a TIFF) and its layout (.pos), opened as a PatDoc. The .pos file is a run of 34-byte
	/// PosRec records: "DP" starts page rd; "SDO" starts section scmd (BIJ, ABJ, CLJ, DEJ, DRJ) whose
	/// text is the rd1 bytes at rd; "TXF" is a run of that text (rd, rd1) set in the box rd2, rd3,
	/// rd4, rd5 (x, y, width, height on a 2100 x 2970 page); "IMG" is image rd of the image file
	/// set in such a box, and "RTI" the abstract's chosen figure. Open, SetSgml, the readers, then
	/// Close; one instance serves one document at a time.
	/// </summary>
	public partial class myuPatDoc : PatDoc
	{
		public bool m_Sample = false;
		public bool m_AbjImage = false;
		public ArrayList m_posar = new ArrayList();
		public byte[] m_txt = null;
		public byte[] m_img = null;
		Encoding enc = Encoding.GetEncoding("EUC-JP");

		public class FontSizeHeight
		{
			public int fs;
			public int fh;
		}
		public class DocSdoItem
		{
			public string Type = "";
			public int ID = -1;
			public int Pcompress = -1;
			public string Text = "";
		}
		public class DocSdoRec
		{
			public string Sdo = "";
			public ArrayList Items = new ArrayList();
		}
		public class DocSdoInfo
		{
			public ArrayList Sdos = new ArrayList();
		}
		public class DocPageItem
		{
			public string Type = "";
			public int ID = -1;
			public int X;
			public int Y;
			public int W;
			public int H;
			public int FS = -1;
			public int FH = -1;
			public int PW = -1;
			public int PH = -1;
			public int Pcompress = -1;
			public string Text = "";
		}
		public class DocPageRec
		{
			public string Sdo = "";
			public int Danraku = 0;
			public ArrayList Items = new ArrayList();
		}
		/// <summary>
		/// One page of a document (Pages holds it) with the page number, the page count and the
		/// versions, as GetPageXml writes it and the constructor reads it back.
		/// </summary>
		public class DocPageInfo
		{
			public int Page = -1;
			public int TotalPage = 0;
			public int Pver = -1;
			public int OrgPver = -1;
			public bool m_AbjImage = false;
			public ArrayList Pages = new ArrayList();

			public DocPageInfo()
			{
			}
			public DocPageInfo(string xml)
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(xml);
				XmlNode top = doc.SelectSingleNode("/top");
				Page = XmlUtil.GetInnerInt(top,"Page",-1);
				TotalPage = XmlUtil.GetInnerInt(top,"TotalPage",0);
				Pver = XmlUtil.GetInnerInt(top,"Pver",-1);
				OrgPver = XmlUtil.GetInnerInt(top,"OrgPver",-1);
				m_AbjImage = XmlUtil.GetInnerBool(top,"AbjImage",false);
				foreach (XmlNode pnode in top.SelectNodes("Pages/PageRec"))
				{
					DocPageRec pr = new DocPageRec();
					pr.Sdo = XmlUtil.GetInnerText(pnode,"Sdo","");
					pr.Danraku = XmlUtil.GetInnerInt(pnode,"Danraku",0);
					foreach (XmlNode inode in pnode.SelectNodes("Items/Item"))
					{
						DocPageItem it = new DocPageItem();
						it.Type = XmlUtil.GetInnerText(inode,"Type","");
						it.ID = XmlUtil.GetInnerInt(inode,"ID",-1);
						it.X = XmlUtil.GetInnerInt(inode,"X",0);
						it.Y = XmlUtil.GetInnerInt(inode,"Y",0);
						it.W = XmlUtil.GetInnerInt(inode,"W",0);
						it.H = XmlUtil.GetInnerInt(inode,"H",0);
						it.FS = XmlUtil.GetInnerInt(inode,"FS",-1);
						it.FH = XmlUtil.GetInnerInt(inode,"FH",-1);
						it.PW = XmlUtil.GetInnerInt(inode,"PW",-1);
						it.PH = XmlUtil.GetInnerInt(inode,"PH",-1);
						it.Pcompress = XmlUtil.GetInnerInt(inode,"Pcompress",-1);
						it.Text = XmlUtil.GetInnerText(inode,"Text","");
						pr.Items.Add(it);
					}
					Pages.Add(pr);
				}
			}
			public override string ToString()
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><top><Pages/></top>");
				XmlNode top = doc.SelectSingleNode("/top");
				XmlUtil.SetInnerInt(top,"Page",Page);
				XmlUtil.SetInnerInt(top,"TotalPage",TotalPage);
				XmlUtil.SetInnerInt(top,"Pver",Pver);
				XmlUtil.SetInnerInt(top,"OrgPver",OrgPver);
				XmlUtil.SetInnerBool(top,"AbjImage",m_AbjImage);
				XmlNode pages = top.SelectSingleNode("Pages");
				foreach (DocPageRec pr in Pages)
				{
					XmlNode pnode = pages.AppendChild(doc.CreateElement("PageRec"));
					XmlUtil.SetInnerText(pnode,"Sdo",pr.Sdo);
					XmlUtil.SetInnerInt(pnode,"Danraku",pr.Danraku);
					XmlNode items = pnode.AppendChild(doc.CreateElement("Items"));
					foreach (DocPageItem it in pr.Items)
					{
						XmlNode inode = items.AppendChild(doc.CreateElement("Item"));
						XmlUtil.SetInnerText(inode,"Type",it.Type);
						XmlUtil.SetInnerInt(inode,"ID",it.ID);
						XmlUtil.SetInnerInt(inode,"X",it.X);
						XmlUtil.SetInnerInt(inode,"Y",it.Y);
						XmlUtil.SetInnerInt(inode,"W",it.W);
						XmlUtil.SetInnerInt(inode,"H",it.H);
						XmlUtil.SetInnerInt(inode,"FS",it.FS);
						XmlUtil.SetInnerInt(inode,"FH",it.FH);
						XmlUtil.SetInnerInt(inode,"PW",it.PW);
						XmlUtil.SetInnerInt(inode,"PH",it.PH);
						XmlUtil.SetInnerInt(inode,"Pcompress",it.Pcompress);
						XmlUtil.SetInnerText(inode,"Text",it.Text);
					}
				}
				return doc.OuterXml;
			}
		}

		public myuPatDoc()
		{
		}
		/// <summary>
		/// Reads the layout records and the text. Every caller passes null for sgml, dtd and xsl
		/// (an SGML source and its rules: the disc's own files are read) and -1 for kstype. Returns
		/// the number of pages that hold the sections sdo (all pages when sdo is null).
		/// </summary>
		public int SetSgml(int kstype,string sgml,string dtd,string xsl,string[] sdo,int page)
		{
			m_posar.Clear();
			m_img = null;
			m_AbjImage = false;
			GetMemoryStream("txt,pos");
			m_txt = m_tms.ToArray();
			byte[] pbuf = m_pms.ToArray();
			string curscmd = "";
			int pg = 0;
			for (int pos = 0; pos + 34 <= pbuf.Length; pos += 34)
			{
				PosRec pr = new PosRec(ByteFunc.SubByte(pbuf,pos,34),ref curscmd);
				if (pr.type == 0x2)
				{
					pg = pr.rd;
				}
				else if (pr.type == 0x5)
				{
					m_AbjImage = true;
				}
				pr.page = pg;
				m_posar.Add(pr);
			}
			return GetPageNos(sdo).Count;
		}
		/// <summary>
		/// The page numbers holding sections sdo, in order.
		/// </summary>
		public ArrayList GetPageNos(string[] sdo)
		{
			ArrayList ret = new ArrayList();
			foreach (PosRec pr in m_posar)
			{
				if (pr.type > 0x2 && (sdo == null || StringUtil.IsAttrs(sdo,pr.scmd)) && !ret.Contains(pr.page))
				{
					ret.Add(pr.page);
				}
			}
			return ret;
		}
		public new void Close()
		{
			base.Close();
			m_tms = m_ims = m_pms = null;
			m_imglen = 0;
			m_pver = -1;
		}
		public string GetText(int pos,int len)
		{
			return enc.GetString(m_txt,pos,len);
		}
		/// <summary>
		/// The SDO records of the sections sdos.
		/// </summary>
		public ArrayList GetSdoPosRec(string[] sdos)
		{
			ArrayList ret = new ArrayList();
			foreach (PosRec pr in m_posar)
			{
				if (pr.type == 0x1 && StringUtil.IsAttrs(sdos,pr.scmd))
				{
					ret.Add(pr);
				}
			}
			return ret;
		}
		/// <summary>
		/// The text of section sdo among the records sbs; "" when it is not there.
		/// </summary>
		public string GetSdoString(ArrayList sbs,string sdo)
		{
			string ret = "";
			foreach (PosRec pr in sbs)
			{
				if (pr.scmd == sdo)
				{
					ret += GetText(pr.rd,pr.rd1);
				}
			}
			return ret;
		}
		/// <summary>
		/// The text and images of the sections sdo (all when null) in document order: TXF items
		/// with their text, EMI (IMG) and RTI items with their image number.
		/// </summary>
		public DocSdoInfo GetDocSdoInfo(string[] sdo)
		{
			DocSdoInfo ret = new DocSdoInfo();
			DocSdoRec rec = null;
			foreach (PosRec pr in m_posar)
			{
				if (pr.type == 0x1)
				{
					rec = null;
					if (sdo == null || StringUtil.IsAttrs(sdo,pr.scmd))
					{
						rec = new DocSdoRec();
						rec.Sdo = pr.scmd;
						ret.Sdos.Add(rec);
					}
				}
				else if (rec != null && pr.type > 0x2)
				{
					DocSdoItem it = new DocSdoItem();
					it.Type = pr.type == 0x4 ? "EMI" : pr.mcmd;
					if (pr.type == 0x3)
					{
						it.Text = GetText(pr.rd,pr.rd1);
					}
					else
					{
						it.ID = pr.rd;
						TiffItem ti = GetTiffItem(pr.rd);
						it.Pcompress = ti == null ? -1 : ti.GetValue(TiffItem.Compression);
					}
					rec.Items.Add(it);
				}
			}
			return ret;
		}
		public string GetSdoXml(string[] sdo)
		{
			DocSdoInfo dsi = GetDocSdoInfo(sdo);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><top><Sdos/></top>");
			XmlNode sdos = doc.SelectSingleNode("/top/Sdos");
			foreach (DocSdoRec rec in dsi.Sdos)
			{
				XmlNode snode = sdos.AppendChild(doc.CreateElement("Sdo"));
				XmlUtil.SetInnerText(snode,"Name",rec.Sdo);
				XmlNode items = snode.AppendChild(doc.CreateElement("Items"));
				foreach (DocSdoItem it in rec.Items)
				{
					XmlNode inode = items.AppendChild(doc.CreateElement("Item"));
					XmlUtil.SetInnerText(inode,"Type",it.Type);
					XmlUtil.SetInnerInt(inode,"ID",it.ID);
					XmlUtil.SetInnerInt(inode,"Pcompress",it.Pcompress);
					XmlUtil.SetInnerText(inode,"Text",it.Text);
				}
			}
			return doc.OuterXml;
		}
		/// <summary>
		/// The text of the sections sdo (all when null) on pages spage to epage (-1: no bound), one
		/// section after another. warn gets the requested sections the document lacks.
		/// </summary>
		public string GetSdoText(string[] sdo,int spage,int epage,ref string warn)
		{
			StringBuilder sb = new StringBuilder();
			warn = "";
			foreach (PosRec pr in m_posar)
			{
				if (pr.type == 0x3 && (sdo == null || StringUtil.IsAttrs(sdo,pr.scmd)) && (spage < 0 || pr.page >= spage) && (epage < 0 || pr.page <= epage))
				{
					sb.Append(GetText(pr.rd,pr.rd1));
				}
			}
			if (sdo != null)
			{
				foreach (string s in sdo)
				{
					if (GetSdoPosRec(new string[] {s}).Count == 0)
					{
						warn += (warn == "" ? "" : ",") + s;
					}
				}
			}
			return sb.ToString();
		}
		/// <summary>
		/// Page page (from 1) of those holding the sections sdo (all when null), with only the items
		/// of those sections. Text items take the font size fs and line height fh; image items the
		/// pixel size and compression of their image. cnt is the page count (SetSgml's result).
		/// Danraku is 1 on abstract and drawing pages, whose paragraphs are set without numbers.
		/// </summary>
		public DocPageInfo GetDocPageInfo(string[] sdo,int page,int fs,int fh,int gkan,int orgpver,int cnt)
		{
			DocPageInfo ret = new DocPageInfo();
			ArrayList pnos = GetPageNos(sdo);
			ret.Page = page;
			ret.TotalPage = cnt;
			ret.Pver = m_pver;
			ret.OrgPver = orgpver;
			ret.m_AbjImage = m_AbjImage;
			if (page < 1 || page > pnos.Count)
			{
				return ret;
			}
			DocPageRec rec = new DocPageRec();
			foreach (PosRec pr in m_posar)
			{
				if (pr.page == (int)pnos[page - 1] && pr.type > 0x2 && (sdo == null || StringUtil.IsAttrs(sdo,pr.scmd)))
				{
					if (rec.Items.Count == 0)
					{
						rec.Sdo = pr.scmd;
						rec.Danraku = StringUtil.IsAttrs("ABJ,DRJ,OFJ",pr.scmd) ? 1 : 0;
					}
					DocPageItem it = new DocPageItem();
					it.Type = pr.type == 0x4 ? "EMI" : pr.mcmd;
					it.X = pr.rd2;
					it.Y = pr.rd3;
					it.W = pr.rd4;
					it.H = pr.rd5;
					if (pr.type == 0x3)
					{
						it.Text = GetText(pr.rd,pr.rd1);
						it.FS = fs;
						it.FH = fh;
					}
					else
					{
						it.ID = pr.rd;
						TiffItem ti = GetTiffItem(pr.rd);
						if (ti != null)
						{
							it.PW = ti.GetValue(TiffItem.Pw);
							it.PH = ti.GetValue(TiffItem.Ph);
							it.Pcompress = ti.GetValue(TiffItem.Compression);
						}
					}
					rec.Items.Add(it);
				}
			}
			ret.Pages.Add(rec);
			return ret;
		}
		public string GetPageXml(string[] sdo,int page,int fs,int fh,int gkan,int pver)
		{
			return GetDocPageInfo(sdo,page,fs,fh,gkan,pver,GetPageNos(sdo).Count).ToString();
		}
		/// <summary>
		/// The size of text on a page: the disc's pages set all text in one size, fs on lines fh
		/// apart.
		/// </summary>
		public FontSizeHeight GetFontSizeByKsPage(int page,int fs,int fh,int gkan,string sdo,int pver,int orgpver)
		{
			FontSizeHeight ret = new FontSizeHeight();
			ret.fs = fs;
			ret.fh = fh;
			return ret;
		}
		public void OpenImageFile()
		{
			GetMemoryStream("img");
			m_img = m_ims == null ? null : m_ims.ToArray();
		}
		/// <summary>
		/// Image no of the image file, or null.
		/// </summary>
		public TiffItem GetTiffItem(int no)
		{
			if (m_img == null)
			{
				OpenImageFile();
			}
			if (m_img == null)
			{
				return null;
			}
			return TiffItem.Read(m_img,no);
		}
		/// <summary>
		/// The image's stored data (a JPEG file for compression 6), or null.
		/// </summary>
		public byte[] GetTiffData(TiffItem ti)
		{
			if (ti == null)
			{
				return null;
			}
			return ti.GetRawData(m_img);
		}
		/// <summary>
		/// The image decoded and written as GIF, as the web's #Image and #ShowImage send it.
		/// </summary>
		public MemoryStream GetImageOne(TiffItem ti)
		{
			Image img;
			if (ti.GetValue(TiffItem.Compression) == 6)
			{
				img = Image.FromStream(new MemoryStream(GetTiffData(ti)));
			}
			else
			{
				img = Image.FromStream(new MemoryStream(m_img));
				img.SelectActiveFrame(FrameDimension.Page,ti.m_no - 1);
			}
			MemoryStream ms = new MemoryStream();
			img.Save(ms,ImageFormat.Gif);
			img.Dispose();
			ms.Seek(0,SeekOrigin.Begin);
			return ms;
		}
	}
}
