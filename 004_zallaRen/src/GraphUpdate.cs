/*
 * Builds a fixed dialog in code, loads the entry into a working object m_wk in Load, and writes
 * the controls back into m_wk only when OK passes. For an existing entry m_wk is the very object
 * passed in as m_gtd, so OK edits the caller's entry directly; a new entry starts as a fresh
 * object with Node "Graph" and Type "BarGraph". Changing the type or the horizontal box reloads
 * the six position spinners from m_wk, and choosing the group button disables every chart control.
 * m_pfile must be set before the form loads, since Load and FormClosing use it to restore and save
 * the window placement.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EvsaVik;
using lorsaLin;

namespace zallaRen
{
	/// <summary>
	/// Edits one entry of GraphForm's tree: a group (a name) or a chart (name, type, style, the
	/// position and size of its type, per disc or summed, over time or by class series, a base
	/// condition, and its items as title, "key=value" and colour). m_gtd null makes a new entry;
	/// otherwise m_gtd is changed in place on OK.
	/// </summary>
	public class GraphUpdate : Form
	{
		public Profile m_pfile;
		public string m_cdn = "";
		public GraphUtil.GraphTagData m_gtd;

		/// <summary>
		/// Working copy shown by the controls; it is the same reference as m_gtd for an existing
		/// entry and is handed back through m_gtd on OK.
		/// </summary>
		private GraphUtil.GraphTagData m_wk;
		private RadioButton radioButton1 = new RadioButton();
		private RadioButton radioButton2 = new RadioButton();
		private TextBox textBox1 = new TextBox();
		private ComboBox comboBox1 = new ComboBox();
		private CheckBox checkBox1 = new CheckBox();
		private CheckBox checkBox2 = new CheckBox();
		private CheckBox checkBox3 = new CheckBox();
		private CheckBox checkBox4 = new CheckBox();
		private CheckBox checkBox5 = new CheckBox();
		private TextBox textBox2 = new TextBox();
		private TextBox textBox3 = new TextBox();
		/// <summary>
		/// Six spinners for X, Y, R, width, height and depth, in the order of LocationSize's X, Y,
		/// R, Width, Height and Tall that SetXYRWHT and button1_Click use.
		/// </summary>
		private NumericUpDown[] m_xyrwht = new NumericUpDown[6];
		private DataGridView dataGridView1 = new DataGridView();
		private DataGridView dataGridView2 = new DataGridView();
		private Button button1 = new Button();
		private Button button2 = new Button();

		public GraphUpdate()
		{
			this.Text = "GraphUpdate";
			this.ClientSize = new Size(520, 440);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			Add(radioButton1, "グループ", 8, 8, 90);
			Add(radioButton2, "グラフ", 100, 8, 90);
			Add(new Label(), "名前：", 8, 36, 60);
			Add(textBox1, "", 70, 34, 200);
			Add(new Label(), "種類：", 8, 64, 60);
			Add(comboBox1, "", 70, 62, 140);
			comboBox1.DropDownStyle = ComboBoxStyle.DropDownList;
			comboBox1.Items.AddRange(new object[] { "BarGraph", "ArcGraph", "LineGraph", "3DBarGraph", "StackedBarGraph" });
			Add(checkBox1, "横向き", 220, 62, 80);
			Add(checkBox2, "100%積み上げ", 300, 62, 110);
			string[] xyrwht = { "X", "Y", "R", "幅", "高さ", "奥行" };
			// Each label and spinner pair sits 84 pixels right of the one before: for i = 2 the
			// label is at x 176 and its spinner at x 206. A stored value must lie in 0..3000, the
			// default Minimum and this Maximum, because NumericUpDown.Value rejects values outside
			// its range.
			for (int i = 0; i < m_xyrwht.Length; i++)
			{
				Add(new Label(), xyrwht[i], 8 + i * 84, 92, 30);
				m_xyrwht[i] = new NumericUpDown();
				m_xyrwht[i].Maximum = 3000;
				Add(m_xyrwht[i], "", 38 + i * 84, 90, 50);
			}
			Add(checkBox3, "時系列", 8, 120, 80);
			Add(checkBox4, "DVD別", 100, 120, 80);
			Add(checkBox5, "全件", 8, 148, 60);
			Add(new Label(), "母集団：", 70, 150, 60);
			Add(textBox2, "", 130, 146, 120);
			Add(new Label(), "=", 254, 150, 14);
			Add(textBox3, "", 270, 146, 120);
			Add(new Label(), "項目（タイトル・キー=値・色）", 8, 176, 300);
			SetGrid(dataGridView1, 196, 130, "タイトル", "キー=値", "色");
			Add(new Label(), "分類系列（タイトル・キー=値）", 8, 332, 300);
			SetGrid(dataGridView2, 352, 56, "タイトル", "キー=値");
			Add(button1, "OK", 340, 412, 80);
			Add(button2, "Cancel", 428, 412, 80);
			button1.Click += new EventHandler(button1_Click);
			button2.DialogResult = DialogResult.Cancel;
			this.AcceptButton = button1;
			this.CancelButton = button2;
			radioButton1.CheckedChanged += new EventHandler(radioButton1_CheckedChanged);
			comboBox1.SelectedIndexChanged += new EventHandler(SetXYRWHT);
			checkBox1.CheckedChanged += new EventHandler(SetXYRWHT);
			this.Load += new EventHandler(GraphUpdate_Load);
			this.FormClosing += new FormClosingEventHandler(GraphUpdate_FormClosing);
		}

		/// <summary>
		/// Sets the text, position and width of one control and adds it to the form; each control
		/// keeps its default height.
		/// </summary>
		private void Add(Control c, string text, int x, int y, int w)
		{
			c.Text = text;
			c.Location = new Point(x, y);
			c.Width = w;
			this.Controls.Add(c);
		}

		/// <summary>
		/// Places a grid across the form at y with height h and one text column per title, named
		/// c0, c1 and so on; button1_Click reads the cells by these column indexes.
		/// </summary>
		private void SetGrid(DataGridView dg, int y, int h, params string[] titles)
		{
			Add(dg, "", 8, y, 504);
			dg.Height = h;
			for (int i = 0; i < titles.Length; i++)
			{
				dg.Columns.Add("c" + i, titles[i]);
			}
		}

		private void GraphUpdate_Load(object sender, EventArgs e)
		{
			// Restores the window placement saved under the key GraphUpdate; FormClosing saves it
			// under the same key.
			m_pfile.OpenWindowRec(this, "GraphUpdate");
			m_wk = m_gtd;
			if (m_wk == null)
			{
				m_wk = new GraphUtil.GraphTagData();
				m_wk.Node = "Graph";
				m_wk.Type = "BarGraph";
			}
			else
			{
				// An existing entry stays a group or a chart.
				radioButton1.Enabled = false;
				radioButton2.Enabled = false;
			}
			// Setting radioButton1 to true raises its CheckedChanged and disables the chart
			// controls; for a chart it stays false, no event fires, and the controls keep their
			// default enabled state.
			radioButton1.Checked = m_wk.Node == "Group";
			radioButton2.Checked = m_wk.Node != "Group";
			textBox1.Text = m_wk.Name;
			// The style box and the type both raise SetXYRWHT; any call from the style box comes
			// while no type is selected and returns early, and the type's own call fills the
			// spinners.
			checkBox1.Checked = m_wk.Style;
			checkBox2.Checked = m_wk.StackedStyle;
			comboBox1.SelectedItem = m_wk.Type;
			checkBox3.Checked = m_wk.TimeSeries;
			checkBox4.Checked = m_wk.ByDVD;
			checkBox5.Checked = m_wk.Base;
			textBox2.Text = m_wk.BaseKey;
			textBox3.Text = m_wk.BaseValue;
			// Grid rows follow list order; each entry of Datas and ClassSeries is cast to its item
			// type, so the lists must hold only those types.
			for (int i = 0; i < m_wk.Datas.Count; i++)
			{
				GraphUtil.GraphItemData gid = (GraphUtil.GraphItemData)m_wk.Datas[i];
				dataGridView1.Rows.Add(gid.Title, gid.Value, gid.Color);
			}
			for (int i = 0; i < m_wk.ClassSeries.Count; i++)
			{
				GraphUtil.ClassSerieInfo cs = (GraphUtil.ClassSerieInfo)m_wk.ClassSeries[i];
				dataGridView2.Rows.Add(cs.Title, cs.Siki);
			}
			SetXYRWHT(null, null);
		}

		private void GraphUpdate_FormClosing(object sender, FormClosingEventArgs e)
		{
			m_pfile.SaveWindowRec(this, "GraphUpdate");
		}

		private void radioButton1_CheckedChanged(object sender, EventArgs e)
		{
			// Labels, the two node buttons, the name box and OK and Cancel stay usable; every
			// other control, spinners and grids included, is enabled only for a chart.
			foreach (Control c in this.Controls)
			{
				if (c != radioButton1 && c != radioButton2 && c != textBox1 && c != button1 && c != button2 && !(c is Label))
				{
					c.Enabled = !radioButton1.Checked;
				}
			}
		}

		/// <summary>
		/// Shows the position and size kept for the chosen type and style.
		/// </summary>
		private void SetXYRWHT(object sender, EventArgs e)
		{
			// Events raised while Load is still filling the controls can arrive before a type is
			// chosen; those calls do nothing.
			if (m_wk == null || comboBox1.SelectedItem == null)
			{
				return;
			}
			GraphUtil.GraphTagData.LocationSize ls = GetLocationSize();
			int[] v = { ls.X, ls.Y, ls.R, ls.Width, ls.Height, ls.Tall };
			for (int i = 0; i < v.Length; i++)
			{
				m_xyrwht[i].Value = v[i];
			}
		}

		private GraphUtil.GraphTagData.LocationSize GetLocationSize()
		{
			// GetXYRWHT is asked with the style box's state rather than the stored style, so
			// toggling horizontal shows that style's values; the stored Style is put back at once
			// so m_wk does not change before OK.
			bool style = m_wk.Style;
			m_wk.Style = checkBox1.Checked;
			GraphUtil.GraphTagData.LocationSize ls = m_wk.GetXYRWHT((string)comboBox1.SelectedItem);
			m_wk.Style = style;
			return ls;
		}

		private void button1_Click(object sender, EventArgs e)
		{
			// An empty name keeps the dialog open with a message, because DialogResult is not set.
			if (textBox1.Text == "")
			{
				MessageBox.Show("名前を入力してください。");
				return;
			}
			m_wk.Node = radioButton1.Checked ? "Group" : "Graph";
			m_wk.Name = textBox1.Text;
			// A group keeps only its node and name; the chart fields, items and class series of
			// m_wk stay as they were.
			if (m_wk.Node == "Graph")
			{
				// The spinner values go into the LocationSize that GetXYRWHT returns for the type
				// and style shown, before Type and Style themselves are updated below.
				GraphUtil.GraphTagData.LocationSize ls = GetLocationSize();
				ls.X = (int)m_xyrwht[0].Value;
				ls.Y = (int)m_xyrwht[1].Value;
				ls.R = (int)m_xyrwht[2].Value;
				ls.Width = (int)m_xyrwht[3].Value;
				ls.Height = (int)m_xyrwht[4].Value;
				ls.Tall = (int)m_xyrwht[5].Value;
				m_wk.Type = (string)comboBox1.SelectedItem;
				m_wk.Style = checkBox1.Checked;
				m_wk.StackedStyle = checkBox2.Checked;
				m_wk.TimeSeries = checkBox3.Checked;
				m_wk.ByDVD = checkBox4.Checked;
				m_wk.Base = checkBox5.Checked;
				m_wk.BaseKey = textBox2.Text;
				m_wk.BaseValue = textBox3.Text;
				// Both lists are cleared and rebuilt from the grids; the grid's empty new row is
				// skipped, and a cell with a null value becomes an empty string through the string
				// concatenation.
				m_wk.Datas.Clear();
				foreach (DataGridViewRow r in dataGridView1.Rows)
				{
					if (!r.IsNewRow)
					{
						GraphUtil.GraphItemData gid = new GraphUtil.GraphItemData();
						gid.Title = "" + r.Cells[0].Value;
						gid.Value = "" + r.Cells[1].Value;
						gid.Color = "" + r.Cells[2].Value;
						m_wk.Datas.Add(gid);
					}
				}
				m_wk.ClassSeries.Clear();
				foreach (DataGridViewRow r in dataGridView2.Rows)
				{
					if (!r.IsNewRow)
					{
						GraphUtil.ClassSerieInfo cs = new GraphUtil.ClassSerieInfo();
						cs.Title = "" + r.Cells[0].Value;
						cs.Siki = "" + r.Cells[1].Value;
						m_wk.ClassSeries.Add(cs);
					}
				}
			}
			// For a new entry this hands the fresh object to the caller; setting DialogResult
			// closes the modal form.
			m_gtd = m_wk;
			this.DialogResult = DialogResult.OK;
		}
	}
}
