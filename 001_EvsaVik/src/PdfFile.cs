using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;

namespace EvsaVik
{
	/// <summary>
	/// A PDF made page by page and kept as its numbered objects (m_obj), then written whole
	/// (makePDF) or object by object (makeBeginPDF, makeObjPdf, makeEndPDF).
	/// A page is drawn on the grid that BeginPdfPage gives (2100 x 2970 on A4: 0.1 mm), with x to
	/// the right and y downwards from the top left; sizes, line widths and font sizes are in the
	/// same units. Text is EUC-JP in the Japanese fonts that readers supply (not embedded).
	/// </summary>
	public partial class PdfFile
	{
		/// <summary>
		/// A file being written object by object: the stream and each object's offset.
		/// </summary>
		public class makePdfInfo
		{
			public Stream fs;
			public ArrayList offsets = new ArrayList();
		}

		public string m_code;
		public string m_passwd;
		public ArrayList m_obj = null;
		// DrawLayPdf: with nodan 0 a text box that starts at or below startdany is laid in two
		// columns (段); with nodan 1, or above startdany, in one.
		public int startdany = 0;
		public int nodan = 0;
		public int pver = 0;
		public string fsdo = "";
		// DrawLayPdf flag: a CR byte does not break the line (only LF does).
		public int DLT_NOTCR = 1;

		private static Encoding m_euc = Encoding.GetEncoding("euc-jp");
		// Names the callers give, and the names of the same fonts in PDF.
		private static string[][] m_fontnames = { new string[] { "HeiseiMincho-W3", "HeiseiMin-W3" },
			new string[] { "HeiseiKakuGothic-W5", "HeiseiKakuGo-W5" } };
		private double m_pw = 595;
		private double m_ph = 842;
		private ArrayList m_fonts = new ArrayList();
		private ArrayList m_kids = new ArrayList();
		private MemoryStream m_page = null;
		private ArrayList m_images = null;

		public PdfFile(string code,string passwd)
		{
			m_code = code;
			m_passwd = passwd;
		}

		/// <summary>
		/// The size of the pages in points (595 x 842 for A4).
		/// </summary>
		public void SetPage(int w,int h)
		{
			m_pw = w;
			m_ph = h;
		}

		/// <summary>
		/// Starts a new document: its catalog (1), page tree (2) and information (3).
		/// </summary>
		public void createPDF()
		{
			m_obj = new ArrayList();
			m_fonts.Clear();
			m_kids.Clear();
			AddObj("<< /Type /Catalog /Pages 2 0 R >>");
			AddObj("<< /Type /Pages /Kids [] /Count 0 >>");
			AddObj("<< >>");
		}

		public void SetPdfInfo(string author,string subject,string title,string creator,string producer)
		{
			SetObj(3,"<< /Author " + PdfString(author) + " /Subject " + PdfString(subject) + " /Title " + PdfString(title)
				+ " /Creator " + PdfString(creator) + " /Producer " + PdfString(producer) + " >>");
		}

		/// <summary>
		/// A Japanese font (Ryumin-Light, GothicBBB-Medium, HeiseiMincho-W3, HeiseiKakuGothic-W5)
		/// with a CMap such as "EUC-H"; returns the number that the text calls take.
		/// </summary>
		public int CreatePdfFont(string name,int style,string encoding)
		{
			string bf = name;
			for (int i = 0; i < m_fontnames.Length; i++)
			{
				if (name == m_fontnames[i][0])
				{
					bf = m_fontnames[i][1];
				}
			}
			int n = m_obj.Count;
			AddObj("<< /Type /FontDescriptor /FontName /" + bf + " /Flags " + (bf.IndexOf("Go") < 0 ? 6 : 4)
				+ " /FontBBox [0 -141 1000 859] /ItalicAngle 0 /Ascent 859 /Descent -141 /CapHeight 700 /StemV 80 >>");
			AddObj("<< /Type /Font /Subtype /CIDFontType0 /BaseFont /" + bf
				+ " /CIDSystemInfo << /Registry (Adobe) /Ordering (Japan1) /Supplement 2 >> /FontDescriptor " + (n + 1)
				+ " 0 R /DW 1000 /W [231 632 500] >>");
			AddObj("<< /Type /Font /Subtype /Type0 /BaseFont /" + bf + "-" + encoding + " /Encoding /" + encoding
				+ " /DescendantFonts [" + (n + 2) + " 0 R] >>");
			m_fonts.Add(n + 3);
			return m_fonts.Count - 1;
		}

