/*
 * Builds an in-memory list of drawn objects (laid-out text, images, boxes, list headers and
 * cells), paints them onto a Graphics, and answers hit tests, search, highlight, selection and
 * copy queries against the same objects. With m_drawtype 0 everything lives in the flat m_objs
 * list, and each text object holds one record per character with its position and width. With
 * m_drawtype 1, headers live in m_columns and cells in m_rows, nested as row, then column, then a
 * list of objects. Some positions are only assigned while painting: type 2 records and bounds, and
 * list cell m_x/m_y. Draw must therefore run before hit tests or searches that read them. Selected
 * characters are marked with m_drag on their records, which Draw, Copy, GetDragInfo and
 * GetCopyType read back.
 */
namespace EvsaVik
{
using System;

using System.IO;
using System.Collections;
using xdbrtlib;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

//****************************************************************
//  Mem Draw
//****************************************************************
public class MemDraw
{
	/// <summary>
	/// Cursor shared between calls to FindString: si is the object index and sj the record index
	/// where the next search resumes, while y and sdo describe the last match.
	/// </summary>
	public class MemDrawInfo
	{
		public int si =0;
		public int sj =0;
		public int y =0;
		public string sdo ="";
	}

	/// <summary>
	/// One drawn unit, normally a single character; for image objects it carries the decoded image
	/// instead.
	/// </summary>
	public class MemDrawRec
	{
		/// <summary>
		/// A one-character string for text, null for a line-break record in type 2 objects, or an
		/// Image for type 1 objects; every reader casts it according to the owning object's type.
		/// </summary>
		public object m_ss;
		public float m_x;
		public float m_y;
		/// <summary>
		/// 1 marks the record as selected; Draw paints it inverted, and Copy, GetDragInfo and
		/// GetCopyType collect it.
		/// </summary>
		public int m_drag =0;

		/// <summary>
		/// Advance width in layout units for text records; for image records, the target width.
		/// </summary>
		public int m_fs= 0;
		/// <summary>
		/// For image records this holds the scaled target height set by DrawImage, not a colour.
		/// </summary>
		public int m_color =0;
		/// <summary>
		/// Bit flags taken from markup: 1 for sb, 2 for sp, 4 for u (underline), 8 for han, and 16
		/// for a line-break record created by DrawDispText.
		/// </summary>
		public int m_stat =0;
		/// <summary>
		/// Named highlight colour; empty means no highlight. Draw resolves it with Color.FromName.
		/// </summary>
		public string m_colorname ="";
		/// <summary>
		/// Identifier written by SetColor alongside the colour; -1 until then.
		/// </summary>
		public int m_mid =-1;
	}
	/// <summary>
	/// One drawable object; m_type selects how Draw, hit tests and queries treat it: 0 laid-out
	/// text, 1 image, 2 flowing display text, 3 list cell, 4 column header, 5 box, 8 list image.
	/// </summary>
	public class MemDrawObj
	{
		/// <summary>
		/// Per-character records (or a single image record) in reading order; their index is added
		/// to m_fpos to give a source position.
		/// </summary>
		public ArrayList m_recs = new ArrayList();

		/// <summary>
		/// 1 marks a selected row; selection queries only look at column-0 cells.
		/// </summary>
		public int m_sel =0;
		public int m_x = 0;
		public int m_y = 0;
		public int m_w = 0;
		public int m_h = 0;
		public int m_type = -1;
		public int m_row = -1;
		public int m_col = -1;
		/// <summary>
		/// Font size for text objects; for type 8 objects it holds the image number passed to
		/// GetImageData.
		/// </summary>
		public int m_fs = -1;
		/// <summary>
		/// Line height used for record hit boxes, underline position and line advances.
		/// </summary>
		public int m_fh = -1;
		public string m_fnt;
		/// <summary>
		/// Bit 1 marks a header as pressed, which Draw paints gray.
		/// </summary>
		public int m_stat = 0;
		/// <summary>
		/// Nonzero hides the object in list mode; Draw skips it, but GetRowString can still read
		/// it.
		/// </summary>
		public int m_show =0;
		/// <summary>
		/// Key matched by GetMemDrawObj and reported by FindString.
		/// </summary>
		public string m_sdo ="";
		/// <summary>
		/// Full text of a list cell or header; for type 8 objects, the image file name.
		/// </summary>
		public string m_ss="";
		public RtObject m_remote = null;
		/// <summary>
		/// Offset of the first record within a source text; SetColor and GetDragInfo map between
		/// absolute positions and record indices with it.
		/// </summary>
		public int m_fpos =-1;
		/// <summary>
		/// Decoded list image, loaded on first paint; m_imgw and m_imgh come from the 8-byte header
		/// read by GetImageData.
		/// </summary>
		public Image m_image = null;
		public int m_imgw = 0;
		public int m_imgh = 0;
		/// <summary>
		/// Extra height added to m_rowh for the row this cell starts.
		/// </summary>
		public int m_addh = 0;

		/// <summary>
		/// Appends one record per character on a single line from x, advancing by fs/2 for codes
		/// below 128 and by fs otherwise. For example, one ASCII character and one wide character
		/// at x=0 with fs 20 give records at x=0 (width 10) and x=10 (width 20).
		/// </summary>
		public void	DrawText(string txt,int x,int y,int fs,int fh)
		{
			char[] strcd = txt.ToCharArray();
			for (int i=0;i<strcd.Length;i++)
			{
				if (strcd[i]<128) {
					MemDrawRec mdrec = new MemDrawRec();
					mdrec.m_ss = "" +strcd[i];
					mdrec.m_x = x;
					mdrec.m_fs = fs/2;
					x += fs/2;
					mdrec.m_y = y;
					m_recs.Add(mdrec);
				}
				else {
					MemDrawRec mdrec = new MemDrawRec();
					mdrec.m_ss = "" +strcd[i];
					mdrec.m_x = x;
					mdrec.m_fs = fs;
					x += fs;
					mdrec.m_y = y;
					m_recs.Add(mdrec);
				}
			}
		}
	}
	/// <summary>
	/// Result of GetDragInfo: sp is the absolute position (m_fpos plus record index) of the first
	/// selected record and len the length of the contiguous run; -1 means not set.
	/// </summary>
	public class DragInfo
	{
		public int sp = -1;
		public int len = -1;
	}

	/// <summary>
	/// Objects in layout mode, in insertion order. Draw, hit tests and SetDrawDrag's index ranges
	/// all depend on this order.
	/// </summary>
	public ArrayList m_objs = new ArrayList();
	/// <summary>
	/// Column headers in list mode, one per DrawListHead call; SetListWidth matches them to cells
	/// by position.
	/// </summary>
	public ArrayList m_columns = new ArrayList();
	/// <summary>
	/// Cells in list mode: each element is a list of columns, and each column is a list of objects
	/// stacked vertically in that cell.
	/// </summary>
	public ArrayList m_rows = new ArrayList();

	/// <summary>
	/// Layout coordinate extent; Draw scales type 0, 1 and 5 objects by m_dw/m_layw. For example,
	/// with m_dw 700 and m_layw 2100, a layout x of 300 is painted at 100.
	/// </summary>
	public int m_layw = 2100;
	public int m_layh = 3200;
	/// <summary>
	/// Drawing area size from SetLayout type 1; -1 until set, and reset by ClearData.
	/// </summary>
	public int m_dw = -1;
	public int m_dh = -1;
	/// <summary>
	/// Scroll offsets subtracted from positions in list drawing and hit tests.
	/// </summary>
	public int m_scrx = 0;
	public int m_scry = 0;
	/// <summary>
	/// Client size used for clearing backgrounds and for visibility tests.
	/// </summary>
	public int m_formw = 0;
	public int m_formh = 0;
	public int m_msx = -1;
	public int m_msy = -1;
	public RtObject m_remote = null;
	/// <summary>
	/// Anchor object and record index of a drag selection; GetDrawPos sets them, using -1 when
	/// nothing was hit.
	/// </summary>
	public int m_ono = 0;
	public int m_rno = 0;

	/// <summary>
	/// 0 selects the layout-mode path over m_objs and 1 the list path over m_columns/m_rows; most
	/// methods branch on it and do nothing for other values.
	/// </summary>
	public int m_drawtype = 0;
	public string m_colfnt = "ＭＳ 明朝";
	public int m_colfs = 10;
	public string m_fnt= "ＭＳ 明朝";
	public int m_fs= 10;
	public int m_rowh = 50;
	/// <summary>
	/// Factor applied to type 0 font sizes in Draw before scaling.
	/// </summary>
	public float m_cval = 0.8F;
	/// <summary>
	/// Header height; when -1, Draw measures "A" in the header font and adds 5, then keeps that
	/// value.
	/// </summary>
	public int m_colh = -1;
	/// <summary>
	/// Right edge of the widest header seen, used to size the gold selection band.
	/// </summary>
	public int m_colw = -1;
	/// <summary>
	/// Width of the row-header strip on the left in list mode; list columns are shifted right by
	/// this amount.
	/// </summary>
	public int m_roww = 20;


	public MemDraw()
	{
	}
	/// <summary>
	/// Resets only layout-mode state; m_columns, m_rows and the layout extent are kept. m_dw goes
	/// back to -1, so SetLayout type 1 needs calling again before Draw scales anything.
	/// </summary>
	public void ClearData()
	{
		m_objs.Clear();
		m_dw =-1;
		m_dh =-1;
		m_ono =0;
		m_rno =0;
		m_msx = -1;
		m_msy = -1;
	}

	/// <summary>
	/// The type chooses which pair is stored: 0 layout extent, 1 drawing size, 2 scroll offset, 3
	/// form size; any other value changes nothing.
	/// </summary>
	public void SetLayout(int w,int h,int type)
	{
		if (type == 0) {
			m_layw = w;
			m_layh = h;
		}
		else if (type == 1) {
			m_dw = w;
			m_dh = h;
		}
		else if (type == 2) {
			m_scrx = w;
			m_scry = h;
		}
		else if (type == 3) {
			m_formw = w;
			m_formh = h;
		}
	}

	/// <summary>
	/// Width in the same units as the record layout: fs for each code above 127 and fs/2 otherwise.
	/// For example, two ASCII characters plus one wide character with fs 10 give 5+5+10=20; an odd
	/// fs truncates, so fs 9 gives 4 per narrow character.
	/// </summary>
	public int GetStringLine(string line, int fs)
	{
		int sz = 0;
		char[] strcd = line.ToCharArray();
		foreach(char c in strcd)
		{
			if (c > 127) {
				sz += fs;
			}
			else {
				sz += fs/2;
			}
		}
		return sz;
	}

