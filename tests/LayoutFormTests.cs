using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using EvsaVik;
using SyriRel;
using Xunit;
using zallaRen;
using static EvsaVik.myuPatDoc;

/// <summary>
/// Forms that run dialogs, alone: Mono's forms share one display connection between threads.
/// </summary>
[CollectionDefinition("Forms",DisableParallelization = true)]
public class FormsCollection
{
}

/// <summary>
/// The forms thread's context, as a program's: OutPdfForm's worker reports back to it (Mono's
/// own context posts to the thread that first used it).
/// </summary>
class FormContext : System.Threading.SynchronizationContext
{
	Control m_c;
	public FormContext(Control c)
	{
		m_c = c;
	}
	public override void Post(System.Threading.SendOrPostCallback d,object state)
	{
		m_c.BeginInvoke(d,state);
	}
	public override void Send(System.Threading.SendOrPostCallback d,object state)
	{
		m_c.Invoke(d,state);
	}
}

/// <summary>
/// The gazette viewer LayoutForm on the sample disc, as a host program shows it, with its
/// figures, references, section choice, printing and PDF export.
/// </summary>
[Collection("Forms")]
public class LayoutFormTests : IDisposable
{
	string m_tmp = Path.Combine(Path.GetTempPath(),"lf" + Guid.NewGuid().ToString("N"));
	Form m_parent = new Form();
	PCdrom m_pc;

	public LayoutFormTests()
	{
		Directory.CreateDirectory(m_tmp);
	}
	public void Dispose()
	{
		m_parent.Dispose();
		Directory.Delete(m_tmp,true);
	}