		/// <summary>
		/// Starts a page laid out on a grid of w x h units.
		/// </summary>
		public void BeginPdfPage(int w,int h)
		{
			m_page = new MemoryStream();
			m_images = new ArrayList();
			Put("q " + (m_pw / w).ToString("0.######",CultureInfo.InvariantCulture) + " 0 0 "
				+ (-m_ph / h).ToString("0.######",CultureInfo.InvariantCulture) + " 0 " + F(m_ph) + " cm\n");
		}

		public void EndPdfPage()
		{
			Put("Q\n");
			int c = AddObj("<< /Length " + m_page.Length + " >>\nstream\n",m_page.ToArray(),"\nendstream");
			StringBuilder res = new StringBuilder("/ProcSet [/PDF /Text /ImageB /ImageC] /Font <<");
			for (int i = 0; i < m_fonts.Count; i++)
			{
				res.Append(" /F" + i + " " + m_fonts[i] + " 0 R");
			}
			res.Append(" >> /XObject <<");
			foreach (int no in m_images)
			{
				res.Append(" /Im" + no + " " + no + " 0 R");
			}
			res.Append(" >>");
			m_kids.Add(AddObj("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + F(m_pw) + " " + F(m_ph) + "] /Resources << "
				+ res + " >> /Contents " + c + " 0 R >>"));
			StringBuilder kids = new StringBuilder();
			foreach (int no in m_kids)
			{
				kids.Append(no + " 0 R ");
			}
			SetObj(2,"<< /Type /Pages /Kids [" + kids + "] /Count " + m_kids.Count + " >>");
			m_page = null;
		}

		// ---- text
		/// <summary>
		/// One line of EUC-JP text with its top left at (x, y); align "center" or "right" places
		/// it in the width w.
		/// </summary>
		public void ShowPdfTextBox(byte[] text,int x,int y,int w,int h,string align,string opt,int font,int fs)
		{
			double tx = x;
			if (align == "center")
			{
				tx += (w - TextWidth(text,fs)) / 2;
			}
			else if (align == "right")
			{
				tx += w - TextWidth(text,fs);
			}
			PutText(text,font,fs,tx,y,0,0,0,null);
		}

		public void ShowPdfTextBox(string text,int x,int y,int w,int h,string align,string opt,int font,int fs)
		{
			ShowPdfTextBox(m_euc.GetBytes(text),x,y,w,h,align,opt,font,fs);
		}

		/// <summary>
		/// Outlined text drawn with lines lw wide, its top left at (x, y), turned rotation degrees
		/// clockwise about that point.
		/// </summary>
		public void ShowPdfDrawText(string text,int x,int y,PdfRGB color,int lw,int font,int size,int rotation)
		{
			PutText(m_euc.GetBytes(text),font,size,x,y,rotation,1,lw,color);
		}

		public void ShowPdfDrawText(string text,int x,int y,int lw,int font,int size,int rotation)
		{
			ShowPdfDrawText(text,x,y,null,lw,font,size,rotation);
		}

		/// <summary>
		/// Text in the box x, y, w, h, wrapped at its width, lines height apart.
		/// </summary>
		public void ShowPdfDrawTextBox(string text,int x,int y,int w,int h,int font,int size,int height)
		{
			byte[] b = m_euc.GetBytes(text);
			Lay(font,b,0,b.Length,0,x,y,w,h,size,height,0,0,null,null,1);
		}

