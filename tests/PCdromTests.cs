/*
 * Opens the sample disc through PCdrom and checks each lookup against the disc's known content:
 * listing, key search, sections, pages, images, abstract layouts, references and PDF output.
 * OpenDisc runs the reading steps and ends with GetCdList, whose list in m_cdlst the tests index.
 * Hit maps from Kensaku pass through GetPathInfo and GetDatasByMap to become rows of column data.
 * Two tests build their own data in a temporary folder instead of reading the disc.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using EvsaVik;
using Xunit;

/// <summary>
/// The disc jobs through PCdrom on the shipped sample disc (data/disc): open and list, search
/// by keys, a document's sections, pages, images, abstract layout and references.
/// </summary>
public class PCdromTests
{
	static PCdrom OpenDisc()
	{
		PCdrom pc = new PCdrom(DiscTests.Data("common/PatDocReki.xml"));
		// Open returns 0 here and -1 for a folder that holds no disc, as the missing-document test
		// shows.
		Assert.Equal(0, pc.Open(DiscTests.Data("disc")));
		pc.ReadContents();
		pc.ReadKeyList();
		pc.ReadKeyData();
		pc.GetCdList("",null,null,1000);
		return pc;
	}
	static string Files(PCdrom pc,byte[] map)
	{
		// The rows follow the documents in the map, with the file column first; a map with no hits
		// gives an empty string.
		string[][] d = pc.GetDatasByMap(pc.GetPathInfo("main",new string[] {"file"},0),map);
		return String.Join(",",Array.ConvertAll(d,r => r[0]));
	}

	[Fact]
	public void OpenTheDiscAndListItsDocuments()
	{
		PCdrom pc = OpenDisc();
		Assert.Equal(new string[] {"20050304","A","2005","010"}, new string[] {pc.hdate,pc.cdtype,pc.nnen,pc.nban});
		// There are four documents: three of kind A, counted in ksar[0], and the utility model at
		// index 3.
		Assert.Equal(4, pc.Count);
		MainInfo mi = (MainInfo)pc.m_cdlst[3];
		Assert.Equal(new string[] {"U","2005000101","実開2005-000101","ペン立て","山田花子"}, new string[] {mi.ks,mi.file,mi.wpn,mi.title,((CdPaInfo)mi.pa[0]).name});
		Assert.Equal("PN,IC,PA,AN,AD,PD", String.Join(",",Array.ConvertAll(pc.keyar.ToArray(),o => ((CdKeyListInfo)o).key)));
		// a record by its byte position in CONTENTS1.CSV, as the key index keeps it
		Assert.Equal("紙送り機構", pc.GetMainInfo("A",230).title);
		// A record starts at byte offset 230; no record starts at offset 5, so that lookup gives
		// null.
		Assert.Null(pc.GetMainInfo("A",5));
		Assert.Equal(3, ((CdKsInfo)pc.ksar[0]).contentsar.Count);
		pc.Close();
		// Close empties the list, and Count drops to 0.
		Assert.Equal(0, pc.Count);
	}

	[Fact]
	public void KeySearchFindsTheDocuments()
	{
		PCdrom pc = OpenDisc();
		// A trailing * matches by prefix, so both 東京精機 applicants hit.
		Assert.Equal("2005012345,2005012347", Files(pc,pc.Kensaku("PA","東京精機*")));
		Assert.Equal("2005012345,2005012346", Files(pc,pc.Kensaku("IC","G06F17/30")));
		// With and, only the document that carries both classes is left.
		Assert.Equal("2005012346", Files(pc,pc.Kensaku("IC","G06F17/30 and G06F12/00")));
		// each key is searched with the whole line, and the keys' results are joined
		Assert.Equal("2005012346,2005012347", Files(pc,pc.Kensaku("PA/PN","大阪電工株式会社 or 2005012347")));
		// ks searches by kind, and the only U document is found.
		Assert.Equal("2005000101", Files(pc,pc.Kensaku("ks","U")));
		Assert.Equal("", Files(pc,pc.Kensaku("PA","該当なし")));
		string[][] kd = pc.GetDatasByMap(pc.GetPathInfo("keys",new string[] {"PA","IC"},0),pc.Kensaku("PN","2005012346"));
		Assert.Equal("大阪電工株式会社", kd[0][0]);
		// The IC column of a document with two classes holds both, joined by a tab.
		Assert.Equal(2, kd[0][1].Split('\t').Length);
	}

	[Fact]
	public void SectionsPagesAndImagesOfADocument()
	{
		PCdrom pc = OpenDisc();
		MainInfo mi = (MainInfo)pc.m_cdlst[0];
		myuPatDoc.DocSdoInfo si = pc.GetSdoXml(mi,new string[] {"ABJ"});
		myuPatDoc.DocSdoRec sr = (myuPatDoc.DocSdoRec)si.Sdos[0];
		Assert.Equal("【課題】画像を速く探す。", ((myuPatDoc.DocSdoItem)sr.Items[1]).Text.TrimEnd());
		Assert.Equal("RTI", ((myuPatDoc.DocSdoItem)sr.Items[4]).Type);
		// This asks for page 2: Pages[0] holds that page, which opens on the claims, while
		// TotalPage still counts all three pages.
		myuPatDoc.DocPageInfo dpi = pc.GetPageXml(mi,null,2,32,50,18);
		Assert.Equal(3, dpi.TotalPage);
		Assert.True(dpi.m_AbjImage);
		myuPatDoc.DocPageRec pr = (myuPatDoc.DocPageRec)dpi.Pages[0];
		Assert.Equal("CLJ", pr.Sdo);
		Assert.Equal("【特許請求の範囲】", ((myuPatDoc.DocPageItem)pr.Items[0]).Text.TrimEnd());
		// GetImageData returns bytes that Image.FromStream can decode; figure 1 is 120 by 80, as
		// its DRJ entry also states.
		using (Image im = Image.FromStream(new MemoryStream(pc.GetImageData("A",mi.file,1))))
		{
			Assert.Equal(new Size(120,80), im.Size);
		}
		Assert.NotEmpty(pc.GetRawImageData("A",mi.file,1));
		Assert.Contains("<Title>【図１】</Title><Pw>120</Pw><Ph>80</Ph>", pc.GetDrjImageNos("A",mi.file));
		// The document's first figure is number 1.
		Assert.Equal(1, pc.GetFirstImageNo("A",mi.file,-1));
	}

	[Fact]
	public void AbstractLayoutAndReferences()
	{
		PCdrom pc = OpenDisc();
		SyourokuInfo si = new SyourokuInfo(DiscTests.Data("common/Extract/PatAdm/３件抄録.xml"));
		// Each SetMi adds one document, and m_mis keeps them in that order: the A document at 0
		// and the utility model at 1.
		si.SetMi((MainInfo)pc.m_cdlst[0]);
		si.SetMi((MainInfo)pc.m_cdlst[3]);
		pc.GetSyourokuInfo(si);
		SyourokuInfo.SyourokuDoc a = (SyourokuInfo.SyourokuDoc)si.m_mis[0];
		SyourokuInfo.SyourokuDoc u = (SyourokuInfo.SyourokuDoc)si.m_mis[1];
		Assert.Equal("画像検索装置", ((SyourokuInfo.SyourokuItem)a.m_items[1]).Text);
		Assert.Equal(80, ((SyourokuInfo.SyourokuItem)a.m_items[4]).Ph);
		Assert.Equal("ペン立て", ((SyourokuInfo.SyourokuItem)u.m_items[1]).Text);
		// The utility model's item 4 gets Pw -1, while the A document's gets the figure height of
		// 80.
		Assert.Equal(-1, ((SyourokuInfo.SyourokuItem)u.m_items[4]).Pw);
		string file = "2005012345";
		// References are read from the document's folder by file name, and .app, .xml and .pdf
		// each report their own Type.
		Assert.Contains("<Type>App</Type><File>TBL001.app</File><Nai>【表１】", pc.GetSansyouData("A",file,"TBL001.app",0));
		Assert.Contains("<Name>SEQ001-1.tif</Name>", pc.GetSansyouData("A",file,"SEQ001.xml",0));
		Assert.Contains("<Type>Pdf</Type>", pc.GetSansyouData("A",file,file + "000001.pdf",0));
		Assert.NotNull(pc.GetSansyouImage("A",file,"SEQ001.xml","SEQ001-1.tif",0));
		Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(pc.GetSansyouPdf("A",file,file + "000001.pdf")));
		// a link out of the document's folder is refused
		Assert.Contains("<Type />", pc.GetSansyouData("A",file,"..\\..\\x.app",0));
	}

	[Fact]
	public void AMissingDocumentGivesTheEmptyResults()
	{
		PCdrom pc = OpenDisc();
		MainInfo mi = new MainInfo();
		mi.ks = "A";
		mi.file = "2005099999";
		Assert.Null(pc.GetSdoXml(mi,null));
		Assert.Null(pc.GetPageXml(mi,null,1,32,50,18));
		Assert.Null(pc.GetImageData("A",mi.file,1));
		Assert.Equal("", pc.GetDrjImageNos("A",mi.file));
		Assert.Equal(-1, pc.GetFirstImageNo("A",mi.file,1));
		// A folder without the disc's files fails to open and returns -1.
		Assert.Equal(-1, new PCdrom(DiscTests.Data("common/PatDocReki.xml")).Open(DiscTests.Data("common")));
	}

	// A document as PDF, as OutPdfForm asks for it with the licence's IsAppInfo() for Sample.
	[Fact]
	public void ADocumentAsPdf()
	{
		PCdrom pc = OpenDisc();
		MainInfo mi = (MainInfo)pc.m_cdlst[0];
		string dn = PdfFileTests.TempDir();
		string fn = Path.Combine(dn,"doc.pdf");
		// With false as the last argument the Sample mark is drawn; the check looks for its first
		// three letters, Sam.
		File.WriteAllBytes(fn,pc.GetPdfData(mi,null,999999999,"ＭＳ 明朝",false));
		Assert.Matches("Pages: +3\n",PdfFileTests.Run("pdfinfo","\"" + fn + "\""));
		string txt = PdfFileTests.Run("pdftotext","-enc UTF-8 \"" + fn + "\" -");
		foreach (string s in new string[] { "【発明の名称】画像検索装置", "【請求項１】画像の特徴量を索引に持つ画像検索装置。", "【図１】", "Sam" })
		{
			Assert.Contains(s,txt);
		}
		// the running header from page 2
		txt = PdfFileTests.Run("pdftotext","-f 2 -l 2 -enc UTF-8 \"" + fn + "\" -");
		Assert.Contains("(2)",txt);
		Assert.Contains("012345",txt);
		// the drawings only, one page with the G4 image; licensed: no mark
		File.WriteAllBytes(fn,pc.GetPdfData(mi,new string[] {"DRJ"},1,"",true));
		Assert.Matches("Pages: +1\n",PdfFileTests.Run("pdfinfo","\"" + fn + "\""));
		txt = PdfFileTests.Run("pdftotext","-enc UTF-8 \"" + fn + "\" -");
		Assert.Contains("【図１】",txt);
		Assert.DoesNotContain("Sam",txt);
		// pdfimages lists the 120 by 80 figure with CCITT compression, the scheme that G4 data
		// uses.
		Assert.Matches("120 +80 .*ccitt",PdfFileTests.Run("pdfimages","-list \"" + fn + "\""));
		Directory.Delete(dn,true);
	}

	// A version 0 (text) document: its gaiji come from the disc's GAIJI and reach the page.
	[Fact]
	public void GaijiOfATextDocumentAreDrawn()
	{
		string dn = PdfFileTests.TempDir();
		Directory.CreateDirectory(Path.Combine(dn,"GAIJI"));
		// 128 bytes of 0xFF make one 32 by 32 glyph at one bit a pixel (32 × 32 / 8 = 128), with
		// every pixel set.
		byte[] font = new byte[128];
		for (int i = 0; i < font.Length; i++)
		{
			font[i] = 0xFF;
		}
		File.WriteAllBytes(Path.Combine(dn,"GAIJI","font.32"),font);
		File.WriteAllBytes(Path.Combine(dn,"GAIJI","GAIINDEX"),new byte[] { 0xF5, 0xA1 });
		MainInfo mi = new MainInfo();
		mi.ks = "A";
		mi.file = "2005012345";
		string path = mi.GetPatPath(dn,0);
		Directory.CreateDirectory(Path.GetDirectoryName(path.Replace('\\','/')));
		// The text holds two two-byte codes: あ, then the code listed in GAIINDEX.
		File.WriteAllBytes(path + ".txt",new byte[] { 0xA4, 0xA2, 0xF5, 0xA1 });
		// Each position record is 34 bytes: a 10-byte command padded with spaces, then six 4-byte
		// integers (10 + 24 = 34).
		byte[] pos = new byte[34 * 3];
		string[] cmds = { "DP  ", "SDO ABJ   ", "TXF ABJ   " };
		// The TXF record carries the text box 100, 150, 1900, 40, so あ starts at x 100, as the
		// check below expects.
		int[][] vals = { new int[] { 1, 0, 0, 0, 0, 0 }, new int[] { 0, 4, 0, 0, 0, 0 }, new int[] { 0, 4, 100, 150, 1900, 40 } };
		for (int r = 0; r < 3; r++)
		{
			ByteFunc.SetString(cmds[r].PadRight(10),pos,r * 34,10);
			for (int k = 0; k < 6; k++)
			{
				ByteFunc.SetInt(vals[r][k],pos,r * 34 + 10 + k * 4);
			}
		}
		File.WriteAllBytes(path + ".pos",pos);
		myuPatDoc md = new myuPatDoc();
		Assert.True(md.Open(null,path));
		md.SetSgml(-1,null,null,null,null,-1);
		string warn = "";
		string fn = Path.Combine(dn,"g.pdf");
		File.WriteAllBytes(fn,md.GetPdf(null,"",-1,-1,-1,"",0,ref warn));
		md.Close();
		// あ at x 100, the gaiji (32 wide, solid) after it
		PdfFileTests.Near(Color.Black,PdfFileTests.At(PdfFileTests.Render(fn),145,165));
		Directory.Delete(dn,true);
	}

	// The shipped abstract layout: two documents in the slots of one page, then as gProDB.MakePdfDatas
	// makes it from the layout's XML.
	[Fact]
	public void AbstractLayoutAsPdf()
	{
		PCdrom pc = OpenDisc();
		SyourokuInfo si = new SyourokuInfo(DiscTests.Data("common/Extract/PatAdm/３件抄録.xml"));
		si.SetMi((MainInfo)pc.m_cdlst[0]);
		si.SetMi((MainInfo)pc.m_cdlst[3]);
		pc.GetSyourokuInfo(si);
		MakePdf mp = new MakePdf();
		// Open(""), StartPage, SetPdfLayout, EndPage and Close build the file in that order, and
		// Close returns the PDF bytes that are then written out.
		Assert.True(mp.Open(""));
		byte[][] gaiji = pc.GetGaiji();
		mp.StartPage();
		mp.SetPdfLayout(si,gaiji[0],gaiji[1]);
		mp.EndPage();
		string dn = PdfFileTests.TempDir();
		string fn = Path.Combine(dn,"lay.pdf");
		File.WriteAllBytes(fn,mp.Close());
		Assert.Matches("Pages: +1\n",PdfFileTests.Run("pdfinfo","\"" + fn + "\""));
		string txt = PdfFileTests.Run("pdftotext","-enc UTF-8 \"" + fn + "\" -");
		foreach (string s in new string[] { "012345", "東京精機株式会社", "【課題】画像を速く探す。", "ペン立て" })
		{
			Assert.Contains(s,txt);
		}
		// each title at y 220 of its slot, the second slot 900 (255 points) lower
		string bbox = PdfFileTests.Run("pdftotext","-bbox \"" + fn + "\" -");
		// The layout's units are tenths of a millimetre, 72/254 of a point each: 220 gives 62.4
		// points, and 220 + 900 = 1120 gives 317.5.
		Assert.Contains("yMin=\"62.",PdfFileTests.Bbox(bbox,"画像検索装置"));
		Assert.Contains("yMin=\"317.",PdfFileTests.Bbox(bbox,"ペン立て"));
		// the web's #MakeLayout: the layout's XML text, a page a document
		System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
		doc.Load(DiscTests.Data("common/Extract/PatAdm/３件抄録.xml"));
		string disc = DiscTests.Data("disc");
		// Each row gives a document's kind, file and disc folder, and the two documents come out
		// one page each.
		File.WriteAllBytes(fn,new gProDB(dn,"x").MakePdfDatas(doc.DocumentElement.OuterXml,
			new string[][] { new string[] { "A", "2005012345", disc }, new string[] { "U", "2005000101", disc } },1,dn));
		Assert.Matches("Pages: +2\n",PdfFileTests.Run("pdfinfo","\"" + fn + "\""));
		Assert.Contains("ペン立て",PdfFileTests.Run("pdftotext","-f 2 -l 2 -enc UTF-8 \"" + fn + "\" -"));
		Directory.Delete(dn,true);
	}
}
