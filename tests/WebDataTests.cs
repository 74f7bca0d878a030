/*
 * Exercises the web pages over HTTP through WebServiceFixture. Every request posts to a page under
 * /Patent/ with the same fixed arguments, and the tests read the answer with two regular
 * expressions: Cls collects the texts of elements with a given class, and Val reads a value
 * attribute. The pages act on shared data, so each test makes its own records or sets its values
 * first and then reads them back.
 */
using System.Text.RegularExpressions;
using System.Web;
using Xunit;
using static WebServiceFixture;

/// <summary>
/// The web jobs on the data: export and saving, workflow, record maintenance, settings and
/// reference data, over HTTP from the web start (WebServiceFixture).
/// </summary>
public class WebDataTests : IClassFixture<WebServiceFixture>
{
	WebServiceFixture m_fx;

	public WebDataTests(WebServiceFixture fx)
	{
		m_fx = fx;
	}
	string Page(string path, string body)
	{
		// Index 2 of Post's result is the page body, and index 3 holds the response headers read
		// in the CSV test.
		return m_fx.Post("/Patent/" + path, body, "sample:sample", "x")[2];
	}
	static string Cls(string page, string cls)
	{
		// Matches text up to the next tag, so an element with nested markup is not captured, and
		// an empty element gives an empty capture.
		return Matches(page, "class=\"" + cls + "\">([^<]*)<");
	}
	static string Val(string page, string attr)
	{
		// Only the first match is read; with none, Groups[1].Value is the empty string.
		return Regex.Match(page, attr + " value=\"([^\"]*)\"").Groups[1].Value;
	}

	[Fact]
	public void TheChosenDocumentsAreDownloadedAsCsvAndSavedOnTheServer()
	{
		// an IPC as typed, found in the keys' disc form
		string p = Page("Search.myu", "key=IC&val=G06F17/30&keytable=keys&search=1");
		// The result token is taken from the list link and sent on, encoded again, to the CSV and
		// save pages.
		string result = Enc(Regex.Match(p, "List.myu\\?result=([^\"]+)\"").Groups[1].Value);
		string[] r = m_fx.Post("/Patent/Csv.myu", "result=" + result, "sample:sample", "x");
		Assert.Contains("filename=\"docs.csv\"", r[3]);
		Assert.Equal("2005012345,2004100001,画像検索装置\n2005012346,2004100002,文書管理方法\n", r[2]);
		// saved only when asked, then read back in another session
		Page("SaveDoc.myu", "result=" + result + "&fname=d0");
		// Posted without save=1, d0 was never stored and reads back with no documents.
		Assert.Equal("", Cls(Page("SaveDoc.myu", "fname=d0"), "wpn"));
		Page("SaveDoc.myu", "result=" + result + "&fname=d1&save=1");
		Assert.Equal("2005012345 2005012346", Cls(Page("SaveDoc.myu", "fname=d1"), "wpn"));
	}

	[Fact]
	public void AnApprovalMovesADocumentToTheNextStep()
	{
		string p = Page("Flow.myu", "st=1");
		Assert.Equal("A@2005012345 A@2005012346", Cls(p, "dockey"));
		// the user's group holds state 1 only
		Assert.Contains("id=\"act1\">1<", p);
		// The act2 cell is empty, so the user can act only in state 1.
		Assert.Contains("id=\"act2\"><", p);
		Assert.Contains("id=\"next\">A@2005012345<", p);
		// no button, no move
		Page("Flow.myu", "st=1&id=0");
		Assert.Equal("A@2005012345 A@2005012346", Cls(Page("Flow.myu", "st=1"), "dockey"));
		p = Page("Flow.myu", "st=1&id=0&approve=1");
		Assert.Equal("A@2005012346", Cls(p, "dockey"));
		Assert.Contains("id=\"next\">A@2005012346<", p);
		p = Page("Flow.myu", "st=2");
		Assert.Equal("A@2005012345", Cls(p, "dockey"));
		Assert.Equal("2", Cls(p, "stat"));
		// nothing left in state 1: the next document is the first in state 2
		Assert.Contains("id=\"next\">A@2005012345<", Page("Flow.myu", "st=1&id=1&approve=1"));
	}

	[Fact]
	public void ARecordIsAddedFoundUpdatedAndDeleted()
	{
		Page("Mente.myu", "node_code=M1&node_name=" + Enc("甲") + "&add=1");
		string p = Page("Mente.myu", "q=M1");
		Assert.Equal("甲", Cls(p, "name"));
		string id = Cls(p, "id");
		Assert.Equal("乙", Cls(Page("Mente.myu", "id=" + id + "&node_code=M1&node_name=" + Enc("乙") + "&upd=1&q=M1"), "name"));
		Assert.Contains("id=\"check\">OK<", Page("Mente.myu", "q=M1&name=" + Enc("乙") + "&check=1"));
		Assert.Contains("id=\"check\">NG<", Page("Mente.myu", "q=M1&name=" + Enc("甲") + "&check=1"));
		// the record as one node, saved back
		Page("Mente.myu", "q=M1&doc_note=n1&save=1");
		Assert.Equal("n1", Val(Page("Mente.myu", "q=M1"), "name=\"doc_note\""));
		Page("Mente.myu", "id=" + id + "&del=1");
		Assert.Equal("", Cls(Page("Mente.myu", "q=M1"), "code"));
	}