		/// <summary>
		/// EUC-JP text flowed into the box x, y, w, h: full-width characters fs wide, half-width
		/// fs/2, each plus crb; lines fh apart (gkan, fh - fs, is their gap); LF and &lt;br&gt;
		/// break lines, other &lt;tags&gt; are not drawn. A full column goes on at the next
		/// column's top; the last runs on below the box. The bytes from start (len of them, 0:
		/// to the end) are laid, the first line indent further in. A code F5A1-FEFE is a gaiji:
		/// drawn from its 32x32 bitmap in gaiji (128 bytes each, rows MSB first, 1 black), the
		/// one whose 2-byte big-endian code stands at the same place in gindex.
		/// fpos is -1 in every call.
		/// </summary>
		public void DrawLayPdf(int font,byte[] text,int start,int len,int indent,int x,int y,int w,int h,int fs,int fh,
			int crb,int gkan,int flag,byte[] gaiji,byte[] gindex,int fpos)
		{
			int end = len > 0 ? Math.Min(start + len,text.Length) : text.Length;
			Lay(font,text,start,end,indent,x,y,w,h,fs,fh,crb,flag,gaiji,gindex,nodan == 0 && y >= startdany ? 2 : 1);
		}

		private void Lay(int font,byte[] b,int i,int end,int indent,int x,int y,int w,int h,int fs,int fh,
			int crb,int flag,byte[] gaiji,byte[] gindex,int cols)
		{
			int colw = (w - fs * (cols - 1)) / cols;
			int col = 0;
			int left = x;
			double xx = x + indent;
			double yy = y;
			double rx = xx;
			MemoryStream run = new MemoryStream();
			while (i < end)
			{
				int c = b[i];
				int n = c < 0x80 ? 1 : (c == 0x8F ? 3 : 2);
				double cw = (c < 0x80 || c == 0x8E) ? fs / 2.0 : fs;
				bool brk = c == 0x0A || (c == 0x0D && (flag & DLT_NOTCR) == 0);
				if (brk && c == 0x0D && i + 1 < end && b[i + 1] == 0x0A)
				{
					n = 2;
				}
				if (c == '<')
				{
					int j = Array.IndexOf(b,(byte)'>',i);
					if (j < 0 || j >= end)
					{
						j = end - 1;
					}
					brk = Encoding.ASCII.GetString(b,i + 1,Math.Max(0,j - i - 1)).Trim().ToLower() == "br";
					n = j - i + 1;
				}
				if (!brk && (c < 0x20 || c == '<'))
				{
					i += n;
					continue;
				}
				if (brk || (xx > left && xx + cw > left + colw))
				{
					FlushRun(run,font,fs,rx,yy,crb);
					yy += fh;
					xx = left;
					if (yy + fh > y + h && col < cols - 1)
					{
						col++;
						left = x + col * (colw + fs);
						xx = left;
						yy = y;
					}
					if (brk)
					{
						i += n;
						continue;
					}
				}
				if (c >= 0xF5 && c <= 0xFE && i + 1 < end)
				{
					FlushRun(run,font,fs,rx,yy,crb);
					DrawGaiji((c << 8) | b[i + 1],xx,yy,fs,gaiji,gindex);
				}
				else
				{
					if (run.Length == 0)
					{
						rx = xx;
					}
					run.Write(b,i,Math.Min(n,end - i));
				}
				xx += cw + crb;
				i += n;
			}
			FlushRun(run,font,fs,rx,yy,crb);
		}

		private void FlushRun(MemoryStream run,int font,int fs,double x,double y,int crb)
		{
			if (run.Length > 0)
			{
				PutText(run.ToArray(),font,fs,x,y,0,0,crb,null);
				run.SetLength(0);
			}
		}

		private void DrawGaiji(int code,double x,double y,int fs,byte[] gaiji,byte[] gindex)
		{
			if (gaiji == null || gindex == null)
			{
				return;
			}
			for (int k = 0; k + 1 < gindex.Length; k += 2)
			{
				if (((gindex[k] << 8) | gindex[k + 1]) == code && k * 64 + 128 <= gaiji.Length)
				{
					Put("q " + fs + " 0 0 " + (-fs) + " " + F(x) + " " + F(y + fs)
						+ " cm BI /W 32 /H 32 /IM true /BPC 1 /D [1 0] /F /AHx ID\n"
						+ BitConverter.ToString(gaiji,k * 64,128).Replace("-","") + ">\nEI Q\n");
					return;
				}
			}
		}

