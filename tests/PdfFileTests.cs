using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using EvsaVik;
using Xunit;

public class PdfFileTests
{
	internal static string Run(string exe,string args)
	{
		ProcessStartInfo si = new ProcessStartInfo(exe,args);
		si.UseShellExecute = false;
		si.RedirectStandardOutput = true;
		si.StandardOutputEncoding = System.Text.Encoding.UTF8;
		using (Process p = Process.Start(si))
		{
			string s = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			return s;
		}
	}

	/// <summary>
	/// Page 1 rendered at one pixel a millimetre (10 grid units), as RGB bytes 210 wide.
	/// </summary>
	internal static byte[] Render(string pdf)
	{
		Run("pdftoppm","-r 25.4 -f 1 -l 1 \"" + pdf + "\" \"" + pdf + "\"");
		string ppm = Directory.GetFiles(Path.GetDirectoryName(pdf),Path.GetFileName(pdf) + "*.ppm")[0];
		byte[] b = File.ReadAllBytes(ppm);
		int nl = 0;
		int i = 0;
		while (nl < 3)
		{
			nl += b[i++] == '\n' ? 1 : 0;
		}
		byte[] px = new byte[b.Length - i];
		Array.Copy(b,i,px,0,px.Length);
		return px;
	}

	internal static Color At(byte[] px,int gx,int gy)
	{
		int o = (gy / 10 * 210 + gx / 10) * 3;
		return Color.FromArgb(px[o],px[o + 1],px[o + 2]);
	}

	internal static void Near(Color want,Color got)
	{
		Assert.True(Math.Abs(want.R - got.R) < 40 && Math.Abs(want.G - got.G) < 40 && Math.Abs(want.B - got.B) < 40,
			"want " + want + ", got " + got);
	}

	internal static string TempDir()
	{
		string dn = Path.Combine(Path.GetTempPath(),"pdf" + Path.GetRandomFileName());
		Directory.CreateDirectory(dn);
		return dn;
	}

	// A gazette page as OutPdfForm.AddPage draws it, written object by object as it writes the file.
	[Fact]
	public void GazettePageWrittenObjectByObject()
	{
		string dn = TempDir();
		StringUtil su = new StringUtil();
		PdfFile pdf = new PdfFile("demo","demo");
		pdf.createPDF();
		int font = pdf.CreatePdfFont("Ryumin-Light",0,"EUC-H");
		pdf.BeginPdfPage(2100,2970);
		pdf.ShowPdfTextBox(su.ConvJab("(2)",su.CJ_SJIS_EUC),1050,150,0,0,"left","",font,32);
		pdf.startdany = 300;
		pdf.nodan = 1;
		// A gaiji (EUC F5A1, the second in GAIINDEX: a solid square) between two words.
		byte[] head = su.ConvJab("【請求項１】特許",su.CJ_SJIS_EUC);
		byte[] tail = su.ConvJab("文献です。\r\n次の行",su.CJ_SJIS_EUC);
		byte[] text = new byte[head.Length + 2 + tail.Length];
		head.CopyTo(text,0);
		text[head.Length] = 0xF5;
		text[head.Length + 1] = 0xA1;
		tail.CopyTo(text,head.Length + 2);
		byte[] gaiji = new byte[256];
		for (int i = 128; i < 256; i++)
		{
			gaiji[i] = 0xFF;
		}
		pdf.DrawLayPdf(font,text,0,0,0,200,400,1700,500,40,60,0,20,pdf.DLT_NOTCR,gaiji,new byte[] { 0xF5, 0xA2, 0xF5, 0xA1 },-1);

		Bitmap bm = new Bitmap(40,20);
		using (Graphics g = Graphics.FromImage(bm))
		{
			g.FillRectangle(Brushes.Red,0,0,40,10);
			g.FillRectangle(Brushes.Blue,0,10,40,10);
		}
		MemoryStream ms = new MemoryStream();
		bm.Save(ms,ImageFormat.Jpeg);
		byte[] jpeg = ms.ToArray();
		int[] arr = new int[6];
		Assert.Equal(0,pdf.GetJPEGSize(jpeg,arr));
		Assert.Equal(new int[] { 20, 40, 3 },new int[] { arr[0], arr[1], arr[2] });
		pdf.ShowPdfJpegBox(jpeg,arr[1],arr[0],jpeg.Length,200,1500,800,400,arr[2] == 0 ? 1 : 0);
		// A G4 strip of 64 x 32 pixels, black in its top left quarter.
		byte[] g4 = { 0x26, 0xA0, 0xD5, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xF8, 0xFF, 0xFF, 0x80, 0x08, 0x00, 0x80 };
		pdf.ShowPdfImageBox(g4,64,32,g4.Length,1200,1500,640,320,0);
		pdf.ShowPdfDrawText("Sample",500,200,2,font,300,60);
		pdf.EndPdfPage();

		string fn = Path.Combine(dn,"紙公報.pdf");
		PdfFile.makePdfInfo info = pdf.makeBeginPDF(fn);
		foreach (PdfObj po in pdf.m_obj)
		{
			pdf.makeObjPdf(info,po);
		}
		pdf.makeEndPDF(info);

		Assert.Matches("Pages: +1\n",Run("pdfinfo","\"" + fn + "\""));
		string txt = Run("pdftotext","-enc UTF-8 \"" + fn + "\" -");
		Assert.Contains("(2)",txt);
		Assert.Contains("【請求項１】特許",txt);
		Assert.Contains(" 文献です。\n次の行",txt);
		// The turned "Sample" mark comes back in pieces.
		Assert.Contains("Sam",txt);
		Assert.Contains("ple",txt);
		Assert.Contains("jpeg",Run("pdfimages","-list \"" + fn + "\""));
		// The gaiji stands after 8 full-width characters of 40 on the line at y 400, the cell after
		// it is not solid (文 is drawn there only where a Japanese font is found); the images are
		// upright in their boxes.
		byte[] px = Render(fn);
		Near(Color.Black,At(px,200 + 8 * 40 + 20,420));
		Assert.InRange(At(px,200 + 9 * 40 + 20,420).R,40,255);
		Near(Color.Red,At(px,600,1600));
		Near(Color.Blue,At(px,600,1800));
		Near(Color.Black,At(px,1300,1550));
		Near(Color.White,At(px,1300,1750));
		Near(Color.White,At(px,1700,1550));
		Assert.Null(pdf.makeBeginPDF(Path.Combine(dn,"no","x.pdf")));
		Directory.Delete(dn,true);
	}

