/*
 * Builds a fixed form whose text boxes are public, so the caller can fill and read them.
 */
using System;
using System.Windows.Forms;

namespace EvsaVik
{
	/// <summary>
	/// The window to write a reply in: address, subject and text.
	/// </summary>
	public class MailSend : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		public System.Windows.Forms.TextBox textBox1;
		public System.Windows.Forms.TextBox textBox2;
		/// <summary>
		/// The body box; anchored on all four sides, it alone grows with the window.
		/// </summary>
		public System.Windows.Forms.TextBox textBox3;

		public MailSend()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.textBox2 = new System.Windows.Forms.TextBox();
			this.textBox3 = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			//
			// label1
			//
			this.label1.Location = new System.Drawing.Point(4, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(40, 20);
			this.label1.Text = "宛先";
			//
			// label2
			//
			this.label2.Location = new System.Drawing.Point(4, 33);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(40, 20);
			this.label2.Text = "件名";
			//
			// textBox1
			//
			this.textBox1.Location = new System.Drawing.Point(48, 5);
			this.textBox1.Name = "textBox1";
			this.textBox1.Size = new System.Drawing.Size(376, 19);
			this.textBox1.TabIndex = 0;
			//
			// textBox2
			//
			this.textBox2.Location = new System.Drawing.Point(48, 30);
			this.textBox2.Name = "textBox2";
			this.textBox2.Size = new System.Drawing.Size(376, 19);
			this.textBox2.TabIndex = 1;
			//
			// textBox3
			//
			this.textBox3.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
				| System.Windows.Forms.AnchorStyles.Left)
				| System.Windows.Forms.AnchorStyles.Right)));
			this.textBox3.Location = new System.Drawing.Point(0, 56);
			this.textBox3.Multiline = true;
			this.textBox3.Name = "textBox3";
			this.textBox3.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.textBox3.Size = new System.Drawing.Size(428, 215);
			this.textBox3.TabIndex = 2;
			//
			// MailSend
			//
			this.ClientSize = new System.Drawing.Size(428, 271);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.textBox1);
			this.Controls.Add(this.textBox2);
			this.Controls.Add(this.textBox3);
			this.Name = "MailSend";
			this.Text = "MailSend";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
