/*
 * Runs a cancellable PDF export on a background worker while a small dialog shows which document
 * or page is being written. The worker walks the MainInfo list in m_ppi and advances CurDoc. For
 * each document it either saves ready-made PDF bytes, adds a page to one shared PdfFile, or lays
 * out abstract sheets through SyriRel.myLayout and renders them into a MakePdf. Document data
 * comes from the XdbServer objects named by m_idx, a remote RtObject, or the local m_cdroms array.
 * m_ppi is shared between the UI thread and the worker. The stop button and the loop coordinate
 * through its Stopping flag under a lock, and progress text is updated through Invoke.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using EvsaVik;
using xdbrtlib;

namespace zallaRen
{
	public class OutPdfForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Local sources, indexed by MainInfo.Id or SyourokuDoc.Id. They are used when m_remote is
		/// null; in the layout and whole-PDF paths m_idx must also be null.
		/// </summary>
		public PCdrom[] m_cdroms;
		public XdbServer m_xserver;
		public Profile m_pfile;
		public zenvatroAppInfo m_ai;
		/// <summary>
		/// When non-null, m_idx selects the XdbServer source, and m_idx[Id] names the object passed
		/// to GetMyObject. In the layout and whole-PDF paths it takes precedence over m_remote and
		/// m_cdroms.
		/// </summary>
		public String[] m_idx;
		public RtObject m_remote;

		/// <summary>
		/// The two arrays returned by GetGaiji, elements [0] and [1]. They are passed to every
		/// layout text call and cached together with m_curdvdno.
		/// </summary>
		public byte[] m_gaiji;
		public byte[] m_gindex;

		/// <summary>
		/// State shared with the worker thread: style and type, the document list, CurDoc and
		/// CurPage progress, the output directory and the stop flags.
		/// </summary>
		public PrintPageInfo m_ppi = new PrintPageInfo();
		/// <summary>
		/// Passed to myuPatDoc.CreatePdf when the shared PdfFile is created.
		/// </summary>
		public int m_pver = -1;

		/// <summary>
		/// The starting value of -1 makes the first document always load its gaiji. SetLayoutByXml
		/// then reloads only when a document's dvdno differs from this value.
		/// </summary>
		public int m_curdvdno = -1;
		public String m_curtdir = "";
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.TextBox textBox2;
		private System.Windows.Forms.TextBox textBox1;
		private System.Windows.Forms.Label label1;
		private System.ComponentModel.BackgroundWorker backgroundWorker1;

		public OutPdfForm()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();
		}
	
		/// <summary>
		/// The worker calls this through Invoke so the text boxes change on the UI thread.
		/// PrintStyle -1 marks the final file-writing phase and shows page progress: CurPage 4 of
		/// 12 shows "5/12". Otherwise it shows the current document's wpn and a 1-based counter:
		/// CurDoc 2 of 5 shows "3/5". Once CurDoc reaches the count, the boxes keep their last
		/// text.
		/// </summary>
		public void  PrintInfo()
		{
			if (m_ppi.PrintStyle == -1)
			{
				// pdf作り中
				textBox1.Text = "Pdfファイル作成中";
				textBox2.Text = (m_ppi.CurPage + 1) + "/" + m_ppi.PrintPages;
				return ;
			}
			if (m_ppi.CurDoc < m_ppi.m_mis.Count)
			{
				MainInfo mi = (MainInfo) m_ppi.m_mis[m_ppi.CurDoc];
				textBox1.Text = mi.wpn;
				textBox2.Text = (m_ppi.CurDoc + 1) + "/" + m_ppi.m_mis.Count;
			}
		}

		/// <summary>
		/// This handler is wired to the Shown event, not Load. Only print style 0 gets a title
		/// suffix, built from PrintType; styles 1 to 3 keep the existing Text. CurDoc is reset
		/// before the worker starts because the worker reads it on its first pass.
		/// </summary>
		private void OutPdfForm_Load(System.Object sender, System.EventArgs e)
		{
			switch (m_ppi.PrintStyle)
			{
				
				case 0:  Text = "紙公報 "; 
					switch (m_ppi.PrintType)
					{
						
						case 0: Text += "全ページ出力"; 
							break;
						
						case 1: Text += "フロントページ出力"; 
							break;
						
						case 2: Text += "書誌選択"; 
							break;
						
						case 3:  Text += "ページ範囲指定"; 
							break;
						}
					break;
				
				case 1: 
					break;
				
				case 2: 
					break;
				
				case 3: 
					break;
				}

			m_ppi.CurDoc = 0;
			backgroundWorker1.RunWorkerAsync();
		}

		/// <summary>
		/// Joins the Sdo of every checked CheckSDO with commas and then splits the string again,
		/// giving one element per checked item in check order. With nothing checked the joined
		/// string is "", so the result is a one-element array holding an empty string, not null.
		/// </summary>
		public String[] GetSdoByCheckedList(CheckedListBox cLB)
		{
			String[] sdos = null;
			String sdo = "";
			for (int i = 0; i < cLB.CheckedItems.Count; i++)
			{
				CheckSDO cSdo = (CheckSDO) cLB.CheckedItems[i];
				if (sdo != "")
				{
					sdo += ",";
				}
				sdo += cSdo.Sdo;
			}
			
			if (sdo != null)
			{
				
				sdos = sdo.Split(',');
			}
			
			return sdos;
		}
		/// <summary>
		/// A selection list is stored only for style 0 with type 2 and for style 3 with type 1.
		/// Every other combination sets Sdo to null.
		/// </summary>
		public void  SetSDO(PrintPageInfo ppi, CheckedListBox cLB)
		{
			if (ppi.PrintStyle == 0)
			{
				if (ppi.PrintType == 2)
				{
					ppi.Sdo = GetSdoByCheckedList(cLB);
				}
				else
				{
					ppi.Sdo = null;
				}
			}
			else if (ppi.PrintStyle == 3)
			{
				if (ppi.PrintType == 1)
				{
					ppi.Sdo = GetSdoByCheckedList(cLB);
				}
				else
				{
					ppi.Sdo = null;
				}
			}
			else
			{
				ppi.Sdo = null;
			}
		}

		/// <summary>
		/// True when any item in the layout settings is marked expand.
		/// </summary>
		public Boolean ExsitExpand()
		{
			for (int i = 0; i < m_ppi.m_sInfo.m_items.Count; i++)
			{
				SyourokuInfo.SyourokuItem ei = (SyourokuInfo.SyourokuItem) m_ppi.m_sInfo.m_items[i];
				if (ei.expand)
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Returns false only when m_div is 1, an item expands and PrintPages is above 1. In that
		/// case the worker gives each document its own output file. When it returns true, documents
		/// share sheets and go into one combined file.
		/// </summary>
		public Boolean LayOneDocument()
		{
			if (m_ppi.m_sInfo.m_div == 1 && ExsitExpand() && m_ppi.PrintPages > 1)
			{
				return false;
			}
			else
			{
				return true;
			}
		}
		/// <summary>
		/// Builds the layout for one sheet, stacking documents vertically: document k is shifted
		/// down by k * m_LayHeight. For example, with m_LayHeight 900 the second document (k 1)
		/// gets its box at y 150 + 900 = 1050, and its expanding content is bounded at 150 + 2 *
		/// 900 = 1950. MakePageLayout runs last so it sees every added item.
		/// </summary>
		public void  SetLayoutByXml(SyriRel.myLayout myLayout1, SyourokuInfo sInfo)
		{
			myLayout1.ClearData();
			myLayout1.m_fnt = m_pfile.GetProfileString("SLayoutPrint","FontName","ＭＳ 明朝");

			for (int k = 0; k < sInfo.m_mis.Count; k++)
			{
				SyourokuInfo.SyourokuDoc di = (SyourokuInfo.SyourokuDoc) sInfo.m_mis[k];
				if (m_idx != null)
				{
					// Gaiji and the data directory are fetched once per disc, not per document.
					// The cached tables are reused while consecutive documents share a dvdno.
					if (m_curdvdno != di.dvdno)
					{
						RtObject rtr = m_xserver.GetMyObject(m_idx[di.Id],"cdinfo");
						String[][] pathinfo = rtr.GetPathInfo(m_idx[di.Id],"cdinfo",null, 0);
						String[] data = rtr.GetDataByNo(m_idx[di.Id],"cdinfo",pathinfo,di.dvdno);
						if (data != null)
						{
							// Element 9 of the cdinfo record is kept as m_curtdir for the "Images"
							// lookups below. It is also the key passed to GetGaiji.
							m_curtdir = data[9];
							byte[][] ga = null;
							ga = rtr.GetGaiji(data[9]);
							m_gaiji = ga[0];
							m_gindex = ga[1];
							// m_curdvdno changes only when a record was found. A missing record
							// therefore leaves the previous tables in place, and the lookup is
							// tried again for the next document.
							m_curdvdno = di.dvdno;
						}
					}
				}
				else
				{
					// With m_cdroms as the source no gaiji is loaded here, so m_gaiji and m_gindex
					// keep whatever they already held.
					if (m_remote != null)
					{
						if (m_curdvdno != di.dvdno)
						{
							byte[][] ga = null;
							ga = m_remote.GetGaiji(di.dvdno);
							m_gaiji = ga[0];
							m_gindex = ga[1];
							m_curdvdno = di.dvdno;
						}
					}
				}
				
				if (sInfo.m_drawbox)
				{
					myLayout1.DrawBox(100, 150 + k * m_ppi.m_sInfo.m_LayHeight, 1900, m_ppi.m_sInfo.m_LayHeight);
				}
				for (int i = 0; i < di.m_items.Count; i++)
				{
					SyourokuInfo.SyourokuItem ei = (SyourokuInfo.SyourokuItem) di.m_items[i];
					
					if (ei.type == "Image")
					{
						SyriRel.myLayout.SubDocInfo ssi = new SyriRel.myLayout.SubDocInfo();
						ssi.Id = di.Id;
						ssi.ks = di.ks;
						ssi.file = di.file;
						myLayout1.SLayImage(ssi,  ei.x, ei.y + k * m_ppi.m_sInfo.m_LayHeight, ei.w, ei.h, ei.Pw, ei.Ph, ei.fs, ei.fs + ei.gkan, ei.gkan, ei.ID, myLayout1.m_fnt, ei.m_id);
					}
					else if (ei.type == "Images")
					{
						// The image group list comes back as XML. Only a /top/ImageInfos node is
						// laid out; an empty reply or a missing node adds nothing.
						String xml = "";
						if (m_idx != null)
						{
							RtObject rtr = m_xserver.GetMyObject(m_idx[di.Id],"main");
							xml = rtr.GetDrjImageNos(m_curtdir, di.ks, di.file);
						}
						else
						{
							if (m_remote == null)
							{
								xml = m_cdroms[di.Id].GetDrjImageNos(di.ks, di.file);
							}
							else
							{
								xml = m_remote.GetDrjImageNos(di.dvdno, di.ks, di.file);
							}
						}
						if (xml != "")
						{
							XmlDocument doc = new XmlDocument();
							doc.LoadXml(xml);
							XmlNode node1 = doc.SelectSingleNode("/top/ImageInfos");
							if (node1 != null)
							{
								SyriRel.myLayout.SubDocInfo ssi = new SyriRel.myLayout.SubDocInfo();
								ssi.Id = di.Id;
								ssi.ks = di.ks;
								ssi.file = di.file;
								myLayout1.SLayImage(node1, ssi, ei.x, ei.y + k * m_ppi.m_sInfo.m_LayHeight, ei.w, ei.h, ei.cols, ei.rows, ei.fs, ei.fs + ei.gkan, 0, ei.gkan, 0, true,-1, myLayout1.m_fnt, ei.m_id, ei.exby, ei.expand, ei.wexpand, 150 + (k+1) * m_ppi.m_sInfo.m_LayHeight);
							}
						}
					}
					else
					{
						// Single-line text uses h as both font size and line height. Multi-line
						// text uses fs with a line pitch of fs + gkan and may expand down to the
						// end of its own document slot.
						if (!ei.multline)
						{
							myLayout1.SLayText(ei.Text,ei.x,  ei.y + k * m_ppi.m_sInfo.m_LayHeight, ei.w, ei.h, ei.h, ei.h, 0, 0, m_gaiji, m_gindex, 0,true,-1, myLayout1.m_fnt, ei.m_id, ei.exby);
						}
						else
						{
							myLayout1.SLayText(ei.Text,ei.x,  ei.y + k * m_ppi.m_sInfo.m_LayHeight, ei.w, ei.h, ei.fs, ei.fs + ei.gkan, 0, ei.gkan, m_gaiji, m_gindex, 0, true,-1, myLayout1.m_fnt, ei.m_id, ei.exby, ei.expand, ei.wexpand, 150 + (k+1) * m_ppi.m_sInfo.m_LayHeight);
						}
					}
				}
			}
			myLayout1.MakePageLayout();
		}
		public void  SetPdfLayout(MakePdf mpdf, SyourokuInfo sInfo, byte[] gaiji, byte[] gindex)
		{
		}
		/// <summary>
		/// Lays out one sheet on a 2100 by 2970 grid and renders its pages into mpdf. When
		/// LayOneDocument is false, the current document is added without advancing CurDoc, because
		/// the worker advances it after saving; CurPage then counts sheets. Otherwise up to m_div
		/// documents are taken and CurDoc moves past each one. For example, m_div 3 with CurDoc 5
		/// of 6 documents takes only document 5 and leaves CurDoc at 6.
		/// </summary>
		public void  SLayoutPdf(MakePdf mpdf)
		{
			SyriRel.myLayout myLayout1 = new SyriRel.myLayout();
			
			m_ppi.lw = 2100;
			m_ppi.lh = 2970;
			myLayout1.SetLayout((int) m_ppi.lw, (int) m_ppi.lh, 1);
			myLayout1.TopMargin = m_ppi.TopMargin;
			myLayout1.LeftMargin = m_ppi.LeftMargin;
			myLayout1.m_cval = 1;
			// Cleared so that only the documents taken in this call are laid out.
			m_ppi.m_sInfo.m_mis.Clear();
			if (!LayOneDocument())
			{
				for (int i = 0; i < m_ppi.m_sInfo.m_div; i++)
				{
					if (m_ppi.CurDoc < m_ppi.m_mis.Count)
					{
						MainInfo mi = (MainInfo) m_ppi.m_mis[m_ppi.CurDoc];
						m_ppi.m_sInfo.SetMi(mi);
					}
				}
				if (m_ppi.m_sInfo.m_mis.Count > 0)
				{
					// LayOneDocument returning false implies m_div is 1, so the list holds at most
					// one document here.
					if (m_ppi.m_sInfo.m_mis.Count == 1)
					{
						SyourokuInfo.SyourokuDoc di = (SyourokuInfo.SyourokuDoc) m_ppi.m_sInfo.m_mis[0];
						String layxml = "";
						if (m_idx != null)
						{
							
							RtObject rtr = m_xserver.GetMyObject(m_idx[di.Id],"main");
							// The layout XML is requested with the m_sInfo settings passed as a
							// string. An empty reply leaves the layout empty.
							layxml = rtr.GetLayXml(m_idx[di.Id],m_ppi.m_sInfo.ToString());
							if ( layxml != "")
							{
								SyourokuInfo sInfo = new SyourokuInfo(layxml);
								SetLayoutByXml(myLayout1,sInfo);
							}
						}
						else
						{
							if (m_remote == null)
							{
								SyourokuInfo sInfo = m_cdroms[di.Id].GetSyourokuInfo(m_ppi.m_sInfo);
								SetLayoutByXml(myLayout1,sInfo);

							}
							else
							{
								layxml = m_remote.GetLayXml(m_ppi.m_sInfo.ToString());
								
								if ( layxml != "")
								{
									SyourokuInfo sInfo = new SyourokuInfo(layxml);
									SetLayoutByXml(myLayout1,sInfo);
								}
							}
						}
					}
					// Progress is refreshed before rendering, and each laid-out page becomes one
					// PDF page.
					Invoke(new PrintInfoDelegate(PrintInfo));
					for (int j = 0; j < myLayout1.Pages.Count; j++)
					{
						SetPdfPage(mpdf, (SyriRel.myLayout.myLayoutPage) myLayout1.Pages[j]);
					}
					m_ppi.CurPage++;
				}
			}
			else
			{
				for (int i = 0; i < m_ppi.m_sInfo.m_div; i++)
				{
					if (m_ppi.CurDoc < m_ppi.m_mis.Count)
					{
						MainInfo mi = (MainInfo) m_ppi.m_mis[m_ppi.CurDoc];
						m_ppi.m_sInfo.SetMi(mi);
						m_ppi.CurDoc ++;
					}
				}
				if (m_ppi.m_sInfo.m_mis.Count > 0)
				{
					// Each document fetches its layout settings from its own source, using the
					// same precedence as the branch above.
					for (int ii = 0; ii < m_ppi.m_sInfo.m_mis.Count; ii++)
					{
						SyourokuInfo.SyourokuDoc di = (SyourokuInfo.SyourokuDoc) m_ppi.m_sInfo.m_mis[ii];
						String layxml = "";
						if (m_idx != null)
						{
							
							RtObject rtr = m_xserver.GetMyObject(m_idx[di.Id],"main");
							layxml = rtr.GetLayXml(m_idx[di.Id],m_ppi.m_sInfo.ToString());
							if ( layxml != "")
							{
								SyourokuInfo sInfo = new SyourokuInfo(layxml);
								SetLayoutByXml(myLayout1,sInfo);
							}
						}
						else
						{
							if (m_remote == null)
							{
								SyourokuInfo sInfo = m_cdroms[di.Id].GetSyourokuInfo(m_ppi.m_sInfo);
								SetLayoutByXml(myLayout1,sInfo);
							}
							else
							{
								layxml = m_remote.GetLayXml(m_ppi.m_sInfo.ToString());
								
								if ( layxml != "")
								{
									SyourokuInfo sInfo = new SyourokuInfo(layxml);
									SetLayoutByXml(myLayout1,sInfo);
								}
							}
						}
					}
					Invoke(new PrintInfoDelegate(PrintInfo));
					for (int j = 0; j < myLayout1.Pages.Count; j++)
					{
						SetPdfPage(mpdf, (SyriRel.myLayout.myLayoutPage) myLayout1.Pages[j]);
					}
				}
			}
		}
		/// <summary>
		/// Runs on the worker thread. Each pass checks Stopping under the same lock the stop button
		/// uses and returns at once when it is set, which also skips writing the combined files
		/// after the loop. Stopped is set once CurDoc reaches the document count. Invoke blocks
		/// until the UI thread has run PrintInfo.
		/// </summary>
		private void  backgroundWorker1_DoWork(System.Object sender, System.ComponentModel.DoWorkEventArgs e)
		{
			StringUtil su = new StringUtil();

			PdfFile pdf = null;
			MakePdf mpdf = null;
			int font = -1;
			while (!m_ppi.Stopped)
			{
				lock (m_ppi)
				{
					if (m_ppi.Stopping )
					{
						return ;
					}
				}
                
				Invoke(new PrintInfoDelegate(PrintInfo));

				if (m_ppi.PrintStyle == 0)
				{
					// Type 1 adds each document's page to one PdfFile, created on first use. The
					// file itself is written after the loop.
					if (m_ppi.PrintType == 1)
					{
						if (pdf == null)
						{
							String fontname = m_pfile.GetProfileString("LayoutPrint","FontName","ＭＳ 明朝");
							myuPatDoc mydoc = new myuPatDoc();
							pdf = mydoc.CreatePdf(m_pver);

							// Compares against the default font name; any other configured name
							// selects the second font.
							if (fontname == "ＭＳ 明朝")
							{
								font = pdf.CreatePdfFont("Ryumin-Light", 0, "EUC-H");
							}
							else
							{
								font = pdf.CreatePdfFont("GothicBBB-Medium", 0, "EUC-H");
							}

						}
						MainInfo mi = (MainInfo) m_ppi.m_mis[m_ppi.CurDoc];
						int pver = -1;
						int orgpver = -1;
						myuPatDoc.DocPageInfo dpi = null;
						// The remote returns the page description as XML, and its Pver and OrgPver
						// replace the disc values.
						if (m_remote == null)
						{
							pver = m_cdroms[mi.Id].m_pver;
							orgpver = m_cdroms[mi.Id].m_orgpver;
							dpi = m_cdroms[mi.Id].GetPageXml(mi, null, 1, 36, 50, 12);
						}
						else
						{
							String xmlstr = m_remote.GetPageXml(mi.dvdno, mi.ks, mi.file, null, 1, 36, 50, 12);
							dpi = new myuPatDoc.DocPageInfo(xmlstr);
							pver = dpi.Pver;
							orgpver = dpi.OrgPver;

						}

						if (dpi != null)
						{
							AddPage(pdf, dpi, mi, font, 32, 50, 18, pver, orgpver );
						}
					}
					else
					{
						// Other types fetch a complete PDF for each document and save it as
						// OutDn\wpn.pdf. Any '/' in wpn becomes '-', since '/' would act as a path
						// separator.
						String fontname = m_pfile.GetProfileString("LayoutPrint","FontName","ＭＳ 明朝");

						// 読取紙公紙

						MainInfo mi = (MainInfo) m_ppi.m_mis[m_ppi.CurDoc];

						byte[] pdfData = null;

						if (m_idx != null)
						{
							RtObject rtr = m_xserver.GetMyObject(m_idx[mi.Id],"main");
							pdfData = rtr.GetPdfData(m_idx[mi.Id], mi.dvdno, mi.ks, mi.file,m_ppi.Sdo,m_ppi.PrintPages);
						}
						else
						{
							if (m_remote == null)
							{
								pdfData = m_cdroms[mi.Id].GetPdfData(mi, m_ppi.Sdo, m_ppi.PrintPages, fontname, m_ai.IsAppInfo());
							}
							else
							{
								pdfData = m_remote.GetPdfData(mi.dvdno, mi.ks, mi.file, m_ppi.Sdo, m_ppi.PrintPages);
							}
						}

						if (pdfData != null)
						{
							int opened = 0;
							opened = 0;
							// A failed write asks the user whether to retry. Answering No moves on
							// to the next document without a file.
							while (opened == 0)
							{
								try 
								{
									String fn = m_ppi.OutDn + "\\" + mi.wpn.Replace('/', '-') + ".pdf";
									FileStream fs = new FileStream(fn,FileMode.Create,FileAccess.ReadWrite);
									fs.Write(pdfData,0,pdfData.Length);
									fs.Close();
									opened = 1;
								}
								catch
								{
									if (MessageBox.Show("書き込みに失敗しました。再試行しますか？","確認",MessageBoxButtons.YesNo) != DialogResult.Yes)
									{
										opened = 1;
									}
								}
							}
						}
					}
					// For style 0, CurDoc advances once per pass, whichever type ran.
					m_ppi.CurDoc ++;
				}
				else if (m_ppi.PrintStyle == 1)
				{
					// When LayOneDocument is false, each document gets its own MakePdf. It is
					// saved under the document's wpn right away and dropped, so mpdf is null after
					// the loop.
					if (!LayOneDocument())
					{
						String fontname = m_pfile.GetProfileString("SLayoutPrint","FontName","ＭＳ 明朝");

						mpdf = new MakePdf();
						mpdf.Open(fontname);
						SLayoutPdf(mpdf);
						MainInfo mi = (MainInfo) m_ppi.m_mis[m_ppi.CurDoc];
						MakingPdf(mpdf, m_ppi.OutDn +"\\" + mi.wpn.Replace('/', '-') +".pdf");
						mpdf = null;
						m_ppi.CurDoc ++;
					}
					else
					{
						// All documents share one combined MakePdf. It is written under a dated
						// name after the loop ends. Each pass lays out the next sheet of documents.
						if (mpdf == null)
						{
							String fontname = m_pfile.GetProfileString("SLayoutPrint","FontName","ＭＳ 明朝");
							mpdf = new MakePdf();

							mpdf.Open(fontname);
						}
						// SLayoutPdf advances CurDoc itself in this case.
						SLayoutPdf(mpdf);
					}
				}

				if (m_ppi.CurDoc >= m_ppi.m_mis.Count)
				{
					m_ppi.Stopped = true;
				}
			}
			if (mpdf != null)
			{
				// The combined layout output is named with the string returned by
				// GetDateString(11).
				MakingPdf(mpdf, m_ppi.OutDn +"\\抄録-" + su.GetDateString(11) +".pdf");
			}
			if (pdf != null)
			{
				// Setting style -1 switches PrintInfo to page progress while the shared PdfFile is
				// written. PrintPages and CurPage are reused as the object counter.
				m_ppi.PrintStyle = -1;
				String pdfName = m_ppi.OutDn +"\\紙公報-" + su.GetDateString(11) +".pdf";
				PdfFile.makePdfInfo info = pdf.makeBeginPDF(pdfName);
				if (info != null)
				{
					if (pdf.m_obj != null)
					{
						IEnumerator ee = pdf.m_obj.GetEnumerator();
						m_ppi.PrintPages = pdf.m_obj.Count;
						m_ppi.CurPage = 0;
						while (ee.MoveNext() == true)
						{
							Invoke(new PrintInfoDelegate(PrintInfo));
							PdfObj po = (PdfObj) ee.Current;
							pdf.makeObjPdf(info, po);
							m_ppi.CurPage ++;
						}
					}
					pdf.makeEndPDF(info);
				}
				
			}
		}

		/// <summary>
		/// Page 1 gets no header and its body starts at y 1700. Later pages get "(page)" near the
		/// middle, the document number at the top right, and a body starting at y 300. When pver is
		/// 0, ks is not "t" and fsdo is neither DRJ nor OFJ, paired numbers page*2-3 and page*2-2
		/// are added left and right; page 3 prints 3 and 4. AddPage passes pver -1, so that pair is
		/// not drawn from there.
		/// </summary>
		public void PrintHeader(StringUtil su, PdfFile pdf, String ks, String pndocnumber, int page, int font, int fs, int fh, int pver)
		{
			if (page > 1)
			{
				String text = "";
				byte[] btext = null;
				// ヘッダー部分
				if (pver == 0 && ks.ToLower() != "t" && pdf.fsdo != "DRJ" && pdf.fsdo != "OFJ")
				{
					text = (page * 2 - 3).ToString();
					btext = su.ConvJab(text, su.CJ_SJIS_EUC);

					pdf.ShowPdfTextBox(btext, 600, 200, 0, 0, "left", "", font, fs);

					text = (page * 2 - 2).ToString();
					btext = su.ConvJab(text, su.CJ_SJIS_EUC);
					pdf.ShowPdfTextBox(btext, 1500, 200, 0, 0, "left", "", font, fs);
				}
				text = "(" + page.ToString() + ")";
				btext = su.ConvJab(text, su.CJ_SJIS_EUC);
				pdf.ShowPdfTextBox(btext, 1050, 150, 0, 0, "left", "", font, fs);

				text = pndocnumber;
				btext = su.ConvJab(text, su.CJ_SJIS_EUC);
				pdf.ShowPdfTextBox(btext, 1700, 100, 0, 0, "left", "", font, fs);

				if (pver == 0)
				{
					pdf.startdany = 300;
				}
				else
				{
					pdf.startdany = 300;
				}
			}
			else
			{
				pdf.startdany = 1700;
			}
		}

		/// <summary>
		/// Draws only the first page record of dpi onto a new 2100 by 2970 page, and adds nothing
		/// when dpi has no pages. RTI and EMI items are images fetched by ID from the disc or the
		/// remote; TXF items are text.
		/// </summary>
		public void AddPage(PdfFile pdf, myuPatDoc.DocPageInfo dpi, MainInfo mi, int font, int fs, int fh, int gkan, int pver, int orgpver)
		{
			if (dpi.Pages.Count > 0)
			{
				StringUtil su = new StringUtil();
				pdf.BeginPdfPage(2100, 2970);
				PrintHeader(su, pdf, mi.ks, mi.pn, dpi.Page, font, 32,50,-1);
				myuPatDoc.DocPageRec rec2 = (myuPatDoc.DocPageRec) dpi.Pages[0];
				for (int j = 0; j < rec2.Items.Count; j++)
				{
					myuPatDoc.DocPageItem rec3 = (myuPatDoc.DocPageItem) rec2.Items[j];
					if (rec3.Type == "RTI")
					{
						byte[] imgData = null;
						if (m_remote == null)
						{
							imgData = m_cdroms[mi.Id].GetRawImageData(mi.ks, mi.file, rec3.ID);
						}
						else
						{
							imgData = m_remote.GetRawImageData(mi.dvdno, mi.ks, mi.file, rec3.ID);
						}
						if (imgData != null )
						{
							if (rec3.Pcompress == 6)
							{
								// Jpeg
								int[] imgArr = new int[6];
								int reverse = 0;
								// GetJPEGSize returns 0 on success and fills imgArr; a JPEG that
								// fails this check is skipped. When element 2 is zero, the reverse
								// flag passed on is 1.
								if (pdf.GetJPEGSize(imgData, imgArr) == 0)
								{
									if (imgArr[2] == 0)
									{
										reverse = 1;
									}
									pdf.ShowPdfJpegBox(imgData, imgArr[1],imgArr[0], imgData.Length,  rec3.X, rec3.Y, rec3.W, rec3.H,reverse );
								}
							}
							else
							{
								// 生画像ならPw,PHを設定すること
								pdf.ShowPdfImageBox(imgData, rec3.PW, rec3.PH, imgData.Length,  rec3.X, rec3.Y, rec3.W, rec3.H, 0);
							}
						}
					}
					else if (rec3.Type == "TXF")
					{
						// テキストのフォントサイズ設定
						myuPatDoc mydoc = new myuPatDoc();
							
						myuPatDoc.FontSizeHeight fsh;
						// Font size and line height come from the page number and section code. A
						// per-item FS other than -1 overrides the size but not the height, so a
						// computed 32/50 with FS 40 passes a gap of 10.
						fsh = mydoc.GetFontSizeByKsPage(dpi.Page, fs, fh, gkan, rec2.Sdo, pver, orgpver);
						int nfs = fsh.fs;
						int nfh = fsh.fh;
						if (rec3.FS != -1)
						{
							nfs = rec3.FS;
						}
						// テキスト
						byte[] step_btext = su.ConvJab(rec3.Text, su.CJ_SJIS_EUC);
						// These section codes, or pdf.pver 2, set nodan to 1; every other case
						// sets it to 0.
						if (rec2.Sdo == "drj" || rec2.Sdo == "DRJ" || rec2.Sdo == "ABJ" || rec2.Sdo == "ofj" || rec2.Sdo == "OFJ")
						{
							pdf.nodan = 1;
						}
						else if (pdf.pver == 2)
						{
							pdf.nodan = 1;
						}
						else
						{
							pdf.nodan = 0;
						}

						pdf.DrawLayPdf(font, step_btext, 0, 0, 0, rec3.X, rec3.Y, rec3.W, rec3.H, nfs, nfh, 0, nfh - nfs , pdf.DLT_NOTCR, m_gaiji, m_gindex, -1);

					}
					else if (rec3.Type == "EMI")
					{
						byte[] imgData = null;
						if (m_remote == null)
						{
							imgData = m_cdroms[mi.Id].GetRawImageData(mi.ks, mi.file, rec3.ID);
						}
						else
						{
							imgData = m_remote.GetRawImageData(mi.dvdno, mi.ks, mi.file, rec3.ID);
						}
						if (imgData != null )
						{
							if (rec3.Pcompress == 6)
							{
								// Jpeg
								int[] imgArr = new int[6];
								int reverse = 0;
								if (pdf.GetJPEGSize(imgData, imgArr) == 0)
								{
									if (imgArr[2] == 0)
									{
										reverse = 1;
									}
									pdf.ShowPdfJpegBox(imgData, imgArr[1],imgArr[0], imgData.Length,  rec3.X, rec3.Y, rec3.W, rec3.H,reverse );
								}
							}
							else
							{
								// 生画像ならPw,PHを設定すること
								pdf.ShowPdfImageBox(imgData, rec3.PW, rec3.PH, imgData.Length,  rec3.X, rec3.Y, rec3.W, rec3.H, 0);
							}
						}
					}
				}
				// すかし
				if (!m_ai.IsAppInfo())
				{
					// When IsAppInfo is false, every page gets a "Sample" text mark.
					pdf.ShowPdfDrawText("Sample", 500, 200, 2, font, 300, 60);
				}
				pdf.EndPdfPage();
			}
		}

		/// <summary>
		/// Draws each image record of a layout object at its laid-out position. Image bytes are
		/// fetched only from m_cdroms; when m_idx or m_remote is set, imgData stays null and the
		/// record draws nothing.
		/// </summary>
		public void  DrawImagesFromObject(MakePdf mpdf, SyriRel.myLayout.myLayoutObject mdobj)
		{
			for (int k = 0; k < mdobj.Recs.Count; k++)
			{
				SyriRel.myLayout.SubDrawInfo ssi = (SyriRel.myLayout.SubDrawInfo) mdobj.Recs[k].m_ss;
				byte[] imgData = null;
				if (m_idx == null )
				{
					if (m_remote == null )
					{
						imgData = m_cdroms[ssi.m_Id].GetRawImageData(ssi.m_ks, ssi.m_file, ssi.m_ino);
					}
				}
				if (imgData != null )
				{
					if (ssi.m_compress == 6)
					{
						// Jpeg
						int [] imgArr = new int[6];
						int reverse = 0;
						if (mpdf.pdf.GetJPEGSize(imgData, imgArr) == 0)
						{
							if (imgArr[2] == 0)
							{
								reverse = 1;
							}
							mpdf.pdf.ShowPdfJpegBox(imgData, imgArr[1],imgArr[0], imgData.Length,  (int) mdobj.Recs[k].m_x, (int) mdobj.Recs[k].m_y, mdobj.Recs[k].m_w, mdobj.Recs[k].m_h, reverse);
						}
					}
					else
					{
						mpdf.pdf.ShowPdfImageBox(imgData, ssi.m_Pw, ssi.m_Ph, imgData.Length, (int) mdobj.Recs[k].m_x, (int) mdobj.Recs[k].m_y, mdobj.Recs[k].m_w, mdobj.Recs[k].m_h, 0);
					}
				}
			}
		}
		/// <summary>
		/// Merges consecutive character records on the same y into one text run, drawn at the first
		/// character's x. For example, 'A'(10,50), 'B'(20,50) and 'C'(10,80) give "AB" at (10,50)
		/// and "C" at (10,80). Records with a null m_ss are skipped without ending the run, and the
		/// last run is drawn after the loop.
		/// </summary>
		public void  DrawLinesFromOjbect(MakePdf mpdf, SyriRel.myLayout.myLayoutObject mdobj)
		{
			// はじめに同じの文字流して
			int k;
			float cx = -1, cy = -1;
			String txt = null;
			for (k = 0; k < mdobj.Recs.Count; k++)
			{
				if (mdobj.Recs[k].m_ss != null)
				{
					if (cy != mdobj.Recs[k].m_y)
					{
						if (txt != null)
						{
							mpdf.pdf.ShowPdfTextBox(txt, (int) cx, (int) cy, 0,0,"left", "", mpdf.font, mdobj.m_fs);
							txt = null;
						}
						txt = "" + (char) mdobj.Recs[k].m_ss;
						cx = mdobj.Recs[k].m_x;
						cy = mdobj.Recs[k].m_y;
					}
					else
					{
						txt = txt +"" + (char) mdobj.Recs[k].m_ss;
					}
				}
			}
			if (txt != null)
			{
				mpdf.pdf.ShowPdfTextBox(txt, (int) cx, (int) cy, 0,0,"left", "", mpdf.font, mdobj.m_fs);
			}
		}
		/// <summary>
		/// Each layout page becomes one PDF page between StartPage and EndPage. Objects of type 1
		/// are images, type 6 are text lines and type 5 are box outlines; other types are not
		/// drawn.
		/// </summary>
		public void  SetPdfPage(MakePdf mpdf, SyriRel.myLayout.myLayoutPage mpage)
		{
			mpdf.StartPage();
			for (int j = 0; j < mpage.Objects.Count; j++)
			{
				if (mpage.Objects[j].m_type == 1)
				{
					DrawImagesFromObject(mpdf, mpage.Objects[j]);
				}
				else if (mpage.Objects[j].m_type == 6)
				{
					DrawLinesFromOjbect(mpdf, mpage.Objects[j]);
				}
				else if (mpage.Objects[j].m_type == 5)
				{
					// Line
					// 線だけ 
					mpdf.pdf.ShowPdfDrawBox(mpage.Objects[j].m_x, mpage.Objects[j].m_y, mpage.Objects[j].m_w, mpage.Objects[j].m_h, 1);

				}

			}
			if (!m_ai.IsAppInfo())
			{
				mpdf.pdf.ShowPdfDrawText("Sample", 500, 200, 2, mpdf.font, 300, 60);
			}
			mpdf.EndPage();

		}

		/// <summary>
		/// Writes every collected object of mpdf.pdf to fname, and writes nothing if makeBeginPDF
		/// returns null. It overwrites m_ppi.PrintPages and CurPage with the object count and index
		/// for the progress display, and LayOneDocument reads PrintPages.
		/// </summary>
		public void MakingPdf(MakePdf mpdf, String fname)
		{
			StringUtil su = new StringUtil();
			PdfFile.makePdfInfo info;
			info = mpdf.pdf.makeBeginPDF(fname);
			if (info != null)
			{
				if (mpdf.pdf.m_obj != null)
				{
					IEnumerator ee = mpdf.pdf.m_obj.GetEnumerator();
					m_ppi.PrintPages = mpdf.pdf.m_obj.Count;
					m_ppi.CurPage = 0;
					while (ee.MoveNext() == true)
					{
						Invoke(new PrintInfoDelegate(PrintInfo));
						PdfObj po = (PdfObj) ee.Current;
						mpdf.pdf.makeObjPdf(info, po);
						m_ppi.CurPage ++;
					}
				}
				mpdf.pdf.makeEndPDF(info);
			}
		}
		private delegate void PrintInfoDelegate();
		
		/// <summary>
		/// Sets DialogResult to OK whether the work finished, was stopped or threw; an exception in
		/// DoWork arrives here in e.Error. For a modal dialog, setting it closes the dialog.
		/// </summary>
		private void  backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			DialogResult =DialogResult.OK;
		}
		/// <summary>
		/// This only requests the stop. The worker sees it at the start of its next pass, so the
		/// document in progress still completes.
		/// </summary>
		private void  button1_Click(System.Object sender, System.EventArgs e)
		{
			lock (m_ppi)
			{
				m_ppi.Stopping = true;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(OutPdfForm));
			this.button1 = new System.Windows.Forms.Button();
			this.textBox2 = new System.Windows.Forms.TextBox();
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
			this.SuspendLayout();
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(86, 37);
			this.button1.Margin = new System.Windows.Forms.Padding(2);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(70, 23);
			this.button1.TabIndex = 15;
			this.button1.Text = "出力中止";
			this.button1.UseVisualStyleBackColor = true;
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// textBox2
			// 
			this.textBox2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.textBox2.BackColor = System.Drawing.Color.White;
			this.textBox2.Location = new System.Drawing.Point(164, 7);
			this.textBox2.Margin = new System.Windows.Forms.Padding(2);
			this.textBox2.Name = "textBox2";
			this.textBox2.ReadOnly = true;
			this.textBox2.Size = new System.Drawing.Size(76, 19);
			this.textBox2.TabIndex = 14;
			// 
			// textBox1
			// 
			this.textBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.textBox1.BackColor = System.Drawing.Color.White;
			this.textBox1.Location = new System.Drawing.Point(69, 7);
			this.textBox1.Margin = new System.Windows.Forms.Padding(2);
			this.textBox1.Name = "textBox1";
			this.textBox1.ReadOnly = true;
			this.textBox1.Size = new System.Drawing.Size(91, 19);
			this.textBox1.TabIndex = 13;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(8, 10);
			this.label1.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(59, 12);
			this.label1.TabIndex = 12;
			this.label1.Text = "出力公報：";
			// 
			// backgroundWorker1
			// 
			this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
			this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
			// 
			// OutPdfForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(248, 67);
			this.ControlBox = false;
			this.Controls.Add(this.button1);
			this.Controls.Add(this.textBox2);
			this.Controls.Add(this.textBox1);
			this.Controls.Add(this.label1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(256, 94);
			this.Name = "OutPdfForm";
			this.Text = "OutPdfForm";
			this.Shown += new System.EventHandler(this.OutPdfForm_Load);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