	/// <summary>
	/// The host's part: the disc opened and listed, each document's Id its disc's index in
	/// m_cdroms, the form an MDI child, shown, then SetLayout.
	/// </summary>
	internal static LayoutForm Open(string tmp,Form parent,out PCdrom pc)
	{
		pc = new PCdrom(DiscTests.Data("common/PatDocReki.xml"));
		pc.Open(DiscTests.Data("disc"));
		pc.ReadContents();
		pc.ReadKeyList();
		pc.ReadKeyData();
		ArrayList mis = pc.GetCdList("",null,null,1000);
		foreach (MainInfo mi in mis)
		{
			mi.Id = 0;
		}
		LayoutForm lf = new LayoutForm();
		System.Threading.SynchronizationContext.SetSynchronizationContext(new FormContext(lf));
		lf.m_pfile = new Profile(tmp,"Layout");
		lf.m_pr = new PatReki(DiscTests.Data("common/PatDocReki.xml"));
		lf.m_ai = new zenvatroAppInfo("PD001",tmp);
		lf.m_cdn = DiscTests.Data("common");
		lf.m_cdroms = new PCdrom[] {pc};
		byte[][] ga = pc.GetGaiji();
		lf.m_gaiji = ga[0];
		lf.m_gindex = ga[1];
		lf.m_mis = mis;
		parent.IsMdiContainer = true;
		parent.Size = new Size(900,700);
		parent.Show();
		lf.MdiParent = parent;
		lf.Show();
		lf.SetLayout();
		return lf;
	}
	LayoutForm Open()
	{
		return Open(m_tmp,m_parent,out m_pc);
	}
	static object Field(object o,string name)
	{
		return o.GetType().GetField(name,BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
	}
	static object Call(object o,string name,params object[] args)
	{
		return o.GetType().GetMethod(name,BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o,args);
	}
	/// <summary>
	/// The characters drawn on the page: none above its top.
	/// </summary>
	static string Chars(myLayout l)
	{
		string s = "";
		foreach (myLayout.myLayoutObject o in l.m_objs)
		{
			foreach (myLayout.myLayoutRec r in o.Recs)
			{
				s += r.m_ss is char && r.m_y >= 0 ? "" + (char)r.m_ss : "";
			}
		}
		return s;
	}
	static myLayout.myLayoutRec FindRec(myLayout l,char c)
	{
		foreach (myLayout.myLayoutObject o in l.m_objs)
		{
			foreach (myLayout.myLayoutRec r in o.Recs)
			{
				if (r.m_ss is char && (char)r.m_ss == c)
				{
					return r;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Runs act on the first shown form of the type named, once the dialog under way opens it.
	/// </summary>
	internal static void OnDialog(string type,Action<Form> act)
	{
		Timer t = new Timer();
		t.Interval = 100;
		t.Tick += (s,e) => {
			Form f = null;
			foreach (Form o in Application.OpenForms)
			{
				f = (o.GetType().Name == type && o.Visible) ? o : f;
			}
			if (f != null)
			{
				t.Stop();
				act(f);
			}
		};
		t.Start();
	}
	static void Click(myLayout l,myLayout.myLayoutRec r)
	{
		float s = (float)l.ClientSize.Width / l.m_layw;
		MouseEventArgs e = new MouseEventArgs(MouseButtons.Left,1,(int)(r.m_x * s) + l.AutoScrollPosition.X + 1,(int)(r.m_y * s) + l.AutoScrollPosition.Y + 1,0);
		Call(l,"OnMouseDown",e);
		Call(l,"OnMouseUp",e);
	}

	[Fact]
	public void PagesAreLaidOutAndPaged()
	{
		LayoutForm lf = Open();
		MainInfo mi = lf.GetSelectionMainInfo();
		Assert.Equal("2005012345", mi.file);
		Assert.Equal("紙公報表示：特開2005-012345 1/3", lf.Text);
		// the page's first text item starts where the page XML puts it, moved up by m_topmarge
		DocPageRec pr = (DocPageRec)m_pc.GetPageXml(mi,null,1,32,50,18).Pages[0];
		DocPageItem it = (DocPageItem)pr.Items[0];
		Assert.Equal("TXF", it.Type);
		myLayout.myLayoutRec r = lf.myLayout1.m_objs[0].Recs[0];
		Assert.Equal(it.Text[0], (char)r.m_ss);
		Assert.Equal(new float[] {it.X,it.Y - 250}, new float[] {r.m_x,r.m_y});
		Assert.StartsWith("【発行国】", Chars(lf.myLayout1));
		Assert.Contains("【発明の名称】画像検索装置", Chars(lf.myLayout1));
		Assert.True(lf.IsNextPage());
		Assert.False(lf.IsBackPage());

		lf.m_page++;
		lf.ShowPage();
		Assert.Equal("紙公報表示：特開2005-012345 2/3", lf.Text);
		Assert.StartsWith("【特許請求の範囲】", Chars(lf.myLayout1));
		// the paging timer: the last page, then the next document
		Call(lf,"timer1_Tick",null,EventArgs.Empty);
		Assert.Equal(3, lf.m_page);
		Call(lf,"timer1_Tick",null,EventArgs.Empty);
		lf.StopAutoDoc();
		Assert.Equal("2005012346", lf.GetSelectionMainInfo().file);
		Assert.Equal(1, lf.m_page);
		Assert.Contains("文書管理方法", Chars(lf.myLayout1));
		// scrolling stops itself on the document's last page
		lf.StartScrollDoc();
		while (lf.m_page < lf.GetTotalPage())
		{
			Call(lf,"timer2_Tick",null,EventArgs.Empty);
		}
		Call(lf,"timer2_Tick",null,EventArgs.Empty);
		Assert.False(lf.IsScrollDoc());
		// back past the first document to the last
		lf.NextDoc(1);
		lf.NextDoc(1);
		Assert.Equal("2005000101", lf.GetSelectionMainInfo().file);
		Assert.Equal("紙公報表示：実開2005-000101 1/" + lf.GetTotalPage(), lf.Text);
	}

	[Fact]
	public void TreeRegroupsByApplicantAndIpc()
	{
		LayoutForm lf = Open();
		ArrayList ar = new ArrayList();
		lf.BqMainInfo(ar,lf.treeView1.Nodes);
		lf.ArrangeTree(ar,1);
		Assert.Equal("東京精機株式会社", lf.treeView1.Nodes[0].Text);
		Assert.Equal(2, lf.treeView1.Nodes[0].Nodes.Count);
		Assert.Equal(3, lf.treeView1.Nodes.Count);
		// regrouped again from the grouped tree; a group is entered at its first document
		ar.Clear();
		lf.BqMainInfo(ar,lf.treeView1.Nodes);
		lf.ArrangeTree(ar,2);
		Assert.Equal(4, ar.Count);
		lf.treeView1.SelectedNode = lf.treeView1.Nodes[0];
		lf.NextDoc(0);
		Assert.NotNull(lf.GetSelectionMainInfo());
		// IPC groups are characters 3 to 6 of the first class, under their first character
		Assert.Equal("F", lf.treeView1.Nodes[0].Text);
		Assert.Equal("F  1", lf.treeView1.Nodes[0].Nodes[0].Text);
	}

	[Fact]
	public void FindHighlightsAndCopies()
	{
		LayoutForm lf = Open();
		lf.FindString("画像",0);
		Assert.True(lf.myLayout1.IsSelected());
		lf.Copy();
		Assert.Equal("画像", Clipboard.GetText());
		lf.HantenString("東京精機","Red");
		Assert.Equal("Red", FindRec(lf.myLayout1,'精').m_colorname);
		Assert.Equal("", FindRec(lf.myLayout1,'本').m_colorname);
	}

	[Fact]
	public void FigureLinkShowsTheFigureAndAReferenceOpensSansyous()
	{
		LayoutForm lf = Open();
		myLayout.myLayoutRec zu = null;
		foreach (myLayout.myLayoutObject o in lf.myLayout1.m_objs)
		{
			foreach (myLayout.myLayoutRec r in o.Recs)
			{
				zu = (zu == null && r.zuLink == 1) ? r : zu;
			}
		}
		object sender = null;
		lf.myLayout1.ZuClick += (s,e) => sender = s;
		Click(lf.myLayout1,zu);
		Assert.Same(zu, sender);
		PictureBox pb = (PictureBox)Field(lf,"pictureBox1");
		Assert.Equal(new Size(120,80), pb.Image.Size);
		Assert.Equal("図1", ((ToolStripLabel)Field(lf,"toolStripLabel1")).Text);
		Call(lf,"toolStripButton1_Click",null,EventArgs.Empty);
		Assert.Equal(new Size(80,120), pb.Image.Size);

		// file links, as a page's text holds them, open the references in one MDI child
		lf.myLayout1.DrawText("<ref TBL001.app>【表１】</ref> <ref SEQ001.xml>【配列】</ref>",100,2600,1900,200,32,50,0,18,null,null,-1,false,-1,"DEJ");
		Click(lf.myLayout1,FindRec(lf.myLayout1,'表'));
		Sansyous ss = lf.m_ssform;
		Assert.Equal("Sansyous", ss.Name);
		Assert.Same(m_parent, ss.MdiParent);
		Assert.Contains("ローラ,2", Chars(ss.myLayout1));
		Click(lf.myLayout1,FindRec(lf.myLayout1,'配'));
		Assert.Same(ss, lf.m_ssform);
		Assert.Equal(1, ss.myLayout1.m_objs[0].m_type);
		Assert.Equal("参照：SEQ001.xml (DEJ)", ss.Text);
	}

	[Fact]
	public void ChosenSectionsAreShown()
	{
		LayoutForm lf = Open();
		OnDialog("SelectSDO",f => {
			SelectSDO sd = (SelectSDO)f;
			sd.checkBox1.Checked = false;
			for (int i = 0; i < sd.checkedListBox1.Items.Count; i++)
			{
				sd.checkedListBox1.SetItemChecked(i,((CheckSDO)sd.checkedListBox1.Items[i]).Sdo == "CLJ");
			}
			sd.AcceptButton.PerformClick();
		});
		lf.SetDispItem();
		Assert.Equal("紙公報表示：特開2005-012345 1/1", lf.Text);
		Assert.StartsWith("【特許請求の範囲】", Chars(lf.myLayout1));
		Assert.Equal(new string[] {"CLJ"}, lf.GetDispSDO());
	}

	[Fact]
	public void OptionsReachTheViewer()
	{
		LayoutForm lf = Open();
		SetPatOption po = null;
		OnDialog("SetPatOption",f => {
			po = (SetPatOption)f;
			((NumericUpDown)Field(po,"m_wheel")).Value = 3;
			po.AcceptButton.PerformClick();
		});
		Call(lf,"オプション設定OToolStripMenuItem_Click",null,EventArgs.Empty);
		Assert.Equal(3, po.tabControl1.SelectedIndex);
		Assert.Equal("Reader", po.m_type);
		Assert.Contains("PatAdm/３件抄録", ((ComboBox)Field(po,"m_slfile")).Items.Cast<string>());
		Assert.False(po.m_chglay3);
		Assert.Equal(3, lf.myLayout1.WhellJump);
	}

	[Fact]
	public void PrintingLaysOutTheChosenPages()
	{
		LayoutForm lf = Open();
		// without a printer the print stops with a message
		bool msg = false;
		OnDialog("SelectPrint",f => {
			OnDialog("MessageBoxForm",m => { msg = true; m.Close(); });
			((SelectPrint)f).AcceptButton.PerformClick();
		});
		lf.BeginPrint();
		Assert.True(msg);

		SelectPrint sp = new SelectPrint();
		sp.m_pfile = lf.m_pfile;
		sp.SetParam();
		sp.comboBox3.SelectedIndex = 3;
		sp.numericUpDown3.Value = 2;
		sp.numericUpDown2.Value = 5;
		sp.SetMis(lf.m_mis,lf.treeView1.SelectedNode);
		PrintingForm pf = new PrintingForm();
		pf.m_pfile = lf.m_pfile;
		pf.m_ai = lf.m_ai;
		pf.m_cdroms = lf.m_cdroms;
		pf.SetPpiPd(sp,null,lf.treeView1,-1);
		int sheets = 0;
		bool more = true;
		Bitmap bm = null;
		while (more)
		{
			bm = new Bitmap(210,297);
			using (Graphics g = Graphics.FromImage(bm))
			{
				g.Clear(Color.White);
				PrintPageEventArgs e = new PrintPageEventArgs(g,new Rectangle(0,0,210,297),new Rectangle(0,0,210,297),new PageSettings());
				Call(pf,"printDocument1_PrintPage",null,e);
				more = e.HasMorePages;
			}
			sheets++;
		}
		// pages 2 and 3 of the shown document; the last holds the drawing
		Assert.Equal(2, sheets);
		int dark = 0, gray = 0;
		for (int y = 0; y < bm.Height; y++)
		{
			for (int x = 0; x < bm.Width; x++)
			{
				Color c = bm.GetPixel(x,y);
				dark += c.R < 128 ? 1 : 0;
				gray += c.ToArgb() == Color.LightGray.ToArgb() ? 1 : 0;
			}
		}
		// text and figure in black, the "Sample" mark in grey while unlicensed
		Assert.True(dark > 0);
		Assert.True(gray > 0);
	}

	// ---- PDF export through SelectPDF and OutPdfForm

	/// <summary>
	/// The text of the PDF without white space (the slanted mark comes a letter a line).
	/// </summary>
	static string PdfText(string fn)
	{
		return System.Text.RegularExpressions.Regex.Replace(PdfFileTests.Run("pdftotext","-raw -enc UTF-8 \"" + fn + "\" -"),"\\s","");
	}
	static int Pages(string fn)
	{
		return Int32.Parse(System.Text.RegularExpressions.Regex.Match(PdfFileTests.Run("pdfinfo","\"" + fn + "\""),"Pages: *([0-9]+)").Groups[1].Value);
	}
	static int Count(string s,string w)
	{
		return s.Split(new string[] {w},StringSplitOptions.None).Length - 1;
	}
	void ExportPdf(LayoutForm lf,int style,int type)
	{
		OnDialog("SelectPDF",f => {
			SelectPDF sp = (SelectPDF)f;
			sp.comboBox4.SelectedIndex = style;
			sp.comboBox3.SelectedIndex = type;
			sp.comboBox5.SelectedIndex = 1;
			sp.textBox1.Text = m_tmp;
			sp.AcceptButton.PerformClick();
		});
		lf.BeginOutPdf();
	}

	[Fact]
	public void PdfExportNeedsTheFolderAndTheLayout()
	{
		LayoutForm lf = Open();
		// a missing folder keeps the dialog open
		bool open = false;
		OnDialog("SelectPDF",f => {
			SelectPDF sp = (SelectPDF)f;
			sp.textBox1.Text = Path.Combine(m_tmp,"無い");
			OnDialog("MessageBoxForm",m => {
				open = sp.Visible;
				m.Close();
				sp.CancelButton.PerformClick();
			});
			sp.AcceptButton.PerformClick();
		});
		lf.BeginOutPdf();
		Assert.True(open);
		// without the abstract layout file nothing is written
		bool msg = false;
		OnDialog("MessageBoxForm",m => { msg = true; m.Close(); });
		ExportPdf(lf,1,0);
		Assert.True(msg);
		Assert.Empty(Directory.GetFiles(m_tmp,"*.pdf"));
	}

	[Fact]
	public void GazettePdfsAreWrittenWithTheSampleMark()
	{
		LayoutForm lf = Open();
		// one file a document
		ExportPdf(lf,0,0);
		Assert.Equal(4, Directory.GetFiles(m_tmp,"*.pdf").Length);
		string txt = PdfText(Path.Combine(m_tmp,"特開2005-012345.pdf"));
		Assert.Contains("画像検索装置", txt);
		Assert.Equal(Pages(Path.Combine(m_tmp,"特開2005-012345.pdf")), Count(txt,"Sample"));
		// the front pages in one file, a page a document
		ExportPdf(lf,0,1);
		string[] fs = Directory.GetFiles(m_tmp,"紙公報-*.pdf");
		Assert.Single(fs);
		Assert.Equal(4, Pages(fs[0]));
		txt = PdfText(fs[0]);
		Assert.Contains("ペン立て", txt);
		Assert.Equal(4, Count(txt,"Sample"));
	}

	[Fact]
	public void AbstractPdfIsLaidOutWithTheSampleMark()
	{
		LayoutForm lf = Open();
		lf.m_pfile.WriteProfileString("SLayoutPrint","LayoutFileDvd","PatAdm/３件抄録");
		ExportPdf(lf,1,0);
		string[] fs = Directory.GetFiles(m_tmp,"抄録-*.pdf");
		Assert.Single(fs);
		// three documents a page: four on two pages
		Assert.Equal(2, Pages(fs[0]));
		string txt = PdfText(fs[0]);
		Assert.Contains("画像検索装置", txt);
		Assert.Contains("ペン立て", txt);
		Assert.Equal(2, Count(txt,"Sample"));
	}
}