	/// <summary>
	/// Linear search of m_objs only; returns the first object whose m_sdo equals sdo, or null.
	/// </summary>
	public MemDrawObj GetMemDrawObj(string sdo)
	{
		for (int i=0;i<m_objs.Count;i++) {
			MemDrawObj mdobj = (MemDrawObj)m_objs[i];
			if (sdo == mdobj.m_sdo) {
				return mdobj;
			}
		}
		return null;
	}

	/// <summary>
	/// Header objects keep their text whole in m_ss, and list-mode Draw paints that string
	/// directly. The col value lets Draw restart the running x at column 0.
	/// </summary>
	public void DrawListHead(string txt,int col, int x,int y,int w,int h,int fs,string fnt)
	{
		MemDrawObj mdobj = new MemDrawObj();

		mdobj.m_type = 4;
		mdobj.m_fs = fs;
		mdobj.m_fnt = fnt;
		mdobj.m_fh = h;
		mdobj.m_x = x;
		mdobj.m_y = y;
		mdobj.m_w = w;
		mdobj.m_h = h;
		mdobj.m_col = col;
		mdobj.m_ss = txt;
		m_columns.Add(mdobj);

	}

	/// <summary>
	/// Placement ignores the numeric row and col beyond deciding whether they already exist: a new
	/// row or column is always appended at the end. Cells must therefore arrive in row order, then
	/// column order. For example, row 5 when only 2 rows exist becomes row index 2.
	/// </summary>
	public void DrawCheckBox(int row,int col, int x,int y,int w,int h,int fs,int fh, string fnt)
	{
		MemDrawObj mdobj = new MemDrawObj();

		mdobj.m_type = 3;
		mdobj.m_fs = fs;
		mdobj.m_fnt = fnt;
		mdobj.m_fh = fh;
		mdobj.m_x = x;
		mdobj.m_y = y;
		mdobj.m_w = w;
		mdobj.m_h = h;
		mdobj.m_row = row;
		mdobj.m_col = col;
		mdobj.m_ss = "";

		if (row < m_rows.Count) {
			ArrayList cols = (ArrayList)m_rows[row];
			if (col < cols.Count) {
				ArrayList recs = (ArrayList)cols[col];
				recs.Add(mdobj);
			}
			else {
				ArrayList recs1 = new ArrayList();
				recs1.Add(mdobj);
				cols.Add(recs1);
			}
		}
		else {
			ArrayList cols = new ArrayList();
			ArrayList recs1 = new ArrayList();
			recs1.Add(mdobj);
			cols.Add(recs1);
			m_rows.Add(cols);
		}
	}
	/// <summary>
	/// Same placement rule as DrawCheckBox. Repeated calls for an existing row and column stack
	/// objects in that cell, and Draw places each one below the height DrawTextBox returned for the
	/// previous ones.
	/// </summary>
	public void DrawListText(string txt, int row,int col, int x,int y,int w,int h,int fs,int fh,string fnt)
	{
		MemDrawObj mdobj = new MemDrawObj();

		mdobj.m_type = 3;
		mdobj.m_fs = fs;
		mdobj.m_fnt = fnt;
		mdobj.m_fh = fh;
		mdobj.m_x = x;
		mdobj.m_y = y;
		mdobj.m_w = w;
		mdobj.m_h = h;
		mdobj.m_row = row;
		mdobj.m_col = col;
		mdobj.m_ss = txt;

		if (row < m_rows.Count) {
			ArrayList cols = (ArrayList)m_rows[row];
			if (col < cols.Count) {
				ArrayList recs = (ArrayList)cols[col];
				recs.Add(mdobj);
			}
			else {
				ArrayList recs1 = new ArrayList();
				recs1.Add(mdobj);
				cols.Add(recs1);
			}
		}
		else {
			ArrayList cols = new ArrayList();
			ArrayList recs1 = new ArrayList();
			recs1.Add(mdobj);
			cols.Add(recs1);
			m_rows.Add(cols);
		}
	}
	/// <summary>
	/// Identical to DrawListText except m_show is 1, so Draw neither paints the object nor lets it
	/// advance the column position.
	/// </summary>
	public void DrawListHideText(string txt, int row,int col, int x,int y,int w,int h,int fs,int fh,string fnt)
	{
		MemDrawObj mdobj = new MemDrawObj();

		mdobj.m_type = 3;
		mdobj.m_fs = fs;
		mdobj.m_fnt = fnt;
		mdobj.m_fh = fh;
		mdobj.m_x = x;
		mdobj.m_y = y;
		mdobj.m_w = w;
		mdobj.m_h = h;
		mdobj.m_row = row;
		mdobj.m_col = col;
		mdobj.m_ss = txt;
		mdobj.m_show = 1;

		if (row < m_rows.Count) {
			ArrayList cols = (ArrayList)m_rows[row];
			if (col < cols.Count) {
				ArrayList recs = (ArrayList)cols[col];
				recs.Add(mdobj);
			}
			else {
				ArrayList recs1 = new ArrayList();
				recs1.Add(mdobj);
				cols.Add(recs1);
			}
		}
		else {
			ArrayList cols = new ArrayList();
			ArrayList recs1 = new ArrayList();
			recs1.Add(mdobj);
			cols.Add(recs1);
			m_rows.Add(cols);
		}
	}
	/// <summary>
	/// The image itself is not loaded here; Draw fetches it on first paint through this class's
	/// GetImageData, using m_ss as the file name and m_fs as the image number. The remote argument
	/// is only kept on the object.
	/// </summary>
	public void DrawListImage(RtObject remote, string txt, int ino, int row,int col, int x,int y,int w,int h)
	{
		MemDrawObj mdobj = new MemDrawObj();

		mdobj.m_type = 8;
		mdobj.m_fs = ino;
		mdobj.m_x = x;
		mdobj.m_y = y;
		mdobj.m_w = w;
		mdobj.m_h = h;
		mdobj.m_row = row;
		mdobj.m_col = col;
		mdobj.m_ss = txt;
		mdobj.m_remote = remote;

		if (row < m_rows.Count) {
			ArrayList cols = (ArrayList)m_rows[row];
			if (col < cols.Count) {
				ArrayList recs = (ArrayList)cols[col];
				recs.Add(mdobj);
			}
			else {
				ArrayList recs1 = new ArrayList();
				recs1.Add(mdobj);
				cols.Add(recs1);
			}
		}
		else {
			ArrayList cols = new ArrayList();
			ArrayList recs1 = new ArrayList();
			recs1.Add(mdobj);
			cols.Add(recs1);
			m_rows.Add(cols);
		}
	}

	/// <summary>
	/// Parses lightweight markup into type 2 records. &lt;tag&gt; sequences set or clear style
	/// flags, &amp;...; sequences are dropped, \r is skipped, and \n becomes a null record flagged
	/// 16. The x values written here are provisional: Draw reflows every type 2 record and
	/// overwrites m_x and m_y, which stay -1 until then.
	/// </summary>
	public void DrawDispText(string txt, int fs, int fh,int gkan,string fnt, string ssdo)
	{
		MemDrawObj mdobj = new MemDrawObj();

		mdobj.m_type = 2;
		mdobj.m_fs = fs;
		mdobj.m_fnt = fnt;
		mdobj.m_fh = fh;
		mdobj.m_x = 50;
		mdobj.m_sdo = ssdo;

		string stag ="";
		int gai =0;
		int xx =50;
		int zenk =0;
		int gai1=0;
		int sb =0;
		int sp =0;
		int under =0;
		int han =0;

		char[] ss = txt.ToCharArray();
		for (int i=0;i<ss.Length;i++) {
			// Carriage returns produce nothing, so CRLF and LF give the same single break record.
			if (ss[i] == '\r') continue;
			if (ss[i] == '\n') {
				MemDrawRec mdrec = new MemDrawRec();
				mdrec.m_ss = null;
				mdrec.m_x = -1;
				mdrec.m_y = -1;
				mdrec.m_stat = 16;
				mdobj.m_recs.Add(mdrec);
				xx = 50;
				zenk = 0;
				continue;
			}
			// A '<' starts tag capture; the characters up to '>' collect in stag and produce no
			// records. Unknown tag names, including br in this method, are ignored.
			if (ss[i] == '<') {
				gai = 1;
				stag = "";
			}
			else if (ss[i] == '>') {
				gai =0;
				if (stag.ToLower() =="sb") {
					sb =1;
				}
				else if (stag.ToLower() =="/sb") {
					sb =0;
				}
				else if (stag.ToLower() =="sp") {
					sp =1;
				}
				else if (stag.ToLower() =="/sp") {
					sp =0;
				}
				else if (stag.ToLower() =="u") {
					under = 1;
				}
				else if (stag.ToLower() =="/u") {
					under =0;
				}
				else if (stag.ToLower() =="han") {
					han =1;
				}
				else if (stag.ToLower() =="/han") {
					han =0;
				}
			}
			else if (ss[i] == '&') {
				gai1 =1;
			}
			else if (ss[i] == ';' && gai1 == 1) {
				gai1 =0;
			}
			else if (gai == 0) {
				if (gai1 == 0) {
					MemDrawRec mdrec = new MemDrawRec();
					mdrec.m_ss = "" +ss[i];

					// Half width applies to codes below 128, and also to any character inside sb,
					// sp or han; underline alone leaves the width unchanged.
					int han0 =0;
					if (ss[i] < 128) han0 =1;

					if (sb == 1) {
						mdrec.m_stat |= 1;
						han0 =1;
					}
					if (sp == 1) {
						mdrec.m_stat |= 2;
						han0 =1;
					}
					if (under == 1) {
						mdrec.m_stat |= 4;
					}
					if (han == 1) {
						mdrec.m_stat |= 8;
						han0 =1;
					}
					mdrec.m_x = xx;
					mdrec.m_y = -1;
					if (han0 ==1) {
						mdrec.m_fs = fs/2;
						xx += fs/2;
						zenk += fs/2;
					}
					else {
						mdrec.m_fs = fs;
						xx += fs;
						zenk += fs;
					}
					mdobj.m_recs.Add(mdrec);
				}
			}
			else {
				stag = stag +ss[i];
			}
		}
		m_objs.Add(mdobj);
	}

	/// <summary>
	/// Type 5 outline; Draw shifts its y by m_scry and then scales the whole rectangle from layout
	/// units.
	/// </summary>
	public void DrawBox(int x,int y, int w, int h)
	{
		MemDrawObj mdobj = new MemDrawObj();

		mdobj.m_type = 5;
		mdobj.m_x = x;
		mdobj.m_y = y;
		mdobj.m_w = w;
		mdobj.m_h = h;
		m_objs.Add(mdobj);
	}

