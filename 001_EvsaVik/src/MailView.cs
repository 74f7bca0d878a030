/*
 * Shows one mail, whose record rmail must be set before the form loads, with the mail text in a
 * box that ignores key input. On load, the attachment names are joined into the status bar.
 * Clicking the status bar saves attachment data to disk, through a save dialog for one attachment
 * or a SelFiles folder dialog for several. The reply label opens a confirmation dialog and, on OK,
 * a MailSend window.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace EvsaVik
{
	public class MailView : System.Windows.Forms.Form
	{
		public gMail.RecMail rmail;
		private System.ComponentModel.IContainer components;
		public System.Windows.Forms.TextBox textBox1;
		private System.Windows.Forms.ToolStrip toolStrip1;
		private System.Windows.Forms.ToolStripLabel toolStripLabel1;
		private System.Windows.Forms.ToolStripLabel toolStripLabel2;
		private System.Windows.Forms.ToolStripComboBox toolStripComboBox1;
		private System.Windows.Forms.ToolStripLabel toolStripLabel3;
		private System.Windows.Forms.ToolStrip toolStrip2;
		private System.Windows.Forms.ToolStripLabel toolStripLabel4;
		public System.Windows.Forms.ToolStripLabel toolStripLabel5;
		private System.Windows.Forms.ToolStripLabel toolStripLabel6;
		public System.Windows.Forms.ToolStripLabel toolStripLabel7;
		private System.Windows.Forms.StatusStrip statusStrip1;
		private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
		private System.Windows.Forms.SaveFileDialog saveFileDialog1;

		public MailView()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();
		}

		private void textBox1_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			// Suppressing every key press keeps key input, including typing, from reaching the
			// mail text.
			e.SuppressKeyPress = true;
		}

		private void MailView_Load(object sender, System.EventArgs e)
		{
			textBox1.Select(0,0);
			// Names are separated by single spaces, and this is the only place the status bar is
			// made visible, when at least one attachment exists.
			if (rmail.tar.Count > 0) {
				toolStripStatusLabel1.Text = "";
				for (int i = 0;i< rmail.tar.Count;i++) {
					gMail.TempFileRec r1 = (gMail.TempFileRec)rmail.tar[i];
					if (toolStripStatusLabel1.Text != "") {
						toolStripStatusLabel1.Text += " ";
					} 
					toolStripStatusLabel1.Text += r1.fname;
				}
				statusStrip1.Visible = true;
			}
		}

		private void toolStripLabel1_Click(object sender, System.EventArgs e)
		{
			MailSendConfirm w = new MailSendConfirm();
			if (w.ShowDialog() == DialogResult.OK) {
				MailSend ww = new MailSend();
				ww.Show();
			}
		}

		private void toolStripStatusLabel1_Click(object sender, System.EventArgs e)
		{
			// An attachment with null data can't be written, so a message box is shown in its
			// place.
			if (rmail.tar.Count == 1) {
				gMail.TempFileRec r1 = (gMail.TempFileRec)rmail.tar[0];
				if (r1.tdat != null) {
					saveFileDialog1.FileName = r1.fname;
					if (saveFileDialog1.ShowDialog() == DialogResult.OK) {
						string aaa = saveFileDialog1.FileName;
						FileStream saveFile = new FileStream(aaa, FileMode.Create);
						saveFile.Write(r1.tdat, 0, r1.tdat.Length);
						saveFile.Close();
					}

				} else {
					MessageBox.Show("添付ファイル！");
				}

			} else if(rmail.tar.Count > 1) {
				SelFiles eee = new SelFiles();
				for (int i = 0;i < rmail.tar.Count;i++) {
					gMail.TempFileRec r1 = (gMail.TempFileRec)rmail.tar[i];
					// Every attachment starts selected, so pressing OK right away saves them all.
					ListViewItem v1 = new ListViewItem(r1.fname);
					v1.Selected = true;
					eee.listView1.Items.Add(v1);
				}
				if (eee.ShowDialog() == DialogResult.OK) {
					for (int p = 0;p < eee.listView1.Items.Count;p++) {
						if (eee.listView1.Items[p].Selected) {
							// Item p maps to rmail.tar[p] because the list was filled in tar
							// order. Each file is written into the folder typed in the dialog's
							// textBox1 under its bare file name, and FileMode.Create replaces any
							// existing file.
							gMail.TempFileRec r1 = (gMail.TempFileRec)rmail.tar[p];
							if (r1.tdat != null) {
								string aaa = eee.textBox1.Text + "\\" + Path.GetFileName(r1.fname);
								FileStream saveFile = new FileStream(aaa, FileMode.Create);
								saveFile.Write(r1.tdat, 0, r1.tdat.Length);
								saveFile.Close();
							} else {
								MessageBox.Show("添付ファイル！");
							}
						}
					}
				}
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.toolStrip1 = new System.Windows.Forms.ToolStrip();
			this.toolStripLabel1 = new System.Windows.Forms.ToolStripLabel();
			this.toolStripLabel2 = new System.Windows.Forms.ToolStripLabel();
			this.toolStripComboBox1 = new System.Windows.Forms.ToolStripComboBox();
			this.toolStripLabel3 = new System.Windows.Forms.ToolStripLabel();
			this.toolStrip2 = new System.Windows.Forms.ToolStrip();
			this.toolStripLabel4 = new System.Windows.Forms.ToolStripLabel();
			this.toolStripLabel5 = new System.Windows.Forms.ToolStripLabel();
			this.toolStripLabel6 = new System.Windows.Forms.ToolStripLabel();
			this.toolStripLabel7 = new System.Windows.Forms.ToolStripLabel();
			this.statusStrip1 = new System.Windows.Forms.StatusStrip();
			this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
			this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
			this.toolStrip1.SuspendLayout();
			this.toolStrip2.SuspendLayout();
			this.statusStrip1.SuspendLayout();
			this.SuspendLayout();
			//
			// textBox1
			//
			this.textBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
				| System.Windows.Forms.AnchorStyles.Left)
				| System.Windows.Forms.AnchorStyles.Right)));
			this.textBox1.Location = new System.Drawing.Point(0, 50);
			this.textBox1.Multiline = true;
			this.textBox1.Name = "textBox1";
			this.textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.textBox1.Size = new System.Drawing.Size(428, 196);
			this.textBox1.TabIndex = 2;
			this.textBox1.KeyDown += new System.Windows.Forms.KeyEventHandler(this.textBox1_KeyDown);
			//
			// toolStrip1
			//
			this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.toolStripLabel1,
				this.toolStripLabel2,
				this.toolStripComboBox1,
				this.toolStripLabel3});
			this.toolStrip1.Location = new System.Drawing.Point(0, 0);
			this.toolStrip1.Name = "toolStrip1";
			this.toolStrip1.Size = new System.Drawing.Size(428, 25);
			this.toolStrip1.TabIndex = 3;
			this.toolStrip1.Text = "toolStrip1";
			//
			// toolStripLabel1
			//
			this.toolStripLabel1.Name = "toolStripLabel1";
			this.toolStripLabel1.Size = new System.Drawing.Size(45, 22);
			this.toolStripLabel1.Text = "返信(&A)";
			this.toolStripLabel1.Click += new System.EventHandler(this.toolStripLabel1_Click);
			//
			// toolStripLabel2
			//
			this.toolStripLabel2.Name = "toolStripLabel2";
			this.toolStripLabel2.Size = new System.Drawing.Size(44, 22);
			this.toolStripLabel2.Text = "検索(&K)";
			//
			// toolStripComboBox1
			//
			this.toolStripComboBox1.Name = "toolStripComboBox1";
			this.toolStripComboBox1.Size = new System.Drawing.Size(121, 25);
			//
			// toolStripLabel3
			//
			this.toolStripLabel3.Name = "toolStripLabel3";
			this.toolStripLabel3.Size = new System.Drawing.Size(45, 22);
			this.toolStripLabel3.Text = "削除(&D)";
			//
			// toolStrip2
			//
			this.toolStrip2.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.toolStripLabel4,
				this.toolStripLabel5,
				this.toolStripLabel6,
				this.toolStripLabel7});
			this.toolStrip2.Location = new System.Drawing.Point(0, 25);
			this.toolStrip2.Name = "toolStrip2";
			this.toolStrip2.Size = new System.Drawing.Size(428, 25);
			this.toolStrip2.TabIndex = 4;
			this.toolStrip2.Text = "toolStrip2";
			//
			// toolStripLabel4
			//
			this.toolStripLabel4.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold);
			this.toolStripLabel4.Name = "toolStripLabel4";
			this.toolStripLabel4.Size = new System.Drawing.Size(44, 22);
			this.toolStripLabel4.Text = "差出人";
			//
			// toolStripLabel5
			//
			this.toolStripLabel5.Name = "toolStripLabel5";
			this.toolStripLabel5.Size = new System.Drawing.Size(33, 22);
			this.toolStripLabel5.Text = "       ";
			//
			// toolStripLabel6
			//
			this.toolStripLabel6.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold);
			this.toolStripLabel6.Name = "toolStripLabel6";
			this.toolStripLabel6.Size = new System.Drawing.Size(31, 22);
			this.toolStripLabel6.Text = "宛先";
			//
			// toolStripLabel7
			//
			this.toolStripLabel7.Name = "toolStripLabel7";
			this.toolStripLabel7.Size = new System.Drawing.Size(21, 22);
			this.toolStripLabel7.Text = "    ";
			//
			// statusStrip1
			//
			this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.toolStripStatusLabel1});
			this.statusStrip1.Location = new System.Drawing.Point(0, 249);
			this.statusStrip1.Name = "statusStrip1";
			this.statusStrip1.Size = new System.Drawing.Size(428, 22);
			this.statusStrip1.TabIndex = 5;
			this.statusStrip1.Text = "statusStrip1";
			//
			// toolStripStatusLabel1
			//
			this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
			this.toolStripStatusLabel1.Overflow = System.Windows.Forms.ToolStripItemOverflow.Never;
			this.toolStripStatusLabel1.Size = new System.Drawing.Size(382, 17);
			this.toolStripStatusLabel1.Spring = true;
			this.toolStripStatusLabel1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.toolStripStatusLabel1.Click += new System.EventHandler(this.toolStripStatusLabel1_Click);
			//
			// MailView
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(428, 271);
			this.Controls.Add(this.statusStrip1);
			this.Controls.Add(this.toolStrip2);
			this.Controls.Add(this.toolStrip1);
			this.Controls.Add(this.textBox1);
			this.Name = "MailView";
			this.Text = "MailView";
			this.Load += new System.EventHandler(this.MailView_Load);
			this.toolStrip1.ResumeLayout(false);
			this.toolStrip1.PerformLayout();
			this.toolStrip2.ResumeLayout(false);
			this.toolStrip2.PerformLayout();
			this.statusStrip1.ResumeLayout(false);
			this.statusStrip1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
