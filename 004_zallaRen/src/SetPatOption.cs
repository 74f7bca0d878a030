/*
 * Lets the user edit profile options in a tabbed dialog whose controls are all built in code.
 * InitializeComponent makes the tabs with AddTab and stacks label/control rows with AddItem. Load
 * fills both layout combos from the Extract folder and reads each value from m_pfile, with a
 * default for each. OK writes every value back. The caller must set m_pfile, m_cdn and m_login
 * before showing the form, because Load reads them; after OK it can read m_chglay3.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using EvsaVik;

namespace zallaRen
{
	/// <summary>
	/// The gazette options in the profile, one tab each: 0 printing (LayoutPrint), 1 the
	/// abstract PDF (SLayoutPrint: font, layout file of m_cdn\Extract), 2 the abstract layout
	/// of a logged-in user (Lay3), 3 the gazette viewer (LayoutForm: font, wheel step, figure on
	/// hover). m_chglay3 tells whether the Lay3 layout changed. m_type ("Main", "Client",
	/// "Reader") and m_mremote say where the caller's data comes from.
	/// </summary>
	public class SetPatOption : System.Windows.Forms.Form
	{
		public Profile m_pfile;
		public string m_cdn = "";
		public string m_login = "";
		public string m_type = "Reader";
		public xdbrtlib.RtObject m_mremote;
		public bool m_chglay3 = false;
		public System.Windows.Forms.TabControl tabControl1;
		private ComboBox m_prfont, m_slfont, m_slfile, m_lay3, m_lafont;
		private NumericUpDown m_wheel;
		private CheckBox m_hover;
		private Button button1, button2;
		private static string[] Fonts = new string[] {"ＭＳ 明朝", "ＭＳ ゴシック"};

		public SetPatOption()
		{
			InitializeComponent();
		}
		/// <summary>
		/// The layout files under m_cdn\Extract, as "folder/name" without ".xml".
		/// </summary>
		private string[] GetLayoutFiles()
		{
			ArrayList ar = new ArrayList();
			string dn = m_cdn + "\\Extract";
			if (Directory.Exists(dn)){
				foreach (string f in Directory.GetFiles(dn,"*.xml",SearchOption.AllDirectories)){
					// Makes the path relative with forward slashes and drops the 4-character
					// ".xml". For example, dn\A\B.xml becomes "A/B.xml" and then "A/B".
					string r = f.Substring(dn.Length + 1).Replace('\\','/');
					ar.Add(r.Substring(0,r.Length - 4));
				}
			}
			// A missing Extract folder yields an empty array, so the layout combos then hold only
			// the text read from the profile.
			return (string[])ar.ToArray(typeof(string));
		}
		private void SetPatOption_Load(object sender, System.EventArgs e)
		{
			string[] files = GetLayoutFiles();
			m_slfile.Items.AddRange(files);
			m_lay3.Items.AddRange(files);
			m_prfont.Text = m_pfile.GetProfileString("LayoutPrint","FontName","ＭＳ 明朝");
			m_slfont.Text = m_pfile.GetProfileString("SLayoutPrint","FontName","ＭＳ 明朝");
			m_slfile.Text = m_pfile.GetProfileString("SLayoutPrint","LayoutFileDvd","Layout");
			m_lay3.Text = m_pfile.GetProfileString("Lay3","LayoutPrint","共有/Layout");
			// Without a login the Lay3 combo is greyed out, but OK still writes its text back
			// unchanged.
			m_lay3.Enabled = m_login != "";
			m_lafont.Text = m_pfile.GetProfileString("LayoutForm","FontName","ＭＳ 明朝");
			// Clamped to the 1..10 range set in InitializeComponent, because NumericUpDown.Value
			// throws outside Minimum/Maximum. A stored 0 becomes 1 and a stored 25 becomes 10.
			m_wheel.Value = Math.Max(1,Math.Min(10,m_pfile.GetProfileInt("LayoutForm","WhellJump",1)));
			m_hover.Checked = m_pfile.GetProfileBool("LayoutForm","ZubanHover",false);
		}
		private void button1_Click(object sender, System.EventArgs e)
		{
			// Must run before the Lay3 value is overwritten below, since it compares the new text
			// with the stored one.
			m_chglay3 = m_lay3.Text != m_pfile.GetProfileString("Lay3","LayoutPrint","共有/Layout");
			m_pfile.WriteProfileString("LayoutPrint","FontName",m_prfont.Text);
			m_pfile.WriteProfileString("SLayoutPrint","FontName",m_slfont.Text);
			m_pfile.WriteProfileString("SLayoutPrint","LayoutFileDvd",m_slfile.Text);
			m_pfile.WriteProfileString("Lay3","LayoutPrint",m_lay3.Text);
			m_pfile.WriteProfileString("LayoutForm","FontName",m_lafont.Text);
			m_pfile.WriteProfileString("LayoutForm","WhellJump",m_wheel.Value.ToString());
			m_pfile.WriteProfileString("LayoutForm","ZubanHover",m_hover.Checked.ToString());
			this.DialogResult = DialogResult.OK;
		}
		private TabPage AddTab(string text)
		{
			TabPage tp = new TabPage(text);
			tabControl1.TabPages.Add(tp);
			return tp;
		}
		private Control AddItem(TabPage tp,string text,Control c)
		{
			// Each row adds a label and a control, so Count / 2 is the row index. Before the third
			// row there are 4 controls, giving y = 12 + 2 * 28 = 68.
			int y = 12 + tp.Controls.Count / 2 * 28;
			Label l = new Label();
			l.Location = new System.Drawing.Point(8, y + 3);
			l.Size = new System.Drawing.Size(90, 16);
			l.Text = text;
			c.Location = new System.Drawing.Point(100, y);
			c.Width = 180;
			tp.Controls.Add(l);
			tp.Controls.Add(c);
			return c;
		}
		/// <summary>
		/// The default DropDown style lets the user type a value that is not in the list.
		/// </summary>
		private ComboBox NewCombo(string[] items)
		{
			ComboBox cb = new ComboBox();
			cb.Items.AddRange(items);
			return cb;
		}
		private void InitializeComponent()
		{
			this.tabControl1 = new System.Windows.Forms.TabControl();
			this.tabControl1.Location = new System.Drawing.Point(8, 8);
			this.tabControl1.Size = new System.Drawing.Size(300, 150);
			TabPage tp = AddTab("印刷");
			m_prfont = (ComboBox)AddItem(tp,"フォント",NewCombo(Fonts));
			tp = AddTab("抄録出力");
			m_slfont = (ComboBox)AddItem(tp,"フォント",NewCombo(Fonts));
			m_slfile = (ComboBox)AddItem(tp,"レイアウト",NewCombo(new string[0]));
			tp = AddTab("抄録表示");
			m_lay3 = (ComboBox)AddItem(tp,"レイアウト",NewCombo(new string[0]));
			tp = AddTab("紙公報表示");
			m_lafont = (ComboBox)AddItem(tp,"フォント",NewCombo(Fonts));
			m_wheel = (NumericUpDown)AddItem(tp,"ホイール移動",new NumericUpDown());
			m_wheel.Minimum = 1;
			m_wheel.Maximum = 10;
			m_hover = (CheckBox)AddItem(tp,"図番",new CheckBox());
			m_hover.Text = "ポイントで図を表示";
			this.button1 = new System.Windows.Forms.Button();
			this.button1.Location = new System.Drawing.Point(152, 166);
			this.button1.Size = new System.Drawing.Size(75, 23);
			this.button1.Text = "OK";
			this.button1.Click += new System.EventHandler(this.button1_Click);
			this.button2 = new System.Windows.Forms.Button();
			this.button2.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.button2.Location = new System.Drawing.Point(233, 166);
			this.button2.Size = new System.Drawing.Size(75, 23);
			this.button2.Text = "キャンセル";
			this.AcceptButton = this.button1;
			this.CancelButton = this.button2;
			this.ClientSize = new System.Drawing.Size(316, 198);
			this.Controls.Add(this.tabControl1);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.button2);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SetPatOption";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "特許オプション設定";
			this.Load += new System.EventHandler(this.SetPatOption_Load);
		}
	}
}