	/// <summary>
	/// Lays out marked-up text at fixed layout positions from (x,y), handling the same tags as
	/// DrawDispText plus &lt;br&gt;; both &lt;br&gt; and \n move down by fh. The wrap counter zenk
	/// counts only fs/2 or fs per character, while xx also adds spacing of 4 or 8. For example,
	/// with fs 40 and w 100 the threshold is 200: five wide characters bring zenk to 200 (xx
	/// advanced 240), so the sixth starts a new line.
	/// </summary>
	public void DrawLayText(string txt,int x,int y,int w,int h,int fs,int fh,int crb,int gkan,
	                        byte[] gss,byte[] gss1,int pver, string fnt, int fpos)
	{
		MemDrawObj mdobj = new MemDrawObj();

		mdobj.m_type = 0;
		mdobj.m_fs = fs;
		mdobj.m_fnt = fnt;
		mdobj.m_fh = fh;
		mdobj.m_x = x;
		mdobj.m_y = y;
		mdobj.m_w = w;
		mdobj.m_h = h;
		mdobj.m_fpos = fpos;

		string stag ="";
		int gai =0;
		int xx =x;
		int yy =y;
		int zenk =0;
		int gai1=0;
		int sb =0;
		int sp =0;
		int under =0;
		int han =0;

		char[] ss = txt.ToCharArray();
		for (int i=0;i<ss.Length;i++) {
			if (ss[i] == '\r') continue;
			if (ss[i] == '\n') {
				yy+=fh;
				xx =x;
				zenk = 0;
				continue;
			}
			if (ss[i] == '<') {
				gai = 1;
				stag = "";
			}
			else if (ss[i] == '>') {
				gai =0;
				if (stag.ToLower() == "br") {
					yy +=fh;
					xx =x;
					zenk =0;
				}
				else if (stag.ToLower() =="sb") {
					sb =1;
				}
				else if (stag.ToLower() =="/sb") {
					sb =0;
				}
				else if (stag.ToLower() =="sp") {
					sp =1;
				}
				else if (stag.ToLower() =="/sp") {
					sp =0;
				}
				else if (stag.ToLower() =="u") {
					under =1;
				}
				else if (stag.ToLower() =="/u") {
					under =0;
				}
				else if (stag.ToLower() =="han") {
					han =1;
				}
				else if (stag.ToLower() =="/han") {
					han =0;
				}
			}
			else if (ss[i] == '&') {
				gai1 =1;
			}
			else if (ss[i] == ';' && gai1 == 1) {
				gai1 =0;
			}
			else if (gai == 0) {
				if (gai1 == 0) {
					// The wrap test runs before placing the character, so a line may end past w*2
					// by up to one character's width.
					if (zenk >= w*2) {
						yy +=fh;
						xx =x;
						zenk =0;
					}
					MemDrawRec mdrec = new MemDrawRec();
					mdrec.m_ss = "" +ss[i];

					int han0 =0;
					if (ss[i] < 128) han0 =1;

					if (sb == 1) {
						mdrec.m_stat |= 1;
						han0 =1;
					}
					if (sp == 1) {
						mdrec.m_stat |= 2;
						han0 =1;
					}
					if (under == 1) {
						mdrec.m_stat |= 4;
					}
					if (han == 1) {
						mdrec.m_stat |= 8;
						han0 =1;
					}
					mdrec.m_x = xx;
					mdrec.m_y = yy;
					if (han0 ==1) {
						mdrec.m_fs = fs/2;
						xx += fs/2 +4;
						zenk += fs/2;
					}
					else {
						mdrec.m_fs = fs;
						xx += fs +8;
						zenk += fs;
					}
					mdobj.m_recs.Add(mdrec);
				}
			}
			else {
				stag = stag +ss[i];
			}
		}
		m_objs.Add(mdobj);
	}

	/// <summary>
	/// Type 0 text with no markup and no wrapping; all characters go on one line via the inner
	/// DrawText, with no extra spacing.
	/// </summary>
	public void DrawText(string txt,int x,int y,int w,int h,int fs,int fh,
	                     string fnt)
	{
		MemDrawObj mdobj = new MemDrawObj();

		mdobj.m_type = 0;
		mdobj.m_fs = fs;
		mdobj.m_fnt = fnt;
		mdobj.m_fh = fh;
		mdobj.m_x = x;
		mdobj.m_y = y;
		mdobj.m_w = w;
		mdobj.m_h = h;
		mdobj.DrawText(txt,x,y,fs,fh);
		m_objs.Add(mdobj);
	}

	/// <summary>
	/// One type 1 object with a single record holding the decoded image. The record height keeps
	/// the source aspect ratio using integer math; for example, a 400x300 image at width 200 gives
	/// 300*200/400 = 150. An iw of 0 throws DivideByZeroException.
	/// </summary>
	public void DrawImage(MemoryStream ms, int iw,int ih, int x,int y,int w,int h,int fpos)
	{
		MemDrawObj mdobj = new MemDrawObj();

		mdobj.m_type = 1;
		mdobj.m_x = x;
		mdobj.m_y = y;
		mdobj.m_w = w;
		mdobj.m_h = h;
		mdobj.m_fpos = fpos;
		MemDrawRec mdrec = new MemDrawRec();
		mdrec.m_ss = Image.FromStream(ms);
		mdrec.m_x = x;
		mdrec.m_y = y;
		mdrec.m_fs = w;
		mdrec.m_color = ih*w/iw;
		mdobj.m_recs.Add(mdrec);

		m_objs.Add(mdobj);
	}

	/// <summary>
	/// Converts a layout value to paint units by dividing by 4; for example, 60 becomes 15 and 25
	/// becomes 6.25. Only val takes part in the result.
	/// </summary>
	public float ToFloat(int val,int dw,int lw)
	{
		float fval = val;
		fval = fval/4;
		return fval;
	}
	public float ToFloat(float val,int dw,int lw)
	{
		float fval = val;
		fval = fval/4;
		return fval;
	}
	/// <summary>
	/// Paints text character by character inside a w by h box. Each narrow character takes fs*4/5
	/// and each wide one fs*8/5; a tab acts as a line break, and a character that would pass w
	/// wraps. Drawing stops once the next line would exceed h. Returns the height used, i.e. the
	/// last line's top plus one line. For example, with fs 10 and w 20, narrow characters sit at 0
	/// and 8, and the third wraps because 16+8 &gt; 20.
	/// </summary>
	public int DrawTextBox(Graphics g,string txt, Font fnt,int fs,Brush brush, int x,int y,int w,int h)
	{
		Size sz = TextRenderer.MeasureText(g,"A",fnt);

		char[]	strcd = txt.ToCharArray();

		int tx = 0;
		int ty = 0;
		for (int i=0;i<strcd.Length;i++)
		{
			int mw=0;
			if (strcd[i] == '\t') {
				ty += sz.Height;
				tx = 0;
				if (ty + sz.Height > h) {
					return ty +sz.Height;
				}
				continue;
			}
			if (strcd[i] < 128) {
				mw = fs*4/5;
			}
			else { 
				mw = fs*8/5;
			}

			if (tx+mw > w) {
				ty += sz.Height;
				tx =0;
				if (ty + sz.Height > h) {
					return ty +sz.Height;
				}
			}
			g.DrawString(""+strcd[i],fnt,Brushes.Black,x+tx,y+ty);
			tx +=mw;
		}
		return ty+sz.Height;
	}

	/// <summary>
	/// Fetches image bytes from m_remote when set, otherwise through PatUtil. The first 8 bytes are
	/// read as width and height by ByteFunc.SubInt at offsets 0 and 4, and the returned stream
	/// covers only the bytes after them. When no data comes back the result is null and imgw/imgh
	/// keep their previous values.
	/// </summary>
	public MemoryStream GetImageData(PatReki pr, string fname, int ino, ref int imgw,ref int imgh)
	{
		MemoryStream ms= null;
		if (m_remote != null) {
			byte[] ba = m_remote.GetImageData(fname,ino);
			if (ba != null) {
				imgw = ByteFunc.SubInt(ba,0);
				imgh = ByteFunc.SubInt(ba,4);
				ms = new MemoryStream(ba,8,ba.Length-8);
			}
		}
		else {
			PatUtil pu = new PatUtil();
			byte[] ba =pu.GetImageData(pr,fname,ino);
			if (ba != null) {
				imgw = ByteFunc.SubInt(ba,0);
				imgh = ByteFunc.SubInt(ba,4);
				ms = new MemoryStream(ba,8,ba.Length-8);
			}
		}
		return ms;
	}

	/// <summary>
	/// Concatenates the text of cnt records starting at sp; a null record adds nothing. The caller
	/// must keep sp+cnt within m_recs, or the indexer throws.
	/// </summary>
	public string GetMoji(MemDrawObj mdobj,int sp,int cnt)
	{
		string s="";
		for (int j=sp;j<sp+cnt;j++) {
			MemDrawRec mdrec = (MemDrawRec)mdobj.m_recs[j];
			s = s+mdrec.m_ss;
		}
		return s;
	}

	/// <summary>
	/// Marks cnt records from sp as selected; bounds are the caller's responsibility, as in
	/// GetMoji.
	/// </summary>
	public void SetDrag(MemDrawObj mdobj,int sp, int cnt)
	{
		for (int j=sp;j<sp+cnt;j++) {
			MemDrawRec mdrec = (MemDrawRec)mdobj.m_recs[j];
			mdrec.m_drag =1;
		}
	}
	public void SetColorg(MemDrawObj mdobj,int sp, int cnt, string colorname)
	{
		for (int j=sp;j<sp+cnt;j++) {
			MemDrawRec mdrec = (MemDrawRec)mdobj.m_recs[j];
			mdrec.m_colorname = colorname;
		}
	}

	/// <summary>
	/// sp is an absolute source position. Each object whose m_fpos range contains sp gets up to len
	/// records coloured and tagged with id; the span is clipped at that object's end and does not
	/// continue into the next one. For example, with m_fpos 100, 50 records, sp 140 and len 20,
	/// records 40 to 49 change.
	/// </summary>
	public void SetColor(int sp, int len, string colorname, int id)
	{
		if (m_drawtype ==0) {
			for (int i=0;i<m_objs.Count;i++) {
				MemDrawObj mdobj = (MemDrawObj)m_objs[i];
				if (mdobj.m_fpos <= sp && sp < mdobj.m_fpos + mdobj.m_recs.Count) {
					for (int j=sp-mdobj.m_fpos;j<sp-mdobj.m_fpos+len;j++) {
						if (j >= mdobj.m_recs.Count) break;
						MemDrawRec mdrec = (MemDrawRec)mdobj.m_recs[j];
						mdrec.m_colorname = colorname;
						mdrec.m_mid = id;
					}
				}
			}
		}
	}

