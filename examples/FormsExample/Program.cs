using System;
using System.IO;
using System.Windows.Forms;
using EvsaVik;
using SyriRel;
using xdbrtlib;
using zallaRen;

namespace FormsExample
{
	/// <summary>
	/// The forms example, run from the repository root:
	///   FormsExample LayoutForm | GraphForm host:port | OutCsv | HelpForm [url] | UpdPatDbSubItem | MailView [mail file]
	///     | cMail settings-folder [settings file]
	/// It does the host's part only: the settings (a Profile in the user's folder), the sample
	/// data (data/common, data/disc) and, for GraphForm, the xdb server (started on data/xdb and
	/// data/common), whose PatDB database it fills from the sample disc on first use. A dialog
	/// form (UpdPatDbSubItem) is shown as a dialog.
	/// </summary>
	public class Program
	{
		[STAThread]
		public static void Main(string[] args)
		{
			string cdn = Path.GetFullPath("data/common");
			string arg = args.Length > 1 ? args[1] : "";
			Profile pf = new Profile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FormsExample"), "FormsExample");
			PatReki pr = new PatReki(cdn + "\\PatDocReki.xml");
			Form f = null;
			bool dialog = false;
			switch (args.Length > 0 ? args[0] : "")
			{
				case "LayoutForm":
					f = LayoutHost(pf, pr, cdn);
					break;
				case "GraphForm":
					XdbServer xs = new XdbServer();
					string[] hp = arg.Split(':');
					if (!xs.Open(hp[0], hp[hp.Length - 1]))
					{
						Console.WriteLine("no xdb server at " + arg);
						return;
					}
					GraphForm gf = new GraphForm();
					gf.m_pfile = pf;
					gf.m_pr = pr;
					gf.m_cdn = cdn;
					gf.m_xserver = xs;
					gf.m_login = Environment.UserName;
					gf.m_idx = new string[] { "PatDB" };
					gf.m_seldvd = ImportDisc(pf, pr, cdn, xs);
					f = gf;
					break;
				case "OutCsv":
					f = CsvHost(pf, cdn);
					break;
				case "HelpForm":
					HelpForm hf = new HelpForm();
					hf.m_pfile = pf;
					if (arg != "")
						hf.webBrowser1.Navigate(arg);
					f = hf;
					break;
				case "UpdPatDbSubItem":
					UpdPatDbSubItem us = new UpdPatDbSubItem();
					us.m_pfile = pf;
					f = us;
					dialog = true;
					break;
				case "MailView":
					f = MailViewHost(arg != "" ? arg : "examples/FormsExample/Sample.eml");
					break;
				case "cMail":
					f = MailHost(new cMail(), arg, args.Length > 2 ? args[2] : "cMail.xml");
					break;
				default:
					Console.WriteLine("FormsExample LayoutForm | GraphForm host:port | OutCsv | HelpForm [url] | UpdPatDbSubItem | MailView [mail file] | cMail settings-folder [settings file]");
					return;
			}
			if (dialog)
				f.ShowDialog();
			else
				Application.Run(f);
			pf.SaveProfile();
		}

		static PCdrom Disc(string cdn)
		{
			PCdrom cd = new PCdrom(cdn + "\\PatDocReki.xml");
			cd.Open(Path.GetFullPath("data/disc"));
			return cd;
		}

		/// <summary>
		/// The gazette viewer on the sample disc, an MDI child of the host's window (references
		/// open beside it); each document's Id is its disc's index in m_cdroms.
		/// </summary>
		static Form LayoutHost(Profile pf, PatReki pr, string cdn)
		{
			PCdrom pc = Disc(cdn);
			pc.ReadContents();
			pc.ReadKeyList();
			pc.ReadKeyData();
			System.Collections.ArrayList mis = pc.GetCdList("", null, null, 1000);
			foreach (MainInfo mi in mis)
			{
				mi.Id = 0;
			}
			if (pf.GetProfileString("SLayoutPrint", "LayoutFileDvd", "") == "")
			{
				pf.WriteProfileString("SLayoutPrint", "LayoutFileDvd", "PatAdm/３件抄録");
			}
			Form host = new Form();
			host.Text = "FormsExample";
			host.IsMdiContainer = true;
			host.WindowState = FormWindowState.Maximized;
			LayoutForm lf = new LayoutForm();
			lf.m_pfile = pf;
			lf.m_pr = pr;
			lf.m_ai = new zenvatroAppInfo("PD001", cdn);
			lf.m_cdn = cdn;
			lf.m_cdroms = new PCdrom[] { pc };
			byte[][] ga = pc.GetGaiji();
			lf.m_gaiji = ga[0];
			lf.m_gindex = ga[1];
			lf.m_mis = mis;
			host.Shown += delegate
			{
				lf.MdiParent = host;
				lf.Show();
				lf.SetLayout();
			};
			return host;
		}

