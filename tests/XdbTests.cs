/*
 * Runs the xdb server as a separate process on a private copy of data/xdb and drives it through
 * the XdbServer client and the RtObject it hands out, plus a few in-process checks (LocalOpen,
 * KeyDoc). The fixture copies the folder, rewrites the copy's listening port, starts the server
 * and deletes everything on Dispose. Each test opens its own connection in the constructor,
 * usually makes a table of its own with NewTable, and saves, commits, then reads back. Commit must
 * come between a save and the reads that expect it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using EvsaVik;
using xdbrtlib;
using Xunit;

/// <summary>
/// Runs the xdb server (XdbStart.exe) on a copy of data/xdb, on a free port of 127.0.0.1.
/// </summary>
public class XdbServerFixture : IDisposable
{
	/// <summary>
	/// Root of the copied data; tests read and write server files under it, such as
	/// db/sample/&lt;table&gt;/ or &lt;company&gt;/tables.xml.
	/// </summary>
	public string m_dn;
	public string m_port;
	Process m_proc;

	public XdbServerFixture()
	{
		string bin = AppDomain.CurrentDomain.BaseDirectory;
		// The "N" format gives 32 hex digits with no hyphens, so each fixture gets a fresh folder
		// and no test writes into data/xdb itself.
		m_dn = Path.Combine(Path.GetTempPath(), "xdbtest" + Guid.NewGuid().ToString("N"));
		CopyDir(Path.Combine(bin, "../../../data/xdb"), m_dn);
		m_port = MailServers.FreePort().ToString();
		// Must run before Start, so the server reads the free port and not the port shipped in the
		// copy.
		SetText(Path.Combine(m_dn, "serviceenv.xml"), "/serviceenv/channels/channel/dat", m_port);
		// The folder is quoted here because Start quotes only the exe and appends args unchanged.
		m_proc = Start(Path.Combine(bin, "XdbStart.exe"), "\"" + m_dn + "\"", Convert.ToInt32(m_port));
	}

	/// <summary>
	/// Sets the text of the node at path in the XML file fname.
	/// </summary>
	public static void SetText(string fname, string path, string val)
	{
		XmlDocument doc = new XmlDocument();
		doc.Load(fname);
		// SelectSingleNode sets only the first match and returns null when nothing matches, which
		// makes this line throw NullReferenceException.
		doc.SelectSingleNode(path).InnerText = val;
		doc.Save(fname);
	}
	/// <summary>
	/// Starts exe under mono, as the README does, and waits until it listens on port.
	/// </summary>
	public static Process Start(string exe, string args, int port)
	{
		ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
		// EnvironmentVariables only reach the child process when UseShellExecute is false.
		psi.UseShellExecute = false;
		// Makes mono ignore case and backslash differences in file paths.
		psi.EnvironmentVariables["MONO_IOMAP"] = "all";
		Process p = Process.Start(psi);
		MailServers.Wait(port);
		return p;
	}

	/// <summary>
	/// Recursive copy: files first, then each subfolder into a same-named folder under dst.
	/// File.Copy does not overwrite, so dst must not already hold these files.
	/// </summary>
	public static void CopyDir(string src, string dst)
	{
		Directory.CreateDirectory(dst);
		foreach (string f in Directory.GetFiles(src))
		{
			File.Copy(f, Path.Combine(dst, Path.GetFileName(f)));
		}
		foreach (string d in Directory.GetDirectories(src))
		{
			CopyDir(d, Path.Combine(dst, Path.GetFileName(d)));
		}
	}

	public void Dispose()
	{
		// Waiting for exit lets the server release its files before the recursive delete.
		m_proc.Kill();
		m_proc.WaitForExit();
		Directory.Delete(m_dn, true);
	}
}

// RtObject keeps the server in static fields: tests that open it in this process run one at a time.
[Collection("xdb in process")]
public class XdbTests : IClassFixture<XdbServerFixture>
{
	XdbServerFixture m_fx;
	/// <summary>
	/// xUnit builds a new instance for each test, so every test gets its own client and opens its
	/// own connection.
	/// </summary>
	XdbServer m_xs = new XdbServer();
	RtObject m_rt;

	public XdbTests(XdbServerFixture fx)
	{
		m_fx = fx;
		Assert.True(m_xs.Open("127.0.0.1", fx.m_port));
		// The one-argument form gives the object for company "sample"; the tests pass the table to
		// each call.
		m_rt = m_xs.GetMyObject("sample");
	}

	// A table of its own for each test: code (a, unique), name (b), note (c); keys on a and b.
	string[][] NewTable(string table)
	{
		// Only tags a and b are keyed, so note (c) has no key file yet; IndexesAreMadeAndRebuilt
		// adds c later.
		m_xs.AddTable("sample", table, "doc", new string[] { "code\ta\tString\tコード\tuniq",
			"name\tb\tString\t名前\tSingle", "note\tc\tString\tメモ\tSingle" }, "a,b", 0);
		// In the rows below, cells 0 to 2 stay empty and field values start at index 3 (code,
		// name, note).
		string[][] paths = m_rt.GetPathInfo("sample", table, null, 0);
		m_rt.SaveDatas("sample", table, paths, new string[][] {
			new string[] { "", "", "", "A1", "りんご", "" }, new string[] { "", "", "", "A2", "みかん", "" },
			new string[] { "", "", "", "B1", "ぶどう", "x" } });
		// Without this commit the rows are not found; SavedRecordsAreFoundByKeyAndCounted shows an
		// uncommitted A3 giving null.
		m_rt.Commit("sample", table);
		return paths;
	}

	/// <summary>
	/// Joins cell 3 (code) of each row with spaces, e.g. rows A1 and A2 give "A1 A2". A null array
	/// throws, so empty results are checked with Assert.Null instead.
	/// </summary>
	static string Codes(string[][] rows)
	{
		string s = "";
		foreach (string[] r in rows)
		{
			s += r[3] + " ";
		}
		return s.Trim();
	}

	[Fact]
	public void OpenListsTheShippedCompanyAndTable()
	{
		XdbServer.CoInfo ci = (XdbServer.CoInfo)m_xs.m_cotables[0];
		Assert.Equal("sample", ci.key);
		Assert.Equal("サンプル", ci.name);
		Assert.Equal("doc", ((XdbServer.TableInfo)ci.tables[0]).key);
		XdbFile xf = new XdbFile();
		// XdbFile takes host and port as one "host:port" string, unlike XdbServer.Open.
		Assert.True(xf.Open("127.0.0.1:" + m_fx.m_port));
		Assert.NotNull(xf.GetMyRtObject("sample", "doc"));
	}

	[Fact]
	public void LocalOpenServesTheDataInProcess()
	{
		// A separate copy, because LocalOpen serves and writes the data in this process, not
		// through the fixture's server.
		string dn = Path.Combine(Path.GetTempPath(), "xdblocal" + Guid.NewGuid().ToString("N"));
		XdbServerFixture.CopyDir(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../data/xdb"), dn);
		XdbServer xs = new XdbServer();
		Assert.True(xs.LocalOpen(dn, dn, "sample"));
		RtObject rt = xs.GetMyObject("sample", "doc");
		string[][] paths = rt.GetPathInfo("sample", "doc", null, 0);
		rt.SaveDatas("sample", "doc", paths, new string[][] { new string[] { "", "", "", "L1", "", "" } });
		rt.Commit("sample", "doc");
		// Closing before the second LocalOpen makes it read what the commit wrote.
		xs.Close();
		// opened again, the data and its key are there and ids go on
		xs = new XdbServer();
		Assert.True(xs.LocalOpen(dn, dn, "sample"));
		rt = xs.GetMyObject("sample", "doc");
		Assert.Equal("L1", Codes(rt.GetDatas("sample", "doc", paths, "code", "L*")));
		// One id comes back for each saved row.
		Assert.Equal(new int[] { 1 }, rt.SaveDatas("sample", "doc", paths, new string[][] { new string[] { "", "", "", "L2", "", "" } }));
		xs.Close();
		Directory.Delete(dn, true);
	}

	[Fact]
	public void AddedCompanyAndTableTakeRecords()
	{
		m_xs.AddCo("co2", "会社2", 0);
		m_xs.AddTable("co2", "t1", "t1", new string[] { "k\ta\tString\tキー\tuniq" }, "a", 0);
		Assert.Contains("co2,会社2", m_xs.GetCoNames().ToArray());
		Assert.True(m_xs.IsTable("co2", "t1"));
		RtObject rt = m_xs.GetMyObject("co2", "t1");
		string[][] paths = rt.GetPathInfo("co2", "t1", null, 0);
		rt.SaveDatas("co2", "t1", paths, new string[][] { new string[] { "", "", "", "k1" } });
		rt.Commit("co2", "t1");
		Assert.Equal("k1", Codes(rt.GetDatas("co2", "t1", paths, "k", "k*")));
	}

	[Fact]
	public void SavedRecordsAreFoundByKeyAndCounted()
	{
		string[][] paths = NewTable("save");
		// The new record's id: NewTable used ids 0 to 2, so A3 gets 3.
		Assert.Equal(3, m_rt.SaveData("sample", "save", paths, new string[] { "", "", "", "A3", "なし", "" }, "", ""));
		Assert.Null(m_rt.GetDatas("sample", "save", paths, "code", "A3"));
		m_rt.Commit("sample", "save");
		// Three rows from NewTable plus A3.
		Assert.Equal(4, m_rt.GetCount("sample", "save"));
		Assert.Equal("A1 A2 A3", Codes(m_rt.GetDatas("sample", "save", paths, "code", "A*")));
		Assert.Equal("B1", Codes(m_rt.GetDatas("sample", "save", paths, "note", "x")));
		// A byte map of the matching records; GetDatasByMap turns it back into rows.
		byte[] map = m_rt.GetMap("sample", "save", "name", "み*");
		Assert.Equal("A2", Codes(m_rt.GetDatasByMap("sample", "save", paths, map)));
		// both sides of "and" must hold
		Assert.Equal(0, new ByteFunc().bm_count(m_rt.GetMap("sample", "save", "note", "x and z"), 0));
		// A1, A2 and A3 have ids 0, 1 and 3; B1 holds 2.
		Assert.Equal(new int[] { 0, 1, 3 }, m_rt.GetNos("sample", "save", "code", "A*", 10)[0]);
		// Cell 4 is name.
		Assert.Equal("ぶどう", m_rt.GetDataByNo("sample", "save", paths, 2)[4]);
		Assert.Equal("<doc id=\"2\"><code>B1</code><name>ぶどう</name><note>x</note></doc>", m_rt.GetNode("sample", "save", "code", "B1"));
	}

	[Fact]
	public void NodesUpdateAndDeleteKeepTheKeys()
	{
		string[][] paths = NewTable("node");
		// AddNode returns the new id: 3 here, then 4.
		Assert.Equal(3, m_rt.AddNode("sample", "node", "<doc><code>C1</code><name>もも</name></doc>"));
		Assert.Equal(4, m_rt.AddNode("sample", "node", "<doc><code>R&amp;D</code></doc>"));
		// Record 1 (A2, みかん) gets the name いちご, so the search for みかん below finds nothing.
		m_rt.UpdNode("sample", "node", "<doc id=\"1\"><code>A2</code><name>いちご</name></doc>");
		// Removes id 2 (B1), so B1 is not found below.
		m_rt.DelNode("sample", "node", "<doc id=\"2\"/>");
		m_rt.Commit("sample", "node");
		Assert.Equal("C1", Codes(m_rt.GetDatas("sample", "node", paths, "code", "C1")));
		Assert.Null(m_rt.GetDatas("sample", "node", paths, "name", "みかん"));
		Assert.Equal("A2", Codes(m_rt.GetDatas("sample", "node", paths, "name", "いちご")));
		Assert.Null(m_rt.GetDatas("sample", "node", paths, "code", "B1"));
		// Takes an array of id arrays; this removes id 0 (A1), which is why only A2, C1 and
		// R&amp;D remain and id 0 reads back null.
		m_rt.DeleteByNos("sample", "node", new int[][] { new int[] { 0 } });
		m_rt.Commit("sample", "node");
		// values come back as the XML text they are kept in
		Assert.Equal("A2 C1 R&amp;D", Codes(m_rt.GetDatas("sample", "node", paths, null, null)));
		Assert.Null(m_rt.GetDataByNo("sample", "node", paths, 0));
	}

	[Fact]
	public void RowsAreFilledFromTheirKeys()
	{
		string[][] paths = NewTable("fill");
		// A row carrying only code B1 comes back filled, its note (cell 5) being "x".
		string[][] rows = m_rt.GetDatasByDatas("sample", "fill", paths, new string[][] { new string[] { "", "", "", "B1", "", "" } }, 3);
		Assert.Equal("x", rows[0][5]);
		// Column 1 of each result holds the record's XML followed by CRLF.
		rows = m_rt.GetTreeDatasByDatas("sample", "fill", paths, new string[][] { new string[] { "A2", "" } }, 3, 1);
		Assert.Equal("<doc id=\"1\"><code>A2</code><name>みかん</name><note></note></doc>\r\n", rows[0][1]);
		// Only code values matching A* come back, so B1 is absent and the length is 2.
		string[][] keys = m_rt.GetKeyDatas("sample", "fill", "code", "A*", 0, 100);
		Assert.Equal("A1 A2", keys[0][0] + " " + keys[1][0]);
		Assert.Equal(2, keys.Length);
		// the block that lookup read is written again whole, not twice
		m_rt.SaveDatas("sample", "fill", paths, new string[][] { new string[] { "", "", "", "A3", "", "" } });
		m_rt.Commit("sample", "fill");
		Assert.Equal(3, m_rt.GetKeyDatas("sample", "fill", "code", "A*", 0, 100).Length);
		// a company whose tables.xml asks for <new>1</new> gets key docs (BlockData) instead
		m_xs.AddCo("kd", "キー文書", 0);
		// Replaced after AddCo and before the table is defined, so the new table is made under
		// this setting.
		File.WriteAllText(Path.Combine(m_fx.m_dn, "kd/tables.xml"), "<top><new>1</new><tables/></top>");
		m_rt.WriteTableXml("kd", "t", "<table><fname>t</fname><tag>t</tag><mkey>a</mkey></table>",
			"<top><t id=\"\"><code>a:String:c:uniq</code><name>b:String:n:Single</name></t></top>");
		paths = m_rt.GetPathInfo("kd", "t", null, 0);
		m_rt.SaveDatas("kd", "t", paths, new string[][] { new string[] { "", "", "", "A1", "x" }, new string[] { "", "", "", "A2", "y" } });
		m_rt.Commit("kd", "t");
		// A code that matches nothing (Z) yields an empty string in its row, not null.
		rows = m_rt.GetTreeDatasByDatas("kd", "t", paths, new string[][] { new string[] { "A2", "" }, new string[] { "Z", "" } }, 3, 1);
		Assert.Equal("<t id=\"1\"><code>A2</code><name>y</name></t>\r\n", rows[0][1]);
		Assert.Equal("", rows[1][1]);
		// an expression that names one key twice
		Assert.Equal("A2", m_rt.GetData("kd", "t", paths, null, "code=A0 or code=A2")[3]);
	}

	[Fact]
	public void RankingOrdersByTheRatio()
	{
		// Six Integer fields keyed only on a; the two field lists passed to GetRanking below name
		// them in groups of three.
		m_xs.AddTable("sample", "ratio", "r", new string[] { "y1\ta\tInteger\t年1\tSingle", "v1\tb\tInteger\t値1\tSingle",
			"d1\tc\tInteger\t除1\tSingle", "y2\td\tInteger\t年2\tSingle", "v2\te\tInteger\t値2\tSingle", "d2\tf\tInteger\t除2\tSingle" }, "a", 0);
		string[][] paths = m_rt.GetPathInfo("sample", "ratio", null, 0);
		m_rt.SaveDatas("sample", "ratio", paths, new string[][] {
			new string[] { "", "", "", "2005", "10", "2", "2005", "30", "1" },
			new string[] { "", "", "", "2005", "10", "2", "2005", "50", "1" },
			new string[] { "", "", "", "2005", "10", "2", "2007", "90", "1" } });
		m_rt.Commit("sample", "ratio");
		// The result is r elements with an mx-rank attribute; record 1 (v2 50) comes first, record
		// 0 (v2 30) follows, and record 2, whose y2 is 2007, is absent.
		string r = m_rt.GetRanking("sample", "ratio", 11, 5, "y1,v1,d1", "y2,v2,d2");
		Assert.StartsWith("<r id=\"1\" mx-rank=\"5\">", r);
		Assert.Contains("<r id=\"0\" mx-rank=\"3\">", r);
		Assert.DoesNotContain("id=\"2\"", r);
	}

	[Fact]
	public void IndexesAreMadeAndRebuilt()
	{
		string[][] paths = NewTable("mente");
		string kic = Path.Combine(m_fx.m_dn, "db/sample/mente/kic");
		Assert.False(Directory.Exists(kic));
		// Adding c to mkey while keeping the base XML as it was; the rewrite creates the kic
		// folder with ctr.dat.
		string tx = m_rt.GetTableXml("sample", "mente").Replace("<mkey>a,b</mkey>", "<mkey>a,b,c</mkey>");
		m_rt.WriteTableXml("sample", "mente", tx, m_rt.GetBaseXml("sample", "mente"));
		Assert.True(File.Exists(Path.Combine(kic, "ctr.dat")));
		Assert.Equal("B1", Codes(m_rt.GetDatas("sample", "mente", paths, "note", "x")));
		// Builds the name key and refills it from the records; みかん then has exactly one id.
		m_rt.MakeKey("sample", "mente", "name", 1);
		m_rt.ReUpdateKey("sample", "mente", paths);
		Assert.Equal(1, m_rt.GetNos("sample", "mente", "name", "みかん", 10)[0].Length);
		m_rt.DelNode("sample", "mente", "<doc id=\"0\"/>");
		m_rt.Commit("sample", "mente");
		// After id 0 is deleted, data0.xml is rewritten with only the live rows, renumbered: A2
		// goes from 1 to 0, B1 from 2 to 1. Code page 932 is Shift_JIS.
		m_rt.MenteData("sample", "mente");
		string[] lines = File.ReadAllLines(Path.Combine(m_fx.m_dn, "db/sample/mente/data0.xml"), System.Text.Encoding.GetEncoding(932));
		Assert.Equal(new string[] { "", "<data id=\"0\"><a>A2</a><b>みかん</b><c></c></data>",
			"<data id=\"1\"><a>B1</a><b>ぶどう</b><c>x</c></data>" }, lines);
	}

	[Fact]
	public void UnknownTablesAndMissingRecordsAnswerEmpty()
	{
		string[][] paths = NewTable("err");
		// An unknown table gives -1 for its count.
		Assert.Equal(-1, m_rt.GetCount("sample", "nosuch"));
		Assert.Null(m_rt.GetDatas("sample", "nosuch", paths, "code", "A*"));
		Assert.Null(m_xs.GetMyObject("sample", "nosuch"));
		Assert.Null(m_rt.GetDatas("sample", "err", paths, "code", "Z*"));
		Assert.Equal("", m_rt.GetNode("sample", "err", "code", "Z1"));
		// -2 because code a is uniq and A1 already exists.
		Assert.Equal(-2, m_rt.SaveData("sample", "err", paths, new string[] { "", "", "", "A1", "", "" }, "", ""));
		// files are given from the tables' folder only
		Assert.NotNull(m_rt.GetFileData(Path.Combine(m_fx.m_dn, "db/sample/err/ctrl.xml")));
		Assert.Null(m_rt.GetFileData(Path.Combine(m_fx.m_dn, "serviceenv.xml")));
	}

	[Fact]
	public void ATableWithAFullTextKeyTakesRecordsWithTheirText()
	{
		m_rt.WriteTableXml("sample", "zt", "<table><fname>zt</fname><tag>t</tag><mkey>a,z</mkey></table>",
			"<top><t id=\"\"><code>a:String:c:uniq</code><body>z:String:b:zindex-g|1|n</body></t></top>");
		string[][] paths = m_rt.GetPathInfo("sample", "zt", null, 0);
		// The fifth argument carries the text; 0 is the id of the table's first record.
		Assert.Equal(0, m_rt.SaveData("sample", "zt", paths, new string[] { "", "", "", "Z1", "" }, "本文", ""));
		m_rt.Commit("sample", "zt");
		Assert.Equal("Z1", Codes(m_rt.GetDatas("sample", "zt", paths, "code", "Z1")));
	}

	[Fact]
	public void HashKeysFollowADeletedRecord()
	{
		// a company whose tables.xml asks for <new>0</new> keeps its keys in hash files
		m_xs.AddCo("hk", "ハッシュ", 0);
		File.WriteAllText(Path.Combine(m_fx.m_dn, "hk/tables.xml"), "<top><new>0</new><tables/></top>");
		m_rt.WriteTableXml("hk", "t", "<table><fname>t</fname><tag>t</tag><mkey>a,b</mkey></table>",
			"<top><t id=\"\"><code>a:String:c:uniq</code><name>b:String:n:Single</name></t></top>");
		string[][] paths = m_rt.GetPathInfo("hk", "t", null, 0);
		m_rt.SaveDatas("hk", "t", paths, new string[][] { new string[] { "", "", "", "A1", "" }, new string[] { "", "", "", "A2", "y" } });
		m_rt.Commit("hk", "t");
		// the empty name has no key to take out
		m_rt.DelNode("hk", "t", "<t id=\"0\"/>");
		m_rt.Commit("hk", "t");
		// Only A2's name y had a key entry, so after id 0 goes, keyb.xml still lists y with record
		// 1.
		Assert.Equal("<dat>y</dat><no>1</no>\r\n", File.ReadAllText(Path.Combine(m_fx.m_dn, "db/hk/t/keyb.xml")));
	}

	[Fact]
	public void APositionIsTakenOutOfAKeyRecord()
	{
		KeyDoc kd = new KeyDoc();
		byte[] key = System.Text.Encoding.ASCII.GetBytes("k");
		// A record holding position 5; deleting its only position returns null.
		byte[] r = kd.MakeBuf(null, key, 5, 0);
		Assert.Null(kd.DeleteBuf(r, key, 5, 0));
		r = kd.MakeBuf(r, key, 7, 0);
		KeyDoc.ReadBufData rd = new KeyDoc.ReadBufData(kd.DeleteBuf(r, key, 5, 0), 0);
		// Deleting 5 from {5, 7} leaves a count of 1 with 7 first.
		Assert.Equal(new int[] { 1, 7 }, new int[] { rd.cnt, ByteFunc.SubInt(rd.rb, 0) });
		// past 100 positions the record is kept as a list of bytes
		for (int i = 8; i < 110; i++)
			r = kd.MakeBuf(r, key, i, 0);
		// 5 and 7 plus the 102 positions 8 to 109 make 104; deleting 50 leaves 103, stored as type
		// 2.
		rd = new KeyDoc.ReadBufData(kd.DeleteBuf(r, key, 50, 0), 0);
		Assert.Equal(2, rd.type);
		Assert.Equal(103, ByteFunc.GetIntArray(rd.rb, 0).Count);
		Assert.DoesNotContain(50, ByteFunc.GetIntArray(rd.rb, 0).ToArray());
	}
}