	// Flowed text: with nodan 0 a box at or below startdany is laid in two columns, one
	// character apart; above it, or with nodan 1, in one; a CR breaks a line only without DLT_NOTCR.
	[Fact]
	public void DrawLayPdfColumnsAndBreaks()
	{
		string dn = TempDir();
		StringUtil su = new StringUtil();
		PdfFile pdf = new PdfFile("demo","demo");
		pdf.createPDF();
		int font = pdf.CreatePdfFont("HeiseiMincho-W3",0,"EUC-H");
		pdf.BeginPdfPage(2100,2970);
		pdf.startdany = 1700;
		pdf.nodan = 0;
		// 10 characters of 50 in columns (1050 - 50) / 2 = 500 wide: 2 lines of 100 fill a column.
		byte[] t = su.ConvJab("ああああああああああいいいいいいいいいいうう",su.CJ_SJIS_EUC);
		pdf.DrawLayPdf(font,t,0,0,0,100,1800,1050,200,50,100,0,50,pdf.DLT_NOTCR,null,null,-1);
		pdf.DrawLayPdf(font,t,0,0,0,100,200,1050,200,50,100,0,50,pdf.DLT_NOTCR,null,null,-1);
		pdf.DrawLayPdf(font,su.ConvJab("えA\rお",su.CJ_SJIS_EUC),0,0,0,100,1000,1000,300,50,100,0,50,0,null,null,-1);
		pdf.DrawLayPdf(font,su.ConvJab("かB\rき",su.CJ_SJIS_EUC),0,0,0,100,1400,1000,300,50,100,0,50,pdf.DLT_NOTCR,null,null,-1);
		pdf.EndPdfPage();
		string fn = Path.Combine(dn,"a.pdf");
		File.WriteAllBytes(fn,pdf.makePDF());
		string bbox = Run("pdftotext","-bbox \"" + fn + "\" -");
		Assert.StartsWith("<word xMin=\"28.3",Bbox(bbox,"ああああああああああ"));
		Assert.StartsWith("<word xMin=\"184.",Bbox(bbox,"うう"));
		Assert.NotEqual("",Bbox(bbox,"ああああああああああいいいいいいいいいいう"));
		Assert.NotEqual("",Bbox(bbox,"えA"));
		Assert.NotEqual("",Bbox(bbox,"お"));
		Assert.NotEqual("",Bbox(bbox,"かBき"));
		Directory.Delete(dn,true);
	}

