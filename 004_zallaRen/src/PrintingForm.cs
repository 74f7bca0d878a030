/*
 * Prints the chosen documents page by page through PrintDocument's PrintPage callback. SetPpiPd
 * must be called first: it copies SelectPrint's choices into m_ppi and sets the first page.
 * Showing the form starts Print, which raises PrintPage once per sheet; each call fetches one page
 * from the local disc m_cdroms[mi.Id] or, when m_remote is set, from m_remote, draws its text and
 * image items, then advances m_page, m_count and m_ppi.CurDoc. The button only sets
 * m_ppi.Stopping, which PrintPage reads when it decides whether more sheets follow.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;
using EvsaVik;
using static EvsaVik.myuPatDoc;

namespace zallaRen
{
	/// <summary>
	/// Prints the paper gazette pages chosen in SelectPrint on printDocument1 (the default
	/// printer) as LayoutForm lays them out, one page a sheet, with the "Sample" mark while
	/// unlicensed. It prints when shown and closes with OK; the cancel button stops after the
	/// page at work.
	/// </summary>
	public class PrintingForm : System.Windows.Forms.Form
	{
		public Profile m_pfile;
		public PatReki m_pr;
		public zenvatroAppInfo m_ai;
		public PCdrom[] m_cdroms;
		public string m_cdn = "";
		public xdbrtlib.RtObject m_remote;
		public byte[] m_gaiji;
		public byte[] m_gindex;
		public string m_login = "";
		public PrintPageInfo m_ppi = new PrintPageInfo();
		public System.Drawing.Printing.PrintDocument printDocument1;
		private System.Windows.Forms.TextBox textBox1;
		private System.Windows.Forms.Button button1;
		/// <summary>
		/// Page number of CurDoc being printed and the count of pages printed for it; both reset
		/// when PrintPage moves to the next document.
		/// </summary>
		private int m_page = 1;
		private int m_count = 0;

		public PrintingForm()
		{
			InitializeComponent();
		}
		/// <summary>
		/// Takes the choices of sp and its documents (the shown one of tv, or all).
		/// </summary>
		public void SetPpiPd(SelectPrint sp,ListView lv,TreeView tv,int idx)
		{
			m_ppi.PrintStyle = 0;
			m_ppi.PrintType = sp.comboBox3.SelectedIndex;
			m_ppi.Sdo = null;
			// The checked sections are joined with commas and split again, so Sdo holds one code
			// per checked item, e.g. BIJ and CLJ give {"BIJ","CLJ"}.
			if (m_ppi.PrintType == 2){
				string sdo = "";
				for (int i = 0; i < sp.checkedListBox1.CheckedItems.Count; i++){
					sdo += (sdo != "" ? "," : "") + ((CheckSDO)sp.checkedListBox1.CheckedItems[i]).Sdo;
				}
				m_ppi.Sdo = sdo.Split(',');
			}
			m_ppi.StartPage = 1;
			// A front page run prints one page per document; type 3 takes numericUpDown2 pages
			// from page numericUpDown3, e.g. 5 and 2 print pages 5 and 6 of each document.
			m_ppi.PrintPages = m_ppi.PrintType == 1 ? 1 : 999999999;
			if (m_ppi.PrintType == 3){
				m_ppi.StartPage = (int)sp.numericUpDown3.Value;
				m_ppi.PrintPages = (int)sp.numericUpDown2.Value;
			}
			// The list is cleared before SelectPDF.SetMis adds the tree's shown document or all of
			// the dialog's m_mis, as comboBox5 chooses.
			m_ppi.m_mis.Clear();
			sp.SetMis(m_ppi.m_mis,tv);
			m_ppi.CurDoc = 0;
			m_page = m_ppi.StartPage;
		}
		private void PrintingForm_Shown(object sender, System.EventArgs e)
		{
			try{
				// Print returns only after PrintPage reports no more pages; with no documents
				// nothing prints, but the form still closes with OK.
				if (m_ppi.m_mis.Count > 0){
					printDocument1.Print();
				}
				this.DialogResult = DialogResult.OK;
			}
			catch (InvalidPrinterException ex){
				MessageBox.Show(ex.Message);
				this.DialogResult = DialogResult.Cancel;
			}
		}
		private DocPageInfo GetPage(MainInfo mi,int page)
		{
			if (m_remote == null){
				return m_cdroms[mi.Id].GetPageXml(mi,m_ppi.Sdo,page,32,50,18);
			}
			string xml = m_remote.GetPageXml(mi.dvdno,mi.ks,mi.file,m_ppi.Sdo,page,32,50,18);
			// An empty reply from m_remote gives null, which PrintPage treats as the end of that
			// document.
			return xml != "" ? new DocPageInfo(xml) : null;
		}
		private byte[] GetImage(MainInfo mi,DocPageItem xml)
		{
			if (xml.Pcompress == 6){
				return m_remote == null ? m_cdroms[mi.Id].GetRawImageData(mi.ks,mi.file,xml.ID) : m_remote.GetRawImageData(mi.dvdno,mi.ks,mi.file,xml.ID);
			}
			return m_remote == null ? m_cdroms[mi.Id].GetImageData(mi.ks,mi.file,xml.ID) : m_remote.GetImageData(mi.dvdno,mi.ks,mi.file,xml.ID);
		}
		/// <summary>
		/// Lays the page m_page of the document CurDoc out, as LayoutForm.SetLayoutByXml, and
		/// draws it over the sheet's width; then moves on to the next page or document.
		/// </summary>
		private void printDocument1_PrintPage(object sender, PrintPageEventArgs e)
		{
			MainInfo mi = (MainInfo)m_ppi.m_mis[m_ppi.CurDoc];
			textBox1.Text = mi.wpn + " " + m_page;
			// Lets the status text repaint and the stop click be handled while printing holds the
			// UI thread.
			Application.DoEvents();
			DocPageInfo dpi = GetPage(mi,m_page);
			SyriRel.myLayout lay = new SyriRel.myLayout();
			lay.m_fnt = m_pfile.GetProfileString("LayoutPrint","FontName","ＭＳ 明朝");
			lay.m_Sample = m_ai.IsAppInfo();
			if (dpi != null && dpi.Pages.Count > 0){
				DocPageRec pr = (DocPageRec)dpi.Pages[0];
				for (int i = 0; i < pr.Items.Count; i++){
					DocPageItem xml = (DocPageItem)pr.Items[i];
					if (xml.Type == "TXF"){
						lay.m_nodan = pr.Danraku;
						lay.DrawText(xml.Text,xml.X,xml.Y,xml.W,xml.H,xml.FS,xml.FH,0,xml.FH - xml.FS,m_gaiji,m_gindex,-1,false,-1,pr.Sdo);
					}
					else if (xml.Type == "RTI" || xml.Type == "EMI"){
						byte[] b = GetImage(mi,xml);
						if (b != null){
							lay.DrawImage(new MemoryStream(b),xml.PW,xml.PH,xml.X,xml.Y,xml.W,xml.H,-1);
						}
					}
				}
				// The margins shift the origin and the scale maps the layout width lw onto the
				// sheet, e.g. a page width of 827 hundredths of an inch over lw 2100 gives about
				// 0.39.
				e.Graphics.TranslateTransform(m_ppi.LeftMargin,m_ppi.TopMargin);
				lay.DrawPage(e.Graphics,e.PageBounds.Width / m_ppi.lw);
			}
			m_page++;
			m_count++;
			// A document ends when its page could not be fetched, its last page is passed, or
			// PrintPages pages are done; the next document starts again at StartPage.
			if (dpi == null || m_page > dpi.TotalPage || m_count >= m_ppi.PrintPages){
				m_ppi.CurDoc++;
				m_page = m_ppi.StartPage;
				m_count = 0;
			}
			// More sheets follow only while a document remains and no stop has been asked for.
			e.HasMorePages = m_ppi.CurDoc < m_ppi.m_mis.Count && !m_ppi.Stopping;
		}
		private void button1_Click(object sender, System.EventArgs e)
		{
			m_ppi.Stopping = true;
		}
		private void InitializeComponent()
		{
			this.printDocument1 = new System.Drawing.Printing.PrintDocument();
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.button1 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			this.printDocument1.PrintPage += new System.Drawing.Printing.PrintPageEventHandler(this.printDocument1_PrintPage);
			this.textBox1.Location = new System.Drawing.Point(8, 8);
			this.textBox1.ReadOnly = true;
			this.textBox1.Size = new System.Drawing.Size(232, 19);
			this.button1.Location = new System.Drawing.Point(86, 37);
			this.button1.Size = new System.Drawing.Size(70, 23);
			this.button1.Text = "印刷中止";
			this.button1.Click += new System.EventHandler(this.button1_Click);
			this.ClientSize = new System.Drawing.Size(248, 67);
			this.ControlBox = false;
			this.Controls.Add(this.textBox1);
			this.Controls.Add(this.button1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "PrintingForm";
			this.Text = "印刷中";
			this.Shown += new System.EventHandler(this.PrintingForm_Shown);
			this.ResumeLayout(false);
		}
	}
}
