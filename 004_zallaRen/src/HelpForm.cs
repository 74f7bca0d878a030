/*
 * Shows help pages in an embedded WebBrowser with back, forward and close buttons; back and
 * forward are enabled only when the browser history allows. On Load and on closing, m_pfile's
 * OpenWindowRec and SaveWindowRec are called with the key 'HelpForm', so m_pfile must be set
 * before the form is shown. A left-button press on the small top-right label starts a drag
 * carrying the text 'myuHelp' and shows the help cursor during the drag.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using EvsaVik;

namespace zallaRen
{
	/// <summary>
	/// HelpForm の概要の説明です。
	/// </summary>
	public class HelpForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		public string m_hcmd = "";
		private System.Windows.Forms.Button button3;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button button2;
		private System.Windows.Forms.Button button1;
		public System.Windows.Forms.WebBrowser webBrowser1;
		private System.Windows.Forms.ImageList imageList1;
		public EvsaVik.Profile m_pfile ;
		public HelpForm()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();
		}

		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows フォーム デザイナで生成されたコード
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(HelpForm));
			this.button3 = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.imageList1 = new System.Windows.Forms.ImageList(this.components);
			this.button2 = new System.Windows.Forms.Button();
			this.button1 = new System.Windows.Forms.Button();
			this.webBrowser1 = new System.Windows.Forms.WebBrowser();
			this.SuspendLayout();
			// 
			// button3
			// 
			this.button3.Location = new System.Drawing.Point(118, 1);
			this.button3.Name = "button3";
			this.button3.Size = new System.Drawing.Size(50, 23);
			this.button3.TabIndex = 9;
			this.button3.Text = "閉じる";
			this.button3.UseVisualStyleBackColor = true;
			this.button3.Click += new System.EventHandler(this.button3_Click);
			// 
			// label1
			// 
			this.label1.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
			this.label1.ImageIndex = 0;
			this.label1.ImageList = this.imageList1;
			this.label1.Location = new System.Drawing.Point(437, 3);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(23, 21);
			this.label1.TabIndex = 8;
			this.label1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.label1_MouseDown);
			this.label1.GiveFeedback += new System.Windows.Forms.GiveFeedbackEventHandler(this.label1_GiveFeedback);
			// 
			// imageList1
			// 
			this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
			this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
			this.imageList1.Images.SetKeyName(0, "Question.bmp");
			// 
			// button2
			// 
			this.button2.Enabled = false;
			this.button2.Location = new System.Drawing.Point(56, 1);
			this.button2.Name = "button2";
			this.button2.Size = new System.Drawing.Size(50, 23);
			this.button2.TabIndex = 7;
			this.button2.Text = "進む";
			this.button2.UseVisualStyleBackColor = true;
			this.button2.Click += new System.EventHandler(this.button2_Click);
			// 
			// button1
			// 
			this.button1.Enabled = false;
			this.button1.Location = new System.Drawing.Point(3, 1);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(50, 23);
			this.button1.TabIndex = 6;
			this.button1.Text = "戻る";
			this.button1.UseVisualStyleBackColor = true;
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// webBrowser1
			// 
			this.webBrowser1.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) 
            | AnchorStyles.Left) 
            | AnchorStyles.Right)));
			this.webBrowser1.Location = new System.Drawing.Point(0, 29);
			this.webBrowser1.Margin = new System.Windows.Forms.Padding(2);
			this.webBrowser1.MinimumSize = new System.Drawing.Size(15, 16);
			this.webBrowser1.Name = "webBrowser1";
			this.webBrowser1.Size = new System.Drawing.Size(465, 237);
			this.webBrowser1.TabIndex = 5;
			this.webBrowser1.Navigated += new System.Windows.Forms.WebBrowserNavigatedEventHandler(this.webBrowser1_Navigated);
			// 
			// HelpForm
			// 
			this.AllowDrop = true;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(465, 267);
			this.Controls.Add(this.button3);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.button2);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.webBrowser1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MinimumSize = new System.Drawing.Size(317, 184);
			this.Name = "HelpForm";
			this.Text = "HelpForm";
			this.Load += new System.EventHandler(this.HelpForm_Load);
			this.DragDrop += new System.Windows.Forms.DragEventHandler(this.HelpForm_DragDrop);
			this.DragEnter += new System.Windows.Forms.DragEventHandler(this.HelpForm_DragEnter);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.HelpForm_FormClosing);
			this.ResumeLayout(false);
		}
		#endregion

		private void HelpForm_Load(object sender, System.EventArgs e)
		{
			m_pfile.OpenWindowRec(this,"HelpForm");
		
		}

		private void HelpForm_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
		{
			m_pfile.SaveWindowRec(this,"HelpForm");
		
		}

		private void button1_Click(object sender, System.EventArgs e)
		{
			// Both buttons are refreshed after each move so they match the new history position.
			webBrowser1.GoBack();
			button1.Enabled     = webBrowser1.CanGoBack;
			button2.Enabled = webBrowser1.CanGoForward;
		}

		private void button2_Click(object sender, System.EventArgs e)
		{
			webBrowser1.GoForward();
			button1.Enabled     = webBrowser1.CanGoBack;
			button2.Enabled = webBrowser1.CanGoForward;
		}

		/// <summary>
		/// Any navigation, including links clicked inside the page, refreshes both buttons.
		/// </summary>
		private void webBrowser1_Navigated(object sender, System.Windows.Forms.WebBrowserNavigatedEventArgs e)
		{
			button1.Enabled     = webBrowser1.CanGoBack;
			button2.Enabled = webBrowser1.CanGoForward;
		}

		private void button3_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		private void label1_GiveFeedback(object sender, System.Windows.Forms.GiveFeedbackEventArgs e)
		{
			// Replaces the default drag cursors with the help cursor for the whole drag.
			e.UseDefaultCursors = false;
			Cursor.Current = Cursors.Help; //任意のカーソルを指定できる
		}

		private void HelpForm_DragDrop(object sender, System.Windows.Forms.DragEventArgs e)
		{
		
		}

		private void HelpForm_DragEnter(object sender, System.Windows.Forms.DragEventArgs e)
		{
		
		}

		private void label1_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			// Only a left-button press starts the drag; the drop target decides what to do with
			// the 'myuHelp' text.
			if(e.Button == MouseButtons.Left)
				label1.DoDragDrop("myuHelp", DragDropEffects.All);
		}
	}
}
