/*
 * A one-label form with an OK button; both the button and the user's close hide it rather than
 * dispose it.
 */
using System;
using System.Windows.Forms;

namespace EvsaVik
{
	/// <summary>
	/// A modeless message (label1). Closing only hides it, so it can be shown again.
	/// </summary>
	public class MsgBox : System.Windows.Forms.Form
	{
		public System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button button1;

		public MsgBox()
		{
			InitializeComponent();
		}

		private void button1_Click(object sender, System.EventArgs e)
		{
			this.Hide();
		}

		private void MsgBox_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
		{
			// Closes for other reasons, such as the application exiting or Windows shutting down,
			// still go through.
			if (e.CloseReason == CloseReason.UserClosing) {
				e.Cancel = true;
				this.Hide();
			}
		}

		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.button1 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			//
			// label1
			//
			this.label1.Location = new System.Drawing.Point(12, 12);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(260, 40);
			//
			// button1
			//
			this.button1.Location = new System.Drawing.Point(105, 58);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(75, 23);
			this.button1.TabIndex = 0;
			this.button1.Text = "OK";
			this.button1.Click += new System.EventHandler(this.button1_Click);
			//
			// MsgBox
			//
			this.ClientSize = new System.Drawing.Size(284, 90);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.button1);
			this.Name = "MsgBox";
			this.Text = "メール";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MsgBox_FormClosing);
			this.ResumeLayout(false);
		}
	}
}
