using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Web;
using Xunit;
using static WebServiceFixture;

/// <summary>
/// The web service's document, PDF and image, graph, ranking and calendar pages over HTTP
/// (WebServiceFixture of WebTests.cs): the sample disc is DVD 0 of DvdList.xml, and the xdb
/// server's ZMap 0 (data/ZMapInfo.xml) reads discs named by their folder.
/// </summary>
public class WebDocTests : IClassFixture<WebServiceFixture>
{
	WebServiceFixture m_fx;
	string m_disc;

	public WebDocTests(WebServiceFixture fx)
	{
		m_fx = fx;
		m_disc = Path.Combine(fx.m_dn, "disc");
	}
	string Page(string path, string body)
	{
		return m_fx.Post(path, body, "sample:sample", "x")[2];
	}
	/// <summary>
	/// Content type and body of a response.
	/// </summary>
	object[] Get(string path, string body)
	{
		byte[] r = m_fx.Raw(path, body, "sample:sample", "x");
		string head = Encoding.ASCII.GetString(r);
		int p = head.IndexOf("\r\n\r\n") + 4;
		byte[] b = new byte[r.Length - p];
		Array.Copy(r, p, b, 0, b.Length);
		return new object[] { System.Text.RegularExpressions.Regex.Match(head.Substring(0, p), "Content-Type: ([^;\r]*)").Groups[1].Value, b };
	}
	/// <summary>
	/// The text of a PDF response, after checking its type.
	/// </summary>
	string PdfText(string path, string body)
	{
		object[] r = Get(path, body);
		Assert.Equal("application/pdf", r[0]);
		string dn = PdfFileTests.TempDir();
		string fn = Path.Combine(dn, "p.pdf");
		File.WriteAllBytes(fn, (byte[])r[1]);
		string txt = PdfFileTests.Run("pdfinfo", "\"" + fn + "\"") + PdfFileTests.Run("pdftotext", "-enc UTF-8 \"" + fn + "\" -");
		Directory.Delete(dn, true);
		return txt;
	}

	[Fact]
	public void ADocumentIsShown()
	{
		string p = Page("/Patent/Document.myu", "dvd=0&ks=A&file=2005012346&sdo=1&selsdo=CLJ");
		Assert.Contains("【請求項１】版の番号を付けて文書を保存する文書管理方法。", p);
		Assert.DoesNotContain("【要約】", p);
		// the record that starts at byte 109 of CONTENTS1.CSV
		p = Page("/Patent/DocInfo.myu", "dvd=0&ks=A&pos=109");
		Assert.Contains(">特開2005-012346<", p);
		Assert.Contains(">文書管理方法<", p);
		Assert.Contains(">大阪電工株式会社<", p);
		// through the xdb server's ZMap
		Assert.Contains("【課題】画像を速く探す。", Page("/Patent/PatText.myu", "ks=A&file=2005012345&zid=0&sdo=ABJ&dir=" + Enc(m_disc)));
		// a DVD not in the list, a position where no record starts, a document not on the disc
		Assert.DoesNotContain("【", Page("/Patent/Document.myu", "dvd=5&ks=A&file=2005012346"));
		Assert.DoesNotContain("特開", Page("/Patent/DocInfo.myu", "dvd=0&ks=A&pos=5"));
		Assert.DoesNotContain("特開", Page("/Patent/DocInfo.myu", "dvd=9&ks=A&pos=109"));
		Assert.DoesNotContain("【", Page("/Patent/PatText.myu", "ks=A&file=2005099999&zid=0&dir=" + Enc(m_disc)));
	}

	[Fact]
	public void ADocumentIsMadeIntoPdfOrImage()
	{
		string doc = "&ks=A&file=2005012345&dir=" + Enc(m_disc);
		Assert.Contains("【請求項１】画像の特徴量を索引に持つ画像検索装置。", PdfText("/Patent/Output.myu", "cmd=PdfLayout&dvd=0&ks=A&file=2005012345&no=9"));
		Assert.Contains("画像検索装置\n東京精機株式会社\n【要約】", PdfText("/Patent/Output.myu", "cmd=PdfSLayout&dvd=0&ks=A&file=2005012345"));
		Assert.Contains("【請求項１】", PdfText("/Patent/Output.myu", "cmd=Layout&zid=0&no=9" + doc));
		Assert.Contains("紙送り機構", PdfText("/Patent/Output.myu", "cmd=MakeLayout&ks=A&file=2005012347&dir=" + Enc(m_disc)));
		string two = PdfText("/Patent/Output.myu", "cmd=MakeLayouts&docs=" + Enc("A;2005012345;" + m_disc + "~U;2005000101;" + m_disc));
		Assert.Matches("Pages: +2\n", two);
		Assert.Contains("ペン立て", two);
		// the main records 0 and 3, and an abstract of PatDB's disc 0, from the folder their disc has in the shipped cdinfo (..\disc)
		two = PdfText("/Patent/Output.myu", "cmd=PdfLayouts&docs=" + Enc("PatDB/0,PatDB/3"));
		Assert.Contains("【発明の名称】画像検索装置", two);
		Assert.Contains("【考案の名称】ペン立て", two);
		Assert.Contains("画像検索装置\n東京精機株式会社\n【要約】", PdfText("/Patent/Output.myu", "cmd=PdfSLayout&dvd=" + Enc("/PatDB/0") + "&ks=A&file=2005012345"));
		// the TIFF page as GIF
		object[] r = Get("/Patent/Output.myu", "cmd=Image&dvd=0&ks=A&file=2005012345&no=1");
		Assert.Equal("image/gif", r[0]);
		using (Image im = Image.FromStream(new MemoryStream((byte[])r[1])))
		{
			Assert.Equal(new Size(120, 80), im.Size);
		}
		r = Get("/Patent/Output.myu", "cmd=ShowImage&zid=0&no=1" + doc);
		Assert.Equal("image/gif", r[0]);
		using (Image im = Image.FromStream(new MemoryStream((byte[])r[1])))
		{
			Assert.Equal(new Size(120, 80), im.Size);
		}
		// a DVD not in the list gives no PDF
		Assert.Contains("404 Not Found", Page("/Patent/Output.myu", "cmd=PdfLayout&dvd=7&ks=A&file=2005012345&no=1"));
	}

