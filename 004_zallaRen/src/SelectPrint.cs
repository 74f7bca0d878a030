using System;
using System.Collections;
using System.Windows.Forms;
using EvsaVik;

namespace zallaRen
{
	/// <summary>
	/// SelectPDF's choices for printing the paper gazette, kept in the profile section
	/// "SelectPrint"; PrintingForm.SetPpiPd reads them.
	/// </summary>
	public class SelectPrint : SelectPDF
	{
		public SelectPrint()
		{
			m_sec = "SelectPrint";
			this.Name = "SelectPrint";
			this.Text = "印刷";
			this.comboBox4.Items.RemoveAt(1);
			this.textBox1.Visible = false;
			this.button3.Visible = false;
		}
		/// <summary>
		/// The documents to choose from and the one shown (tn); without one shown, all are chosen.
		/// </summary>
		public void SetMis(ArrayList mis,TreeNode tn)
		{
			m_mis.AddRange(mis);
			comboBox5.SelectedIndex = (tn != null && tn.Tag != null) ? 0 : 1;
			SetSelDocCombo();
		}
	}
}