	//  HantenString
	//----------------------------------------------------------------
	public void HantenString(string moji,string colorname)
	{
		// Highlights every occurrence of moji inside type 2 objects, overlapping ones included;
		// matches never span two objects.
		if (m_drawtype ==0) {
			char[] strcd = moji.ToCharArray();
			for (int i=0;i<m_objs.Count;i++) {
				MemDrawObj mdobj = (MemDrawObj)m_objs[i];
				if (mdobj.m_type != 2) continue;

				for (int j=0;j<=mdobj.m_recs.Count-strcd.Length;j++) {
					string s1 =GetMoji(mdobj,j,strcd.Length);
					if (moji == s1) {
						SetColorg(mdobj,j,strcd.Length,colorname);
					}
				}
			}
		}
	}
	/// <summary>
	/// Removes highlight colours from type 2 records only; records of other types keep theirs.
	/// </summary>
	public void HantenClear()
	{
		if (m_drawtype ==0) {
			for (int i=0;i<m_objs.Count;i++) {
				MemDrawObj mdobj = (MemDrawObj)m_objs[i];
				if (mdobj.m_type != 2) continue;
				for (int j=0;j<mdobj.m_recs.Count;j++) {
					MemDrawRec mdrec = (MemDrawRec)mdobj.m_recs[j];
					mdrec.m_colorname = "";
				}
			}
		}
	}

	/// <summary>
	/// Resumes from mdi.si and mdi.sj, where sj applies only to the first object scanned and later
	/// objects start at 0. On a match it marks the characters as selected, moves sj past the match
	/// (a match at 5 of length 3 sets sj to 8), records the object's key and the first character's
	/// y, and returns the same mdi. Returns null when nothing more is found. The y comes from
	/// Draw's reflow, so Draw must have run.
	/// </summary>
	public MemDrawInfo FindString(string moji, MemDrawInfo mdi)
	{
		if (m_drawtype ==0) {
			char[] strcd = moji.ToCharArray();
			int sj = mdi.sj;
			for (int i=mdi.si;i<m_objs.Count;i++) {
				MemDrawObj mdobj = (MemDrawObj)m_objs[i];
				if (mdobj.m_type != 2) continue;

				for (int j=sj;j<=mdobj.m_recs.Count-strcd.Length;j++) {
					string s1 =GetMoji(mdobj,j,strcd.Length);
					if (moji == s1) {
						SetDrag(mdobj,j,strcd.Length);
						mdi.si =i;
						mdi.sj =j+strcd.Length;
						mdi.sdo = mdobj.m_sdo;
						MemDrawRec mdrec = (MemDrawRec)mdobj.m_recs[j];
						mdi.y = (int)mdrec.m_y;

						return mdi;
					}
				}
				sj =0;
			}
			return null;
		}
		return null;
	}