	[Fact]
	public void AGraphIsMadeFromItsEditedDefinition()
	{
		string g = "idx=PatDB&dvd=0-0-20050304&path=" + Enc("出願,出願人別");
		string txt = PdfText("/Patent/Graph.myu", g);
		Assert.Contains("東京精機", txt);
		Assert.Contains("大阪電工", txt);
		Assert.DoesNotContain("山田", txt);
		// summed over two discs of the index, each disc counts its own documents
		Assert.Equal(txt, PdfText("/Patent/Graph.myu", "idx=PatDB&dvd=" + Enc("0-0-20050304,0-1-20050305") + "&path=" + Enc("出願,出願人別")));
		// edited in a session: a group added, a graph's data added and put back, then saved
		string c = m_fx.Post("/Patent/GraphEdit.myu", "", "sample:sample", "x")[1];
		Assert.Contains(">分類<", Edit(c, "addgroup=1&path=&orgname=&newname=" + Enc("分類")));
		string p = Edit(c, "path=" + Enc("出願") + "&name=" + Enc("出願人別") + "&adddata=1&datatitle=" + Enc("山田")
			+ "&datavalue=" + Enc("PA=山田*") + "&datacolor=" + Enc("#00FF00"));
		Assert.Contains("class=\"title\">山田<", p);
		Edit(c, "path=" + Enc("出願") + "&orgname=" + Enc("出願人別") + "&savegraph=1");
		Edit(c, "save=1");
		Assert.Contains("山田", PdfText("/Patent/Graph.myu", g));
		// in a new session, from the file
		Assert.Contains(">分類<", Page("/Patent/GraphEdit.myu", ""));
		// a graph not defined gives no PDF
		Assert.Contains("404 Not Found", Page("/Patent/Graph.myu", "idx=PatDB&dvd=0-0-20050304&path=none"));
	}
	string Edit(string cookie, string body)
	{
		return m_fx.Post("/Patent/GraphEdit.myu", body, "sample:sample", cookie)[2];
	}

	[Fact]
	public void RecordsAndValuesAreRanked()
	{
		// the applicants of a search result, most frequent first
		string p = Page("/Patent/Search.myu", "key=IC&val=G06F*&keytable=keys&search=1");
		string result = System.Text.RegularExpressions.Regex.Match(p, "result=([^\"]+)\"").Groups[1].Value;
		object[] r = Get("/Patent/PaRanking.myu", "result=" + result);
		// sent with the response type #Ranking sets (3)
		Assert.Equal("application/pdf", r[0]);
		string fn = Path.Combine(PdfFileTests.TempDir(), "rank.pdf");
		File.WriteAllBytes(fn, (byte[])r[1]);
		Assert.Matches("1 +東京精機株式会社 +1\\s+2 +大阪電工株式会社 +1\\s*$", PdfFileTests.Run("pdftotext", "-layout -enc UTF-8 \"" + fn + "\" -"));
		// the shipped sample^rank: classes by the growth of their count from one month to another of the same year
		p = Page("/Patent/Ranking.myu", "n=10&from=20050301&to=20050401");
		Assert.Matches("B65H</td>\\s*<td class=\"rank\">3<[\\s\\S]*G06F</td>\\s*<td class=\"rank\">2<[\\s\\S]*B43K</td>\\s*<td class=\"rank\">1<", p);
		Assert.DoesNotContain("G06F", Page("/Patent/Ranking.myu", "n=1&from=20050301&to=20050401"));
	}

	[Fact]
	public void AMonthIsShownWithItsHolidays()
	{
		string p = Page("/Patent/Calendar.myu", "date=20240115");
		Assert.Contains("id=\"ym\">2024/1<", p);
		// Sunday 7th, the second Monday a national day, Saturday 13th
		Assert.Matches("\"dt0\" title=\"\">7</td>\\s*<td class=\"dt2\" title=\"成人の日\">8<", p);
		Assert.Contains("\"dt1\" title=\"\">13<", p);
		Assert.Contains("title=\"元日\">1<", p);
		Assert.Contains("id=\"ym\">" + DateTime.Now.Year + "/" + DateTime.Now.Month + "<", Page("/Patent/Calendar.myu", ""));
	}
}