		/// <summary>
		/// Text with its top left at (x, y), turned deg clockwise: mode 0 filled, 1 outlined with
		/// lines lw wide (for filled text lw is the space added after each character).
		/// </summary>
		private void PutText(byte[] text,int font,double fs,double x,double y,double deg,int mode,double lw,PdfRGB color)
		{
			double a = deg * Math.PI / 180;
			double cos = Math.Cos(a);
			double sin = Math.Sin(a);
			Put("q " + Rgb(color,mode == 0 ? " rg\n" : " RG\n") + "BT /F" + font + " 1 Tf " + mode + " Tr "
				+ (mode == 0 ? F(lw / fs) + " Tc " : F(lw) + " w ")
				+ F(fs * cos) + " " + F(fs * sin) + " " + F(fs * sin) + " " + F(-fs * cos) + " "
				+ F(x - 0.88 * fs * sin) + " " + F(y + 0.88 * fs * cos) + " Tm <"
				+ BitConverter.ToString(text).Replace("-","") + "> Tj ET Q\n");
		}

		/// <summary>
		/// The width of EUC-JP text: half-width characters fs/2, the others fs.
		/// </summary>
		private double TextWidth(byte[] text,double fs)
		{
			double w = 0;
			for (int i = 0; i < text.Length; i++)
			{
				int c = text[i];
				if (c < 0x80)
				{
					w += fs / 2;
				}
				else
				{
					w += c == 0x8E ? fs / 2 : fs;
					i += c == 0x8F ? 2 : 1;
				}
			}
			return w;
		}

		// ---- images
		/// <summary>
		/// Reads a JPEG's frame header into data: [0] height, [1] width, [2] 0 for CMYK, else the
		/// number of components (1 grey, 3 colour), [3] bits per component. 0 when found, else -1.
		/// </summary>
		public int GetJPEGSize(byte[] jpeg,int[] data)
		{
			int i = 2;
			if (jpeg == null || jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8)
			{
				return -1;
			}
			while (i + 9 < jpeg.Length && jpeg[i] == 0xFF)
			{
				int m = jpeg[i + 1];
				if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
				{
					data[0] = (jpeg[i + 5] << 8) | jpeg[i + 6];
					data[1] = (jpeg[i + 7] << 8) | jpeg[i + 8];
					data[2] = jpeg[i + 9] == 4 ? 0 : jpeg[i + 9];
					data[3] = jpeg[i + 4];
					return 0;
				}
				i += 2 + ((jpeg[i + 2] << 8) | jpeg[i + 3]);
			}
			return -1;
		}

		/// <summary>
		/// A JPEG of pw x ph pixels (its first len bytes) in the box x, y, w, h; cmyk 1 for an
		/// Adobe CMYK JPEG, whose values are stored inverted.
		/// </summary>
		public void ShowPdfJpegBox(byte[] jpeg,int pw,int ph,int len,int x,int y,int w,int h,int cmyk)
		{
			int[] data = new int[6];
			GetJPEGSize(jpeg,data);
			string cs = cmyk != 0 ? "/DeviceCMYK /Decode [1 0 1 0 1 0 1 0]" : (data[2] == 1 ? "/DeviceGray" : "/DeviceRGB");
			DrawImage("/ColorSpace " + cs + " /BitsPerComponent 8 /Filter /DCTDecode",jpeg,pw,ph,len,x,y,w,h);
		}

		/// <summary>
		/// A raw TIFF strip, CCITT G4 coded, of pw x ph pixels in the box x, y, w, h; reverse 1
		/// swaps black and white.
		/// </summary>
		public void ShowPdfImageBox(byte[] strip,int pw,int ph,int len,int x,int y,int w,int h,int reverse)
		{
			DrawImage("/ColorSpace /DeviceGray /BitsPerComponent 1 /Filter /CCITTFaxDecode /DecodeParms << /K -1 /Columns "
				+ pw + " /Rows " + ph + " >>" + (reverse != 0 ? " /Decode [1 0]" : ""),strip,pw,ph,len,x,y,w,h);
		}

		private void DrawImage(string dict,byte[] data,int pw,int ph,int len,int x,int y,int w,int h)
		{
			byte[] b = new byte[len];
			Array.Copy(data,b,len);
			int no = AddObj("<< /Type /XObject /Subtype /Image /Width " + pw + " /Height " + ph + " " + dict
				+ " /Length " + len + " >>\nstream\n",b,"\nendstream");
			m_images.Add(no);
			Put("q " + w + " 0 0 " + (-h) + " " + x + " " + (y + h) + " cm /Im" + no + " Do Q\n");
		}

