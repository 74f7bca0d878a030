using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using Xunit;
using static WebServiceFixture;

/// <summary>
/// The xdb server and the web start as processes on copies of data/xdb and data/common, on free
/// ports of 127.0.0.1; Post sends one request as a browser does.
/// </summary>
public class WebServiceFixture : IDisposable
{
	public string m_dn = Path.Combine(Path.GetTempPath(), "webtest" + Guid.NewGuid().ToString("N"));
	int m_port = MailServers.FreePort();
	public string m_xport = MailServers.FreePort().ToString();
	List<Process> m_procs = new List<Process>();

	public WebServiceFixture()
	{
		string bin = AppDomain.CurrentDomain.BaseDirectory;
		string xdn = Path.Combine(m_dn, "xdb"), cdn = Path.Combine(m_dn, "common");
		XdbServerFixture.CopyDir(Path.Combine(bin, "../../../data/xdb"), xdn);
		XdbServerFixture.CopyDir(Path.Combine(bin, "../../../data/common"), cdn);
		XdbServerFixture.CopyDir(Path.Combine(bin, "../../../data/disc"), Path.Combine(m_dn, "disc"));
		string xport = m_xport;
		XdbServerFixture.SetText(Path.Combine(xdn, "serviceenv.xml"), "/serviceenv/channels/channel/dat", xport);
		XdbServerFixture.SetText(Path.Combine(xdn, "data/ZMapInfo.xml"), "/top/ZMapInfos/ZMapInfo/Port", xport);
		XdbServerFixture.SetText(Path.Combine(cdn, "myuPMain.xml"), "/top/Application/Xdb/Port", xport);
		XdbServerFixture.SetText(Path.Combine(cdn, "myuPMain.xml"), "/top/Application/Web/Port", m_port.ToString());
		Settings(xdn, cdn);
		// as the README starts them: the xdb server on its folder and the common folder
		m_procs.Add(XdbServerFixture.Start(Path.Combine(bin, "XdbStart.exe"), "\"" + xdn + "\" \"" + cdn + "\"", Convert.ToInt32(xport)));
		m_procs.Add(XdbServerFixture.Start(Path.Combine(bin, "WebStart.exe"), "\"" + cdn + "\"", m_port));
	}
	/// <summary>
	/// A derived fixture's own settings in the copies, before the programs start.
	/// </summary>
	protected virtual void Settings(string xdn, string cdn)
	{
	}
	/// <summary>
	/// The first groups of the matches of re in page, separated by spaces.
	/// </summary>
	public static string Matches(string page, string re)
	{
		string s = "";
		foreach (Match m in Regex.Matches(page, re))
			s += m.Groups[1].Value + " ";
		return s.Trim();
	}
	public static string Enc(string s)
	{
		return HttpUtility.UrlEncode(s);
	}
	/// <summary>
	/// Status, session cookie, page and head of a POST of body to path, logged in as login
	/// ("user:password") in the session cookie.
	/// </summary>
	public string[] Post(string path, string body, string login, string cookie)
	{
		byte[] r = Raw(path, body, login, cookie);
		string res = Encoding.GetEncoding("Shift_JIS").GetString(r);
		int p = res.IndexOf("\r\n\r\n");
		return new string[] { res.Substring(9, 3), Regex.Match(res.Substring(0, p), "myuID=(\\w+)").Groups[1].Value, res.Substring(p + 4), res.Substring(0, p) };
	}
	/// <summary>
	/// The whole response (head and body) of a POST of body to path, logged in as login.
	/// </summary>
	public byte[] Raw(string path, string body, string login, string cookie)
	{
		using (TcpClient tc = new TcpClient("127.0.0.1", m_port))
		{
			NetworkStream ns = tc.GetStream();
			byte[] b = Encoding.ASCII.GetBytes("POST " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\nAuthorization: Basic "
				+ Convert.ToBase64String(Encoding.ASCII.GetBytes(login)) + "\r\nCookie: myuID=" + cookie
				+ "\r\nContent-Length: " + body.Length + "\r\n\r\n" + body);
			ns.Write(b, 0, b.Length);
			MemoryStream ms = new MemoryStream();
			ns.CopyTo(ms);
			return ms.ToArray();
		}
	}
	public virtual void Dispose()
	{
		foreach (Process p in m_procs)
		{
			p.Kill();
			p.WaitForExit();
		}
		Directory.Delete(m_dn, true);
	}
}