	[Fact]
	public void AListIsEditedAndSavedWithItsChecks()
	{
		Assert.Contains("E1", Cls(Page("Edit.myu", "input_doc_code=E1&input_doc_name=a&add=1&save=1"), "code"));
		// a code already listed, an update without a position
		string p = Page("Edit.myu", "input_doc_code=E1&input_doc_name=b&add=1");
		Assert.Contains("id=\"err\">1<", p);
		Assert.DoesNotContain("b", Cls(p, "name").Split(' '));
		Assert.Contains("id=\"err\">2<", Page("Edit.myu", "input_doc_code=E2&upd=1"));
		// The position is the number in the cell just before the row whose code cell is E1.
		string pos = Regex.Match(p, "<td>(\\d+)</td>\\s*<td class=\"code\">E1<").Groups[1].Value;
		Page("Edit.myu", "input_doc_position=" + pos + "&input_doc_code=E1&input_doc_name=c&upd=1&save=1");
		p = Page("Edit.myu", "");
		Assert.Contains("c", Cls(p, "name").Split(' '));
		// rows added and removed on the page only
		string[] codes = Cls(p, "code").Split(' ');
		Assert.Equal(string.Join(" ", codes) + " N1", Cls(Page("Edit.myu", "code=N1&new=1"), "code"));
		// pos=1 drops the first row, so the codes from index 1 on remain.
		Assert.Equal(string.Join(" ", codes, 1, codes.Length - 1), Cls(Page("Edit.myu", "pos=1&delete=1"), "code"));
		Page("Edit.myu", "input_doc_position=" + pos + "&del=1&save=1");
		Assert.DoesNotContain("E1", Cls(Page("Edit.myu", ""), "code").Split(' '));
	}

	[Fact]
	public void ADocumentsOwnRecordIsReadAndSaved()
	{
		Assert.Equal("画像検索装置", Val(Page("DbRec.myu", "no=0"), "class=\"title\""));
		string p = Page("DbRec.myu", "no=2");
		Assert.Equal("A@2005012347", Val(p, "class=\"dockey\""));
		// The sysid is empty until the record is first saved, and filled afterwards.
		Assert.Equal("", Val(p, "class=\"sysid\""));
		Assert.Contains("id=\"result\">0<", Page("DbRec.myu", "no=2&title=" + Enc("紙送り") + "&stat=1&save=1"));
		p = Page("DbRec.myu", "no=2");
		Assert.Equal("紙送り", Val(p, "class=\"title\""));
		Assert.NotEqual("", Val(p, "class=\"sysid\""));
	}

	[Fact]
	public void ASettingIsSavedAndReadBack()
	{
		string p = Page("Profile.myu", "");
		// Before anything is saved the count is 10 and no keys are listed.
		Assert.Equal("10", Val(p, "name=\"cnt\""));
		Assert.Equal("", Cls(p, "key"));
		Page("Profile.myu", "cnt=20&keys=" + Enc("IC|PA") + "&save=1");
		p = Page("Profile.myu", "");
		Assert.Equal("20", Val(p, "name=\"cnt\""));
		// The keys saved as IC|PA are shown as two key elements.
		Assert.Equal("IC PA", Cls(p, "key"));
		// a value given with the request wins
		Assert.Equal("5", Val(Page("Profile.myu", "cnt0=5"), "name=\"cnt\""));
	}

	[Fact]
	public void ReferenceDataIsListed()
	{
		// The J codes are read and saved per key set and document file, each value with its own
		// Save_ flag.
		Assert.Equal("1", Val(Page("Code.myu", "ks=A&file=2005012345"), "class=\"J1\""));
		Page("Code.myu", "ks=A&file=2005012345&J1=1&Save_J1=1&J2=x&Save_J2=1&save=1");
		Assert.Equal("x", Val(Page("Code.myu", "ks=A&file=2005012345"), "class=\"J2\""));
		string p = Page("Code.myu", "func=ipc&lvl=3-G06F&codes=1&key=PA&val=" + Enc("東京*"));
		// At level 3-G06F the IPC tree lists A, B and G, then G's branch down to G06F.
		Assert.Equal("A B G G06 G06F", Cls(p, "ipc"));
		Assert.Equal("東京精機株式会社", Cls(p, "data"));
		Assert.Contains("国際特許分類", p);
		p = Page("Code.myu", "key=IC&val=G06F*");
		Assert.Equal("", Cls(p, "ipc"));
		Assert.Equal("", Cls(p, "data"));
		// the key codes as a disc and its import keep them
		Assert.Equal("G06F  12/00    20060101A G06F  17/30    20060101A", Cls(p, "code"));
		Assert.Equal("A B G", Cls(Page("Code.myu", "func=ipc"), "ipc"));
	}

	[Fact]
	public void SdiAndDatabaseListsAreShown()
	{
		string p = Page("Sdi.myu", "");
		Assert.Contains("<input type=\"checkbox\" name=\"sel\" value=\"PatDB\"><span class=\"db\">公報</span><span class=\"cnt\">4<", p);
		Assert.Contains("sdi=sample-20050304\">G06F新着</a>2", p);
		Assert.Equal("2005012345 2005012346", Cls(Page("Sdi.myu", "sdi=sample-20050304&show=1"), "wpn"));
		// Without show=1 the SDI's documents are not listed.
		Assert.Equal("", Cls(Page("Sdi.myu", "sdi=sample-20050304"), "wpn"));
	}
}