	// Shapes and graphs as GraphUtil.CreatePdfFileData draws them, made into bytes.
	[Fact]
	public void GraphPagesMadeIntoBytes()
	{
		string dn = TempDir();
		PdfRGB red = new PdfRGB(1,0,0);
		PdfRGB green = new PdfRGB(0,1,0);
		PdfRGB blue = new PdfRGB(0,0,1);
		PdfRGB[] ct = { red, green, blue };
		PdfFile pdf = new PdfFile("demo","demo");
		pdf.SetPage(595,842);
		pdf.createPDF();
		pdf.SetPdfInfo("Patent","Patent Document","Title","PatJust","SampleWorks");
		int font = pdf.CreatePdfFont("GothicBBB-Medium",0,"EUC-H");
		pdf.BeginPdfPage(2100,2970);
		pdf.ShowPdfFillBox(100,100,200,100,1,null,new PdfRGB(1,1,0));
		pdf.ShowPdfDrawArc(1800,300,100,0,90,blue,3);
		pdf.ShowPdfDrawText("件数の推移",100,300,null,1,font,32,0);
		// Sectors clockwise from the top: a quarter red, a quarter green, a half blue.
		pdf.ShowPdfCircleGraph(1000,1200,500,new int[] { 1, 1, 2 },new string[] { "東京", "大阪", "名古屋" },null,null,1,font,32,32,ct);
		pdf.EndPdfPage();
		pdf.BeginPdfPage(2100,2970);
		pdf.ShowPdfBarGraph(400,2200,1200,1600,new int[] { 1, 4 },new string[] { "出願", "登録" },null,null,1,0,font,32,32,ct);
		pdf.EndPdfPage();
		pdf.BeginPdfPage(2100,2970);
		int[][] rows = { new int[] { 3, 1 }, new int[] { 5, 2 } };
		string[] years = { "2019年", "2020年" };
		string[] kinds = { "特許", "実用新案" };
		pdf.ShowPdfLineGraph(500,700,1000,1400,rows,years,kinds,2,1,font,32,32,ct);
		pdf.ShowPdf3DBarGraph(700,2800,1000,600,400,rows,years,kinds,1,font,32,32,ct);
		pdf.ShowPdfStackedBarGraph(300,2900,600,300,rows,years,kinds,1,0,font,ct);
		pdf.EndPdfPage();
		string fn = Path.Combine(dn,"g.pdf");
		File.WriteAllBytes(fn,pdf.makePDF());

		string info = Run("pdfinfo","\"" + fn + "\"");
		Assert.Matches("Pages: +3\n",info);
		Assert.Matches("Producer: +SampleWorks\n",info);
		string txt = Run("pdftotext","-enc UTF-8 \"" + fn + "\" -");
		foreach (string s in new string[] { "件数の推移", "名古屋", "2 (50%)", "出願", "登録", "2020年", "実用新案" })
		{
			Assert.Contains(s,txt);
		}
		byte[] px = Render(fn);
		Near(Color.Yellow,At(px,200,150));
		Near(Color.Red,At(px,1250,950));
		Near(Color.Lime,At(px,1250,1450));
		Near(Color.Blue,At(px,750,1200));
		// Page 2: bars stand on y 2200, 1 of 4 a quarter of the height.
		File.Delete(Directory.GetFiles(dn,"*.ppm")[0]);
		Run("pdftoppm","-r 25.4 -f 2 -l 2 \"" + fn + "\" \"" + fn + "\"");
		px = File.ReadAllBytes(Directory.GetFiles(dn,"*.ppm")[0]);
		Array.Copy(px,px.Length - 210 * 297 * 3,px,0,210 * 297 * 3);
		Near(Color.Red,At(px,700,2000));
		Near(Color.White,At(px,700,1700));
		Near(Color.Lime,At(px,1300,700));
		Assert.Null(new PdfFile("demo","demo").makePDF());
		Directory.Delete(dn,true);
	}

	internal static string Bbox(string bbox,string word)
	{
		foreach (string line in bbox.Split('\n'))
		{
			if (line.Contains(">" + word + "<"))
			{
				return line.Trim();
			}
		}
		return "";
	}
}
