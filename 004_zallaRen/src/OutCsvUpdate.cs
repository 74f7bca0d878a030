/*
 * Lets the user pick the output columns of one CSV layout by moving keys from a list of every
 * available key into an ordered output list. Load copies the two XML documents into m_oci, lists
 * each table key as "table:key" and each code as "jcode:code" through m_oci.GetKeyTitle, then
 * shows m_oci's settings and current columns. OK writes everything back into m_oci only when a
 * title, a file name and at least one column are given; Cancel leaves m_oci's settings as loaded.
 * m_pfile, m_oci and both documents must be set before the form loads.
 */
using System;
using System.Drawing;
using System.Xml;
using System.Windows.Forms;
using EvsaVik;

namespace zallaRen
{
	/// <summary>
	/// Edits one CSV layout of OutCsv (UpdType 0 new, 1 update): title, file name, header,
	/// separator, append, one row per value, and its columns in order, chosen from the keys of
	/// m_basedoc (/top/Tables/Table/KeyCsvs/KeyCsv) and the codes of m_jcodedoc
	/// (/top/SetJCodes/SetJCode). m_oci is changed in place on OK.
	/// </summary>
	public class OutCsvUpdate : Form
	{
		public OutCsv.OutCsvInfo m_oci;
		public Profile m_pfile;
		public ListView m_lv;
		public XmlDocument m_basedoc;
		public XmlDocument m_jcodedoc;
		public int m_mtype = 0;
		public string m_co = "";
		public string m_table = "";
		public int UpdType = 0;

		private TextBox textBox1 = new TextBox();
		private TextBox textBox2 = new TextBox();
		private CheckBox checkBox1 = new CheckBox();
		private CheckBox checkBox2 = new CheckBox();
		private CheckBox checkBox3 = new CheckBox();
		private ComboBox comboBox1 = new ComboBox();
		private ListBox listBox1 = new ListBox();
		private ListBox listBox2 = new ListBox();
		private Button button1 = new Button();
		private Button button2 = new Button();
		private Button button3 = new Button();
		private Button button4 = new Button();

		public OutCsvUpdate()
		{
			this.Text = "OutCsvUpdate";
			this.ClientSize = new Size(440, 330);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			Add(new Label(), "タイトル：", 8, 10, 80);
			Add(textBox1, "", 90, 8, 200);
			Add(new Label(), "ファイル名：", 8, 38, 80);
			Add(textBox2, "", 90, 36, 200);
			Add(new Label(), "区切り：", 8, 66, 80);
			Add(comboBox1, "", 90, 64, 80);
			comboBox1.DropDownStyle = ComboBoxStyle.DropDownList;
			comboBox1.Items.AddRange(new object[] { "カンマ", "タブ" });
			Add(checkBox1, "見出し", 190, 64, 70);
			Add(checkBox2, "追加書き", 260, 64, 80);
			Add(checkBox3, "複数行", 340, 64, 80);
			Add(new Label(), "キー一覧", 8, 94, 180);
			Add(listBox1, "", 8, 112, 180);
			Add(new Label(), "出力項目", 252, 94, 180);
			Add(listBox2, "", 252, 112, 180);
			listBox1.Height = listBox2.Height = 180;
			Add(button3, "→", 196, 150, 48);
			Add(button4, "←", 196, 190, 48);
			Add(button1, "OK", 264, 300, 80);
			Add(button2, "Cancel", 352, 300, 80);
			button2.DialogResult = DialogResult.Cancel;
			this.AcceptButton = button1;
			this.CancelButton = button2;
			button1.Click += new EventHandler(button1_Click);
			button3.Click += new EventHandler(button3_Click);
			button4.Click += new EventHandler(button4_Click);
			this.Load += new EventHandler(OutCsvUpdate_Load);
			this.FormClosing += new FormClosingEventHandler(OutCsvUpdate_FormClosing);
		}

		private void Add(Control c, string text, int x, int y, int w)
		{
			c.Text = text;
			c.Location = new Point(x, y);
			c.Width = w;
			this.Controls.Add(c);
		}

		/// <summary>
		/// A list entry wrapping one column, shown as its title followed by source and key, e.g.
		/// "Name (T1:K1)" for title Name, source T1 and key K1.
		/// </summary>
		private class KeyItem
		{
			public OutCsv.OutCsvItem oi;

