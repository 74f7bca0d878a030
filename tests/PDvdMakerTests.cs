/*
 * Drives PDvdMaker in-process through its own forms. Each test builds a MainForm over a fresh temp
 * copy of the common data, opens the Sample project and loads the sample disc. It then searches,
 * registers, deletes or builds a DVD, and checks the list views and the XML and files written
 * under the project folder. Start must come first, since it installs the synchronization context
 * that WaitForm's completions depend on; Loaded and Searched build on it in turn. Private controls
 * and handlers are reached by reflection, and WithDialog answers dialogs from a timer while the
 * blocking call runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using EvsaVik;
using PDvdMaker;
using Xunit;

/// <summary>
/// PDvdMaker's jobs through its own forms (MainForm, ProjectForm, UpdateSiki, MakeDvd) on a copy
/// of data/common and the sample disc data/disc. Needs MakePdf (WaitForm) and, in Tests.csproj,
/// a ProjectReference to ../006_PDvdMaker/PDvdMaker.csproj.
/// </summary>
public class PDvdMakerTests
{
	// WaitForm's BackgroundWorker hands its end to the thread's SynchronizationContext; Mono's
	// WindowsFormsSynchronizationContext sends it to the first thread that made one (and puts
	// itself in with each control unless AutoInstall is off), so each test thread gets this
	// one, run by a timer of its own.
	class ThreadContext : SynchronizationContext
	{
		/// <summary>
		/// Post may be called from a worker thread while the timer drains on the test thread, so
		/// both take the lock on q.
		/// </summary>
		Queue<KeyValuePair<SendOrPostCallback, object>> q = new Queue<KeyValuePair<SendOrPostCallback, object>>();
		/// <summary>
		/// Public so Start can stop it when the main form closes; being a Forms timer, it ticks
		/// only while this thread pumps messages.
		/// </summary>
		public System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
		public ThreadContext()
		{
			t.Interval = 20;
			t.Tick += (s, e) =>
			{
				KeyValuePair<SendOrPostCallback, object>[] ps;
				lock (q)
				{
					// Copying and clearing under the lock lets the callbacks run without holding
					// it; anything they post waits for the next tick, 20 ms later.
					ps = q.ToArray();
					q.Clear();
				}
				foreach (KeyValuePair<SendOrPostCallback, object> p in ps)
				{
					p.Key(p.Value);
				}
			};
			t.Start();
		}
		/// <summary>
		/// Send is not overridden, so it keeps the base behaviour of running the callback at once
		/// on the caller's thread.
		/// </summary>
		public override void Post(SendOrPostCallback d, object state)
		{
			lock (q)
			{
				q.Enqueue(new KeyValuePair<SendOrPostCallback, object>(d, state));
			}
		}
	}
	static MainForm Start()
	{
		// Must be set before MainForm is constructed, or making its controls would replace tc.
		WindowsFormsSynchronizationContext.AutoInstall = false;
		ThreadContext tc = new ThreadContext();
		SynchronizationContext.SetSynchronizationContext(tc);
		MainForm mf = new MainForm();
		mf.FormClosed += (s, e) => tc.t.Stop();
		// A new folder per test ("N" gives 32 hex digits, no hyphens), so tests never see each
		// other's project files.
		mf.m_cdn = Path.Combine(Path.GetTempPath(), "pdvd" + Guid.NewGuid().ToString("N"));
		XdbServerFixture.CopyDir(DiscTests.Data("common"), mf.m_cdn);
		mf.Show();
		return mf;
	}
	static ProjectForm Loaded(MainForm mf)
	{
		// The project is opened before the disc is loaded; LoadTheDiscAndListIt checks that the
		// open project then shares mf.m_cdrom.
		ProjectForm pf = mf.OpenProject("Sample");
		Assert.True(mf.LoadCdrom(DiscTests.Data("disc")));
		return pf;
	}
	static ProjectForm Searched(MainForm mf)
	{
		ProjectForm pf = Loaded(mf);
		// IndexOf gives -1 if the saved expression is missing, which clears the selection and
		// makes the count check fail.
		pf.comboBox1.SelectedIndex = pf.comboBox1.Items.IndexOf("東京精機");
		Assert.Equal(2, pf.GoKensakuList());
		return pf;
	}
	static ListView List1(ProjectForm pf)
	{
		// GetField returns null if the field is renamed, so this then throws instead of returning
		// a list.
		return (ListView)typeof(ProjectForm).GetField("listView1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pf);
	}
	static string Wpns(ListView lv)
	{
		string s = "";
		foreach (ListViewItem lvi in lv.Items)
		{
			// Column 1 holds the publication number; two items give "特開2005-012345,特開2005-012347",
			// no items give "".
			s += (s == "" ? "" : ",") + lvi.SubItems[1].Text;
		}
		return s;
	}
	static XmlDocument Xml(string fname)
	{
		XmlDocument doc = new XmlDocument();
		doc.Load(fname);
		return doc;
	}
	static void Click(ProjectForm pf, string handler)
	{
		// Calls the handler as a menu click would, with a null sender.
		typeof(ProjectForm).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(pf, new object[] { null, EventArgs.Empty });
	}
	// Runs act while a timer acts on the dialog it opens: each tick hands the first open form
	// of that type to answer, which may close it (a failure there closes it and is thrown after).
	// Returns the text of the last message box closed.
	static string WithDialog(Action act, string type, Action<Form> answer)
	{
		string msg = null;
		Exception err = null;
		// A Forms timer, so its ticks run on this thread while act blocks in the dialog's message
		// loop.
		System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
		t.Interval = 100;
		t.Tick += (s, e) =>
		{
			// One form is handled per tick: the first in OpenForms order that is either a message
			// box or of the named type.
			foreach (Form f in Application.OpenForms)
			{
				if (f.GetType().Name == "MessageBoxForm")
				{
					msg = (string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
					f.Close();
					return;
				}
				// Matched by simple type name; an empty type, as in
				// TheTrialRefusesThe101stDocument, matches no form, so only message boxes are
				// closed.
				if (f.GetType().Name == type)
				{
					try
					{
						answer(f);
					}
					catch (Exception ex)
					{
						// Closing the form lets act return, so the saved failure can be rethrown
						// on this thread.
						err = ex;
						f.Close();
					}
					return;
				}
			}
		};
		t.Start();
		act();
		// Stopped before any rethrow so no tick touches forms after act has returned.
		t.Stop();
		if (err != null)
		{
			throw err;
		}
		return msg;
	}

	[Fact]
	public void OpenAProjectOfTheCommonList()
	{
		MainForm mf = Start();
		ProjectForm pf = mf.OpenProject("Sample");
		Assert.Same(mf, pf.m_mform);
		Assert.Equal(mf.m_cdn + @"\Projects\Sample", pf.m_pdn);
		Assert.NotNull(pf.m_doc);
		// Item 0 is an empty entry for no expression; item 1 is the saved one.
		Assert.Equal(new object[] { "", "東京精機" }, new object[] { pf.comboBox1.Items[0], pf.comboBox1.Items[1] });
		// Opening the same project again returns the form already open.
		Assert.Same(pf, mf.OpenProject("Sample"));
		mf.Close();
	}

	[Fact]
	public void LoadTheDiscAndListIt()
	{
		MainForm mf = Start();
		ProjectForm pf = Loaded(mf);
		Assert.Same(mf.m_cdrom, pf.m_cdrom);
		Assert.Equal(4, mf.m_cdrom.Count);
		Assert.Equal("特開2005-012345,特開2005-012346,特開2005-012347,実開2005-000101", Wpns(List1(pf)));
		Assert.True(pf.comboBox1.Enabled);
		mf.Close();
	}

	[Fact]
	public void SearchWithASavedExpression()
	{
		MainForm mf = Start();
		ProjectForm pf = Searched(mf);
		Assert.Equal("特開2005-012345,特開2005-012347", Wpns(List1(pf)));
		Assert.Equal(2, List1(pf).SelectedItems.Count);
		// the choice is kept in the project
		Assert.Equal("東京精機", Xml(pf.m_pdn + @"\Project.xml").SelectSingleNode("/top/ProjectInfo/Rrk").InnerText);
		mf.Close();
	}

	[Fact]
	public void MakeAnExpressionListItsHitsAndSaveIt()
	{
		MainForm mf = Start();
		ProjectForm pf = Loaded(mf);
		bool done = false;
		WithDialog(pf.NewSiki, "UpdateSiki", f =>
		{
			// answer runs on every tick while the dialog stays open; done makes only the first
			// pass act.
			if (done) return;
			done = true;
			f.Controls["textBox1"].Text = "分類";
			ComboBox keys = (ComboBox)f.Controls["comboBox2"];
			// Index 1 is the key that the saved line shows as IC.
			keys.SelectedIndex = 1;
			f.Controls["textBox3"].Text = "G06F17/30";
			((Button)f.Controls["button1"]).PerformClick();
			((Button)f.Controls["button4"]).PerformClick();
			Assert.Equal("2 件", f.Controls["label4"].Text);
			((Button)f.Controls["button5"]).PerformClick();
		});
		Assert.True(done);
		// 一覧 listed the hits in the project window, OK saved and chose the expression
		Assert.Equal("特開2005-012345,特開2005-012346", Wpns(List1(pf)));
		Assert.Equal("分類", pf.comboBox1.Text);
		zallaRen.SikiInfo si = new zallaRen.SikiInfo(mf.m_cdn + @"\Siki\User\分類.rrx");
		Assert.Equal("1", si.Ronri);
		// The key/value line sits in the first Ronris entry of the first Sikis entry.
		zallaRen.SikiInfo.SikiRonriInfo sri = (zallaRen.SikiInfo.SikiRonriInfo)((zallaRen.SikiInfo.SikiNoInfo)si.Sikis[0]).Ronris[0];
		Assert.Equal("IC=G06F17/30", sri.Key + "=" + sri.Value);
		Assert.Equal(2, pf.GoKensakuList());
		// edited: its line comes back, and one more joined by AND narrows it
		done = false;
		WithDialog(pf.UpdateSikiFunc, "UpdateSiki", f =>
		{
			if (done) return;
			done = true;
			Assert.Equal("分類", f.Controls["textBox1"].Text);
			Assert.Single(((ListView)f.Controls["listView1"]).Items);
			((ComboBox)f.Controls["comboBox1"]).SelectedIndex = 1;
			((ComboBox)f.Controls["comboBox2"]).SelectedIndex = 2;
			f.Controls["textBox3"].Text = "東京精機*";
			((Button)f.Controls["button1"]).PerformClick();
			((Button)f.Controls["button5"]).PerformClick();
		});
		// The ANDed line narrows the IC hits 012345 and 012346 to those that also match the new
		// line, leaving 012345 alone.
		Assert.Equal(1, pf.GoKensakuList());
		Assert.Equal("特開2005-012345", Wpns(List1(pf)));
		mf.Close();
	}

	[Fact]
	public void RegisterTheSelectedDocuments()
	{
		MainForm mf = Start();
		ProjectForm pf = Searched(mf);
		// Registers the two documents selected by Searched, copying their files under Work.
		pf.ExeToh();
		string w = pf.m_pdn + @"\Work\";
		foreach (string f in new string[] { @"A\2005012345.xml", @"A\2005012345.pos", @"A\2005012345.tif", @"A\2005012345.key",
			@"A\2005012345000001.pdf", @"A\2005012345\SEQ001\SEQ001.xml", @"A\2005012347.xml", @"DvdInfo\GAIJI\font.32" })
		{
			// The file name is the failure message, so the missing file is named.
			Assert.True(File.Exists(w + f), f);
		}
		XmlDocument doc = Xml(pf.m_pdn + @"\Project.xml");
		Assert.Equal(2, doc.SelectNodes("/top/KsInfos/KsInfo[Ks='A']/Docs/Doc").Count);
		// The first three KeyInfo keys, in document order.
		Assert.Equal("PN,IC,PA", String.Join(",", Array.ConvertAll(new XmlNode[] { doc.SelectNodes("//KeyInfo/Key")[0], doc.SelectNodes("//KeyInfo/Key")[1], doc.SelectNodes("//KeyInfo/Key")[2] }, n => n.InnerText)));
		Assert.Equal("H17(2005).03.04", doc.SelectSingleNode("/top/DvdInfos/DvdInfo/HDate").InnerText);
		Assert.Contains("東京精機株式会社", Xml(w + @"A\2005012347.key").SelectSingleNode("//KeyData[Key='PA']/Datas/Data").InnerText);
		Assert.Equal(2, pf.listView2.Items.Count);
		Assert.NotEqual("", Xml(mf.m_cdn + @"\Project.xml").SelectSingleNode("/top/Projects/Project[Name='Sample']/Date").InnerText);
		mf.Close();
	}

	[Fact]
	public void DeleteOneAndThenAllRegisteredDocuments()
	{
		MainForm mf = Start();
		ProjectForm pf = Searched(mf);
		pf.ExeToh();
		string w = pf.m_pdn + @"\Work\";
		// Selects the first registered document, 2005012345.
		pf.listView2.Items[0].Selected = true;
		Click(pf, "削除DToolStripMenuItem_Click");
		Assert.False(File.Exists(w + @"A\2005012345.xml"));
		// Its SEQ folder goes with its files, while the other document stays.
		Assert.False(Directory.Exists(w + @"A\2005012345"));
		Assert.True(File.Exists(w + @"A\2005012347.xml"));
		Assert.Equal("2005012347", Xml(pf.m_pdn + @"\Project.xml").SelectSingleNode("/top/KsInfos/KsInfo/Docs/Doc/file").InnerText);
		// Removes the remaining registration and the DvdInfo entry, together with their files.
		pf.ClearAllToh();
		XmlDocument doc = Xml(pf.m_pdn + @"\Project.xml");
		Assert.Null(doc.SelectSingleNode("/top/KsInfos/KsInfo"));
		Assert.Null(doc.SelectSingleNode("/top/DvdInfos/DvdInfo"));
		Assert.False(File.Exists(w + @"A\2005012347.xml"));
		Assert.False(Directory.Exists(w + "DvdInfo"));
		mf.Close();
	}

	[Fact]
	public void BuildTheDvdAndOpenItAgain()
	{
		MainForm mf = Start();
		ProjectForm pf = Searched(mf);
		pf.ExeToh();
		// Builds the DVD from the registered documents into the project's DVD folder.
		pf.AutoCreate(false);
		PCdrom pc = new PCdrom(mf.m_cdn + @"\PatDocReki.xml");
		// Open returns 0 when it succeeds.
		Assert.Equal(0, pc.Open(pf.m_pdn + @"\DVD"));
		Assert.Equal("H17(2005).03.04", pc.o_hdate);
		pc.ReadContents();
		pc.ReadKeyList();
		pc.ReadKeyData();
		pc.GetCdList("", null, null, 1000);
		Assert.Equal(2, pc.Count);
		MainInfo mi = (MainInfo)pc.m_cdlst[1];
		Assert.Equal("特開2005-012347 紙送り機構 東京精機株式会社", mi.wpn + " " + mi.title + " " + ((CdPaInfo)mi.pa[0]).name);
		ByteFunc bf = new ByteFunc();
		// Only the two registered documents are on the built DVD: the IC search finds 012345 only
		// (012346 was not registered), while the applicant search finds both.
		Assert.Equal(1, bf.bm_count(pc.Kensaku("IC", "G06F17/30"), 0));
		Assert.Equal(2, bf.bm_count(pc.Kensaku("PA", "東京精機*"), 0));
		Assert.True(File.Exists(mi.GetPatPath(pc.m_dn, pc.m_pver) + ".xml"));
		Assert.True(File.Exists(pf.m_pdn + @"\DVD\GAIJI\GAIINDEX"));
		// the project keeps its registrations
		Assert.Equal(2, pf.GetTohCount());
		mf.Close();
	}

	[Fact]
	public void TheTrialRefusesThe101stDocument()
	{
		MainForm mf = Start();
		// Without app info the program runs as the trial.
		Assert.False(mf.m_ai.IsAppInfo());
		string pxml = mf.m_cdn + @"\Projects\Sample\Project.xml";
		XmlDocument doc = Xml(pxml);
		// 100 empty Doc elements under a new KsInfo put the project exactly at the trial's limit.
		XmlNode docs = doc.SelectSingleNode("/top/KsInfos").AppendChild(doc.CreateElement("KsInfo")).AppendChild(doc.CreateElement("Docs"));
		for (int i = 0; i < 100; i++)
		{
			docs.AppendChild(doc.CreateElement("Doc"));
		}
		doc.Save(pxml);
		ProjectForm pf = Loaded(mf);
		string msg = WithDialog(pf.AllToh, "", null);
		Assert.Equal("試用版では１００件以上の登録は出来ません。", msg);
		// Refused before any copying: the count stays at 100 and no Work\A folder appears.
		Assert.Equal(100, pf.GetTohCount());
		Assert.False(Directory.Exists(pf.m_pdn + @"\Work\A"));
		mf.Close();
	}
}