		// ---- lines and shapes
		public void ShowPdfDrawBox(int x,int y,int w,int h,int lw,PdfRGB color)
		{
			Shape(lw,color,null,x + " " + y + " " + w + " " + h + " re","S");
		}

		public void ShowPdfDrawBox(int x,int y,int w,int h,int lw)
		{
			ShowPdfDrawBox(x,y,w,h,lw,null);
		}

		public void ShowPdfFillBox(int x,int y,int w,int h,int lw,PdfRGB line,PdfRGB fill)
		{
			Shape(lw,line,fill,x + " " + y + " " + w + " " + h + " re","B");
		}

		/// <summary>
		/// Lines through the points pos[i] = {x, y}.
		/// </summary>
		public void ShowPdfDrawPolyLine(int[][] pos,int lw,PdfRGB color)
		{
			Shape(lw,color,null,PolyPath(pos),"S");
		}

		/// <summary>
		/// The polygon of the points pos[i] = {x, y}, filled and outlined.
		/// </summary>
		public void ShowPdfFillRect(int[][] pos,PdfRGB line,PdfRGB fill,int lw)
		{
			Shape(lw,line,fill,PolyPath(pos) + " h","B");
		}

		/// <summary>
		/// The arc of the circle about (x, y) from angle start to end, in degrees clockwise from
		/// the right.
		/// </summary>
		public void ShowPdfDrawArc(int x,int y,int r,double start,double end,PdfRGB color,int lw)
		{
			Shape(lw,color,null,ArcPath(x,y,r,start,end,true),"S");
		}

		public void ShowPdfDrawArc(int x,int y,int r,PdfRGB color,int lw)
		{
			Shape(lw,color,null,ArcPath(x,y,r,0,360,true) + " h","S");
		}

		/// <summary>
		/// The sector of the circle about (x, y) from angle start to end, filled and outlined.
		/// </summary>
		public void ShowPdfFillArc(int x,int y,int r,double start,double end,PdfRGB line,PdfRGB fill,int lw)
		{
			Shape(lw,line,fill,x + " " + y + " m " + ArcPath(x,y,r,start,end,false) + " h","B");
		}

		public void ShowPdfFillArc(int x,int y,int r,PdfRGB line,PdfRGB fill,int lw)
		{
			Shape(lw,line,fill,ArcPath(x,y,r,0,360,true) + " h","B");
		}

		private void Shape(double lw,PdfRGB line,PdfRGB fill,string path,string op)
		{
			Put("q " + F(lw) + " w " + Rgb(line," RG ") + (fill != null ? Rgb(fill," rg ") : "") + path + " " + op + " Q\n");
		}

