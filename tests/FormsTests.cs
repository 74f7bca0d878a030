/*
 * Tests the forms the way the forms example hosts them. GraphForm keeps and reloads chart
 * definitions through the xdb server and makes chart PDFs from a copied disc. OutCsv writes CSV
 * files and keeps its dialog open until the output folder exists, UpdPatDbSubItem tests a
 * connection, and WaitForm imports the disc into a new database that is compared with the shipped
 * PatDB. Each instance opens its own server connection to the fixture's port and a Profile in a
 * fresh temp folder, which Dispose deletes. Tests that run WaitForm call FormsContext first.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using EvsaVik;
using lorsaLin;
using SyriRel;
using xdbrtlib;
using zallaRen;
using Xunit;

/// <summary>
/// The forms as the forms example hosts them, on the sample disc and a running xdb server.
/// </summary>
public class FormsTests : IClassFixture<XdbServerFixture>, IDisposable
{
	XdbServerFixture m_fx;
	XdbServer m_xs = new XdbServer();
	/// <summary>
	/// Holds this test's profile and any copied disc or common folder; all of it goes in Dispose.
	/// </summary>
	string m_dn = PdfFileTests.TempDir();
	Profile m_pfile;

	public FormsTests(XdbServerFixture fx)
	{
		m_fx = fx;
		// Fails every test at construction when the fixture's server cannot be reached.
		Assert.True(m_xs.Open("127.0.0.1", fx.m_port));
		m_pfile = new Profile(m_dn, "FormsTests");
	}

	public void Dispose()
	{
		Directory.Delete(m_dn, true);
	}

	// WaitForm's worker reports back to the forms of the test's thread, as to the one thread of
	// Application.Run (Mono's WindowsFormsSynchronizationContext posts to the first thread that
	// used it, which may be another test's).
	static void FormsContext()
	{
		// Turned off so that creating the control below does not install Mono's own context over
		// the one set afterwards.
		WindowsFormsSynchronizationContext.AutoInstall = false;
		Control c = new Control();
		// Creating the control gives it a handle on this thread, so the context built on it
		// belongs to this thread.
		c.CreateControl();
		SynchronizationContext.SetSynchronizationContext(new FormContext(c));
	}

	static PCdrom Disc()
	{
		PCdrom cd = new PCdrom(DiscTests.Data("common/PatDocReki.xml"));
		// Open returns 0 on success.
		Assert.Equal(0, cd.Open(DiscTests.Data("disc")));
		return cd;
	}

	/// <summary>
	/// The form is shown with only the settings, server, login and common folder set; the first
	/// test saves and reloads its charts under one login.
	/// </summary>
	GraphForm ShowGraphForm(string login)
	{
		GraphForm f = new GraphForm();
		f.m_pfile = m_pfile;
		f.m_xserver = m_xs;
		f.m_login = login;
		f.m_cdn = DiscTests.Data("common");
		f.Show();
		return f;
	}

	static string Rows(string[][] d)
	{
		// Cells joined by spaces, rows by commas: {{"a","b"},{"c"}} gives "a b,c".
		return String.Join(",", d.Select(r => String.Join(" ", r)));
	}

	static TreeView Tree(Form f)
	{
		// Searches all nested controls and takes the first match; with no match the index throws.
		return (TreeView)f.Controls.Find("treeView1", true)[0];
	}

	// A bar chart summed over the discs: applicants of Tokyo and of Osaka.
	static GraphUtil.GraphTagData Chart()
	{
		GraphUtil.GraphTagData gtd = new GraphUtil.GraphTagData();
		gtd.Node = "Graph";
		gtd.Name = "出願人別";
		gtd.Type = "BarGraph";
		gtd.ByDVD = false;
		// Triples of title, search and colour; stepping by 3 makes two items.
		string[] items = { "東京", "PA=東京精機*", "#FF0000", "大阪", "PA=大阪電工株式会社", "#0000FF" };
		for (int i = 0; i < items.Length; i += 3)
		{
			GraphUtil.GraphItemData gid = new GraphUtil.GraphItemData();
			gid.Title = items[i];
			gid.Value = items[i + 1];
			gid.Color = items[i + 2];
			gtd.Datas.Add(gid);
		}
		return gtd;
	}

	[Fact]
	public void ChartDefinitionIsKeptOnTheServerWithItsPosition()
	{
		GraphForm f = ShowGraphForm("user1");
		GraphUtil.GraphTagData gtd = Chart();
		// An ampersand in the name must come back unchanged after the round trip.
		gtd.Name = "R&D";
		// Only X and Height are set; after the reload the test expects 321 and 900, with 2200 and
		// 1200 for Y and Width.
		gtd.GetXYRWHT().X = 321;
		gtd.GetXYRWHT().Height = 900;
		Tree(f).Nodes[0].Nodes.Add(new TreeNode(gtd.Name) { Tag = gtd });
		// Written to the server before the form closes, so the second form reads it back from
		// there.
		f.SaveXmlData();
		f.Close();
		f = ShowGraphForm("user1");
		GraphUtil.GraphTagData g2 = (GraphUtil.GraphTagData)Tree(f).Nodes[0].Nodes[0].Tag;
		// the root holds no definition: it is neither changed nor deleted
		Tree(f).SelectedNode = Tree(f).Nodes[0];
		Tree(f).ContextMenuStrip.Show(f, 0, 0);
		Assert.False(Tree(f).ContextMenuStrip.Items[1].Enabled || Tree(f).ContextMenuStrip.Items[2].Enabled);
		Tree(f).ContextMenuStrip.Close();
		f.Close();
		GraphUtil.GraphTagData.LocationSize ls = g2.GetXYRWHT();
		Assert.Equal(new int[] { 321, 2200, 1200, 900 }, new int[] { ls.X, ls.Y, ls.Width, ls.Height });
		Assert.Equal("PA=大阪電工株式会社", ((GraphUtil.GraphItemData)g2.Datas[1]).Value);
		Assert.False(g2.ByDVD);
		Assert.Equal("R&D", g2.Name);
	}

	[Fact]
	public void ChartPdfCountsTheHitsOfTheDisc()
	{
		FormsContext();
		// a disc as the project's writer makes it for GraphForm, with its extended key index
		string disc = Path.Combine(m_dn, "disc");
		XdbServerFixture.CopyDir(DiscTests.Data("disc"), disc);
		foreach (string ks in new string[] { "A", "U" })
		{
			// For both the A and U kinds, INDEX is copied as INDEX1.
			XdbServerFixture.CopyDir(Path.Combine(disc, "DOCUMENT", ks, "INDEX"), Path.Combine(disc, "DOCUMENT", ks, "INDEX1"));
		}
		GraphForm f = ShowGraphForm("user2");
		// Points the form at the copy, not the shared sample disc.
		f.m_cddn = new string[] { disc };
		TreeNode tn = new TreeNode("出願人別") { Tag = Chart() };
		Tree(f).Nodes[0].Nodes.Add(tn);
		Tree(f).SelectedNode = tn;
		// Snapshot taken so the Except below leaves only the PDFs this test makes.
		string[] before = Directory.GetFiles(Path.GetTempPath(), "*.pdf");
		// グラフ作成: the disc read through WaitForm, the PDF from GraphUtil into a temp file
		Tree(f).ContextMenuStrip.Items[4].PerformClick();
		// the root, as a group of all charts
		Tree(f).SelectedNode = Tree(f).Nodes[0];
		Tree(f).ContextMenuStrip.Items[4].PerformClick();
		f.Close();
		string[] pdfs = Directory.GetFiles(Path.GetTempPath(), "*.pdf").Except(before).ToArray();
		// One PDF from the single chart and one from the root's group.
		Assert.Equal(2, pdfs.Length);
		foreach (string pdf in pdfs)
		{
			// With "-" as output, pdftotext writes the text to standard output; it is split on
			// spaces, newlines and form feeds.
			string txt = PdfFileTests.Run("pdftotext", "-enc UTF-8 \"" + pdf + "\" -");
			File.Delete(pdf);
			// the scale 0 to 2, the bars 2 (東京) and 1 (大阪)
			Assert.Equal("2 2 1 1 0 東京 大阪", String.Join(" ", txt.Split(new char[] { ' ', '\n', '\f' }, StringSplitOptions.RemoveEmptyEntries)));
		}
	}

	[Fact]
	public void CsvHasTheChosenColumnsOfTheSelectedDocuments()
	{
		FormsContext();
		string cdn = Path.Combine(m_dn, "common");
		Directory.CreateDirectory(Path.Combine(cdn, "Def"));
		Directory.CreateDirectory(Path.Combine(cdn, "JCode"));
		File.Copy(DiscTests.Data("common/KeyCsv.xml"), Path.Combine(cdn, "KeyCsv.xml"));
		// Gives in-house class J1 the value X1 for document A@2005012346 only.
		File.WriteAllText(Path.Combine(cdn, "JCode.xml"), "<top><SelectJCodes/><SetJCodes><SetJCode><Code>J1</Code><Title>社内分類</Title></SetJCode></SetJCodes></top>");
		File.WriteAllText(Path.Combine(cdn, "JCode", "A20050304.xml"), "<top><Docs><Doc><dockey>A@2005012346</dockey><JCodes><JCode><Code>J1</Code><Data>X1</Data></JCode></JCodes></Doc></Docs></top>");
		// Two outputs: 一覧 writes list.csv with a header, and 行 writes lines.csv with MultLine on.
		File.WriteAllText(Path.Combine(cdn, "Def", "OutCsv.xml"), "<top><OutInfo><OutDir/></OutInfo><OutCsvs><OutCsv><Title>一覧</Title><File>list</File>"
			+ "<Header>True</Header><Kugiri>0</Kugiri><Items><Item>keys:IC</Item><Item>main:wpn</Item><Item>jcode:J1</Item></Items></OutCsv>"
			+ "<OutCsv><Title>行</Title><File>lines</File><Header>False</Header><MultLine>True</MultLine><Items><Item>keys:IC</Item><Item>main:wpn</Item><Item>keys:PA</Item></Items></OutCsv></OutCsvs></top>");
		// WaitType 2 reads the discs
		WaitForm wf = new WaitForm();
		wf.m_pfile = m_pfile;
		wf.WaitType = 2;
		wf.m_cdroms = new PCdrom[] { Disc() };
		// ShowDialog blocks until the reading is done and m_cdlsts is filled.
		wf.ShowDialog();
		OutCsv oc = new OutCsv();
		oc.m_pfile = m_pfile;
		oc.m_cdn = cdn;
		oc.m_cdroms = wf.m_cdroms;
		oc.Show();
		// Picks the first output, 一覧, which writes list.csv.
		oc.listView3.Items[0].Selected = true;
		myListView lv = new myListView();
		Form host = new Form();
		host.Controls.Add(lv);
		host.Show();
		for (int i = 0; i < wf.m_cdlsts[0].Count; i++)
		{
			// The text stays empty; the rows come from the disc through the numbers, which CsvHost
			// builds as (document number, 0, index).
			lv.Items.Add(new myListView.Item("", 0, i));
		}
		// Items 1 and 2 are 特開2005-012346 and 特開2005-012347 in the expected output.
		lv.Items[1].Selected = true;
		lv.Items[2].Selected = true;
		oc.GoOutCsv(lv);
		// MultLine: a row for each class, the other multi-valued column joined
		oc.listView3.Items[0].Selected = false;
		oc.listView3.Items[1].Selected = true;
		oc.GoOutCsv(lv);
		oc.Close();
		host.Close();
		// 012346 has two classes, so it makes two rows in lines.csv, each repeating its applicant.
		Assert.Equal(new string[] { "\"G06F  12/00    20060101A\",\"特開2005-012346\",\"大阪電工株式会社\"",
			"\"G06F  17/30    20060101A\",\"特開2005-012346\",\"大阪電工株式会社\"", "\"B65H   5/06    20060101A\",\"特開2005-012347\",\"東京精機株式会社\"" },
			File.ReadAllLines(Path.Combine(cdn, "lines.csv"), Encoding.GetEncoding("shift_jis")));
		// In list.csv the two classes of 012346 share one quoted cell, and X1 appears only for
		// 012346.
		Assert.Equal(new string[] { "国際特許分類,文献番号,社内分類", "\"G06F  12/00    20060101A,G06F  17/30    20060101A\",\"特開2005-012346\",\"X1\"",
			"\"B65H   5/06    20060101A\",\"特開2005-012347\",\"\"" },
			File.ReadAllLines(Path.Combine(cdn, "list.csv"), Encoding.GetEncoding("shift_jis")));
	}

	[Fact]
	public void CsvDialogStaysOpenUntilItsFolderIsThere()
	{
		string cdn = Path.Combine(m_dn, "common");
		Directory.CreateDirectory(cdn);
		File.Copy(DiscTests.Data("common/KeyCsv.xml"), Path.Combine(cdn, "KeyCsv.xml"));
		OutCsv oc = new OutCsv();
		oc.m_pfile = m_pfile;
		oc.m_cdn = cdn;
		oc.m_cdroms = new PCdrom[] { Disc() };
		// button1 is the output button whose clicks the handlers below perform.
		Button out1 = (Button)oc.Controls.Find("button1", true)[0];
		// The nested handlers act while ShowDialog below holds the dialog open: first a folder
		// that does not exist, whose message box is answered OK, then the test folder.
		LayoutFormTests.OnDialog("OutCsv", f => {
			oc.listView3.Items[0].Selected = true;
			oc.textBox1.Text = Path.Combine(m_dn, "none");
			LayoutFormTests.OnDialog("MessageBoxForm", m => m.DialogResult = DialogResult.OK);
			out1.PerformClick();
			// 出力フォルダーがありません。: the folder corrected, 出力 again
			LayoutFormTests.OnDialog("OutCsv", g => {
				oc.textBox1.Text = m_dn;
				out1.PerformClick();
			});
		});
		// Only the second click closes the dialog, with OK and m_outcsv set to 1.
		Assert.Equal(DialogResult.OK, oc.ShowDialog());
		Assert.Equal(1, oc.m_outcsv);
	}

	[Fact]
	public void ConnectionTestReachesTheServerAndKeepsItsHost()
	{
		UpdPatDbSubItem f = new UpdPatDbSubItem();
		f.m_pfile = m_pfile;
		f.Show();
		f.comboBox1.Text = "127.0.0.1";
		f.numericUpDown1.Value = Convert.ToInt32(m_fx.m_port);
		// Succeeds against the fixture's live port.
		Assert.True(f.TestSubPort());
		int closed = MailServers.FreePort();
		// Draws again until the free port is at most 60000; no one listens on it, so the test
		// fails.
		while (closed > 60000)
		{
			closed = MailServers.FreePort();
		}
		f.numericUpDown1.Value = closed;
		Assert.False(f.TestSubPort());
		// Stores the host under NetWork/InputSubPort in the profile, as checked after the form
		// closes.
		f.InputSubPort();
		f.Close();
		Assert.Equal("127.0.0.1", m_pfile.GetProfileString("NetWork", "InputSubPort", ""));
	}

	[Fact]
	public void ImportMakesTheDocumentsOfTheDiscFindable()
	{
		FormsContext();
		// CreatePatDB returns 0 on success.
		Assert.Equal(0, m_xs.CreatePatDB("ImpDB", "特許", 0));
		WaitForm wf = new WaitForm();
		wf.m_pfile = m_pfile;
		wf.WaitType = 3;
		wf.m_cdroms = new PCdrom[] { Disc() };
		wf.m_cdn = DiscTests.Data("common");
		wf.m_pr = new PatReki(DiscTests.Data("common/PatDocReki.xml"));
		wf.m_xserver = m_xs;
		wf.m_patdb = "ImpDB";
		wf.ShowDialog();
		RtObject rt = m_xs.GetMyObject("ImpDB", "main");
		// Selects wpn and hdate, so each row prints as "number date".
		string[][] paths = rt.GetPathInfo("ImpDB", "main", new string[] { "wpn", "hdate" }, 0);
		// by a key of the keys table, and by the full text
		byte[] pa = m_xs.GetMyObject("ImpDB", "keys").GetMap("ImpDB", "keys", "PA", "東京精機*", null);
		// The trailing wildcard in 東京精機* matches two documents.
		Assert.Equal("特開2005-012345 20050304,特開2005-012347 20050304", Rows(rt.GetDatasByMap("ImpDB", "main", paths, pa)));
		Assert.Equal("特開2005-012345 20050304", Rows(rt.GetDatasByMap("ImpDB", "main", paths, rt.GetMap("ImpDB", "main", "zindex", "画像", null))));
		// the disc's row and the keys of 実開2005-000101 as the shipped PatDB holds them, but for the disc's folder
		string[] cd = Row("ImpDB", "cdinfo", 0), shipped = Row("PatDB", "cdinfo", 0);
		// Column 9 is the disc's folder, which differs; it is copied so the rest of the row can be
		// compared.
		cd[9] = shipped[9];
		Assert.Equal(shipped, cd);
		Assert.Equal(Row("PatDB", "keys", 3), Row("ImpDB", "keys", 3));
		// a chart over IPC on the disc counts the same on both
		Assert.Equal("2 1 1", IpcChart("PatDB"));
		Assert.Equal(IpcChart("PatDB"), IpcChart("ImpDB"));
		// summed over two discs of one index, each disc counts its own documents
		Assert.Equal("2 1 1", IpcChart("PatDB", "0,0,20050304", "0,1,20050305"));
	}
	string[] Row(string co, string table, int no)
	{
		RtObject rt = m_xs.GetMyObject(co, table);
		return rt.GetDataByNo(co, table, rt.GetPathInfo(co, table, null, 0), no);
	}
	string IpcChart(string idx, params string[] seldvd)
	{
		GraphForm f = new GraphForm();
		f.m_xserver = m_xs;
		f.m_idx = new string[] { idx };
		// Discs are given as "index number,disc number,issue date", as ImportDisc builds them.
		f.m_seldvd = seldvd.Length > 0 ? seldvd : new string[] { "0,0,20050304" };
		GraphUtil.GraphTagData gtd = new GraphUtil.GraphTagData();
		gtd.Type = "BarGraph";
		foreach (string v in new string[] { "IC=G06F*", "IC=B65H*", "IC=B43K*" })
		{
			GraphUtil.GraphItemData gid = new GraphUtil.GraphItemData();
			gid.Value = v;
			gtd.Datas.Add(gid);
		}
		WsString ws = new WsString();
		// CreateGraphSubS is used when discs are given, CreateGraphSub otherwise.
		if (seldvd.Length > 0)
			f.CreateGraphSubS(ws, gtd, -1);
		else
			f.CreateGraphSub(ws, gtd, -1);
		// Collects the digits of each <Value>n< in order; for G06F, B65H and B43K this gives "2 1
		// 1".
		return String.Join(" ", System.Text.RegularExpressions.Regex.Matches(ws.GetString(), "<Value>(\\d+)<").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Groups[1].Value));
	}
}