	/// <summary>
	/// Paints the current mode. Layout mode returns the y of the last flowing-text line, and list
	/// mode returns 0. editrow limits list repainting to the listed row indices when non-empty, and
	/// a nonzero editcolumn skips the cell pass entirely.
	/// </summary>
	public float Draw(Graphics g,ArrayList editrow ,int editcolumn, TextBox tbox1, TextBox tbox2)
	{
		int i0;
		int i,j;

		if (m_drawtype == 0) {
			if (tbox1 != null) {
				tbox1.Text = "";
				tbox2.Text = "";
			}
			// x0/y0 carry the flowing-text position across all type 2 objects; mw is the running x
			// of list cells and headers; mh is the bottom of the last visible row, below which the
			// form is cleared.
			float x0 =10;
			float y0 =10;
			int mw=0;
			int mh=m_formh;
			for (i0 =0;i0<m_objs.Count;i0++)
			{
				MemDrawObj mdobj = (MemDrawObj)m_objs[i0];
				if (mdobj.m_type == 0) {
					// Font size in paint units: for example, 40*0.8*700/2100 ≈ 10.67, computed in
					// float so no truncation occurs.
					float fs = mdobj.m_fs*m_cval*m_dw/m_layw;
					Font fnt = new Font(new FontFamily(mdobj.m_fnt),fs);
					for (j=0;j<mdobj.m_recs.Count;j++)
					{
						MemDrawRec mdrec = (MemDrawRec)mdobj.m_recs[j];
						// Selected characters get a black cell and white glyph. The background is
						// offset 5 units right and widened by 9 in layout units before scaling.
						if (mdrec.m_drag == 1) {
							if ((mdrec.m_stat &1)==1) {
								g.FillRectangle(Brushes.Black,(mdrec.m_x+5)*m_dw/m_layw,mdrec.m_y*m_dw/m_layw,(mdrec.m_fs+9)*m_dw/m_layw,mdobj.m_fh*m_dw/m_layw);
								g.DrawString((string)mdrec.m_ss,fnt,Brushes.White,new PointF(mdrec.m_x*m_dw/m_layw,mdrec.m_y*m_dw/m_layw));
							}
							else if ((mdrec.m_stat &2)==2) {
								g.FillRectangle(Brushes.Black,(mdrec.m_x+5)*m_dw/m_layw,mdrec.m_y*m_dw/m_layw,(mdrec.m_fs+9)*m_dw/m_layw,mdobj.m_fh*m_dw/m_layw);
								// sp text is drawn at two-thirds of the font size.
								Font fnt1 = new Font(new FontFamily(mdobj.m_fnt),(float)(fs*2/3f));
								g.DrawString((string)mdrec.m_ss,fnt1,Brushes.White,new PointF(mdrec.m_x*m_dw/m_layw,mdrec.m_y*m_dw/m_layw));
							}
							else if ((mdrec.m_stat &8)==8) {
								g.FillRectangle(Brushes.Black,(mdrec.m_x+5)*m_dw/m_layw,mdrec.m_y*m_dw/m_layw,(mdrec.m_fs+9)*m_dw/m_layw,mdobj.m_fh*m_dw/m_layw);
								g.DrawString((string)mdrec.m_ss,fnt,Brushes.White,new PointF(mdrec.m_x*m_dw/m_layw,mdrec.m_y*m_dw/m_layw));
							}
							else {
								g.FillRectangle(Brushes.Black,(mdrec.m_x+5)*m_dw/m_layw,mdrec.m_y*m_dw/m_layw,(mdrec.m_fs+9)*m_dw/m_layw,mdobj.m_fh*m_dw/m_layw);
								g.DrawString((string)mdrec.m_ss,fnt,Brushes.White,new PointF(mdrec.m_x*m_dw/m_layw,mdrec.m_y*m_dw/m_layw));
							}
						}
						else if (mdrec.m_colorname != "") {
							// The background is the RGB inverse of the named colour; for example,
							// Red (255,0,0) gives (0,255,255). sb characters here and in the plain
							// branch are drawn shifted down by half their width.
							Color fcolor = Color.FromName(mdrec.m_colorname);
							Color fcolor1 = Color.FromArgb(fcolor.R ^ 255,fcolor.G^ 255,fcolor.B ^ 255);
							g.FillRectangle(new SolidBrush(fcolor1),(mdrec.m_x+9)*m_dw/m_layw,mdrec.m_y*m_dw/m_layw,(mdrec.m_fs+9)*m_dw/m_layw,mdobj.m_fh*m_dw/m_layw);
							if ((mdrec.m_stat &1)==1) {
								g.DrawString((string)mdrec.m_ss,fnt,new SolidBrush(fcolor),new PointF(mdrec.m_x*m_dw/m_layw,(mdrec.m_y+mdrec.m_fs/2)*m_dw/m_layw));
							}
							else if ((mdrec.m_stat &2)==2) {
								Font fnt1 = new Font(new FontFamily(mdobj.m_fnt),(float)(fs*2/3f));
								g.DrawString((string)mdrec.m_ss,fnt1,new SolidBrush(fcolor),new PointF(mdrec.m_x*m_dw/m_layw,mdrec.m_y*m_dw/m_layw));
							}
							else if ((mdrec.m_stat &8)==8) {
								g.DrawString((string)mdrec.m_ss,fnt,new SolidBrush(fcolor),new PointF(mdrec.m_x*m_dw/m_layw,mdrec.m_y*m_dw/m_layw));
							}
							else {
								g.DrawString((string)mdrec.m_ss,fnt,new SolidBrush(fcolor),new PointF(mdrec.m_x*m_dw/m_layw,mdrec.m_y*m_dw/m_layw));
							}
							// The underline runs across the record width at the bottom of the line
							// height fh.
							if ((mdrec.m_stat &4)==4) {
								g.DrawLine(new Pen(new SolidBrush(fcolor)),mdrec.m_x*m_dw/m_layw,(mdrec.m_y+mdobj.m_fh)*m_dw/m_layw,(mdrec.m_x+mdrec.m_fs)*m_dw/m_layw,(mdrec.m_y+mdobj.m_fh)*m_dw/m_layw);
							}
						}
						else {
							if ((mdrec.m_stat &1)==1) {
								g.DrawString((string)mdrec.m_ss,fnt,Brushes.Black,new PointF(mdrec.m_x*m_dw/m_layw,(mdrec.m_y+mdrec.m_fs/2)*m_dw/m_layw));
							}
							else if ((mdrec.m_stat &2)==2) {
								Font fnt1 = new Font(new FontFamily(mdobj.m_fnt),(float)(fs*2/3f));
								g.DrawString((string)mdrec.m_ss,fnt1,Brushes.Black,new PointF(mdrec.m_x*m_dw/m_layw,mdrec.m_y*m_dw/m_layw));
							}
							else if ((mdrec.m_stat &8)==8) {
								g.DrawString((string)mdrec.m_ss,fnt,Brushes.Black,new PointF(mdrec.m_x*m_dw/m_layw,mdrec.m_y*m_dw/m_layw));
							}
							else {
								g.DrawString((string)mdrec.m_ss,fnt,Brushes.Black,new PointF(mdrec.m_x*m_dw/m_layw,mdrec.m_y*m_dw/m_layw));
							}
							if ((mdrec.m_stat &4)==4) {
								g.DrawLine(new Pen(Brushes.Black),mdrec.m_x*m_dw/m_layw,(mdrec.m_y+mdobj.m_fh)*m_dw/m_layw,(mdrec.m_x+mdrec.m_fs)*m_dw/m_layw,(mdrec.m_y+mdobj.m_fh)*m_dw/m_layw);
							}

						}
					}
					fnt.Dispose();
				}
				else if (mdobj.m_type == 1) {
					for (j=0;j<mdobj.m_recs.Count;j++)
					{
						MemDrawRec mdrec = (MemDrawRec)mdobj.m_recs[j];
						if (mdrec.m_drag == 1) {
							// Selected images swap exact white and black pixels through a ColorMap
							// remap table; other colours are drawn unchanged.
							ColorMap[] remapTable = {
								new ColorMap(),
								new ColorMap(),};
							remapTable[0].OldColor = Color.White;
							remapTable[0].NewColor = Color.Black;
							remapTable[1].OldColor = Color.Black;
							remapTable[1].NewColor = Color.White;
							
							ImageAttributes imageAttributes = new ImageAttributes();
							imageAttributes.SetRemapTable(remapTable);

							Image img = (Image)mdrec.m_ss;
							g.DrawImage(img, new Rectangle(Convert.ToInt32(mdrec.m_x*m_dw/m_layw),Convert.ToInt32(mdrec.m_y*m_dw/m_layw),Convert.ToInt32(mdrec.m_fs*m_dw/m_layw),Convert.ToInt32(mdrec.m_color*m_dw/m_layw)),0,0, img.Width,img.Height,GraphicsUnit.Pixel,imageAttributes);
						}
						else {
							g.DrawImage((Image)mdrec.m_ss,new Rectangle(Convert.ToInt32(mdrec.m_x*m_dw/m_layw),Convert.ToInt32(mdrec.m_y*m_dw/m_layw),Convert.ToInt32(mdrec.m_fs*m_dw/m_layw),Convert.ToInt32(mdrec.m_color*m_dw/m_layw)));
						}
					}
				}
				else if (mdobj.m_type == 2) {
					// Type 2 text is reflowed on every paint in paint units: narrow characters
					// advance 6.25, wide ones 15, and lines are 15 apart. A line wraps once x0
					// passes m_dw-50. The object's bounds and each record's m_x/m_y are rewritten
					// here, and hit testing relies on them.
					mdobj.m_x = (int)x0;
					mdobj.m_y = (int)y0;
					mdobj.m_w = m_dw;
					float fs = ToFloat(m_fs,m_dw,m_layw);
					Font fnt = new Font(new FontFamily(m_fnt),fs);

					for (j=0;j<mdobj.m_recs.Count;j++)
					{
						MemDrawRec mdrec = (MemDrawRec)mdobj.m_recs[j];
						if (mdrec.m_ss != null) {
							if (x0 > m_dw-50) {
								x0 =10;
								y0 +=ToFloat(60,m_dw,m_layw);
							}
							string s1 = (string)mdrec.m_ss;
							mdrec.m_x = x0;
							mdrec.m_y = y0;
							float fw = 0;
							if (s1[0]<128) {
								fw = ToFloat(25,m_dw,m_layw);
							}
							else {
								fw = ToFloat(60,m_dw,m_layw);
							}
							// Positions are computed for every record, but only those whose line
							// lies within the scrolled window are painted.
							if (y0 > -m_scry && y0 <m_formh-m_scry) {
								if (mdrec.m_drag == 1) {
									g.FillRectangle(Brushes.Black,x0,y0,fw+1,15);
									g.DrawString(s1,fnt,Brushes.White,new PointF(x0,y0));
								}
								else if (mdrec.m_colorname != "") {
									Font fnt1 = new Font(new FontFamily(m_fnt),fs,FontStyle.Bold);
									Color fcolor = Color.FromName(mdrec.m_colorname);
									Color fcolor1 = Color.FromArgb(fcolor.R ^ 255,fcolor.G^ 255,fcolor.B ^ 255);
									g.FillRectangle(new SolidBrush(fcolor1),x0,y0,fw+1,15);
									g.DrawString(s1,fnt1,new SolidBrush(fcolor),new PointF(x0,y0));
									fnt1.Dispose();
								}
								else {
									g.DrawString(s1,fnt,Brushes.Black,new PointF(x0,y0));
								}
							}
							x0 += fw;
						}
						else {
							x0 =10;
							y0 +=ToFloat(60,m_dw,m_layw);
						}
					}
					// The object height runs from its top to the current line, plus one line and
					// 20 more.
					mdobj.m_h = (int)y0-mdobj.m_y +(int)ToFloat(60,m_dw,m_layw) +20;
					fnt.Dispose();
				}
				else if (mdobj.m_type ==3) {
					// Layout-mode cells: rows scrolled above the view only clear a strip under the
					// header, and only once per row via column 0.
					if (mdobj.m_y < m_scry) {
						if (mdobj.m_col ==0) {
							g.FillRectangle(Brushes.White,0,m_colh,m_formw,mdobj.m_h);
						}
					}
					else if (mdobj.m_y >= m_scry && mdobj.m_y < m_scry+m_formh) {
						// Column 0 restarts the running x, so cells must follow each other in
						// column order within m_objs.
						if (mdobj.m_col ==0) {
							mw =0;
						}
						mdobj.m_x = mw;
						int x = mdobj.m_x;
						int y = mdobj.m_y;

						if (mdobj.m_col ==0) {
							if (mdobj.m_sel ==0) {
								g.FillRectangle(Brushes.White,0,mdobj.m_y-m_scry+m_colh,m_formw,mdobj.m_h);
							}
							else {
								g.FillRectangle(Brushes.Gold,0,mdobj.m_y-m_scry+m_colh,m_colw,mdobj.m_h);
							}
							mh = mdobj.m_y-m_scry+m_colh+mdobj.m_h;
						}
						Font fnt = new Font(new FontFamily(mdobj.m_fnt),mdobj.m_fs);
						for(j=0;j<mdobj.m_recs.Count;j++)
						{
							MemDrawRec mdrec = (MemDrawRec)mdobj.m_recs[j];
							if (mdrec.m_ss != null) {
								string s1 = (string)mdrec.m_ss;
								int fw =0;
								// Characters wrap within the cell width, and lines step by fh*3/2.
								if (s1[0]<128) {
									fw = mdobj.m_fs*4/5;
								}
								else {
									fw = mdobj.m_fs*8/5;
								}
								if (x-mdobj.m_x+fw >= mdobj.m_w) {
									x = mdobj.m_x;
									y += mdobj.m_fh*3/2;
								}
								mdrec.m_x = x;
								mdrec.m_y = y;
								// Only lines that stay within 50 units of the cell top are
								// painted. For example, with fh 20 the step is 30: the first line
								// fits (30 ≤ 50), and the second (60) is clipped.
								if (mdrec.m_y - mdobj.m_y + mdobj.m_fh*3/2 <= 50) {
									g.DrawString((string)mdrec.m_ss,fnt,Brushes.Black,mdrec.m_x-m_scrx,mdrec.m_y-m_scry+m_colh);
								}
								x += fw;
							}
							else {
								y += mdobj.m_fh*3/2;
								x = mdobj.m_x;
							}
						}
						// The four points draw the left, bottom and right edges; the top edge
						// comes from the cell or header above.
						Point[] pts = new Point[4];
						pts[0] = new Point(mdobj.m_x-m_scrx,mdobj.m_y+m_colh-m_scry);
						pts[1] = new Point(mdobj.m_x-m_scrx,mdobj.m_y+mdobj.m_h+m_colh-1-m_scry);
						pts[2] = new Point(mdobj.m_x+mdobj.m_w-m_scrx,mdobj.m_y+mdobj.m_h+m_colh-1-m_scry);
						pts[3] = new Point(mdobj.m_x+mdobj.m_w-m_scrx,mdobj.m_y+m_colh-m_scry);
						g.DrawLines(new Pen(Brushes.Black),pts);
						fnt.Dispose();
						mw +=mdobj.m_w;
					}
				}
				else if (mdobj.m_type ==4) {
					// Header height is measured once and kept in m_colh.
					Font fnt = new Font(new FontFamily(mdobj.m_fnt),mdobj.m_fs);
					
					if (m_colh == -1) {
						Size sz = TextRenderer.MeasureText(g,"A",fnt);
						m_colh = sz.Height+5;
					}
					if (mdobj.m_col ==0) {
						g.FillRectangle(Brushes.White,0,0,m_formw,m_colh);
					}
					// m_colw grows with the header's x from before this paint reassigns it from
					// the running total.
					if (mdobj.m_x + mdobj.m_w > m_colw) {
						m_colw = mdobj.m_x + mdobj.m_w;
					}
					// A pressed header is filled gray; others get WhiteSmoke with a 2-pixel
					// border. Either way the running x advances by the header width.
					if ((mdobj.m_stat &1)==1) {
						if (mdobj.m_col ==0) {
							mw =0;
						}
						mdobj.m_x = mw;
						g.FillRectangle(Brushes.Gray,mdobj.m_x-m_scrx,mdobj.m_y,mdobj.m_w,m_colh);
						for(j=0;j<mdobj.m_recs.Count;j++)
						{
							MemDrawRec mdrec = (MemDrawRec)mdobj.m_recs[j];
							g.DrawString((string)mdrec.m_ss,fnt,Brushes.Black,mdobj.m_x+mdrec.m_x-m_scrx,mdrec.m_y+2f);
						}
						mw +=mdobj.m_w;
					}
					else {
						mdobj.m_x = mw;
						g.FillRectangle(Brushes.WhiteSmoke,mdobj.m_x-m_scrx,mdobj.m_y,mdobj.m_w-1,m_colh);
						g.DrawRectangle(new Pen(Brushes.Black,2),mdobj.m_x-m_scrx,mdobj.m_y,mdobj.m_w,m_colh);
						for(j=0;j<mdobj.m_recs.Count;j++)
						{
							MemDrawRec mdrec = (MemDrawRec)mdobj.m_recs[j];
							g.DrawString((string)mdrec.m_ss,fnt,Brushes.Black,mdobj.m_x+mdrec.m_x-m_scrx,mdrec.m_y+2f);
						}
						mw +=mdobj.m_w;
					}
					fnt.Dispose();
				}
				else if (mdobj.m_type == 5) {
					g.DrawRectangle(new Pen(Brushes.Black),mdobj.m_x*m_dw/m_layw,(mdobj.m_y-m_scry)*m_dw/m_layw,mdobj.m_w*m_dw/m_layw,mdobj.m_h*m_dw/m_layw);
				}

			}
			// Clears from the bottom of the last visible row to the form bottom, so rows removed
			// since the last paint disappear.
			if (mh < m_formh) {
				g.FillRectangle(Brushes.White,0,mh,m_formw,m_formh-mh);
			}
			return y0;
		}
		else if (m_drawtype == 1) {
			// List mode: mw0 is the running column x, and mh1 the top of the current row in
			// content coordinates.
			int mw0=0;
			int mh1=0;
			Font fnt1 = new Font(new FontFamily(m_colfnt),m_colfs);
			Size sz = TextRenderer.MeasureText(g,"A",fnt1);
			if (m_colh == -1) {
				m_colh = sz.Height+5;
			}
			// Corner cell above the row-header strip.
			g.FillRectangle(Brushes.Gray,0,0,m_roww,m_colh);
			g.DrawRectangle(new Pen(Brushes.Black,1),0,0,m_roww,m_colh-1);
			// m_colw is rebuilt on every list paint from the visible headers.
			m_colw = 0;
			for(i=0;i<m_columns.Count;i++)
			{
				MemDrawObj mdobj = (MemDrawObj)m_columns[i];
				// Hidden headers are skipped entirely and do not advance mw0; zero-width ones
				// advance nothing and are not painted.
				if (mdobj.m_show ==0) {
					if (mdobj.m_col ==0) {
						g.FillRectangle(Brushes.White,0,0,m_formw,m_colh);
					}

					if (mdobj.m_x + mdobj.m_w > m_colw) {
						m_colw = mdobj.m_x + mdobj.m_w;
					}
					if ((mdobj.m_stat &1)==1) {
						if (mdobj.m_col ==0) {
							mw0 =0;
						}
						mdobj.m_x = mw0;
						if (mdobj.m_w > 0) {
							g.FillRectangle(Brushes.Gray,mdobj.m_x-m_scrx+m_roww,mdobj.m_y,mdobj.m_w,m_colh);
							g.DrawString(mdobj.m_ss,fnt1,Brushes.Black,mdobj.m_x-m_scrx+m_roww,mdobj.m_y+2);
						}
						mw0 +=mdobj.m_w;
					}
					else {
						mdobj.m_x = mw0;
						if (mdobj.m_w > 0) {
							g.FillRectangle(Brushes.WhiteSmoke,mdobj.m_x-m_scrx+m_roww,mdobj.m_y,mdobj.m_w-1,m_colh);
							g.DrawRectangle(new Pen(Brushes.Black,1),mdobj.m_x-m_scrx+m_roww,mdobj.m_y,mdobj.m_w,m_colh-1);
							g.DrawString(mdobj.m_ss,fnt1,Brushes.Black,mdobj.m_x-m_scrx+m_roww,mdobj.m_y+2);
						}
						mw0 +=mdobj.m_w;
					}
				}
			}
			fnt1.Dispose();

			Font fnt = new Font(new FontFamily(m_fnt),m_fs);
			// With a nonzero editcolumn, only the header strip is repainted.
			if (editcolumn == 0) {
				int fh1=0;
				for(i=0;i<m_rows.Count;i++)
				{
					ArrayList cols = (ArrayList)m_rows[i];
					for (i0 =0;i0<cols.Count;i0++) {
						// Vertical offset inside the cell for stacked objects, grown by each
						// height DrawTextBox returns.
						int mw00 =0;
						ArrayList recs =(ArrayList)cols[i0];
						for (j=0;j<recs.Count;j++) {
							MemDrawObj mdobj = (MemDrawObj)recs[j];
							// Cell positions are assigned here during painting; IsRowClick,
							// IsCellOver and the other list hit tests read them.
							mdobj.m_y = mh1+mw00;
							// Row height comes from a column-0 object as m_rowh plus its m_addh; a
							// row without one reuses the previous row's value.
							if (mdobj.m_col ==0) {
								fh1 = m_rowh + mdobj.m_addh;
							}
							if (mdobj.m_show == 0) {
								if (mdobj.m_y < m_scry) {
									// An empty editrow means every row is drawn; otherwise only
									// rows whose index appears in it are painted.
									if (mdobj.m_col ==0 && editrow.Count == 0)
									{
										g.FillRectangle(Brushes.White,0,m_colh,m_formw,m_rowh);
									}
								}
								else if (mdobj.m_y >= m_scry && mdobj.m_y < m_scry+m_formh) {
									// Column 0 draws the row-header cell and restarts the column x
									// for the row.
									if (mdobj.m_type == 3) {
										if (mdobj.m_col == 0) {
											g.FillRectangle(Brushes.WhiteSmoke,0,mdobj.m_y-m_scry+m_colh,m_roww,fh1);
											Point[] rowpts = new Point[4];
											rowpts[0] = new Point(0,mdobj.m_y+m_colh-m_scry);
											rowpts[1] = new Point(0,mdobj.m_y+fh1+m_colh-1-m_scry);
											rowpts[2] = new Point(m_roww,mdobj.m_y+fh1+m_colh-1-m_scry);
											rowpts[3] = new Point(m_roww,mdobj.m_y+m_colh-m_scry);
											g.DrawLines(new Pen(Brushes.Black),rowpts);
											mw0 =0;
										}
										mdobj.m_x = mw0;

										// The first object of column 0 paints the row background,
										// with a gold band as wide as the headers when the row is
										// selected.
										if (mdobj.m_col == 0 && j ==0) {
											if (editrow.Count == 0 || editrow.IndexOf(i) > -1)
											{
												g.FillRectangle(Brushes.White,m_roww,mdobj.m_y-m_scry+m_colh,m_formw,fh1);
												if (mdobj.m_sel ==1) {
													g.FillRectangle(Brushes.Gold,m_roww,mdobj.m_y-m_scry+m_colh,m_colw,fh1);
												}
											}
										}
										if (editrow.Count == 0 || editrow.IndexOf(i) > -1)
										{
											if (mdobj.m_w > 0) {
												mw00 += DrawTextBox(g,mdobj.m_ss,fnt,mdobj.m_fs,Brushes.Black,mdobj.m_x-m_scrx+m_roww,mdobj.m_y-m_scry+m_colh,mdobj.m_w,fh1);
											}
										}
										// Only the first object in a cell draws the cell border.
										if (j == 0) {
											if (editrow.Count == 0 || editrow.IndexOf(i) > -1)
											{
												if (mdobj.m_w > 0) {
													Point[] pts = new Point[4];
													pts[0] = new Point(mdobj.m_x-m_scrx+m_roww,mdobj.m_y+m_colh-m_scry);
													pts[1] = new Point(mdobj.m_x-m_scrx+m_roww,mdobj.m_y+fh1+m_colh-1-m_scry);
													pts[2] = new Point(mdobj.m_x+mdobj.m_w-m_scrx+m_roww,mdobj.m_y+fh1+m_colh-1-m_scry);
													pts[3] = new Point(mdobj.m_x+mdobj.m_w-m_scrx+m_roww,mdobj.m_y+m_colh-m_scry);
													g.DrawLines(new Pen(Brushes.Black),pts);
												}
											}
										}
										// The column x advances after the last object of a cell,
										// so stacked objects share the same x.
										if (j == recs.Count-1) {
											mw0 +=mdobj.m_w;
										}
									}
									else if (mdobj.m_type == 8) {
										if (mdobj.m_col == 0) {
											mw0 =0;
										}
										mdobj.m_x = mw0;

										// Loading happens on first paint; if no data comes back,
										// m_image stays null and loading is tried again on each
										// paint.
										if (mdobj.m_image == null) {
											MemoryStream ms =GetImageData(null,mdobj.m_ss,mdobj.m_fs,ref mdobj.m_imgw,ref mdobj.m_imgh);
											if (ms != null) {
												mdobj.m_image = Image.FromStream(ms);
											}
										}
										if (mdobj.m_image != null) {
											int tmw = mdobj.m_w;
											int tmh = fh1;
											// Fits the image into the cell width by row height,
											// keeping its aspect ratio by comparing cross
											// products. For example, with w 100, row 50 and a
											// 400x100 image, 10000 is not greater than 20000, so
											// the height becomes 100*100/400 = 25. The image is
											// drawn with a 1-pixel inset.
											if (mdobj.m_w*mdobj.m_imgh > mdobj.m_imgw*fh1) {
												tmw = fh1*mdobj.m_imgw/mdobj.m_imgh;
											}
											else {
												tmh = mdobj.m_imgh*mdobj.m_w/mdobj.m_imgw;
											}
											g.DrawImage(mdobj.m_image,new Rectangle(mdobj.m_x-m_scrx+1+m_roww,mdobj.m_y+m_colh-m_scry+1,tmw-2,tmh-2));
										}
									}
								}
							}
						}
					}
					// The next row starts below this row's height, whether or not the row was
					// painted.
					mh1 +=fh1;
				}
				if (mh1-m_scry+m_colh < m_formh) {
					g.FillRectangle(Brushes.White,0,mh1-m_scry+m_colh,m_formw,m_formh-mh1+m_scry-m_colh);
				}
			}
			fnt.Dispose();
			return 0;
		}
		return 0;
	}
	/// <summary>
	/// Header width by index in list mode; -1 in layout mode. An out-of-range index throws.
	/// </summary>
	public int GetColumnWidth(int no)
	{
		if (m_drawtype == 1) {
			MemDrawObj mdobj = (MemDrawObj)m_columns[no];
			return mdobj.m_w;
		}
		return -1;
	}

