/*
 * Drives myLayout directly: DrawText and SLayText turn text into records with layout coordinates,
 * HantenString, FindString and Copy mark and read those records, and the mouse handlers raise
 * ZuClick and ZuOver over links. TestLayout exposes the protected mouse and paint handlers so that
 * events can be fed in without a window. The last test lays out a box, texts and images and then
 * calls MakePageLayout to split them into pages.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using SyriRel;
using Xunit;

public class MyLayoutTests
{
	// Reaches the control's own mouse and paint handlers, as the window would.
	class TestLayout : myLayout
	{
		public void Down(int x, int y) { OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)); }
		public void Move(MouseButtons b, int x, int y) { OnMouseMove(new MouseEventArgs(b, 0, x, y, 0)); }
		public void Up(int x, int y) { OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)); }
		public void Paint(Graphics g, Rectangle r) { OnPaint(new PaintEventArgs(g, r)); }
	}

	static List<myLayout.myLayoutRec> Recs(myLayout l, int o)
	{
		return l.m_objs[o].Recs;
	}

	[Fact]
	public void PageTextLandsAtThePlacesGiven()
	{
		myLayout l = new myLayout();
		l.ClearData();
		l.m_nodan = 0;
		// As LayoutForm.SetLayoutByXml draws a TXF item.
		l.DrawText("特許A\n請求", 100, 200, 400, 300, 32, 50, 0, 18, null, null, -1, false, -1, "CLJ");
		List<myLayout.myLayoutRec> r = Recs(l, 0);
		Assert.Equal('特', (char)r[0].m_ss);
		Assert.Equal(100f, r[0].m_x);
		Assert.Equal(200f, r[0].m_y);
		// Full-width characters are 32 wide here, so 特 sits at 100 and 許 at 132; A starts at 164
		// and takes half that width, 16.
		Assert.Equal(164f, r[2].m_x);
		Assert.Equal(16, r[2].m_w);
		// The line break stays as a record with no character, and the next line starts back at x
		// 100, one pitch of 50 lower at 250.
		Assert.Null(r[3].m_ss);
		Assert.Equal(100f, r[4].m_x);
		Assert.Equal(250f, r[4].m_y);

		// Two columns of 90 with a gap of 20: four characters a line, two lines a column.
		l.ClearData();
		l.m_nodan = 2;
		l.DrawText("あいうえおかきくけこ", 100, 200, 200, 100, 20, 50, 0, 30, null, null, -1, false, -1, "CLJ");
		r = Recs(l, 0);
		// Eight characters fill column one, so r[4], the fifth, opens its second line at y 250,
		// and r[8] opens column two at 100 + 90 + 20 = 210.
		Assert.Equal(100f, r[4].m_x);
		Assert.Equal(250f, r[4].m_y);
		Assert.Equal(210f, r[8].m_x);
		Assert.Equal(200f, r[8].m_y);
	}

	[Fact]
	public void FindSelectsAndHantenHighlights()
	{
		TestLayout l = new TestLayout();
		l.SetLayout(1050, 1485, 1);
		l.DrawText("請求項の特許\n請求の範囲", 100, 100, 1000, 300, 40, 60, 0, 20, null, null, -1, false, -1, "CLJ");
		List<myLayout.myLayoutRec> r = Recs(l, 0);

		// Only records 4 and 5, 特 and 許, take the colour; the other records keep an empty colour
		// name.
		l.HantenString("特許", "Red");
		Assert.Equal("Red", r[4].m_colorname);
		Assert.Equal("Red", r[5].m_colorname);
		Assert.Equal("", r[0].m_colorname);

		Assert.True(l.FindString("請求", 0));
		Assert.Equal("請求", l.Copy());
		Assert.Equal(1, r[0].m_drag);
		// Across the line break, then back and forward again.
		Assert.True(l.FindString("許請", 0));
		Assert.Equal("許請", l.Copy());
		Assert.Equal(0, r[0].m_drag);
		// From there, 1 finds the first 請求 again at r[0], and 0 then moves on to the second one at
		// r[7].
		Assert.True(l.FindString("請求", 1));
		Assert.Equal(1, r[0].m_drag);
		Assert.True(l.FindString("請求", 0));
		Assert.Equal(1, r[7].m_drag);
		Assert.True(l.IsSelected());
		Assert.False(l.FindString("無い", 0));

		// Painted at half size: 特 on cyan (Red's inverse), the selected 請 on black.
		using (Bitmap bm = new Bitmap(600, 200))
		using (Graphics g = Graphics.FromImage(bm))
		{
			g.Clear(Color.White);
			l.Paint(g, new Rectangle(0, 0, 600, 200));
			// Each x is half the record's x plus one (特 at 260 gives 131, 請 at 100 gives 51), and
			// the two y values lie half the line pitch of 60 apart.
			Color c = bm.GetPixel(131, 79);
			Assert.Equal(Color.Cyan.ToArgb(), c.ToArgb());
			c = bm.GetPixel(51, 109);
			Assert.Equal(Color.Black.ToArgb(), c.ToArgb());
		}
	}

	[Fact]
	public void ClickOnFigureLinkRaisesZuClick()
	{
		TestLayout l = new TestLayout();
		l.SetLayout(1050, 1485, 1);
		l.ZuLink = true;
		l.DrawText("図１に示す<ref SEQ.app>配列</ref>", 100, 100, 1000, 300, 40, 60, 0, 20, null, null, -1, false, -1, "DEJ");
		object sender = null;
		int overs = 0;
		l.ZuClick += new myLayout.myLayoutZuClick(delegate(object s, MouseEventArgs e) { sender = s; });
		l.ZuOver += new myLayout.myLayoutZuOver(delegate(object s, MouseEventArgs e) { overs++; });

		// At half scale 図 spans screen x 50 to 70, so 55 hits it; 155 maps to layout x 310, inside
		// 配, which starts at 300.
		l.Down(55, 60);
		l.Up(55, 60);
		myLayout.myLayoutRec rec = Assert.IsType<myLayout.myLayoutRec>(sender);
		Assert.Equal(1, rec.zuLink);
		Assert.Equal("図1", rec.zuText);

		l.Down(155, 60);
		l.Up(155, 60);
		rec = (myLayout.myLayoutRec)sender;
		Assert.Equal(2, rec.zuLink);
		// A ref link's zuText is its file name and the last DrawText argument, joined by a tab.
		Assert.Equal("SEQ.app\tDEJ", rec.zuText);

		// Over 図 and then １, one link: one ZuOver.
		l.Move(MouseButtons.None, 55, 60);
		l.Move(MouseButtons.None, 75, 60);
		Assert.Equal(1, overs);

		// A plain character, then a drag from に to す: no ZuClick, the drag selects.
		sender = null;
		// 95 and 135 fall on に and す: a click without a move selects nothing, while the drag
		// selects all three characters from に to す.
		l.Down(95, 60);
		l.Up(95, 60);
		Assert.Null(sender);
		Assert.False(l.IsSelected());
		l.Down(95, 60);
		l.Move(MouseButtons.Left, 135, 60);
		l.Up(135, 60);
		Assert.Null(sender);
		Assert.True(l.IsSelected());
		Assert.Equal("に示す", l.Copy());
	}

	[Fact]
	public void PagesHoldWhatOutPdfFormReads()
	{
		// As OutPdfForm.SLayoutPdf and SetLayoutByXml lay out one document.
		myLayout l = new myLayout();
		l.SetLayout(2100, 2970, 1);
		l.TopMargin = 10;
		l.LeftMargin = 20;
		l.m_cval = 1;
		l.ClearData();
		// The box keeps its given place plus the margins: 100 + 20 and 150 + 10 are the 120 and
		// 160 checked below.
		l.DrawBox(100, 150, 1900, 900);
		// Only four of the seven characters fit a width of 160 at size 40, so p0[1] holds four
		// records, shifted by the margins to 220 and 210.
		l.SLayText("表題が長すぎる", 200, 200, 160, 40, 40, 40, 0, 0, null, null, 0, true, -1, "f", 1, -1);
		// 170 characters, ten a line: 15 lines fit above 1050, two go on the next page.
		l.SLayText(new string('あ', 170), 200, 300, 300, 100, 30, 50, 0, 20, null, null, 0, true, -1, "f", 2, -1, true, false, 1050);
		l.SLayText("次", 200, 450, 100, 40, 40, 40, 0, 0, null, null, 0, true, -1, "f", 3, 2);
		myLayout.SubDocInfo ssi = new myLayout.SubDocInfo();
		ssi.Id = 1;
		ssi.ks = "A";
		ssi.file = "f1";
		// An 800 by 400 image in a 400-square box keeps its shape, which gives the 400 by 200
		// record at x 1200 + 20.
		l.SLayImage(ssi, 1200, 300, 400, 400, 800, 400, 30, 50, 20, 7, "f", 4);
		XmlDocument doc = new XmlDocument();
		doc.LoadXml("<top><ImageInfos><ImageInfo><Id>8</Id><Title>【図１】</Title><Pw>100</Pw><Ph>100</Ph></ImageInfo>"
			+ "<ImageInfo><Id>9</Id><Title>【図２】</Title><Pw>100</Pw><Ph>100</Ph></ImageInfo></ImageInfos></top>");
		l.SLayImage(doc.SelectSingleNode("/top/ImageInfos"), ssi, 1200, 700, 600, 300, 2, 1, 30, 50, 0, 20, 0, true, -1, "f", 5, -1, false, false, 1050);
		l.MakePageLayout();

		Assert.Equal(2, l.Pages.Count);
		List<myLayout.myLayoutObject> p0 = ((myLayout.myLayoutPage)l.Pages[0]).Objects;
		List<myLayout.myLayoutObject> p1 = ((myLayout.myLayoutPage)l.Pages[1]).Objects;
		Assert.Equal(5, p0[0].m_type);
		Assert.Equal(120, p0[0].m_x);
		Assert.Equal(160, p0[0].m_y);

		Assert.Equal(6, p0[1].m_type);
		Assert.Equal(4, p0[1].Recs.Count);
		Assert.Equal('表', (char)p0[1].Recs[0].m_ss);
		Assert.Equal(220f, p0[1].Recs[0].m_x);
		Assert.Equal(210f, p0[1].Recs[0].m_y);
		Assert.Equal(40, p0[1].m_fs);

		Assert.Equal(150, p0[2].Recs.Count);
		Assert.Equal(310f, p0[2].Recs[0].m_y);
		Assert.Equal(30, p0[2].m_fs);

		myLayout.myLayoutObject img = p0[3];
		Assert.Equal(1, img.m_type);
		myLayout.SubDrawInfo sd = (myLayout.SubDrawInfo)img.Recs[0].m_ss;
		Assert.Equal(1, sd.m_Id);
		Assert.Equal("A", sd.m_ks);
		Assert.Equal("f1", sd.m_file);
		Assert.Equal(7, sd.m_ino);
		Assert.Equal(800, sd.m_Pw);
		Assert.Equal(1220f, img.Recs[0].m_x);
		Assert.Equal(400, img.Recs[0].m_w);
		Assert.Equal(200, img.Recs[0].m_h);

		// The grid: two captions, then both images in cells of 300, each 250 square.
		Assert.Equal('【', (char)p0[4].Recs[0].m_ss);
		Assert.Equal(1, p0[6].m_type);
		Assert.Equal(2, p0[6].Recs.Count);
		Assert.Equal(9, ((myLayout.SubDrawInfo)p0[6].Recs[1].m_ss).m_ino);
		Assert.Equal(1520f, p0[6].Recs[1].m_x);
		Assert.Equal(760f, p0[6].Recs[1].m_y);
		Assert.Equal(250, p0[6].Recs[1].m_h);

		// The overflow goes on at the layout's top; item 3 moves down with it.
		Assert.Equal(20, p1[0].Recs.Count);
		// The 20 leftover characters make two lines of ten, and their first y, 160, is the same as
		// the box's at p0[0].
		Assert.Equal(160f, p1[0].Recs[0].m_y);
		Assert.Equal('次', (char)p1[1].Recs[0].m_ss);
		Assert.Equal(310f, p1[1].Recs[0].m_y);
	}
}
