/*
 * Edits a search expression in a dialog, where the list view holds the condition rows and textBox4
 * holds the logic expression over the numbers of the 新規 rows. On Load it fills the key combo from
 * m_keyNode and, when editing, replays m_si row by row. MakeSiki turns the rows into a SikiInfo
 * whose AND/OR steps run on ByteFunc bitmaps. 検索, 一覧 and OK all go through MakeSiki, and m_pfile
 * must be set before the dialog is shown because Load and FormClosing both use it.
 */
using System;
using System.Xml;
using System.Windows.Forms;
using EvsaVik;

namespace zallaRen
{
	/// <summary>
	/// Makes or edits a search expression (SikiInfo, m_si when editing): numbered lines of key =
	/// value conditions (新規 starts a line, ＡＮＤ/ＯＲ join it) and the logic expression over
	/// the line numbers ("1*2+3"). The keys are the KeyLists of m_keyNode. 検索 counts the hits on
	/// the discs m_cdrom, 一覧 (shown when DispListButton) hands their maps (byte[][], one a disc)
	/// to GoList. OK sets m_si and, when checkBox1 (保存) is checked, saves it as
	/// m_cdn\Siki\User\name.rrx (SaveSub: under its own Creator's folder instead).
	/// </summary>
	public class UpdateSiki : System.Windows.Forms.Form
	{
		/// <summary>
		/// result is the byte[][] from Kensaku, which is null when there is no numbered first row.
		/// </summary>
		public delegate void UpdateSikiGoList(object sender, object result);
		public event UpdateSikiGoList GoList;

		public Profile m_pfile;
		public PCdrom[] m_cdrom;
		public string m_cdn = "";
		public int m_ktype = 0;
		public SikiInfo m_si;
		public XmlNode m_ipcNode;
		public XmlNode m_keyNode;
		public bool DispListButton = false;
		public bool SaveSub = false;
		public System.Windows.Forms.CheckBox checkBox1;

		/// <summary>
		/// Shared by the hit count and by the AND/OR handlers of every SikiInfo that MakeSiki
		/// builds.
		/// </summary>
		private ByteFunc m_bf = new ByteFunc();
		private Label label1;
		private Label label2;
		private Label label3;
		private Label label4;
		private TextBox textBox1;
		private TextBox textBox2;
		private TextBox textBox3;
		private TextBox textBox4;
		private ListView listView1;
		private ComboBox comboBox1;
		private ComboBox comboBox2;
		private Button button1;
		private Button button2;
		private Button button3;
		private Button button4;
		private Button button5;
		private Button button6;

		public UpdateSiki()
		{
			InitializeComponent();
		}

		/// <summary>
		/// The button is added to Controls here, which is why the buttons are missing from the
		/// AddRange call; a null click handler (キャンセル) leaves Click unhandled.
		/// </summary>
		private Button NewButton(string text,int x,int y,EventHandler click)
		{
			Button b = new Button();
			b.Text = text;
			b.Location = new System.Drawing.Point(x,y);
			b.Click += click;
			this.Controls.Add(b);
			return b;
		}

