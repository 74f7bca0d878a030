/*
 * Holds print and PDF output choices that a caller reads straight from the public controls after
 * the form closes with OK. SetParam must run after m_pfile is set: it fills the section list and
 * restores the sections, page choice and folder from profile section m_sec, and OK checks the
 * folder and writes the same three back. Changing the page choice enables only the controls that
 * choice uses. Subclasses change m_sec and may override the OK handler.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using EvsaVik;

namespace zallaRen
{
	/// <summary>
	/// Chooses what OutPdfForm writes: comboBox4 the style (0 paper gazette, 1 abstract layout),
	/// comboBox3 the paper gazette's pages (0 all, 1 front pages in one file, 2 the sections
	/// checked in checkedListBox1, 3 numericUpDown2 pages from page numericUpDown3), comboBox5
	/// the documents (0 the one shown, 1 all of m_mis) and textBox1 the output folder. The
	/// choices are kept in the profile section "SelectPDF".
	/// </summary>
	public class SelectPDF : System.Windows.Forms.Form
	{
		public Profile m_pfile;
		public string m_dn = "";
		public string FromForm = "";
		public ArrayList m_mis = new ArrayList();
		public System.Windows.Forms.ComboBox comboBox3;
		public System.Windows.Forms.ComboBox comboBox4;
		public System.Windows.Forms.ComboBox comboBox5;
		public System.Windows.Forms.CheckedListBox checkedListBox1;
		public System.Windows.Forms.NumericUpDown numericUpDown2;
		public System.Windows.Forms.NumericUpDown numericUpDown3;
		public System.Windows.Forms.TextBox textBox1;
		protected System.Windows.Forms.Button button1;
		protected System.Windows.Forms.Button button2;
		protected System.Windows.Forms.Button button3;
		/// <summary>
		/// Profile section used for loading and saving; a subclass sets its own before SetParam
		/// runs.
		/// </summary>
		protected string m_sec = "SelectPDF";

		public SelectPDF()
		{
			InitializeComponent();
		}
		/// <summary>
		/// Fills the section list and restores the last choices.
		/// </summary>
		public void SetParam()
		{
			// Each entry of GetSdoList is used as a code and then a display name; an item starts
			// checked when StringUtil.IsAttrs finds its code among the stored codes, which default
			// to BIJ, ABJ, CLJ and DRJ.
			string[][] li = PatUtil.GetSdoList();
			string[] sdos = m_pfile.GetProfileStrings(m_sec,"Sdo","BIJ,ABJ,CLJ,DRJ",',');
			for (int i = 0; i < li.Length; i++){
				checkedListBox1.Items.Add(new CheckSDO(li[i][0],li[i][1]),StringUtil.IsAttrs(sdos,li[i][0]));
			}
			// The stored page choice is capped at the last entry, so a stored 7 shows 3; setting
			// it raises comboBox3_SelectedIndexChanged, which enables the matching controls.
			comboBox3.SelectedIndex = Math.Min(m_pfile.GetProfileInt(m_sec,"PrintType",0),comboBox3.Items.Count - 1);
			textBox1.Text = m_pfile.GetProfileString(m_sec,"OutDn","");
		}
		public void SetMis(ArrayList mis,ArrayList src)
		{
			mis.AddRange(src);
		}
		/// <summary>
		/// Adds the documents chosen in comboBox5: the tree's shown one, or all of m_mis.
		/// </summary>
		public void SetMis(ArrayList mis,TreeView tv)
		{
			// Index 1 adds every document in m_mis; any other index, including none selected, adds
			// the Tag of the tree's selected node, or nothing when no tagged node is selected.
			if (comboBox5.SelectedIndex == 1){
				mis.AddRange(m_mis);
			}
			else if (tv.SelectedNode != null && tv.SelectedNode.Tag != null){
				mis.Add(tv.SelectedNode.Tag);
			}
		}
		/// <summary>
		/// The documents can be chosen only when there is more than one.
		/// </summary>
		public void SetSelDocCombo()
		{
			comboBox5.Enabled = m_mis.Count > 1;
		}
		private void comboBox3_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			checkedListBox1.Enabled = comboBox3.SelectedIndex == 2;
			numericUpDown2.Enabled = comboBox3.SelectedIndex == 3;
			numericUpDown3.Enabled = comboBox3.SelectedIndex == 3;
		}
		private void button3_Click(object sender, System.EventArgs e)
		{
			FolderBrowserDialog fd = new FolderBrowserDialog();
			fd.SelectedPath = textBox1.Text;
			if (fd.ShowDialog() == DialogResult.OK){
				textBox1.Text = fd.SelectedPath;
			}
		}
		/// <summary>
		/// Stays open while the output folder does not exist.
		/// </summary>
		protected virtual void button1_Click(object sender, System.EventArgs e)
		{
			// The folder is checked only while its box is visible, so a subclass that hides the
			// box skips this check.
			if (textBox1.Visible && Directory.Exists(textBox1.Text) == false){
				MessageBox.Show("出力先フォルダが存在しません。");
				return;
			}
			// Checked codes are saved comma-joined, e.g. BIJ and CLJ as "BIJ,CLJ", which SetParam
			// reads back by splitting on commas; comboBox4 and comboBox5 are not saved.
			string sdo = "";
			for (int i = 0; i < checkedListBox1.CheckedItems.Count; i++){
				sdo += (sdo != "" ? "," : "") + ((CheckSDO)checkedListBox1.CheckedItems[i]).Sdo;
			}
			m_pfile.WriteProfileString(m_sec,"Sdo",sdo);
			m_pfile.WriteProfileString(m_sec,"PrintType",comboBox3.SelectedIndex.ToString());
			m_pfile.WriteProfileString(m_sec,"OutDn",textBox1.Text);
			this.DialogResult = DialogResult.OK;
		}
		/// <summary>
		/// Places a label 3 pixels below y so that its text lines up with the control at the same
		/// y.
		/// </summary>
		private Label AddLabel(string text,int y)
		{
			Label l = new Label();
			l.Location = new System.Drawing.Point(8, y + 3);
			l.Size = new System.Drawing.Size(72, 16);
			l.Text = text;
			this.Controls.Add(l);
			return l;
		}
		private void InitializeComponent()
		{
			this.comboBox4 = new System.Windows.Forms.ComboBox();
			this.comboBox3 = new System.Windows.Forms.ComboBox();
			this.checkedListBox1 = new System.Windows.Forms.CheckedListBox();
			this.numericUpDown3 = new System.Windows.Forms.NumericUpDown();
			this.numericUpDown2 = new System.Windows.Forms.NumericUpDown();
			this.comboBox5 = new System.Windows.Forms.ComboBox();
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.button3 = new System.Windows.Forms.Button();
			this.button1 = new System.Windows.Forms.Button();
			this.button2 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			AddLabel("出力形式", 8);
			this.comboBox4.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBox4.Items.AddRange(new object[] {"紙公報", "抄録"});
			this.comboBox4.Location = new System.Drawing.Point(84, 8);
			this.comboBox4.Size = new System.Drawing.Size(180, 20);
			AddLabel("出力範囲", 34);
			this.comboBox3.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBox3.Items.AddRange(new object[] {"全ページ出力", "フロントページ出力", "書誌選択", "ページ範囲指定"});
			this.comboBox3.Location = new System.Drawing.Point(84, 34);
			this.comboBox3.Size = new System.Drawing.Size(180, 20);
			this.comboBox3.SelectedIndexChanged += new System.EventHandler(this.comboBox3_SelectedIndexChanged);
			this.checkedListBox1.CheckOnClick = true;
			this.checkedListBox1.Location = new System.Drawing.Point(84, 60);
			this.checkedListBox1.Size = new System.Drawing.Size(180, 80);
			AddLabel("開始ページ", 146);
			this.numericUpDown3.Location = new System.Drawing.Point(84, 146);
			this.numericUpDown3.Minimum = 1;
			this.numericUpDown3.Maximum = 9999;
			this.numericUpDown3.Size = new System.Drawing.Size(60, 19);
			this.numericUpDown2.Location = new System.Drawing.Point(204, 146);
			this.numericUpDown2.Minimum = 1;
			this.numericUpDown2.Maximum = 9999;
			this.numericUpDown2.Size = new System.Drawing.Size(60, 19);
			AddLabel("対象公報", 172);
			this.comboBox5.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBox5.Items.AddRange(new object[] {"表示公報", "選択公報"});
			this.comboBox5.Location = new System.Drawing.Point(84, 172);
			this.comboBox5.Size = new System.Drawing.Size(180, 20);
			AddLabel("出力先", 198);
			this.textBox1.Location = new System.Drawing.Point(84, 198);
			this.textBox1.Size = new System.Drawing.Size(152, 19);
			this.button3.Location = new System.Drawing.Point(240, 197);
			this.button3.Size = new System.Drawing.Size(24, 21);
			this.button3.Text = "...";
			this.button3.Click += new System.EventHandler(this.button3_Click);
			this.button1.Location = new System.Drawing.Point(108, 228);
			this.button1.Size = new System.Drawing.Size(75, 23);
			this.button1.Text = "OK";
			this.button1.Click += new System.EventHandler(this.button1_Click);
			this.button2.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.button2.Location = new System.Drawing.Point(189, 228);
			this.button2.Size = new System.Drawing.Size(75, 23);
			this.button2.Text = "キャンセル";
			this.AcceptButton = this.button1;
			this.CancelButton = this.button2;
			this.ClientSize = new System.Drawing.Size(274, 260);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {this.comboBox4, this.comboBox3, this.checkedListBox1,
				this.numericUpDown3, this.numericUpDown2, this.comboBox5, this.textBox1, this.button3, this.button1, this.button2});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SelectPDF";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "PDF出力";
			this.ResumeLayout(false);
		}
	}
}