			public KeyItem(OutCsv.OutCsvItem item)
			{
				oi = item;
			}
			public override string ToString()
			{
				return oi.Title + " (" + oi.Source + ":" + oi.Key + ")";
			}
		}

		private void AddKey(string key)
		{
			// GetKeyTitle's four strings are used in order as title, key, source and type.
			string[] tg = m_oci.GetKeyTitle(key);
			OutCsv.OutCsvItem oi = new OutCsv.OutCsvItem();
			oi.Title = tg[0];
			oi.Key = tg[1];
			oi.Source = tg[2];
			oi.Type = tg[3];
			listBox1.Items.Add(new KeyItem(oi));
		}

		private void OutCsvUpdate_Load(object sender, EventArgs e)
		{
			m_pfile.OpenWindowRec(this, "OutCsvUpdate");
			if (UpdType == 1)
				this.Text = "更新";
			else
				this.Text = "追加";
			m_oci.m_basedoc = m_basedoc;
			m_oci.m_jcodedoc = m_jcodedoc;
			// Example: a Table named T1 with KeyCsv keys A and B adds T1:A and T1:B; a missing
			// Name or Key falls back to the empty default given to GetInnerText.
			foreach (XmlNode tn in m_basedoc.SelectNodes("/top/Tables/Table"))
			{
				string table = XmlUtil.GetInnerText(tn, "Name", "");
				foreach (XmlNode kn in tn.SelectNodes("KeyCsvs/KeyCsv"))
				{
					AddKey(table + ":" + XmlUtil.GetInnerText(kn, "Key", ""));
				}
			}
			foreach (XmlNode jn in m_jcodedoc.SelectNodes("/top/SetJCodes/SetJCode"))
			{
				AddKey("jcode:" + XmlUtil.GetInnerText(jn, "Code", ""));
			}
			textBox1.Text = m_oci.Title;
			textBox2.Text = m_oci.FileName;
			// Only a stored separator of 1 selects tab; 0 and any other value show comma, and OK
			// stores the index, so Kugiri becomes 0 or 1.
			comboBox1.SelectedIndex = m_oci.Kugiri == 1 ? 1 : 0;
			checkBox1.Checked = m_oci.Header;
			checkBox2.Checked = m_oci.Append;
			checkBox3.Checked = m_oci.MultLine;
			// Existing columns are wrapped as they are, so OK puts the same OutCsvItem objects
			// back.
			for (int i = 0; i < m_oci.Items.Count; i++)
			{
				listBox2.Items.Add(new KeyItem((OutCsv.OutCsvItem)m_oci.Items[i]));
			}
		}

		private void OutCsvUpdate_FormClosing(object sender, FormClosingEventArgs e)
		{
			m_pfile.SaveWindowRec(this, "OutCsvUpdate");
		}

		private void button3_Click(object sender, EventArgs e)
		{
			// Adds the selected KeyItem object itself with no duplicate check, so one key can
			// appear several times in the output; the key list keeps it.
			if (listBox1.SelectedItem != null)
				listBox2.Items.Add(listBox1.SelectedItem);
		}

		private void button4_Click(object sender, EventArgs e)
		{
			// Removes only from the output list; with nothing selected SelectedIndex is -1 and
			// nothing happens.
			if (listBox2.SelectedIndex >= 0)
				listBox2.Items.RemoveAt(listBox2.SelectedIndex);
		}

		private void button1_Click(object sender, EventArgs e)
		{
			if (textBox1.Text == "" || textBox2.Text == "" || listBox2.Items.Count == 0)
			{
				MessageBox.Show("タイトル、ファイル名と出力項目を入力してください。");
				return;
			}
			m_oci.Title = textBox1.Text;
			m_oci.FileName = textBox2.Text;
			m_oci.Kugiri = comboBox1.SelectedIndex;
			m_oci.Header = checkBox1.Checked;
			m_oci.Append = checkBox2.Checked;
			m_oci.MultLine = checkBox3.Checked;
			// Columns are rebuilt in the output list's top-to-bottom order, which is the order
			// m_oci.Items receives.
			m_oci.Items.Clear();
			foreach (KeyItem ki in listBox2.Items)
			{
				m_oci.Items.Add(ki.oi);
			}
			this.DialogResult = DialogResult.OK;
		}
	}
}
