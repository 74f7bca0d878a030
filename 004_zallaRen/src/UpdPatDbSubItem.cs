/*
 * Dialog for choosing a host and port, checking that an XdbServer connection opens with them, and
 * keeping the typed hosts in the profile under NetWork/InputSubPort. The caller sets m_pfile
 * before showing it and afterwards reads comboBox1, numericUpDown1 and m_clear. OK stays disabled
 * until the connection check succeeds, and any later change to the host or port disables it again.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using xdbrtlib;

using EvsaVik;

namespace zallaRen
{
	/// <summary>
	/// UpdPatDbSubItem の概要の説明です。
	/// </summary>
	public class UpdPatDbSubItem : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Button button2;
		private System.Windows.Forms.Label label1;
		public System.Windows.Forms.ComboBox comboBox1;
		private System.Windows.Forms.Label label2;
		public System.Windows.Forms.NumericUpDown numericUpDown1;
		private System.Windows.Forms.Button button3;
		private System.Windows.Forms.Button button4;

		/// <summary>
		/// Used by Load and FormClosing without a null check, so it must be assigned before the
		/// form is shown.
		/// </summary>
		public Profile		m_pfile;
		//設定クリアフラグ
		public int			m_clear = 0;

		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows フォーム デザイナ サポート コード
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UpdPatDbSubItem));
			this.button1 = new System.Windows.Forms.Button();
			this.button2 = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.comboBox1 = new System.Windows.Forms.ComboBox();
			this.label2 = new System.Windows.Forms.Label();
			this.numericUpDown1 = new System.Windows.Forms.NumericUpDown();
			this.button3 = new System.Windows.Forms.Button();
			this.button4 = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.numericUpDown1)).BeginInit();
			this.SuspendLayout();
			// 
			// button1
			// 
			this.button1.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.button1.Enabled = false;
			this.button1.Location = new System.Drawing.Point(16, 77);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(75, 23);
			this.button1.TabIndex = 0;
			this.button1.Text = "OK";
			this.button1.UseVisualStyleBackColor = true;
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// button2
			// 
			this.button2.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.button2.Location = new System.Drawing.Point(97, 77);
			this.button2.Name = "button2";
			this.button2.Size = new System.Drawing.Size(75, 23);
			this.button2.TabIndex = 1;
			this.button2.Text = "Cancel";
			this.button2.UseVisualStyleBackColor = true;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(12, 11);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(38, 12);
			this.label1.TabIndex = 2;
			this.label1.Text = "ホスト：";
			// 
			// comboBox1
			// 
			this.comboBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.comboBox1.FormattingEnabled = true;
			this.comboBox1.Location = new System.Drawing.Point(57, 8);
			this.comboBox1.Name = "comboBox1";
			this.comboBox1.Size = new System.Drawing.Size(215, 20);
			this.comboBox1.TabIndex = 3;
			this.comboBox1.SelectedIndexChanged += new System.EventHandler(this.comboBox1_SelectedIndexChanged);
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(11, 44);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(39, 12);
			this.label2.TabIndex = 4;
			this.label2.Text = "ポート：";
			// 
			// numericUpDown1
			// 
			this.numericUpDown1.Location = new System.Drawing.Point(57, 40);
			this.numericUpDown1.Maximum = new decimal(new int[] {
            60000,
            0,
            0,
            0});
			this.numericUpDown1.Minimum = new decimal(new int[] {
            100,
            0,
            0,
            0});
			this.numericUpDown1.Name = "numericUpDown1";
			this.numericUpDown1.Size = new System.Drawing.Size(82, 19);
			this.numericUpDown1.TabIndex = 5;
			this.numericUpDown1.Value = new decimal(new int[] {
            100,
            0,
            0,
            0});
			this.numericUpDown1.ValueChanged += new System.EventHandler(this.numericUpDown1_ValueChanged);
			this.numericUpDown1.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.numericUpDown1_KeyPress);
			// 
			// button3
			// 
			this.button3.Location = new System.Drawing.Point(145, 40);
			this.button3.Name = "button3";
			this.button3.Size = new System.Drawing.Size(85, 23);
			this.button3.TabIndex = 6;
			this.button3.Text = "接続チェック";
			this.button3.UseVisualStyleBackColor = true;
			this.button3.Click += new System.EventHandler(this.button3_Click);
			// 
			// button4
			// 
			this.button4.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.button4.Location = new System.Drawing.Point(185, 77);
			this.button4.Name = "button4";
			this.button4.Size = new System.Drawing.Size(97, 23);
			this.button4.TabIndex = 7;
			this.button4.Text = "設定クリア";
			this.button4.UseVisualStyleBackColor = true;
			this.button4.Click += new System.EventHandler(this.button4_Click);
			// 
			// UpdPatDbSubItem
			// 
			this.AcceptButton = this.button1;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.button2;
			this.ClientSize = new System.Drawing.Size(295, 111);
			this.Controls.Add(this.button4);
			this.Controls.Add(this.button3);
			this.Controls.Add(this.numericUpDown1);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.comboBox1);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.button2);
			this.Controls.Add(this.button1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MinimumSize = new System.Drawing.Size(303, 138);
			this.Name = "UpdPatDbSubItem";
			this.Text = "UpdPatDbSubItem";
			this.Load += new System.EventHandler(this.UpdPatDbSubItem_Load);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.UpdPatDbSubItem_FormClosing);
			((System.ComponentModel.ISupportInitialize)(this.numericUpDown1)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		public UpdPatDbSubItem()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();
		}

		private void UpdPatDbSubItem_Load(object sender, System.EventArgs e)
		{
			m_pfile.OpenWindowRec(this,"UpdPatDbSubItem");

			//入力SUBportの情報登録
			comboBox1.Items.Add("localhost");
			// The stored value is comma separated, and "localhost" is always item 0 without being
			// stored.
			string s1 = m_pfile.GetProfileString("NetWork","InputSubPort","");
			if( s1 != "" )
			{
				string [] s2 = s1.Split(',');
				for( int i = 0; i < s2.Length; i++ )
				{
					comboBox1.Items.Add(s2[i]);
				}
			}
		}

		private void UpdPatDbSubItem_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
		{
			m_pfile.SaveWindowRec(this,"UpdPatDbSubItem");
		}

		public bool TestSubPort()
		{
			XdbServer xserver = new XdbServer();

			// The port is sent as the decimal's text, from 100 to 60000.
			if( xserver.Open(this.comboBox1.Text,this.numericUpDown1.Value.ToString()) )
			{
				xserver.Close();
				return true;
			}

			return false;
		}

		private void button3_Click(object sender, System.EventArgs e)
		{
			if(!TestSubPort())
			{
				MessageBox.Show("接続に失敗しました。");
				button1.Enabled = false;
				return;
			}
			button1.Enabled = true;
		}

		//入力SUBportの情報を保存する。
		public void InputSubPort()
		{
			string ss = "";
			if( comboBox1.Items.IndexOf(comboBox1.Text) < 0 )
				comboBox1.Items.Add(comboBox1.Text);
			// Starting at 1 skips "localhost": with items localhost and hostA, typing hostB saves
			// "hostA,hostB", and with only localhost it writes null.
			for( int i = 1; i < comboBox1.Items.Count; i++ )
			{
				if( ss != "" )
					ss += ",";
				ss += (string)comboBox1.Items[i];
			}

			if( ss != "" )
				m_pfile.WriteProfileString("NetWork","InputSubPort",ss);
			else
				m_pfile.WriteProfileString("NetWork","InputSubPort",null);
		}

		private void button1_Click(object sender, System.EventArgs e)
		{
			InputSubPort();
		}

		/// <summary>
		/// Choosing another host makes the earlier check no longer apply.
		/// </summary>
		private void comboBox1_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			button1.Enabled = false;
		}

		private void numericUpDown1_ValueChanged(object sender, System.EventArgs e)
		{
			button1.Enabled = false;
		}

		/// <summary>
		/// Typed digits may not raise ValueChanged until the control validates, so a key press also
		/// disables OK.
		/// </summary>
		private void numericUpDown1_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			button1.Enabled = false;
		}

		private void button4_Click(object sender, System.EventArgs e)
		{
			m_clear = 1;
		}

	}
}