[Collection("web service")]
public class WebTests : IClassFixture<WebServiceFixture>
{
	WebServiceFixture m_fx;

	public WebTests(WebServiceFixture fx)
	{
		m_fx = fx;
	}
	string Page(string path, string body)
	{
		return m_fx.Post(path, body, "sample:sample", "x")[2];
	}
	static string Docs(string page)
	{
		return Matches(page, "class=\"(?:wpn|pn)\">([^<]+)<");
	}
	/// <summary>
	/// The hidden fields that carry the steps of a search page, as form data.
	/// </summary>
	static string Steps(string page)
	{
		string s = "";
		foreach (Match m in Regex.Matches(page, "name=\"(h_\\w+)\" value=\"([^\"]*)\""))
			s += m.Groups[1].Value + "=" + Enc(HttpUtility.HtmlDecode(m.Groups[2].Value)) + "&";
		return s;
	}

	[Fact]
	public void LoginChecksTheUsersPasswordWhichTheUserChanges()
	{
		Assert.Contains("/Patent/Menu.myu", Page("/index.htm", ""));
		Assert.Contains("404 Not Found", Page("/none.htm", ""));
		Assert.Equal("401", m_fx.Post("/Patent/Menu.myu", "", "sample:wrong", "x")[0]);
		string[] r = m_fx.Post("/Patent/Menu.myu", "", "sample:sample", "x");
		Assert.Equal("200", r[0]);
		Assert.Contains("サンプル", r[2]);
		Assert.Contains("パスワードが違います", Page("/Patent/Passwd.myu", "oldpw=bad&newpw=pw2&change=1"));
		Assert.Contains("変更しました", Page("/Patent/Passwd.myu", "oldpw=sample&newpw=pw2&change=1"));
		Assert.Equal("401", m_fx.Post("/Patent/Menu.myu", "", "sample:sample", "x")[0]);
		Assert.Contains("変更しました", m_fx.Post("/Patent/Passwd.myu", "oldpw=pw2&newpw=sample&change=1", "sample:pw2", "x")[2]);
	}

	[Fact]
	public void StepsOfASearchAreCombinedByTheExpression()
	{
		string p = Page("/Patent/Search.myu", "key=IC&val=G06F*&keytable=keys&search=1");
		Assert.Equal("2005012345 2005012346", Docs(p));
		// the page carries its steps back, as a browser posts its hidden fields
		string steps = Steps(p);
		p = Page("/Patent/Search.myu", steps + "ronri=1&key=PA&val=" + Enc("東京*") + "&keytable=keys&search=1");
		Assert.Contains("value=\"1+2\"", p);
		Assert.Equal("2005012345 2005012346 2005012347", Docs(p));
		steps = Steps(p);
		Assert.Equal("2005012345", Docs(Page("/Patent/Search.myu", steps + "ronri=" + Enc("1*2") + "&recalc=1")));
		Assert.Equal("2005012345 2005012346", Docs(Page("/Patent/Search.myu", steps + "ronri=" + Enc("1*(1+2)") + "&recalc=1")));
	}

	[Fact]
	public void KeywordsAreCountedAndListed()
	{
		Assert.Contains("id=\"cnt\">3<", Page("/Patent/Keyword.myu", "q=" + Enc("G06F* 2004100003") + "&lor=or"));
		string p = Page("/Patent/Keyword.myu", "q=" + Enc("G06F* PA=東京*") + "&lor=and");
		Assert.Contains("id=\"cnt\">1<", p);
		Assert.Equal("2005012345", Docs(p));
		Assert.Equal("2005012345 2005012347", Docs(Page("/Patent/Keyword.myu", "pa=" + Enc("東京*"))));
	}

	[Fact]
	public void AResultIsListedByPages()
	{
		string p = Page("/Patent/Search.myu", "key=IC&val=G06F*&keytable=keys&search=1");
		string list = Regex.Match(p, "id=\"listlink\" href=\"([^\"]+)\"").Groups[1].Value;
		// the list link, as a browser follows it
		p = Page("/Patent/" + list + "&start=1&cnt=1", "");
		Assert.Contains("id=\"cnt\">2<", p);
		Assert.Equal("2005012346", Docs(p));
	}

