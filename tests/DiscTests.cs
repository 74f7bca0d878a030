/*
 * Exercises the gazette classes on the sample disc. PatReki converts numbers, dates and document
 * titles. myuPatDoc opens a document and yields its sections, pages and TIFF images. PatUtil reads
 * files by document path. SyourokuInfo lays out an abstract and round-trips through its XML.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using EvsaVik;
using Xunit;

/// <summary>
/// The gazette classes on the shipped sample disc (data/disc) and settings (data/common).
/// </summary>
public class DiscTests
{
	/// <summary>
	/// Walks up from the base directory until it finds a directory that has data/disc.
	/// </summary>
	public static string Data(string p)
	{
		DirectoryInfo d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
		while (!Directory.Exists(Path.Combine(d.FullName,"data","disc")))
		{
			d = d.Parent;
		}
		return Path.Combine(d.FullName,"data",p);
	}
	static PatReki Reki()
	{
		return new PatReki(Data("common/PatDocReki.xml"));
	}
	static string DocPath(string ks,string file)
	{
		// GetPatPath builds the document path from the disc directory, the kind (ks) and the
		// number (file).
		MainInfo mi = new MainInfo();
		mi.ks = ks;
		mi.file = file;
		return mi.GetPatPath(Data("disc"),1);
	}

	[Fact]
	public void NumbersAndDatesConvertBetweenFormats()
	{
		PatReki pr = Reki();
		// Serials are padded to six digits, so 42 becomes 000042 and 12 becomes 000012.
		Assert.Equal("2005-012345", pr.CnvNumber("H17-012345","","",pr.WYYHNNNNNN,pr.YYYYHNNNNNN));
		Assert.Equal("H17012345", pr.CnvNumber("2005012345","","",pr.DVYYYYNNNNNN,pr.IYYNNNNNN));
		Assert.Equal("WO05/000042", pr.CnvNumber("WO2005/42","","",pr.WOYYYYSNNNNNN,pr.WOYYSNNNNNN));
		// AUTONUMBER detects the input form, and the given prefix and suffix wrap the result.
		Assert.Equal("[H16-000012]", pr.CnvNumber("2004-12","[","]",pr.AUTONUMBER,pr.WYYHNNNNNN));
		// a text of another form comes back unchanged
		Assert.Equal("2005/012345", pr.CnvNumber("2005/012345","","",pr.YYYYHNNNNNN,pr.WYYHNNNNNN));
		// the era changes on its first day
		Assert.Equal("S640107", pr.CnvDate("19890107",pr.YYYYMMDD,pr.IYYMMDD));
		Assert.Equal("H010108", pr.CnvDate("19890108",pr.YYYYMMDD,pr.IYYMMDD));
		Assert.Equal("20050304", pr.CnvDate("H170304",pr.IYYMMDD,pr.YYYYMMDD));
		Assert.Equal("平成17年3月4日(2005.3.4)", pr.CnvDate("20050304",pr.YYYYMMDD,pr.WWYNMGDPKYYYYDMDDD));
		Assert.Equal("H17(2005).03.04", pr.CnvDate("20050304",pr.YYYYMMDD,pr.WYYKYYYYKDMMDDD));
		// GetIpcHan maps a date to an edition and an edition back to a date. A date before the
		// table gives "".
		Assert.Equal("7", pr.GetIpcHan("20051231",pr.DATE2HAN));
		Assert.Equal("", pr.GetIpcHan("19600101",pr.DATE2HAN));
		Assert.Equal("20060101", pr.GetIpcHan("8",pr.HAN2DATE));
		Assert.Equal(1, pr.GetMVer("1"));
		Assert.Equal(2, pr.GetMVer("X"));
		Assert.Equal(11, pr.GetKsInfo("key","U").sort);
	}

	[Fact]
	public void DocumentNumbersInJapaneseAndSystemForm()
	{
		PatReki pr = Reki();
		// A Japanese document name becomes the ten-digit system number. A name of a form that is
		// not converted comes back as it was.
		Assert.Equal("2005012345", pr.GetSysDocByJp("特開2005-12345"));
		Assert.Equal("2005000101", pr.GetSysDocByJp("実開平成17-101"));
		Assert.Equal("特願2004-1", pr.GetSysDocByJp("特願2004-1"));
		Assert.Equal("特開平成17-012345", pr.GetJpDocBySys("A","2005012345",1));
		// A lower-case kind is accepted. With no PatReki, the number is returned as it is.
		Assert.Equal("特開2005-012345", PatUtil.GetDocumentTitle(pr,"a","2005012345"));
		Assert.Equal("2005012345", PatUtil.GetDocumentTitle(null,"A","2005012345"));
		StringUtil su = new StringUtil();
		// With 3,1, a star is added after each term that has none (东京 becomes 東京*, while *大阪 is
		// left alone), and the document number turns into its system form. With 3,3 stars go on
		// both sides, and with 0,0 no stars are added.
		Assert.Equal("(東京* or *大阪) and 2005012345*", su.MakeKenLine(pr,"(東京 or *大阪) and 特開2005-012345",3,1));
		Assert.Equal("*ローラ*", su.MakeKenLine(pr,"ローラ",3,3));
		Assert.Equal("ローラ 2005012345", su.MakeKenLine(pr,"ローラ 特開2005-12345",0,0));
	}

	[Fact]
	public void DocumentSectionsPagesAndImagesComeFromItsFiles()
	{
		myuPatDoc md = new myuPatDoc();
		Assert.True(md.Open(Reki(),DocPath("A","2005012345")));
		Assert.Equal(3, md.SetSgml(-1,null,null,null,null,-1));
		Assert.True(md.m_AbjImage);
		// Only sections that are requested and present are returned: BIJ and ABJ.
		ArrayList sbs = md.GetSdoPosRec(new string[] {"BIJ","ABJ"});
		Assert.Equal(2, sbs.Count);
		Assert.Contains("【発明の名称】画像検索装置", md.GetSdoString(sbs,"BIJ"));
		Assert.Equal("", md.GetSdoString(sbs,"CLJ"));
		string warn = "";
		// The requested sections are joined. OFJ is absent, so it is reported in warn.
		Assert.Equal("【特許請求の範囲】\r\n【請求項１】画像の特徴量を索引に持つ画像検索装置。\r\n", md.GetSdoText(new string[] {"CLJ","OFJ"},-1,-1,ref warn));
		Assert.Equal("OFJ", warn);
		myuPatDoc.DocSdoRec dr = (myuPatDoc.DocSdoRec)md.GetDocSdoInfo(new string[] {"DRJ"}).Sdos[0];
		Assert.Equal("TXF,TXF,EMI", String.Join(",",Array.ConvertAll(dr.Items.ToArray(),o => ((myuPatDoc.DocSdoItem)o).Type)));
		// Pcompress 4 agrees with the TIFF Compression tag checked below.
		Assert.Equal(4, ((myuPatDoc.DocSdoItem)dr.Items[2]).Pcompress);
		// the drawings are the one page of section DRJ; the page comes back through its XML
		myuPatDoc.DocPageInfo dpi = new myuPatDoc.DocPageInfo(md.GetPageXml(new string[] {"DRJ"},1,32,50,18,1));
		Assert.Equal(1, dpi.TotalPage);
		myuPatDoc.DocPageRec pr = (myuPatDoc.DocPageRec)dpi.Pages[0];
		Assert.Equal("DRJ", pr.Sdo);
		Assert.Equal(1, pr.Danraku);
		myuPatDoc.DocPageItem img = (myuPatDoc.DocPageItem)pr.Items[2];
		Assert.Equal("EMI", img.Type);
		Assert.Equal(new int[] {1,120,80,100,400}, new int[] {img.ID,img.PW,img.PH,img.X,img.Y});
		myuPatDoc.DocPageItem txt = (myuPatDoc.DocPageItem)pr.Items[1];
		Assert.Equal("【図１】", txt.Text.TrimEnd());
		// FS equals the font size 32 that was passed in.
		Assert.Equal(32, txt.FS);
		// Page 4 is past this document's one page, so Pages is empty.
		Assert.Empty(md.GetDocPageInfo(null,4,32,50,18,1,3).Pages);
		TiffItem ti = md.GetTiffItem(1);
		Assert.Equal(4, ti.GetValue(TiffItem.Compression));
		// Only image 1 exists.
		Assert.Null(md.GetTiffItem(2));
		Assert.NotEmpty(md.GetTiffData(ti));
		// The decoded image has the PW and PH sizes given in the page item.
		using (Image im = Image.FromStream(md.GetImageOne(ti)))
		{
			Assert.Equal(new Size(120,80), im.Size);
		}
		md.Close();
		// the same instance on a document without images, and on a missing one
		Assert.True(md.Open(null,DocPath("A","2005012346")));
		md.SetSgml(-1,null,null,null,null,-1);
		Assert.False(md.m_AbjImage);
		Assert.Null(md.GetTiffItem(1));
		md.Close();
		Assert.False(md.Open(null,DocPath("A","2005099999")));
	}

	[Fact]
	public void DocumentFilesThroughPatUtil()
	{
		string doc = DocPath("A","2005012345");
		// The kind is case-insensitive, and an unknown kind gives 9999.
		Assert.Equal(1, PatUtil.GetKsType("a",0));
		Assert.Equal(9999, PatUtil.GetKsType("Z",0));
		// The .pos file gives the first image number, or -1 when the document has no images.
		Assert.Equal(1, PatUtil.GetFirstImageNoByPosFile(doc + ".pos",1));
		Assert.Equal(-1, PatUtil.GetFirstImageNoByPosFile(DocPath("A","2005012346") + ".pos",1));
		PatUtil pu = new PatUtil();
		byte[] b = pu.GetImageData(null,doc,1);
		// The data begins with the width and height as big-endian ints.
		Assert.Equal(new int[] {120,80}, new int[] {ByteFunc.SubInt(b,0),ByteFunc.SubInt(b,4)});
		Assert.Null(pu.GetImageData(null,doc,3));
		// Offset 0, length 5.
		Assert.Equal("<?xml", pu.GetTextData(null,doc,0,5));
	}

	[Fact]
	public void AbstractLayoutFromFileAndFromItsXml()
	{
		SyourokuInfo si = new SyourokuInfo(Data("common/Extract/PatAdm/３件抄録.xml"));
		// Three documents per page, matching the layout file.
		Assert.Equal(3, si.m_div);
		Assert.Equal(5, si.GetKsItems("A").Count);
		myuPatDoc md = new myuPatDoc();
		md.Open(null,DocPath("A","2005012345"));
		md.SetSgml(-1,null,null,null,null,-1);
		ArrayList sbs = md.GetSdoPosRec("BIJ,ABJ,CLJ,DEJ".Split(','));
		// The items come out as number, title, then abstract at index 3, and the image with width
		// 120 at index 4.
		ArrayList items = si.GetLayoutData(md,si.GetKsItems("A"),md.GetSdoString(sbs,"BIJ"),md.GetSdoString(sbs,"ABJ"),"","",0,1);
		md.Close();
		Assert.Equal("特開2005-012345", ((SyourokuInfo.SyourokuItem)items[0]).Text);
		Assert.Equal("画像検索装置", ((SyourokuInfo.SyourokuItem)items[1]).Text);
		Assert.StartsWith("【要約】", ((SyourokuInfo.SyourokuItem)items[3]).Text);
		Assert.Equal(120, ((SyourokuInfo.SyourokuItem)items[4]).Pw);
		// flg 0 fills copies: the layout's own items stay empty
		Assert.Equal("", ((SyourokuInfo.SyourokuItem)si.m_items[0]).Text);
		MainInfo mi = new MainInfo();
		mi.ks = "A";
		mi.file = "2005012345";
		mi.dvdno = 2;
		si.SetMi(mi);
		((SyourokuInfo.SyourokuDoc)si.m_mis[0]).m_items = items;
		// The layout is rebuilt from its own XML, keeping the layout settings, the disc number and
		// the items.
		SyourokuInfo si2 = new SyourokuInfo(si.ToString());
		Assert.Equal(900, si2.m_LayHeight);
		Assert.True(si2.m_drawbox);
		SyourokuInfo.SyourokuDoc sd = (SyourokuInfo.SyourokuDoc)si2.m_mis[0];
		Assert.Equal(2, sd.dvdno);
		Assert.Equal("画像検索装置", ((SyourokuInfo.SyourokuItem)sd.m_items[1]).Text);
		// The items string round-trips, including the multi-line flag of the abstract.
		Assert.True(((SyourokuInfo.SyourokuItem)si2.GetItemsString(si.MakeItemsString(items))[3]).multline);
	}
}