	/// <summary>
	/// Collects m_row of each list row whose first column-0 object is selected; every row must hold
	/// at least one column with one object.
	/// </summary>
	public ArrayList GetSelected()
	{
		ArrayList selected = new ArrayList();
		if (m_drawtype == 1) {
			for(int j=0;j<m_rows.Count;j++)
			{
				ArrayList cols = (ArrayList)m_rows[j];
				ArrayList recs = (ArrayList)cols[0];
				MemDrawObj mdobj = (MemDrawObj)recs[0];
				if (mdobj.m_sel ==1) {
					selected.Add(mdobj.m_row);
				}
			}
		}
		return selected;
	}
	/// <summary>
	/// Sums header widths: type 4 objects in layout mode, or every header in m_columns (hidden ones
	/// included) in list mode.
	/// </summary>
	public int GetColumnsLength()
	{
		int ww =0;
		if (m_drawtype == 0) {
			for (int i0 =0;i0<m_objs.Count;i0++)
			{
				MemDrawObj mdobj = (MemDrawObj)m_objs[i0];
				if (mdobj.m_type == 4) {
					ww +=mdobj.m_w;
				}
			}
		}
		else if (m_drawtype == 1) {
			for(int i=0;i<m_columns.Count;i++)
			{
				MemDrawObj mdobj = (MemDrawObj)m_columns[i];
				ww +=mdobj.m_w;
			}
		}
		return ww;
	}
	/// <summary>
	/// Copies header widths onto cells. Layout mode matches by m_col through a Hashtable, so a cell
	/// whose column has no header fails unboxing with NullReferenceException. List mode matches by
	/// position, so a row with more columns than headers throws ArgumentOutOfRangeException.
	/// </summary>
	public void SetListWidth()
	{
		if (m_drawtype == 0) {
			Hashtable ht = new Hashtable();
			for (int i0 =0;i0<m_objs.Count;i0++)
			{
				MemDrawObj mdobj = (MemDrawObj)m_objs[i0];
				if (mdobj.m_type == 4) {
					ht[mdobj.m_col] = mdobj.m_w;
				}
			}
			for (int i0 =0;i0<m_objs.Count;i0++)
			{
				MemDrawObj mdobj = (MemDrawObj)m_objs[i0];
				if (mdobj.m_type == 3) {
				mdobj.m_w = (int)ht[mdobj.m_col];
				}
			}
		}
		else if (m_drawtype == 1) {
			for(int i=0;i<m_rows.Count;i++)
			{
				ArrayList cols = (ArrayList)m_rows[i];
				for (int i0 =0;i0<cols.Count;i0++) {
					MemDrawObj mdobjh = (MemDrawObj)m_columns[i0];
					ArrayList recs =(ArrayList)cols[i0];
					for(int j=0;j<recs.Count;j++) {
						MemDrawObj mdobj = (MemDrawObj)recs[j];
						mdobj.m_w = mdobjh.m_w;
					}
				}
			}
		}
	}
	/// <summary>
	/// In list mode, the m_row of each row that was selected is appended to erows before its
	/// selection is cleared; layout mode leaves erows unchanged.
	/// </summary>
	public void ClearSelect(ArrayList erows)
	{
		if (m_drawtype == 0) {
			for (int i0 =0;i0<m_objs.Count;i0++)
			{
				MemDrawObj mdobj = (MemDrawObj)m_objs[i0];
				if (mdobj.m_type == 3 && mdobj.m_col == 0) {
					mdobj.m_sel = 0;
				}
			}
		}
		else if (m_drawtype == 1) {
			for(int i=0;i<m_rows.Count;i++)
			{
				ArrayList cols = (ArrayList)m_rows[i];
				ArrayList recs =(ArrayList)cols[0];
				MemDrawObj mdobj0 = (MemDrawObj)recs[0];
				if (mdobj0.m_sel == 1) {
					erows.Add(mdobj0.m_row);
				}
				mdobj0.m_sel = 0;
			}
		}
	}
	/// <summary>
	/// Selects rows with m_row in the inclusive range srow..erow without clearing others; combine
	/// with ClearSelect to replace a selection.
	/// </summary>
	public void SetSelectRow(int srow, int erow)
	{
		if (m_drawtype == 0) {
			for (int i0 =0;i0<m_objs.Count;i0++)
			{
				MemDrawObj mdobj = (MemDrawObj)m_objs[i0];
				if (mdobj.m_type == 3 && mdobj.m_col ==0 && srow <= mdobj.m_row && mdobj.m_row <= erow) {
					mdobj.m_sel =1;
				}
			}
		}
		else if (m_drawtype == 1) {
			for(int i=0;i<m_rows.Count;i++)
			{
				ArrayList cols = (ArrayList)m_rows[i];
				ArrayList recs =(ArrayList)cols[0];
				MemDrawObj mdobj0 = (MemDrawObj)recs[0];
				if (srow <= mdobj0.m_row && mdobj0.m_row <= erow) {
					mdobj0.m_sel = 1;
				}
			}
		}
	}
	/// <summary>
	/// Clears selection marks on every record in m_objs; list cells in m_rows have no records
	/// affected.
	/// </summary>
	public void ClearDrag()
	{
		for (int i0 =0;i0<m_objs.Count;i0++)
		{
			MemDrawObj mdobj = (MemDrawObj)m_objs[i0];
			for (int j=0;j<mdobj.m_recs.Count;j++)
			{
				MemDrawRec mdrec = (MemDrawRec)mdobj.m_recs[j];
				mdrec.m_drag = 0;
			}
		}
	}

