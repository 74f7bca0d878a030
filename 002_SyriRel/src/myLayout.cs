namespace SyriRel
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Drawing;
	using System.IO;
	using System.Text;
	using System.Xml;
	using System.Windows.Forms;
	using EvsaVik;

	/// <summary>
	/// Lays out and shows text, images and boxes in layout units (a 2100 by 2970 page, 0.1 mm).
	/// LayoutForm shows a gazette page with it; OutPdfForm lays abstract sheets out with it and
	/// reads Pages to write the PDF. It follows EvsaVik's MemDraw (object types 0 text, 1 image,
	/// 5 box, MemDraw's text tags, drag selection, find and highlight) in records of its own,
	/// which carry what OutPdfForm reads.
	/// Text tags: br, sb (subscript), sp (superscript), u, han, and ref: "&lt;ref NAME.EXT&gt;" ...
	/// "&lt;/ref&gt;" links its characters to the file NAME.EXT (zuLink 2). Entities (&amp;...;)
	/// are not drawn. "図" followed by digits ("図１", "図　１２") is a figure link (zuLink 1).
	/// </summary>
	public class myLayout : System.Windows.Forms.UserControl
	{
		public delegate void myLayoutZuClick(object sender, MouseEventArgs e);
		public delegate void myLayoutZuOver(object sender, MouseEventArgs e);
		/// <summary>
		/// With ZuLink on, a click on a linked character raises ZuClick and moving onto another
		/// link raises ZuOver, each with the character's myLayoutRec as sender.
		/// </summary>
		public event myLayoutZuClick ZuClick;
		public event myLayoutZuOver ZuOver;

		public class SubDocInfo
		{
			public int Id = 0;
			public string ks = "";
			public string file = "";
		}
		/// <summary>
		/// An image of a document: m_Id is the disc's index, m_ino the image number, m_Pw/m_Ph its
		/// size in pixels, m_compress 6 for JPEG.
		/// </summary>
		public class SubDrawInfo
		{
			public int m_Id = 0;
			public string m_ks = "";
			public string m_file = "";
			public int m_ino = -1;
			public int m_compress = 0;
			public int m_Pw = -1;
			public int m_Ph = -1;
		}
		/// <summary>
		/// One character or image. m_ss is a boxed char, null for a line break, an Image
		/// (DrawImage) or a SubDrawInfo (SLayImage). m_stat bits: 1 sb, 2 sp, 4 underline, 8 han.
		/// zuLink 1 is a figure link (zuText "図1"), 2 a file link (zuText the file, a tab, the
		/// section).
		/// </summary>
		public class myLayoutRec
		{
			public object m_ss;
			public float m_x;
			public float m_y;
			public int m_w;
			public int m_h;
			public int m_stat = 0;
			public int m_drag = 0;
			public string m_colorname = "";
			public int zuLink = 0;
			public string zuText = "";
		}
		/// <summary>
		/// m_type 0 text, 1 images, 5 box; on MakePageLayout's pages text is type 6, with m_fs
		/// already reduced by m_cval.
		/// </summary>
		public class myLayoutObject
		{
			public List<myLayoutRec> Recs = new List<myLayoutRec>();
			public int m_type;
			public int m_x;
			public int m_y;
			public int m_w;
			public int m_h;
			public int m_fs = 0;
			public int m_fh = 0;
			public string m_fnt = "";

			/// <summary>
			/// An object of kind type (0 text, 1 image, 5 box, 6 text on a page) in the box x, y, w, h.
			/// </summary>
			public myLayoutObject(int type,int x,int y,int w,int h)
			{
				m_type = type;
				m_x = x;
				m_y = y;
				m_w = w;
				m_h = h;
			}
		}
		public class myLayoutPage
		{
			public List<myLayoutObject> Objects = new List<myLayoutObject>();
		}

		public List<myLayoutObject> m_objs = new List<myLayoutObject>();
		public List<myLayoutPage> Pages = new List<myLayoutPage>();
		public int m_layw = 2100;
		public int m_layh = 2970;
		public int m_dw = -1;
		public int m_dh = -1;
		public float m_cval = 0.8F;
		public string m_fnt = "ＭＳ 明朝";
		/// <summary>
		/// Columns of the next text: its box is split into m_nodan columns, one character apart.
		/// </summary>
		public int m_nodan = 0;
		/// <summary>
		/// Set from the licence check: false draws the "Sample" mark under the page.
		/// </summary>
		public bool m_Sample = false;
		/// <summary>
		/// Set by LayoutForm from the page shown; nothing here reads them.
		/// </summary>
		public bool m_AbjImage = false;
		public bool m_BijPage = false;
		public bool ZuLink = false;
		/// <summary>
		/// Wheel notch times WhellJump times the system's wheel lines, each line 50 units.
		/// </summary>
		public int WhellJump = 1;
		public float TopMargin = 0;
		public float LeftMargin = 0;

		private Hashtable m_grow = new Hashtable();
		private int m_laytop = -1;
		private int m_ao = -1;
		private int m_ar = -1;
		private bool m_dragged = false;
		private int m_fo = -1;
		private int m_fr = -1;
		private string m_overtext = "";

		public myLayout()
		{
			this.AutoScroll = true;
			this.DoubleBuffered = true;
			this.BackColor = Color.White;
		}

		public void ClearData()
		{
			m_objs.Clear();
			Pages.Clear();
			m_grow.Clear();
			m_laytop = -1;
			m_ao = -1;
			m_fo = -1;
			m_fr = -1;
			m_overtext = "";
			if (IsHandleCreated)
			{
				AutoScrollPosition = new Point(0,0);
			}
		}

		/// <summary>
		/// Type 0 sets the layout (page) size, 1 the displayed width and height of that page;
		/// without type 1 the page fills the control's width.
		/// </summary>
		public void SetLayout(int w,int h,int type)
		{
			if (type == 0)
			{
				m_layw = w;
				m_layh = h;
			}
			else if (type == 1)
			{
				m_dw = w;
				m_dh = h;
			}
			if (IsHandleCreated)
			{
				UpdateScroll();
			}
		}

		private float GetScale()
		{
			int dw = m_dw > 0 ? m_dw : ClientSize.Width;
			return (float)dw / m_layw;
		}
		private void UpdateScroll()
		{
			AutoScrollMinSize = new Size(0,(int)(m_layh * GetScale()));
		}
		private void AddObject(myLayoutObject o)
		{
			m_objs.Add(o);
			if (m_laytop < 0 || o.m_y < m_laytop)
			{
				m_laytop = o.m_y;
			}
		}
		private myLayoutObject NewText(int x,int y,int w,int h,int fs,int fh,string fnt)
		{
			myLayoutObject o = new myLayoutObject(0,x,y,w,h);
			o.m_fs = fs;
			o.m_fh = fh;
			o.m_fnt = fnt;
			return o;
		}
		/// <summary>
		/// Shift of the items laid out under item id: how far its box's bottom moved down.
		/// </summary>
		private int GetGrow(int id)
		{
			if (id >= 0 && m_grow.ContainsKey(id))
			{
				return (int)m_grow[id];
			}
			return 0;
		}
		private void SetGrow(int id,int grow)
		{
			if (id >= 0)
			{
				m_grow[id] = grow;
			}
		}

		public void DrawBox(int x,int y,int w,int h)
		{
			myLayoutObject o = new myLayoutObject(5,x,y,w,h);
			AddObject(o);
		}

		/// <summary>
		/// The image fills the box x, y, w, h; pw and ph are its size in pixels.
		/// </summary>
		public void DrawImage(MemoryStream ms,int pw,int ph,int x,int y,int w,int h,int fpos)
		{
			myLayoutObject o = new myLayoutObject(1,x,y,w,h);
			myLayoutRec rec = new myLayoutRec();
			rec.m_ss = Image.FromStream(ms);
			rec.m_x = x;
			rec.m_y = y;
			rec.m_w = w;
			rec.m_h = h;
			o.Recs.Add(rec);
			AddObject(o);
		}

		/// <summary>
		/// Text of a gazette page from (x, y): full-width characters fs wide, half-width fs/2,
		/// plus crb, lines fh apart, wrapped at the column width. With clip false, text past the
		/// box runs on below it; sdo is the section named by its file links.
		/// </summary>
		public void DrawText(string txt,int x,int y,int w,int h,int fs,int fh,int crb,int gkan,
			byte[] gaiji,byte[] gindex,int pver,bool clip,int fpos,string sdo)
		{
			myLayoutObject o = NewText(x,y,w,h,fs,fh,m_fnt);
			LayText(o,txt,crb,clip,false,false,0,sdo);
			AddObject(o);
		}

		public void SLayText(string txt,int x,int y,int w,int h,int fs,int fh,int crb,int gkan,
			byte[] gaiji,byte[] gindex,int pver,bool clip,int fpos,string fnt,int id,int exby)
		{
			SLayText(txt,x,y,w,h,fs,fh,crb,gkan,gaiji,gindex,pver,clip,fpos,fnt,id,exby,false,false,0);
		}
		/// <summary>
		/// A layout item's text. It moves down by as much as item exby's box grew. With clip,
		/// what does not fit the box is dropped; with expand the box grows downwards instead, and
		/// a line that would pass bottom (from its page's top) goes on at the layout's top on the
		/// next page. With wexpand lines break only where the text breaks them.
		/// </summary>
		public void SLayText(string txt,int x,int y,int w,int h,int fs,int fh,int crb,int gkan,
			byte[] gaiji,byte[] gindex,int pver,bool clip,int fpos,string fnt,int id,int exby,
			bool expand,bool wexpand,int bottom)
		{
			int sh = GetGrow(exby);
			y += sh;
			myLayoutObject o = NewText(x,y,w,h,fs,fh,fnt);
			int end = LayText(o,txt,crb,clip,expand,wexpand,bottom,"");
			AddObject(o);
			SetGrow(id,sh + Math.Max(0,end - (y + h)));
		}

		private myLayoutRec NewImageRec(SubDocInfo ssi,int ino,int pw,int ph,int x,int y,int w,int h)
		{
			SubDrawInfo sdi = new SubDrawInfo();
			sdi.m_Id = ssi.Id;
			sdi.m_ks = ssi.ks;
			sdi.m_file = ssi.file;
			sdi.m_ino = ino;
			sdi.m_Pw = pw;
			sdi.m_Ph = ph;
			myLayoutRec rec = new myLayoutRec();
			rec.m_ss = sdi;
			rec.m_x = x;
			rec.m_y = y;
			rec.m_w = w;
			rec.m_h = h;
			// Keeps the image's proportions inside the box: 400x100 pixels in 100x50 gives 100x25.
			if (pw > 0 && ph > 0)
			{
				if (w * ph > h * pw)
				{
					rec.m_w = h * pw / ph;
				}
				else
				{
					rec.m_h = w * ph / pw;
				}
			}
			return rec;
		}

		/// <summary>
		/// Image ino of the document ssi in the box x, y, w, h.
		/// </summary>
		public void SLayImage(SubDocInfo ssi,int x,int y,int w,int h,int pw,int ph,int fs,int fh,int gkan,
			int ino,string fnt,int id)
		{
			myLayoutObject o = new myLayoutObject(1,x,y,w,h);
			o.Recs.Add(NewImageRec(ssi,ino,pw,ph,x,y,w,h));
			AddObject(o);
		}
		/// <summary>
		/// The images of node (ImageInfo elements with Id, Title, Pw, Ph) in a grid of cols by
		/// rows cells, each with its title on a line of height fh above the image. Images beyond
		/// the grid are dropped, or with expand laid in further rows, as SLayText's lines.
		/// </summary>
		public void SLayImage(XmlNode node,SubDocInfo ssi,int x,int y,int w,int h,int cols,int rows,
			int fs,int fh,int crb,int gkan,int pver,bool clip,int fpos,string fnt,int id,int exby,
			bool expand,bool wexpand,int bottom)
		{
			int sh = GetGrow(exby);
			y += sh;
			if (cols < 1)
			{
				cols = 1;
			}
			if (rows < 1)
			{
				rows = 1;
			}
			int cw = w / cols;
			int ch = h / rows;
			int top = (m_laytop >= 0 && m_laytop < y) ? m_laytop : y;
			myLayoutObject o = new myLayoutObject(1,x,y,w,h);
			int cy = y;
			int end = y;
			XmlNodeList nl = node.SelectNodes("ImageInfo");
			for (int i = 0; i < nl.Count; i++)
			{
				if (i > 0 && i % cols == 0)
				{
					cy += ch;
					if (cy + ch > y + h)
					{
						if (!expand)
						{
							break;
						}
						int p = cy / m_layh;
						if (bottom > 0 && cy + ch > p * m_layh + bottom)
						{
							cy = (p + 1) * m_layh + top;
						}
					}
				}
				int cx = x + (i % cols) * cw;
				myLayoutObject t = NewText(cx,cy,cw - fs,fh,fs,fh,fnt);
				LayText(t,XmlUtil.GetInnerText(nl[i],"Title",""),crb,clip,false,false,0,"");
				AddObject(t);
				o.Recs.Add(NewImageRec(ssi,XmlUtil.GetInnerInt(nl[i],"Id",-1),XmlUtil.GetInnerInt(nl[i],"Pw",-1),
					XmlUtil.GetInnerInt(nl[i],"Ph",-1),cx,cy + fh,cw - fs,ch - fh));
				end = cy + ch;
			}
			AddObject(o);
			SetGrow(id,sh + Math.Max(0,end - (y + h)));
		}

		/// <summary>
		/// Where the next character of a text goes: column col of cols, colw wide.
		/// </summary>
		private class LayPos
		{
			public myLayoutObject o;
			public int cols;
			public int colw;
			public int col = 0;
			public int left;
			public int top;
			public int layh;
			public int bottom;
			public bool clip;
			public bool expand;
			public bool full = false;
			public float xx;
			public float yy;

			/// <summary>
			/// A line that does not fit the box goes to the next column's top; after the last
			/// column it is dropped (clip), runs on (expand, and at bottom to the next page), or
			/// runs on below the box.
			/// </summary>
			public void NewLine()
			{
				yy += o.m_fh;
				xx = left;
				if (yy + o.m_fh <= o.m_y + o.m_h)
				{
					return;
				}
				if (col < cols - 1)
				{
					col++;
					left = o.m_x + col * (colw + o.m_fs);
					xx = left;
					yy = o.m_y;
				}
				else if (expand)
				{
					int p = (int)yy / layh;
					if (bottom > 0 && yy + o.m_fh > p * layh + bottom)
					{
						yy = (p + 1) * layh + top;
					}
				}
				else if (clip)
				{
					full = true;
				}
			}
		}

		/// <summary>
		/// Lays txt out into o's records and returns the bottom of its last line.
		/// </summary>
		private int LayText(myLayoutObject o,string txt,int crb,bool clip,bool expand,bool wexpand,int bottom,string sdo)
		{
			LayPos lp = new LayPos();
			lp.o = o;
			lp.cols = m_nodan > 1 ? m_nodan : 1;
			lp.colw = (o.m_w - o.m_fs * (lp.cols - 1)) / lp.cols;
			lp.left = o.m_x;
			lp.top = (m_laytop >= 0 && m_laytop < o.m_y) ? m_laytop : o.m_y;
			lp.layh = m_layh;
			lp.bottom = bottom;
			lp.clip = clip;
			lp.expand = expand;
			lp.xx = o.m_x;
			lp.yy = o.m_y;

			string stag = "";
			string link = "";
			int gai = 0;
			int gai1 = 0;
			int stat = 0;
			char[] ss = txt.ToCharArray();
			for (int i = 0; i < ss.Length; i++)
			{
				char c = ss[i];
				bool brk = false;
				if (c == '\r')
				{
					continue;
				}
				if (gai == 1)
				{
					if (c != '>')
					{
						stag += c;
						continue;
					}
					gai = 0;
					string t = stag.ToLower();
					if (t == "br")
					{
						brk = true;
					}
					else if (t == "sb" || t == "sp" || t == "u" || t == "han")
					{
						stat |= t == "sb" ? 1 : t == "sp" ? 2 : t == "u" ? 4 : 8;
					}
					else if (t == "/sb" || t == "/sp" || t == "/u" || t == "/han")
					{
						stat &= ~(t == "/sb" ? 1 : t == "/sp" ? 2 : t == "/u" ? 4 : 8);
					}
					else if (t.StartsWith("ref "))
					{
						link = stag.Substring(4).Trim();
					}
					else if (t == "/ref")
					{
						link = "";
					}
					if (!brk)
					{
						continue;
					}
				}
				else if (c == '<')
				{
					gai = 1;
					stag = "";
					continue;
				}
				else if (gai1 == 1)
				{
					if (c == ';')
					{
						gai1 = 0;
					}
					continue;
				}
				else if (c == '&')
				{
					gai1 = 1;
					continue;
				}
				myLayoutRec rec = new myLayoutRec();
				if (brk || c == '\n')
				{
					if (!lp.full)
					{
						rec.m_x = lp.xx;
						rec.m_y = lp.yy;
						o.Recs.Add(rec);
					}
					lp.NewLine();
					continue;
				}
				// Half width below code 128 and for sb, sp and han, as MemDraw.
				int fw = (c < 128 || (stat & 11) != 0) ? o.m_fs / 2 : o.m_fs;
				if (!wexpand && lp.xx > lp.left && lp.xx + fw > lp.left + lp.colw)
				{
					lp.NewLine();
				}
				if (lp.full)
				{
					continue;
				}
				rec.m_ss = c;
				rec.m_x = lp.xx;
				rec.m_y = lp.yy;
				rec.m_w = fw;
				rec.m_h = o.m_fs;
				rec.m_stat = stat;
				if (link != "")
				{
					rec.zuLink = 2;
					rec.zuText = link + "\t" + sdo;
				}
				o.Recs.Add(rec);
				lp.xx += fw + crb;
			}
			SetZuLinks(o);
			return (int)lp.yy + o.m_fh;
		}

		/// <summary>
		/// Marks "図" with the digits after it (spaces between allowed) as a figure link whose
		/// zuText is the label LayoutForm gives its figures: "図　１２" gives "図12".
		/// </summary>
		private void SetZuLinks(myLayoutObject o)
		{
			StringUtil su = new StringUtil();
			List<myLayoutRec> cl = new List<myLayoutRec>();
			string s = GetChars(o,cl);
			int p = s.IndexOf('図');
			while (p >= 0)
			{
				int j = p + 1;
				while (j < s.Length && (s[j] == '　' || s[j] == ' '))
				{
					j++;
				}
				int d = j;
				while (j < s.Length && char.IsDigit(s[j]))
				{
					j++;
				}
				if (j > d)
				{
					string zu = su.ToHankakuZuban(s.Substring(p,j - p));
					for (int k = p; k < j; k++)
					{
						cl[k].zuLink = 1;
						cl[k].zuText = zu;
					}
				}
				p = s.IndexOf('図',p + 1);
			}
		}

		/// <summary>
		/// The characters of a text object, line breaks left out, with their records in cl.
		/// </summary>
		private string GetChars(myLayoutObject o,List<myLayoutRec> cl)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < o.Recs.Count; i++)
			{
				if (o.Recs[i].m_ss is char)
				{
					cl.Add(o.Recs[i]);
					sb.Append((char)o.Recs[i].m_ss);
				}
			}
			return sb.ToString();
		}

		private myLayoutPage GetPage(int p)
		{
			while (Pages.Count <= p)
			{
				Pages.Add(new myLayoutPage());
			}
			return Pages[p];
		}
		private myLayoutObject PageObject(myLayoutObject o,int p)
		{
			myLayoutObject po = new myLayoutObject(o.m_type == 0 ? 6 : o.m_type,o.m_x + (int)LeftMargin,o.m_y - p * m_layh + (int)TopMargin,o.m_w,o.m_h);
			po.m_fs = o.m_type == 0 ? (int)(o.m_fs * m_cval) : o.m_fs;
			po.m_fh = o.m_fh;
			po.m_fnt = o.m_fnt;
			GetPage(p).Objects.Add(po);
			return po;
		}
		/// <summary>
		/// Splits what was laid out into pages m_layh high: each page's objects and records get
		/// page coordinates moved by LeftMargin and TopMargin. Text becomes type 6, one object per
		/// text and page.
		/// </summary>
		public void MakePageLayout()
		{
			Pages.Clear();
			for (int i = 0; i < m_objs.Count; i++)
			{
				myLayoutObject o = m_objs[i];
				if (o.m_type == 5)
				{
					PageObject(o,Math.Max(0,o.m_y / m_layh));
					continue;
				}
				myLayoutObject po = null;
				int cp = -1;
				for (int j = 0; j < o.Recs.Count; j++)
				{
					myLayoutRec r = o.Recs[j];
					int p = Math.Max(0,(int)r.m_y / m_layh);
					if (p != cp)
					{
						po = PageObject(o,p);
						cp = p;
					}
					myLayoutRec pr = new myLayoutRec();
					pr.m_ss = r.m_ss;
					pr.m_x = r.m_x + LeftMargin;
					pr.m_y = r.m_y - p * m_layh + TopMargin;
					pr.m_w = r.m_w;
					pr.m_h = r.m_h;
					pr.m_stat = r.m_stat;
					pr.zuLink = r.zuLink;
					pr.zuText = r.zuText;
					po.Recs.Add(pr);
				}
			}
		}

		// ---- find, highlight and selection

		/// <summary>
		/// Selects the next match of moji after the one found last (flg 0), or the one before
		/// it (any other flg), and scrolls to it. Matches run across line breaks, not across
		/// texts. False when there is none; the selection then stays.
		/// </summary>
		public bool FindString(string moji,int flg)
		{
			if (moji == null || moji == "")
			{
				return false;
			}
			int n = m_objs.Count;
			int so = m_fo >= 0 ? m_fo : (flg == 0 ? 0 : n - 1);
			for (int i = so; 0 <= i && i < n; i += flg == 0 ? 1 : -1)
			{
				if (m_objs[i].m_type != 0)
				{
					continue;
				}
				List<myLayoutRec> cl = new List<myLayoutRec>();
				string s = GetChars(m_objs[i],cl);
				int p = -1;
				if (flg == 0)
				{
					int from = (i == m_fo) ? m_fr + 1 : 0;
					if (from <= s.Length)
					{
						p = s.IndexOf(moji,from,StringComparison.Ordinal);
					}
				}
				else
				{
					int from = (i == m_fo) ? Math.Min(s.Length - 1,m_fr + moji.Length - 2) : s.Length - 1;
					if (from >= 0)
					{
						p = s.LastIndexOf(moji,from,StringComparison.Ordinal);
					}
				}
				if (p >= 0)
				{
					ClearDrag();
					for (int k = p; k < p + moji.Length; k++)
					{
						cl[k].m_drag = 1;
					}
					m_fo = i;
					m_fr = p;
					if (IsHandleCreated)
					{
						AutoScrollPosition = new Point(0,(int)(cl[p].m_y * GetScale()) - ClientSize.Height / 3);
					}
					Invalidate();
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Every match of moji gets the named colour, on the inverse colour's ground, until
		/// ClearData; earlier calls' colours stay.
		/// </summary>
		public void HantenString(string moji,string colorname)
		{
			if (moji == null || moji == "")
			{
				return;
			}
			for (int i = 0; i < m_objs.Count; i++)
			{
				if (m_objs[i].m_type != 0)
				{
					continue;
				}
				List<myLayoutRec> cl = new List<myLayoutRec>();
				string s = GetChars(m_objs[i],cl);
				int p = s.IndexOf(moji,StringComparison.Ordinal);
				while (p >= 0)
				{
					for (int k = p; k < p + moji.Length; k++)
					{
						cl[k].m_colorname = colorname;
					}
					p = s.IndexOf(moji,p + 1,StringComparison.Ordinal);
				}
			}
			Invalidate();
		}

		/// <summary>
		/// The selected text, line breaks as CRLF, one CRLF between texts.
		/// </summary>
		public string Copy()
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < m_objs.Count; i++)
			{
				bool sel = false;
				for (int j = 0; j < m_objs[i].Recs.Count; j++)
				{
					myLayoutRec r = m_objs[i].Recs[j];
					if (r.m_drag != 1)
					{
						continue;
					}
					if (!sel && sb.Length > 0)
					{
						sb.Append("\r\n");
					}
					sel = true;
					sb.Append(r.m_ss == null ? "\r\n" : "" + r.m_ss);
				}
			}
			return sb.ToString();
		}

		public bool IsSelected()
		{
			for (int i = 0; i < m_objs.Count; i++)
			{
				for (int j = 0; j < m_objs[i].Recs.Count; j++)
				{
					if (m_objs[i].Recs[j].m_drag == 1)
					{
						return true;
					}
				}
			}
			return false;
		}

		private void ClearDrag()
		{
			for (int i = 0; i < m_objs.Count; i++)
			{
				for (int j = 0; j < m_objs[i].Recs.Count; j++)
				{
					m_objs[i].Recs[j].m_drag = 0;
				}
			}
		}

		/// <summary>
		/// Selects the text records from the drag's anchor to object o, record r, both included.
		/// </summary>
		private void SetDrag(int o,int r)
		{
			ClearDrag();
			int o1 = m_ao, r1 = m_ar, o2 = o, r2 = r;
			if (o2 < o1 || (o2 == o1 && r2 < r1))
			{
				o1 = o;
				r1 = r;
				o2 = m_ao;
				r2 = m_ar;
			}
			for (int i = o1; i <= o2; i++)
			{
				if (m_objs[i].m_type != 0)
				{
					continue;
				}
				int je = (i == o2) ? r2 : m_objs[i].Recs.Count - 1;
				for (int j = (i == o1) ? r1 : 0; j <= je; j++)
				{
					m_objs[i].Recs[j].m_drag = 1;
				}
			}
		}

		/// <summary>
		/// The character under the control's point px, py, with its object and record numbers.
		/// </summary>
		private myLayoutRec HitRec(int px,int py,out int oi,out int ri)
		{
			oi = -1;
			ri = -1;
			float s = GetScale();
			if (s <= 0)
			{
				return null;
			}
			float lx = (px - AutoScrollPosition.X) / s;
			float ly = (py - AutoScrollPosition.Y) / s;
			for (int i = 0; i < m_objs.Count; i++)
			{
				myLayoutObject o = m_objs[i];
				if (o.m_type != 0)
				{
					continue;
				}
				for (int j = 0; j < o.Recs.Count; j++)
				{
					myLayoutRec r = o.Recs[j];
					if (r.m_ss != null && r.m_x <= lx && lx < r.m_x + r.m_w && r.m_y <= ly && ly < r.m_y + o.m_fh)
					{
						oi = i;
						ri = j;
						return r;
					}
				}
			}
			return null;
		}

		// ---- the control

		protected override void OnMouseDown(MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				Focus();
				ClearDrag();
				m_dragged = false;
				HitRec(e.X,e.Y,out m_ao,out m_ar);
				Invalidate();
			}
			base.OnMouseDown(e);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			int o, r;
			myLayoutRec rec = HitRec(e.X,e.Y,out o,out r);
			if (e.Button == MouseButtons.Left)
			{
				if (rec != null && m_ao >= 0 && (m_dragged || o != m_ao || r != m_ar))
				{
					SetDrag(o,r);
					m_dragged = true;
					Invalidate();
				}
			}
			else if (ZuLink)
			{
				string zt = (rec != null && rec.zuLink != 0) ? rec.zuText : "";
				Cursor = zt != "" ? Cursors.Hand : Cursors.Default;
				if (zt != "" && zt != m_overtext && ZuOver != null)
				{
					ZuOver(rec,e);
				}
				m_overtext = zt;
			}
			base.OnMouseMove(e);
		}

		/// <summary>
		/// A click that selected nothing on a link raises ZuClick before the MouseUp event.
		/// </summary>
		protected override void OnMouseUp(MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left && !m_dragged && ZuLink)
			{
				int o, r;
				myLayoutRec rec = HitRec(e.X,e.Y,out o,out r);
				if (rec != null && rec.zuLink != 0 && ZuClick != null)
				{
					ZuClick(rec,e);
				}
			}
			base.OnMouseUp(e);
		}

		protected override void OnMouseWheel(MouseEventArgs e)
		{
			int dy = (int)(e.Delta * SystemInformation.MouseWheelScrollLines * WhellJump * 50 / 120 * GetScale());
			AutoScrollPosition = new Point(-AutoScrollPosition.X,-AutoScrollPosition.Y - dy);
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			UpdateScroll();
			Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			float s = GetScale();
			if (s <= 0)
			{
				return;
			}
			Graphics g = e.Graphics;
			g.TranslateTransform(AutoScrollPosition.X,AutoScrollPosition.Y);
			DrawPage(g,s);
		}

		/// <summary>
		/// Draws what is laid out on g, s device units to a layout unit (the screen, a printed page).
		/// </summary>
		public void DrawPage(Graphics g,float s)
		{
			if (!m_Sample && m_objs.Count > 0)
			{
				using (Font f = new Font(m_fnt,300 * m_cval * s))
				{
					g.DrawString("Sample",f,Brushes.LightGray,500 * s,200 * s);
				}
			}
			for (int i = 0; i < m_objs.Count; i++)
			{
				myLayoutObject o = m_objs[i];
				if (o.m_type == 0 && o.m_fs > 0)
				{
					PaintText(g,o,s);
				}
				else if (o.m_type == 1)
				{
					for (int j = 0; j < o.Recs.Count; j++)
					{
						myLayoutRec r = o.Recs[j];
						if (r.m_ss is Image)
						{
							g.DrawImage((Image)r.m_ss,r.m_x * s,r.m_y * s,r.m_w * s,r.m_h * s);
						}
					}
				}
				else if (o.m_type == 5)
				{
					g.DrawRectangle(Pens.Black,o.m_x * s,o.m_y * s,o.m_w * s,o.m_h * s);
				}
			}
		}

		/// <summary>
		/// Selected characters white on black; highlighted ones in their colour on its inverse
		/// (Red on cyan); links blue while ZuLink is on. The font is fs reduced by m_cval.
		/// </summary>
		private void PaintText(Graphics g,myLayoutObject o,float s)
		{
			float fs = o.m_fs * m_cval * s;
			Font fnt = new Font(o.m_fnt,fs);
			Font fsp = new Font(o.m_fnt,fs * 2 / 3f);
			for (int j = 0; j < o.Recs.Count; j++)
			{
				myLayoutRec r = o.Recs[j];
				if (r.m_ss == null)
				{
					continue;
				}
				float x = r.m_x * s;
				float y = r.m_y * s;
				Brush fg = Brushes.Black;
				if (r.m_drag == 1)
				{
					g.FillRectangle(Brushes.Black,x,y,r.m_w * s,o.m_fh * s);
					fg = Brushes.White;
				}
				else if (r.m_colorname != "")
				{
					Color fc = Color.FromName(r.m_colorname);
					g.FillRectangle(new SolidBrush(Color.FromArgb(fc.R ^ 255,fc.G ^ 255,fc.B ^ 255)),x,y,r.m_w * s,o.m_fh * s);
					fg = new SolidBrush(fc);
				}
				else if (r.zuLink != 0 && ZuLink)
				{
					fg = Brushes.Blue;
				}
				float ty = (r.m_stat & 1) != 0 ? (r.m_y + o.m_fs / 3) * s : y;
				g.DrawString("" + r.m_ss,(r.m_stat & 3) != 0 ? fsp : fnt,fg,x,ty);
				if ((r.m_stat & 4) != 0)
				{
					g.DrawLine(new Pen(fg),x,(r.m_y + o.m_fs) * s,x + r.m_w * s,(r.m_y + o.m_fs) * s);
				}
			}
			fnt.Dispose();
			fsp.Dispose();
		}
	}
}