		/// <summary>
		/// Imports the sample disc into the server's PatDB database once (WaitForm WaitType 3) and
		/// returns its discs as GraphForm takes them: "index number,disc number,issue date".
		/// </summary>
		static string[] ImportDisc(Profile pf, PatReki pr, string cdn, XdbServer xs)
		{
			if (xs.GetMyObject("PatDB", "main") == null)
			{
				xs.CreatePatDB("PatDB", "特許", 0);
				WaitForm wf = new WaitForm();
				wf.m_pfile = pf;
				wf.m_pr = pr;
				wf.m_cdn = cdn;
				wf.m_xserver = xs;
				wf.m_patdb = "PatDB";
				wf.WaitType = 3;
				wf.m_cdroms = new PCdrom[] { Disc(cdn) };
				wf.ShowDialog();
			}
			RtObject rt = xs.GetMyObject("PatDB", "cdinfo");
			string[][] paths = rt.GetPathInfo("PatDB", "cdinfo", null, 0);
			string[] seldvd = new string[rt.GetCount("PatDB", "cdinfo")];
			for (int i = 0; i < seldvd.Length; i++)
			{
				string[] d = rt.GetDataByNo("PatDB", "cdinfo", paths, i);
				seldvd[i] = "0," + d[2] + "," + d[6];
			}
			return seldvd;
		}

		/// <summary>
		/// A mail file in MailView, read as the project reads another mailer's mail (cMail.ShiftMail):
		/// Shift_JIS text whose ISO-2022-JP parts RecMail type 1 decodes.
		/// </summary>
		public static MailView MailViewHost(string fname)
		{
			MailView mv = new MailView();
			mv.rmail = new gMail.RecMail(new StringUtil().ReadFileString(fname), 1);
			mv.Text = mv.rmail.subject;
			mv.textBox1.Text = mv.rmail.body;
			mv.toolStripLabel5.Text = mv.rmail.from;
			mv.toolStripLabel7.Text = mv.rmail.to;
			return mv;
		}

		/// <summary>
		/// cMail's window: the mails in a list (the columns AddLog fills), the status line and the
		/// MsgBox for failures. cMail opens its settings (dn\fname: Connect/Check, Hosts) and, once
		/// the window is shown, polls the hosts on its own thread until the window closes.
		/// </summary>
		public static Form MailHost(cMail c, string dn, string fname)
		{
			Form f = new Form();
			f.Text = "cMail";
			ListView lv = new ListView();
			lv.Dock = DockStyle.Fill;
			lv.View = View.Details;
			lv.FullRowSelect = true;
			foreach (string h in new string[] { "添付", "日付", "受信日", "差出人", "件名" })
				lv.Columns.Add(h, 120);
			StatusStrip ss = new StatusStrip();
			ToolStripStatusLabel sl = new ToolStripStatusLabel();
			ss.Items.Add(sl);
			f.Controls.Add(lv);
			f.Controls.Add(ss);
			c.Open(Path.GetFullPath(dn), fname);
			c.m_form = f;
			c.m_listView1 = lv;
			c.m_mbox = new MsgBox();
			c.m_toolStripStatusLabel1 = sl;
			System.Threading.Thread t = new System.Threading.Thread(c.RecMailFunc);
			t.IsBackground = true;
			f.Shown += delegate { t.Start(); };
			f.FormClosed += delegate { t.Abort(); };
			return f;
		}

		/// <summary>
		/// The documents of the sample disc (read by WaitForm WaitType 2) in a myListView; the
		/// button writes the selected ones, or all, through OutCsv.
		/// </summary>
		static Form CsvHost(Profile pf, string cdn)
		{
			WaitForm wf = new WaitForm();
			wf.m_pfile = pf;
			wf.WaitType = 2;
			wf.m_cdroms = new PCdrom[] { Disc(cdn) };
			wf.ShowDialog();
			myListView lv = new myListView();
			lv.Dock = DockStyle.Fill;
			lv.View = View.Details;
			lv.FullRowSelect = true;
			lv.Columns.Add("文献番号", 120);
			lv.Columns.Add("発明の名称", 200);
			for (int i = 0; i < wf.m_cdlsts[0].Count; i++)
			{
				MainInfo mi = (MainInfo)wf.m_cdlsts[0][i];
				myListView.Item itm = new myListView.Item(mi.wpn, 0, i);
				itm.SubItems.Add(mi.title);
				lv.Items.Add(itm);
			}
			Button b = new Button();
			b.Text = "CSV出力";
			b.Dock = DockStyle.Bottom;
			b.Click += delegate
			{
				OutCsv oc = new OutCsv();
				oc.m_pfile = pf;
				oc.m_cdn = cdn;
				oc.m_cdroms = wf.m_cdroms;
				if (oc.ShowDialog() == DialogResult.OK && oc.m_outcsv == 1)
					oc.GoOutCsv(lv);
			};
			Form f = new Form();
			f.Text = "FormsExample";
			f.Controls.Add(lv);
			f.Controls.Add(b);
			return f;
		}
	}
}