		private void InitializeComponent()
		{
			this.label1 = new Label();
			this.label2 = new Label();
			this.label3 = new Label();
			this.label4 = new Label();
			this.textBox1 = new TextBox();
			this.textBox2 = new TextBox();
			this.textBox3 = new TextBox();
			this.textBox4 = new TextBox();
			this.listView1 = new ListView();
			this.comboBox1 = new ComboBox();
			this.comboBox2 = new ComboBox();
			this.checkBox1 = new CheckBox();
			this.label1.Text = "名称：";
			this.label1.SetBounds(8,10,70,16);
			this.textBox1.Name = "textBox1";
			this.textBox1.SetBounds(80,8,300,19);
			this.label2.Text = "コメント：";
			this.label2.SetBounds(8,34,70,16);
			this.textBox2.SetBounds(80,32,300,19);
			this.listView1.Name = "listView1";
			this.listView1.SetBounds(8,58,372,150);
			this.listView1.View = View.Details;
			this.listView1.FullRowSelect = true;
			this.listView1.HideSelection = false;
			this.listView1.Columns.Add("No",40);
			this.listView1.Columns.Add("論理",50);
			this.listView1.Columns.Add("キー",60);
			this.listView1.Columns.Add("値",200);
			this.comboBox1.Name = "comboBox1";
			this.comboBox1.SetBounds(8,214,70,20);
			this.comboBox1.DropDownStyle = ComboBoxStyle.DropDownList;
			this.comboBox1.Items.AddRange(new object[] {"新規","ＡＮＤ","ＯＲ"});
			this.comboBox2.Name = "comboBox2";
			this.comboBox2.SetBounds(82,214,110,20);
			this.comboBox2.DropDownStyle = ComboBoxStyle.DropDownList;
			this.textBox3.Name = "textBox3";
			this.textBox3.SetBounds(196,214,184,19);
			this.label3.Text = "論理式：";
			this.label3.SetBounds(8,270,70,16);
			this.textBox4.Name = "textBox4";
			this.textBox4.SetBounds(80,268,300,19);
			this.label4.Name = "label4";
			this.label4.SetBounds(170,298,120,16);
			this.checkBox1.Text = "保存";
			this.checkBox1.SetBounds(8,326,80,20);
			this.Controls.AddRange(new Control[] {this.label1,this.textBox1,this.label2,this.textBox2,this.listView1,this.comboBox1,
				this.comboBox2,this.textBox3,this.label3,this.textBox4,this.label4,this.checkBox1});
			this.button1 = NewButton("追加",224,240,new EventHandler(this.button1_Click));
			this.button1.Name = "button1";
			this.button2 = NewButton("削除",305,240,new EventHandler(this.button2_Click));
			this.button3 = NewButton("検索",8,294,new EventHandler(this.button3_Click));
			this.button3.Name = "button3";
			this.button4 = NewButton("一覧",89,294,new EventHandler(this.button4_Click));
			this.button4.Name = "button4";
			this.button5 = NewButton("OK",224,324,new EventHandler(this.button5_Click));
			this.button5.Name = "button5";
			this.button6 = NewButton("キャンセル",305,324,null);
			this.button6.DialogResult = DialogResult.Cancel;
			this.CancelButton = this.button6;
			this.ClientSize = new System.Drawing.Size(388,356);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Name = "UpdateSiki";
			this.Text = "検索式";
			this.Load += new System.EventHandler(this.UpdateSiki_Load);
			this.FormClosing += new FormClosingEventHandler(this.UpdateSiki_FormClosing);
		}

		private void UpdateSiki_Load(object sender, System.EventArgs e)
		{
			m_pfile.OpenWindowRec(this,"UpdateSiki");
			this.button4.Visible = DispListButton;
			if (m_keyNode != null)
			{
				foreach (XmlNode no in m_keyNode.SelectNodes("Group/KeyLists/KeyList"))
				{
					SikiInfo.KeyInfo ki = new SikiInfo.KeyInfo();
					ki.Key = XmlUtil.GetInnerText(no,"Key","");
					ki.Title = XmlUtil.GetInnerText(no,"Title","");
					this.comboBox2.Items.Add(ki);
				}
			}
			// Index 0 is 新規, so the first row added is numbered.
			this.comboBox1.SelectedIndex = 0;
			if (this.comboBox2.Items.Count > 0)
			{
				this.comboBox2.SelectedIndex = 0;
			}
			if (m_si != null)
			{
				this.textBox1.Text = m_si.Name;
				this.textBox2.Text = m_si.Comment1;
				this.textBox4.Text = m_si.Ronri;
				// Indexed by sri.Nao: 0 新規, 1 ＡＮＤ, 2 ＯＲ, 3 論理.
				string[] naos = {"新規","ＡＮＤ","ＯＲ","論理"};
				foreach (SikiInfo.SikiNoInfo sni in m_si.Sikis)
				{
					for (int j = 0; j < sni.Ronris.Count; j++)
					{
						SikiInfo.SikiRonriInfo sri = (SikiInfo.SikiRonriInfo)sni.Ronris[j];
						// Only the first row of each numbered line shows its number, the same
						// shape button1_Click builds; textBox4 takes m_si.Ronri as it is and is
						// not rebuilt from the rows.
						AddLine(j == 0 ? sni.No.ToString() : "",naos[sri.Nao],sri.Key,sri.Value);
					}
				}
			}
		}

		private void UpdateSiki_FormClosing(object sender, FormClosingEventArgs e)
		{
			m_pfile.SaveWindowRec(this,"UpdateSiki");
		}

		private void AddLine(string no,string nao,string key,string val)
		{
			ListViewItem lvi = new ListViewItem(no);
			lvi.SubItems.Add(nao);
			lvi.SubItems.Add(key);
			lvi.SubItems.Add(val);
			this.listView1.Items.Add(lvi);
		}