	[Fact]
	public void ASavedFormulaIsReadBack()
	{
		string c = m_fx.Post("/Patent/Siki.myu", "", "sample:sample", "x")[1];
		Page2(c, "key=IC&nao=0&val=G06F*&add=1&ronri=");
		Assert.Contains("value=\"1+2\"", Page2(c, "key=PA&nao=0&val=" + Enc("東京*") + "&add=1&ronri=1"));
		Assert.Contains("id=\"cnt\">1<", Page2(c, "ronri=" + Enc("1*2") + "&calc=1"));
		Page2(c, "ronri=" + Enc("1*2") + "&title=f1&write=1");
		// in a new session
		string p = Page("/Patent/Siki.myu", "title=f1&read=1");
		Assert.Contains("value=\"1*2\"", p);
		Assert.Contains("id=\"cnt\">1<", p);
		Assert.Equal("特開2005-012345", Docs(p));
		// steps that narrow the last one ("nao=1"), the first of them in a new session
		c = m_fx.Post("/Patent/Siki.myu", "", "sample:sample", "x")[1];
		Assert.Contains("value=\"1\"", Page2(c, "key=IC&nao=1&val=G06F*&add=1&ronri="));
		p = Page2(c, "key=PA&nao=1&val=" + Enc("東京*") + "&add=1&ronri=1");
		Page2(c, "ronri=" + Enc(Regex.Match(p, "name=\"ronri\" value=\"([^\"]*)\"").Groups[1].Value) + "&title=f2&write=1");
		Assert.Equal("特開2005-012345", Docs(Page("/Patent/Siki.myu", "title=f2&read=1")));
	}
	string Page2(string cookie, string body)
	{
		return m_fx.Post("/Patent/Siki.myu", body, "sample:sample", cookie)[2];
	}

	[Fact]
	public void AResultIsShownAsATreeWhoseItemsNarrowIt()
	{
		string p = Page("/Patent/Search.myu", "key=IC&val=G06F*&keytable=keys&search=1");
		p = Page("/Patent/" + Regex.Match(p, "id=\"listlink\" href=\"([^\"]+)\"").Groups[1].Value, "");
		// the tree link, as a browser follows it
		p = Page("/Patent/" + HttpUtility.HtmlDecode(Regex.Match(p, "href=\"(Tree.myu[^\"]+)\"").Groups[1].Value), "");
		Assert.Contains(">公開</a> (2)", p);
		Assert.Contains(">A</a> (2)", p);
		Assert.Contains(">U</a> (0)", p);
		Assert.Equal("2005012345 2005012346", Docs(p));
		string u = Regex.Match(p, "href=\"([^\"]+)\">U<").Groups[1].Value;
		Assert.Contains("id=\"cnt\">0<", Page("/Patent/" + HttpUtility.HtmlDecode(u), ""));
		string a = Regex.Match(p, "href=\"([^\"]+)\">A<").Groups[1].Value;
		Assert.Equal("2005012345 2005012346", Docs(Page("/Patent/" + HttpUtility.HtmlDecode(a), "")));
	}

	[Fact]
	public void PartsOfAPageAreWrittenIntoTheirElements()
	{
		string p = Page("/Patent/Menu.myu", "xslid=Menu,Passwd&rwid=" + Enc("m1,p'1"));
		Assert.Contains("getElementById('m1')", p);
		Assert.Contains("getElementById('p\\u00271')", p);
	}

	[Fact]
	public void AWordIsFoundInTheTextOfTheDocuments()
	{
		string p = Page("/Patent/Keyword.myu", "q=" + Enc("特徴量") + "&lor=and");
		Assert.Contains("id=\"cnt\">1<", p);
		Assert.Equal("2005012345", Docs(p));
		Assert.Equal("2005012347 2005000101", Docs(Page("/Patent/Keyword.myu", "q=" + Enc("ローラ ペン") + "&lor=or")));
		Assert.Equal("", Docs(Page("/Patent/Keyword.myu", "q=" + Enc("ローラ PA=大阪*") + "&lor=and")));
	}
}
