/*
 * Shows an all-sections switch and a checked list of sections, loads both from the profile on Load
 * and writes them back only on OK, so Cancel writes nothing. FormName and m_pfile must be set
 * before the form is shown. While the switch is on the list is disabled but keeps its checks, and
 * those checks are saved as they stand.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EvsaVik;

namespace zallaRen
{
	/// <summary>
	/// Chooses the sections a form shows, kept in the profile section FormName: AllDisp, and
	/// one flag a section (BIJ, ABJ, ...), as LayoutForm.GetDispSDO reads them. Without a stored
	/// flag BIJ, ABJ, CLJ and DRJ are on.
	/// </summary>
	public class SelectSDO : System.Windows.Forms.Form
	{
		public Profile m_pfile;
		public string FormName = "";
		public System.Windows.Forms.CheckBox checkBox1;
		public System.Windows.Forms.CheckedListBox checkedListBox1;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Button button2;

		public SelectSDO()
		{
			InitializeComponent();
		}
		private void SelectSDO_Load(object sender, System.EventArgs e)
		{
			checkBox1.Checked = m_pfile.GetProfileBool(FormName,"AllDisp",true);
			string[] wsdos = "BIJ,ABJ,CLJ,DRJ".Split(',');
			string[][] li = PatUtil.GetSdoList();
			for (int i = 0; i < li.Length; i++){
				bool v = m_pfile.GetProfileBool(FormName,li[i][0],StringUtil.IsAttrs(wsdos,li[i][0]));
				checkedListBox1.Items.Add(new CheckSDO(li[i][0],li[i][1]),v);
			}
			// Called directly because setting the box to false raises no CheckedChanged, which
			// would leave the list's state unsynced.
			checkBox1_CheckedChanged(null,null);
		}
		private void checkBox1_CheckedChanged(object sender, System.EventArgs e)
		{
			checkedListBox1.Enabled = !checkBox1.Checked;
		}
		private void button1_Click(object sender, System.EventArgs e)
		{
			m_pfile.WriteProfileString(FormName,"AllDisp",checkBox1.Checked.ToString());
			// Every section is written as True or False, unchecked ones included, so a stored
			// False overrides the default on the next load.
			for (int i = 0; i < checkedListBox1.Items.Count; i++){
				CheckSDO cs = (CheckSDO)checkedListBox1.Items[i];
				m_pfile.WriteProfileString(FormName,cs.Sdo,checkedListBox1.GetItemChecked(i).ToString());
			}
			this.DialogResult = DialogResult.OK;
		}
		private void InitializeComponent()
		{
			this.checkBox1 = new System.Windows.Forms.CheckBox();
			this.checkedListBox1 = new System.Windows.Forms.CheckedListBox();
			this.button1 = new System.Windows.Forms.Button();
			this.button2 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// checkBox1
			// 
			this.checkBox1.Location = new System.Drawing.Point(12, 8);
			this.checkBox1.Name = "checkBox1";
			this.checkBox1.Size = new System.Drawing.Size(200, 20);
			this.checkBox1.Text = "全項目表示";
			this.checkBox1.CheckedChanged += new System.EventHandler(this.checkBox1_CheckedChanged);
			// 
			// checkedListBox1
			// 
			this.checkedListBox1.CheckOnClick = true;
			this.checkedListBox1.Location = new System.Drawing.Point(12, 32);
			this.checkedListBox1.Name = "checkedListBox1";
			this.checkedListBox1.Size = new System.Drawing.Size(200, 100);
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(56, 140);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(75, 23);
			this.button1.Text = "OK";
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// button2
			// 
			this.button2.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.button2.Location = new System.Drawing.Point(137, 140);
			this.button2.Name = "button2";
			this.button2.Size = new System.Drawing.Size(75, 23);
			this.button2.Text = "キャンセル";
			// 
			// SelectSDO
			// 
			this.AcceptButton = this.button1;
			this.CancelButton = this.button2;
			this.ClientSize = new System.Drawing.Size(224, 172);
			this.Controls.Add(this.checkBox1);
			this.Controls.Add(this.checkedListBox1);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.button2);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SelectSDO";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "表示項目変更";
			this.Load += new System.EventHandler(this.SelectSDO_Load);
			this.ResumeLayout(false);
		}
	}
}