		/// <summary>
		/// 新規 (or the first line) takes the next line number and joins it to the logic
		/// expression by AND; ＡＮＤ/ＯＲ continue the line above.
		/// </summary>
		private void button1_Click(object sender, System.EventArgs e)
		{
			SikiInfo.KeyInfo ki = (SikiInfo.KeyInfo)this.comboBox2.SelectedItem;
			if (ki == null || this.textBox3.Text == "")
			{
				return;
			}
			string no = "";
			string nao = this.comboBox1.Text;
			// On an empty list ＡＮＤ/ＯＲ are turned into 新規, so row 0 always carries a number.
			if (nao == "新規" || this.listView1.Items.Count == 0)
			{
				nao = "新規";
				int n = 0;
				// Counts the rows that have a number; for rows "1", "", "2" n is 2, the new row
				// gets "3", and "1*2" becomes "1*2*3".
				foreach (ListViewItem lvi in this.listView1.Items)
				{
					if (lvi.Text != "")
					{
						n++;
					}
				}
				no = (n + 1).ToString();
				this.textBox4.Text += (this.textBox4.Text == "" ? "" : "*") + no;
			}
			// Stores ki.Key in the row, not the Title the combo shows.
			AddLine(no,nao,ki.Key,this.textBox3.Text);
			this.textBox3.Text = "";
		}

		private void button2_Click(object sender, System.EventArgs e)
		{
			// Walks backwards because each Remove shrinks SelectedItems.
			for (int i = this.listView1.SelectedItems.Count - 1; i > -1; i--)
			{
				this.listView1.Items.Remove(this.listView1.SelectedItems[i]);
			}
		}

		private void mycr_CalcAnd(object obj1, object obj2)
		{
			m_bf.Cdrom_bm_and((byte[][])obj1,(byte[][])obj2,0);
		}

		private void mycr_CalcOr(object obj1, object obj2)
		{
			m_bf.Cdrom_bm_or((byte[][])obj1,(byte[][])obj2,0);
		}

		public SikiInfo MakeSiki()
		{
			SikiInfo si = new SikiInfo(this.listView1,this.textBox4.Text);
			si.Name = this.textBox1.Text;
			si.Comment1 = this.textBox2.Text;
			si.Creator = "User";
			// A saved expression keeps its own Creator only when SaveSub is set; otherwise it
			// becomes "User".
			if (SaveSub && m_si != null && m_si.Creator != "")
			{
				si.Creator = m_si.Creator;
			}
			si.EditDate = new StringUtil().GetDateString(0);
			si.m_keyNode = m_keyNode;
			// These handlers are attached to each new SikiInfo, so the bitmap work always goes
			// through this form's m_bf.
			si.mycr.CalcAnd += new myCalcRonri.myCalcRonriCalcAnd(mycr_CalcAnd);
			si.mycr.CalcOr += new myCalcRonri.myCalcRonriCalcAnd(mycr_CalcOr);
			return si;
		}

		public byte[][] Kensaku()
		{
			byte[][] result = null;
			// Without a numbered first row the search is skipped and the label shows "0 件".
			if (this.listView1.Items.Count > 0 && this.listView1.Items[0].Text != "")
			{
				result = MakeSiki().Kensaku(m_cdrom);
			}
			int cnt = 0;
			// Discs with a null map are skipped; maps with 3 and 5 set bits give "8 件".
			for (int i = 0; result != null && i < result.Length; i++)
			{
				if (result[i] != null)
				{
					cnt += m_bf.bm_count(result[i],0);
				}
			}
			this.label4.Text = cnt + " 件";
			return result;
		}

		private void button3_Click(object sender, System.EventArgs e)
		{
			Kensaku();
		}

		private void button4_Click(object sender, System.EventArgs e)
		{
			byte[][] result = Kensaku();
			if (GoList != null)
			{
				GoList(this,result);
			}
		}

		private void button5_Click(object sender, System.EventArgs e)
		{
			// The same numbered-row test as Kensaku, plus a required name.
			if (this.textBox1.Text == "" || this.listView1.Items.Count == 0 || this.listView1.Items[0].Text == "")
			{
				MessageBox.Show("名称と新規の行を入力してください。");
				return;
			}
			m_si = MakeSiki();
			if (this.checkBox1.Checked)
			{
				m_si.Save(m_cdn + @"\Siki");
			}
			// Setting DialogResult closes the modal dialog; the caller reads m_si.
			DialogResult = DialogResult.OK;
		}
	}
}