		private string PolyPath(int[][] pos)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < pos.Length; i++)
			{
				sb.Append(pos[i][0] + " " + pos[i][1] + (i == 0 ? " m " : " l "));
			}
			return sb.ToString();
		}

		/// <summary>
		/// The arc as Bezier curves of at most 90 degrees, from a move to its start (move) or a
		/// line to it.
		/// </summary>
		private string ArcPath(double x,double y,double r,double start,double end,bool move)
		{
			while (end <= start)
			{
				end += 360;
			}
			int n = (int)Math.Ceiling((end - start) / 90);
			double d = (end - start) / n * Math.PI / 180;
			double k = 4.0 / 3 * Math.Tan(d / 4) * r;
			double a = start * Math.PI / 180;
			StringBuilder sb = new StringBuilder(F(x + r * Math.Cos(a)) + " " + F(y + r * Math.Sin(a)) + (move ? " m" : " l"));
			for (int i = 0; i < n; i++, a += d)
			{
				double b = a + d;
				sb.Append(" " + F(x + r * Math.Cos(a) - k * Math.Sin(a)) + " " + F(y + r * Math.Sin(a) + k * Math.Cos(a))
					+ " " + F(x + r * Math.Cos(b) + k * Math.Sin(b)) + " " + F(y + r * Math.Sin(b) - k * Math.Cos(b))
					+ " " + F(x + r * Math.Cos(b)) + " " + F(y + r * Math.Sin(b)) + " c");
			}
			return sb.ToString();
		}

		// ---- output
		/// <summary>
		/// The whole PDF as bytes; null before createPDF.
		/// </summary>
		public byte[] makePDF()
		{
			if (m_obj == null)
			{
				return null;
			}
			MemoryStream ms = new MemoryStream();
			makePdfInfo info = BeginPdf(ms);
			foreach (PdfObj po in m_obj)
			{
				makeObjPdf(info,po);
			}
			makeEndPDF(info);
			return ms.ToArray();
		}

		/// <summary>
		/// Creates the file fname and writes the PDF header; null when it cannot be created.
		/// </summary>
		public makePdfInfo makeBeginPDF(string fname)
		{
			try
			{
				return BeginPdf(new FileStream(fname,FileMode.Create,FileAccess.Write));
			}
			catch
			{
				return null;
			}
		}

		private makePdfInfo BeginPdf(Stream s)
		{
			makePdfInfo info = new makePdfInfo();
			info.fs = s;
			Write(s,Encoding.ASCII.GetBytes("%PDF-1.3\n%"));
			Write(s,new byte[] { 0xE2, 0xE3, 0xCF, 0xD3, 0x0A });
			return info;
		}

		public void makeObjPdf(makePdfInfo info,PdfObj po)
		{
			info.offsets.Add(info.fs.Position);
			Write(info.fs,Encoding.ASCII.GetBytes(po.m_no + " 0 obj\n"));
			Write(info.fs,po.m_data);
			Write(info.fs,Encoding.ASCII.GetBytes("\nendobj\n"));
		}

		/// <summary>
		/// Writes the cross-reference table and trailer and closes the file.
		/// </summary>
		public void makeEndPDF(makePdfInfo info)
		{
			long xref = info.fs.Position;
			StringBuilder sb = new StringBuilder("xref\n0 " + (info.offsets.Count + 1) + "\n0000000000 65535 f \n");
			foreach (long off in info.offsets)
			{
				sb.Append(off.ToString("D10") + " 00000 n \n");
			}
			sb.Append("trailer\n<< /Size " + (info.offsets.Count + 1) + " /Root 1 0 R /Info 3 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
			Write(info.fs,Encoding.ASCII.GetBytes(sb.ToString()));
			info.fs.Close();
		}

		// ---- objects and content
		private int AddObj(string body)
		{
			return AddObj(body,null,"");
		}

		private int AddObj(string head,byte[] data,string tail)
		{
			m_obj.Add(new PdfObj(m_obj.Count + 1,null));
			SetObj(m_obj.Count,head,data,tail);
			return m_obj.Count;
		}

		private void SetObj(int no,string body)
		{
			SetObj(no,body,null,"");
		}

		private void SetObj(int no,string head,byte[] data,string tail)
		{
			MemoryStream ms = new MemoryStream();
			Write(ms,Encoding.ASCII.GetBytes(head));
			if (data != null)
			{
				Write(ms,data);
			}
			Write(ms,Encoding.ASCII.GetBytes(tail));
			((PdfObj)m_obj[no - 1]).m_data = ms.ToArray();
		}

		private void Put(string s)
		{
			Write(m_page,Encoding.ASCII.GetBytes(s));
		}

		private static void Write(Stream s,byte[] b)
		{
			s.Write(b,0,b.Length);
		}

		private static string F(double d)
		{
			return d.ToString("0.###",CultureInfo.InvariantCulture);
		}

		private static string Rgb(PdfRGB c,string op)
		{
			return c == null ? "0 0 0" + op : F(c.r) + " " + F(c.g) + " " + F(c.b) + op;
		}

		/// <summary>
		/// A PDF text string: as it is when plain ASCII, else UTF-16 in hex.
		/// </summary>
		private static string PdfString(string s)
		{
			foreach (char c in s)
			{
				if (c > 126 || c < 32)
				{
					return "<FEFF" + BitConverter.ToString(Encoding.BigEndianUnicode.GetBytes(s)).Replace("-","") + ">";
				}
			}
			return "(" + s.Replace("\\","\\\\").Replace("(","\\(").Replace(")","\\)") + ")";
		}
	}
}
