/*
 * A user control that displays the name of the last key pressed: PreviewKeyDown stores it in
 * m_char and repaints, and Paint draws it.
 */
namespace SyriRel
{
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;

	public class myuListView : System.Windows.Forms.UserControl
	{
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Starts empty, so nothing is drawn until a key arrives.
		/// </summary>
		public string m_char = "";

		public myuListView()
		{
			InitializeComponent();
		}


		private void myuListView_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
		}

		private void myuListView_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			// The text sits at the fixed point (100,100) in the control's own coordinates.
			g.DrawString(m_char, Font, Brushes.Black, new PointF(100.0F, 100.0F) );
			  
		}

		private void myuListView_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
		}

		private void myuListView_PreviewKeyDown(object sender, System.Windows.Forms.PreviewKeyDownEventArgs e)
		{
			// Concatenation yields the Keys enum name, so pressing A gives "A".
			m_char = "" + e.KeyCode;
			// Repaints at once so Paint shows the new text.
			Refresh();
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// myuListView
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(8.0F, 15.0F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Name = "myuListView";
			this.Size = new System.Drawing.Size(254, 170);
			this.PreviewKeyDown += new System.Windows.Forms.PreviewKeyDownEventHandler(this.myuListView_PreviewKeyDown);
			this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.myuListView_KeyPress);
			this.Paint += new System.Windows.Forms.PaintEventHandler(this.myuListView_Paint);
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.myuListView_KeyDown);
			this.ResumeLayout(false);

		}

		/// <summary> 
		/// Clean up any resources being used.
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
	}
}