	/// <summary>
	/// The first object whose bounds contain the point and which holds a record under it wins; a
	/// point inside an object's bounds but between its records lets the search continue. Record
	/// tests use strict inequalities, and type 0/2 records use the object's m_fh as height.
	/// </summary>
	public MemDrawRec GetMemDrawRec(int sx,int sy, ref int ono, ref int rno)
	{
		for (int i0 =0;i0<m_objs.Count;i0++)
		{
			MemDrawObj mdobj = (MemDrawObj)m_objs[i0];
			if (mdobj.m_x <= sx && sx <= mdobj.m_x+mdobj.m_w &&
			    mdobj.m_y <= sy && sy <= mdobj.m_y+mdobj.m_h) {
				if (mdobj.m_type == 0 || mdobj.m_type == 2) {
				for (int j=0;j<mdobj.m_recs.Count;j++)
					{
						MemDrawRec mdrec = (MemDrawRec)mdobj.m_recs[j];
						if (mdrec.m_x < sx && sx < mdrec.m_x+mdrec.m_fs &&
						    mdrec.m_y < sy && sy < mdrec.m_y+mdobj.m_fh) {
							ono = i0;
							rno = j;
							
							return mdrec;
						}
					}
				}
				else if (mdobj.m_type == 1) {
					for (int j=0;j<mdobj.m_recs.Count;j++)
					{
						MemDrawRec mdrec = (MemDrawRec)mdobj.m_recs[j];
						if (mdrec.m_x < sx && sx < mdrec.m_x+mdrec.m_fs &&
						    mdrec.m_y < sy && sy < mdrec.m_y+mdrec.m_color) {
							ono = i0;
							rno = j;
							return mdrec;
						}
					}
				}
				else if (mdobj.m_type == 4) {
					// Hitting a header marks all its records selected and returns the last one, or
					// null if it has none; ono and rno are left unchanged.
					MemDrawRec mdrec1 = null;
					for (int j=0;j<mdobj.m_recs.Count;j++)
					{
						mdrec1 = (MemDrawRec)mdobj.m_recs[j];
						mdrec1.m_drag =1;
					}
					return mdrec1;
				}
			}
		}
		return null;
	}
	/// <summary>
	/// Hits only the right quarter of a header, e.g. x 75 to 100 for a header at 0 with width 100;
	/// list mode shifts this by the row-header width. Horizontal scroll is not subtracted.
	/// </summary>
	public MemDrawObj IsColumnClick(int sx,int sy)
	{
		if (m_drawtype == 0) {
			for (int i0 =0;i0<m_objs.Count;i0++)
			{
				MemDrawObj mdobj = (MemDrawObj)m_objs[i0];
				if (mdobj.m_type == 4 && mdobj.m_x+mdobj.m_w*3/4 <= sx && sx <= mdobj.m_x+mdobj.m_w &&
				    mdobj.m_y <= sy && sy <= mdobj.m_y+mdobj.m_h) {
					return mdobj;
				}
			}
		}
		else if (m_drawtype == 1) {
			for (int i0 =0;i0<m_columns.Count;i0++)
			{
				MemDrawObj mdobj = (MemDrawObj)m_columns[i0];
				if (mdobj.m_x+mdobj.m_w*3/4 +m_roww <= sx && sx <= mdobj.m_x+mdobj.m_w +m_roww &&
				    mdobj.m_y <= sy && sy <= mdobj.m_y+mdobj.m_h) {
					return mdobj;
				}
			}
		}
		return null;
	}
	/// <summary>
	/// Layout mode tests column-0 cells across the scrolled form width. List mode tests the first
	/// object of each cell right of the row-header strip, with a fixed m_rowh height, and returns
	/// only column-0 objects.
	/// </summary>
	public MemDrawObj IsRowClick(int sx,int sy)
	{
		if (m_drawtype == 0) {
			for (int i0 =0;i0<m_objs.Count;i0++)
			{
				MemDrawObj mdobj = (MemDrawObj)m_objs[i0];
				if (mdobj.m_type == 3 && mdobj.m_col ==0 && sx <= m_formw-m_scrx &&
				    mdobj.m_y-m_scry+m_colh <= sy && sy <= mdobj.m_y-m_scry+mdobj.m_h+m_colh) {
					return mdobj;
				}
			}
		}
		else if (m_drawtype == 1) {
			for(int i=0;i<m_rows.Count;i++)
			{
				ArrayList cols = (ArrayList)m_rows[i];
				for (int i0 =0;i0<cols.Count;i0++) {
					ArrayList recs =(ArrayList)cols[i0];
					MemDrawObj mdobj = (MemDrawObj)recs[0];
					if (mdobj.m_col ==0 && m_roww < sx && sx <= m_formw-m_scrx+m_roww &&
					    mdobj.m_y-m_scry+m_colh <= sy && sy <= mdobj.m_y-m_scry+m_rowh+m_colh) {
						return mdobj;
					}
				}
			}
		}
		return null;
	}
	/// <summary>
	/// In list mode only the bottom quarter of the row-header strip counts; for example, with
	/// m_rowh 40 that is y+30 to y+40 under the header.
	/// </summary>
	public MemDrawObj IsRowHeadClick(int sx,int sy)
	{
		if (m_drawtype == 0) {
			for (int i0 =0;i0<m_objs.Count;i0++)
			{
				MemDrawObj mdobj = (MemDrawObj)m_objs[i0];
				if (mdobj.m_type == 3 && mdobj.m_col ==0 && sx <= m_formw-m_scrx &&
				    mdobj.m_y-m_scry+m_colh <= sy && sy <= mdobj.m_y-m_scry+mdobj.m_h+m_colh) {
					return mdobj;
				}
			}
		}
		else if (m_drawtype == 1) {
			for(int i=0;i<m_rows.Count;i++)
			{
				ArrayList cols = (ArrayList)m_rows[i];
				ArrayList recs =(ArrayList)cols[0];
				MemDrawObj mdobj = (MemDrawObj)recs[0];
				if (mdobj.m_col == 0 && 0 < sx && sx <= m_roww &&
				    mdobj.m_y-m_scry+m_rowh*3/4+m_colh <= sy && sy <= mdobj.m_y-m_scry+m_rowh+m_colh) {
					return mdobj;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Same right-quarter test as IsColumnClick, returning a flag instead of the header.
	/// </summary>
	public bool IsColumnOver(int sx,int sy)
	{
		if (m_drawtype == 0) {
			for (int i0 =0;i0<m_objs.Count;i0++)
			{
				MemDrawObj mdobj = (MemDrawObj)m_objs[i0];
				if (mdobj.m_type == 4 && mdobj.m_x+mdobj.m_w*3/4 <= sx && sx <= mdobj.m_x+mdobj.m_w &&
				    mdobj.m_y <= sy && sy <= mdobj.m_y+mdobj.m_h) {
					return true;
				}
			}
		}
		else if (m_drawtype == 1) {
			for (int i0 =0;i0<m_columns.Count;i0++)
			{
				MemDrawObj mdobj = (MemDrawObj)m_columns[i0];
				if (mdobj.m_x+mdobj.m_w*3/4+m_roww <= sx && sx <= mdobj.m_x+mdobj.m_w+m_roww &&
				    mdobj.m_y <= sy && sy <= mdobj.m_y+mdobj.m_h) {
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Layout mode tests the right quarter of type 4 headers with m_rowh as height; list mode uses
	/// the bottom quarter of the row-header strip, like IsRowHeadClick.
	/// </summary>
	public bool IsRowHeadOver(int sx,int sy)
	{
		if (m_drawtype == 0) {
			for (int i0 =0;i0<m_objs.Count;i0++)
			{
				MemDrawObj mdobj = (MemDrawObj)m_objs[i0];
				if (mdobj.m_type == 4 && mdobj.m_x+mdobj.m_w*3/4 <= sx && sx <= mdobj.m_x+mdobj.m_w &&
				    mdobj.m_y <= sy && sy <= mdobj.m_y+m_rowh) {
					return true;
				}
			}
		}
		else if (m_drawtype == 1) {
			for(int i=0;i<m_rows.Count;i++)
			{
				ArrayList cols = (ArrayList)m_rows[i];
				for (int i0 =0;i0<cols.Count;i0++) {
					ArrayList recs =(ArrayList)cols[i0];
					MemDrawObj mdobj = (MemDrawObj)recs[0];
					if (0 <= sx && sx <= m_roww &&
					    mdobj.m_y-m_scry+m_rowh*3/4+m_colh <= sy && sy <= mdobj.m_y-m_scry+m_rowh+m_colh) {
						return true;
					}
				}
			}
		}
		return false;
	}
	/// <summary>
	/// Tests the first object of each list cell against its column span and an m_rowh-high band;
	/// m_addh is not included in the height.
	/// </summary>
	public MemDrawObj IsCellOver(int sx,int sy)
	{
		int i;
		if (m_drawtype == 1) {
			for(i=0;i<m_rows.Count;i++)
			{
				ArrayList cols = (ArrayList)m_rows[i];
				for (int j=0;j<cols.Count;j++) {
					ArrayList recs =(ArrayList)cols[j];
					MemDrawObj mdobj = (MemDrawObj)recs[0];
					if (mdobj.m_x+m_roww <= sx && sx <= mdobj.m_x+mdobj.m_w +m_roww &&
					    mdobj.m_y-m_scry+m_colh <= sy && sy <= mdobj.m_y-m_scry+m_rowh+m_colh) {
						return mdobj;
					}
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Layout mode clears m_stat on every object, not only headers; list mode clears it on headers.
	/// </summary>
	public void ClearColumn()
	{
		if (m_drawtype == 0) {
			for (int i0 =0;i0<m_objs.Count;i0++)
			{
				MemDrawObj mdobj = (MemDrawObj)m_objs[i0];
				mdobj.m_stat = 0;
			}
		}
		else if (m_drawtype == 1) {
			for(int i=0;i<m_columns.Count;i++)
			{
				MemDrawObj mdobj = (MemDrawObj)m_columns[i];
				mdobj.m_stat = 0;
			}
		}
	}
	/// <summary>
	/// Sets the drag anchor from the point, or -1 when nothing is hit; setdrag 1 also marks the hit
	/// record.
	/// </summary>
	public void GetDrawPos(int sx,int sy,int setdrag)
	{
		m_ono = -1;
		m_rno = -1;
		MemDrawRec mdr = GetMemDrawRec(sx,sy,ref m_ono, ref m_rno);
		if (mdr != null) {
			if (setdrag == 1) {
				mdr.m_drag = 1;
			}
		}
	}
	/// <summary>
	/// Hit test without reporting indices.
	/// </summary>
	public MemDrawRec GetMemDrawRec(int sx,int sy)
	{
		int ono = 0;
		int rno = 0;
		MemDrawRec mdr = GetMemDrawRec(sx,sy,ref ono, ref rno);
		return mdr;
	}

	/// <summary>
	/// If there is no anchor yet, the hit becomes the anchor. Otherwise the previous marks are
	/// cleared and every record from the anchor to the hit, inclusive, is marked in m_objs order.
	/// For example, with anchor (2,5) and hit (4,1), object 2 from record 5 to its end, all of
	/// object 3, and object 4 records 0 to 1 are marked.
	/// </summary>
	public void SetDrawDrag(int sx,int sy)
	{
		int ono = 0;
		int rno = 0;
		MemDrawRec mdr = GetMemDrawRec(sx,sy,ref ono, ref rno);
		if (mdr != null) {
			if (m_ono == -1) {
				m_ono = ono;
				m_rno = rno;
				return;
			}

			ClearDrag();

			if (m_ono == ono) {
				MemDrawObj mdo = (MemDrawObj)m_objs[m_ono];
				if (m_rno < rno) {
					for (int i=m_rno;i<rno+1;i++) {
						mdr = (MemDrawRec)mdo.m_recs[i];
						mdr.m_drag = 1;
					}
				}
				else {
					for (int i=rno;i<m_rno+1;i++) {
						mdr = (MemDrawRec)mdo.m_recs[i];
						mdr.m_drag = 1;
					}
				}
			}
			else if (m_ono < ono) {
				MemDrawObj mdo =(MemDrawObj)m_objs[m_ono];
				for (int i=m_rno;i<mdo.m_recs.Count;i++) {
					mdr = (MemDrawRec)mdo.m_recs[i];
					mdr.m_drag = 1;
				}
				for (int j=m_ono+1;j<ono;j++) {
					mdo = (MemDrawObj)m_objs[j];
					for (int i=0;i<mdo.m_recs.Count;i++) {
						mdr = (MemDrawRec)mdo.m_recs[i];
						mdr.m_drag = 1;
					}
				}
				mdo =(MemDrawObj)m_objs[ono];
				for (int i=0;i<rno+1;i++) {
					mdr = (MemDrawRec)mdo.m_recs[i];
					mdr.m_drag = 1;
				}
			}
			else if (m_ono > ono) {
				MemDrawObj mdo =(MemDrawObj)m_objs[ono];
				for (int i=rno;i<mdo.m_recs.Count;i++) {
					mdr = (MemDrawRec)mdo.m_recs[i];
					mdr.m_drag = 1;
				}
				for (int j=ono+1;j<m_ono;j++) {
					mdo = (MemDrawObj)m_objs[j];
					for (int i=0;i<mdo.m_recs.Count;i++) {
						mdr = (MemDrawRec)mdo.m_recs[i];
						mdr.m_drag = 1;
					}
				}
				mdo =(MemDrawObj)m_objs[m_ono];
				for (int i=0;i<m_rno+1;i++) {
					mdr = (MemDrawRec)mdo.m_recs[i];
					mdr.m_drag = 1;
				}
			}
		}
	}

	/// <summary>
	/// Returns the first contiguous run of selected records, which may continue across object
	/// boundaries, or null if none. sp comes from the first object's m_fpos; for example, with
	/// m_fpos 100 and records 3 to 6 selected, sp is 103 and len 4.
	/// </summary>
	public DragInfo GetDragInfo()
	{
		DragInfo di =null;
		for (int i0 =0;i0<m_objs.Count;i0++)
		{
			MemDrawObj mdobj = (MemDrawObj)m_objs[i0];
			for (int j=0;j<mdobj.m_recs.Count;j++)
			{
				MemDrawRec mdrec = (MemDrawRec)mdobj.m_recs[j];
				if (mdrec.m_drag == 1) {
					if (di == null) {
						di = new DragInfo();
						di.sp = mdobj.m_fpos +j;
						di.len =1;
					}
					else {
						di.len++;
					}
				}
				else {
					if (di != null) {
						return di;
					}
				}
			}
		}
		return di;
	}
	/// <summary>
	/// Type of the first object holding a selected record, or -1 when nothing is selected.
	/// </summary>
	public int GetCopyType()
	{
		for (int i0 =0;i0<m_objs.Count;i0++)
		{
			MemDrawObj mdobj = (MemDrawObj)m_objs[i0];
			for (int j=0;j<mdobj.m_recs.Count;j++)
			{
				MemDrawRec mdrec = (MemDrawRec)mdobj.m_recs[j];
				if (mdrec.m_drag == 1) {
					return mdobj.m_type;
				}
			}
		}
		return -1;
	}
	/// <summary>
	/// Concatenates the first contiguous selected run, with null line-break records becoming CRLF;
	/// collection stops at the first unselected record after some text was gathered.
	/// </summary>
	public string Copy()
	{
		string copystr="";

		for (int i0 =0;i0<m_objs.Count;i0++)
		{
			MemDrawObj mdobj = (MemDrawObj)m_objs[i0];
			for (int j=0;j<mdobj.m_recs.Count;j++)
			{
				MemDrawRec mdrec = (MemDrawRec)mdobj.m_recs[j];
				if (mdrec.m_drag == 1) {
					if (mdrec.m_ss == null) {
						copystr +="\r\n";
					}
					else {
						copystr = copystr + mdrec.m_ss;
					}
				}
				else {
					if (copystr != "") {
						return copystr;
					}
				}
			}
		}
		return copystr;
	}

	/// <summary>
	/// Collects type 0 characters whose horizontal centre lies strictly between sx and ex and whose
	/// line overlaps sy to ey, in object and record order.
	/// </summary>
	public string GetDragString(int sx, int sy, int ex, int ey)
	{
		string copystr="";

		for (int i0 =0;i0<m_objs.Count;i0++)
		{
			MemDrawObj mdobj = (MemDrawObj)m_objs[i0];
			if (mdobj.m_type == 0) {
			for (int j=0;j<mdobj.m_recs.Count;j++)
				{
					MemDrawRec mdrec = (MemDrawRec)mdobj.m_recs[j];
					if (sx < mdrec.m_x+ mdrec.m_fs/2 && mdrec.m_x+mdrec.m_fs/2 < ex &&
					    sy < mdrec.m_y+mdobj.m_fh/2) {
						float my = mdrec.m_y;
						if (my+0 < ey) {
							copystr = copystr + mdrec.m_ss;
						}
					}
				}
			}
		}
		return copystr;
	}

	/// <summary>
	/// Layout mode concatenates the records of type 3 cells at row and col, and ino plays no part.
	/// List mode returns the whole text of the ino-th object stacked in that cell; an out-of-range
	/// row or col gives an empty string, while a bad ino throws.
	/// </summary>
	public string GetRowString(int row, int col, int ino)
	{
		string ss="";

		if (m_drawtype == 0) {
		for (int i0 =0;i0<m_objs.Count;i0++)
		{
			MemDrawObj mdobj = (MemDrawObj)m_objs[i0];
				if (mdobj.m_type == 3) {
					if (mdobj.m_row == row && mdobj.m_col == col) {
						for (int j=0;j<mdobj.m_recs.Count;j++)
						{
							MemDrawRec mdrec = (MemDrawRec)mdobj.m_recs[j];
							ss = ss + mdrec.m_ss;
						}
					}
				}
		}
		}
		else if (m_drawtype == 1) {
			if (row < m_rows.Count) {
				ArrayList cols = (ArrayList)m_rows[row];
				if (col < cols.Count) {
					ArrayList recs =(ArrayList)cols[col];
					MemDrawObj mdobj = (MemDrawObj)recs[ino];
					ss = mdobj.m_ss;
				}
			}
		}
		return ss;
	}

}
}
