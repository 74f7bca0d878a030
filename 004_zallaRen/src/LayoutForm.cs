/*
 * Displays a list of documents in a tree and draws the selected document's current page in the
 * layout control. Page XML, images and the m_gaiji/m_gindex byte tables come from one of three
 * sources: an xdbrtlib server when m_idx is set, the local m_cdroms array, or the m_remote object.
 * Selecting a tree node runs DispLayout, which resets to page 1, draws through SetLayoutByXml and
 * raises AfterSelect; the paging commands and the two timers go through ShowPage or NextDoc
 * instead. Fields such as m_page, m_total, m_curdvdno and m_zubanno carry state between these
 * calls, and m_pfile and m_ai must be set before the form loads. Figure links in the layout either
 * show an image in the side picture box or open a Sansyous child window.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using EvsaVik;
using static EvsaVik.myuPatDoc;
using SyriRel;

namespace zallaRen
{
	public class LayoutForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Indexed by MainInfo.Id; the page and image branches read it only when both m_idx and
		/// m_remote are null.
		/// </summary>
		public PCdrom[] m_cdroms;

		/// <summary>
		/// One heading built by ArrangeTree; ar holds every MainInfo that produced this Title.
		/// </summary>
		public class ArrangeInfo{
			public string Title = "";
			public ArrayList ar = new ArrayList();
		}
		/// <summary>
		/// Orders ArrangeInfo groups for ArrangeTree. Sorttype 1 puts larger groups first, so a
		/// group of 5 sorts before a group of 2; sorttype 2 orders by Title with string.CompareTo;
		/// any other value treats all groups as equal. ArrayList.Sort is not stable, so groups that
		/// compare equal may come out in any order.
		/// </summary>
		public class TreeComparer :IComparer{
			public int sorttype = -1;
			public int Compare(Object x,Object y){
				ArrangeInfo ax = (ArrangeInfo)x;
				ArrangeInfo ay = (ArrangeInfo)y;
 
				int v = 0;
				if (sorttype == 1){
					if (ax.ar.Count < ay.ar.Count){
						v = 1;
					}
					else if (ax.ar.Count > ay.ar.Count){
						v = -1;
					}
				}
				else if (sorttype == 2){
					v = ax.Title.CompareTo(ay.Title);
				}
				return v;
			}
		}
		//////////////////////////
		//myLayoutForm_AfterSelect
		public delegate void myLayoutFormAfterSelect(object sender, TreeViewEventArgs e);
		private myLayoutFormAfterSelect myLayoutForm_AfterSelect_Handler;
		/// <summary>
		/// Handlers are kept in a private delegate through explicit add and remove. The private
		/// method below raises the event only when at least one handler is attached, and the other
		/// events in this block follow the same pattern.
		/// </summary>
		public event myLayoutFormAfterSelect AfterSelect
		{
			add	{myLayoutForm_AfterSelect_Handler +=value;}
			remove{myLayoutForm_AfterSelect_Handler -=value;}
		}
		private void myLayoutForm_AfterSelect(object sender, TreeViewEventArgs e)
		{
			if (myLayoutForm_AfterSelect_Handler != null)
			{
				myLayoutForm_AfterSelect_Handler(sender,e);
			}
		}
		/////////////////////////////////
		//myLayoutFormSelectedIndexChanged
		public delegate void myLayoutFormSelectedIndexChanged(object sender, EventArgs e);
		private myLayoutFormSelectedIndexChanged myLayoutForm_SelectedIndexChanged_Handler;
		public event myLayoutFormSelectedIndexChanged SelectedIndexChanged
		{
			add	{myLayoutForm_SelectedIndexChanged_Handler +=value;}
			remove{myLayoutForm_SelectedIndexChanged_Handler -=value;}
		}
		private void myLayoutForm_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (myLayoutForm_SelectedIndexChanged_Handler != null)
			{
				myLayoutForm_SelectedIndexChanged_Handler(sender,e);
			}
		}
		//////////////////////////
		//myLayoutFormKeyDown
		public delegate void myLayoutFormKeyDown(object sender, KeyEventArgs e);
		private myLayoutFormKeyDown myLayoutForm_KeyDown_Handler;
		/// <summary>
		/// Declared on the form, so it hides Control.KeyDown; subscribers through a LayoutForm
		/// reference receive the keys forwarded from the tree and the layout control.
		/// </summary>
		public event myLayoutFormKeyDown KeyDown
		{
			add	{myLayoutForm_KeyDown_Handler +=value;}
			remove{myLayoutForm_KeyDown_Handler -=value;}
		}
		private void myLayoutForm_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if (myLayoutForm_KeyDown_Handler != null)
			{
				myLayoutForm_KeyDown_Handler(sender,e);
			}
		}
		//////////////////////////
		//myLayoutFormInputJCode
		public delegate void myLayoutFormInputJCode(object sender, EventArgs e);
		private myLayoutFormInputJCode myLayoutForm_InputJCode_Handler;
		public event myLayoutFormInputJCode InputJCode
		{
			add	{myLayoutForm_InputJCode_Handler +=value;}
			remove{myLayoutForm_InputJCode_Handler -=value;}
		}
		private void myLayoutForm_InputJCode(object sender, System.EventArgs e)
		{
			if (myLayoutForm_InputJCode_Handler != null)
			{
				myLayoutForm_InputJCode_Handler(sender,e);
			}
		}
		//////////////////////////
		//myLayoutFormCloseJCode
		public delegate void myLayoutFormCloseJCode(object sender, FormClosingEventArgs e);
		private myLayoutFormCloseJCode myLayoutForm_CloseJCode_Handler;
		public event myLayoutFormCloseJCode CloseJCode
		{
			add	{myLayoutForm_CloseJCode_Handler +=value;}
			remove{myLayoutForm_CloseJCode_Handler -=value;}
		}
		private void myLayoutForm_CloseJCode(object sender, System.Windows.Forms.FormClosingEventArgs e)
		{
			if (myLayoutForm_CloseJCode_Handler != null)
			{
				myLayoutForm_CloseJCode_Handler(sender,e);
			}
		}
		//////////////////////////
		//myLayoutFormDraged
		public delegate void myLayoutFormDraged(object sender, System.Windows.Forms.MouseEventArgs e);
		private myLayoutFormDraged myLayoutForm_Draged_Handler;
		public event myLayoutFormDraged Draged
		{
			add	{myLayoutForm_Draged_Handler +=value;}
			remove{myLayoutForm_Draged_Handler -=value;}
		}
		private void myLayoutForm_Draged(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (myLayoutForm_Draged_Handler != null)
			{
				myLayoutForm_Draged_Handler(sender,e);
			}
		}
		//////////////////////////
		//myLayoutFormChangeLay3
		public delegate void myLayoutFormChangeLay3(object sender, System.EventArgs e);
		private myLayoutFormChangeLay3 myLayoutForm_ChangeLay3_Handler;
		public event myLayoutFormChangeLay3 ChangeLay3
		{
			add	{myLayoutForm_ChangeLay3_Handler +=value;}
			remove{myLayoutForm_ChangeLay3_Handler -=value;}
		}
		private void myLayoutForm_ChangeLay3(object sender, System.EventArgs e)
		{
			if (myLayoutForm_ChangeLay3_Handler != null)
			{
				myLayoutForm_ChangeLay3_Handler(sender,e);
			}
		}
		///////////////////////////
		public Profile m_pfile;
		public PatReki m_pr;
		public zenvatroAppInfo m_ai;
		public string m_cdn = "";
		public string m_login = "";
		public ArrayList m_mis = new ArrayList();
		/// <summary>
		/// Current page, starting at 1; DispLayout resets it to 1, and the page commands move it
		/// within 1..m_total.
		/// </summary>
		public int m_page = 1;
		/// <summary>
		/// Page count of the shown document, taken from DocPageInfo.TotalPage in SetLayoutByXml.
		/// </summary>
		public int m_total = 1;
		/// <summary>
		/// Subtracted from every item's Y before drawing, so an item at Y=400 is drawn at Y=150.
		/// </summary>
		public int m_topmarge = 250;
		public string m_dvddn = "";
		public int m_dvdpver = -1;
		public int m_pver = -1;
		/// <summary>
		/// Disc number whose directory and byte tables are loaded; the starting value -1 makes the
		/// first DispLayout load them.
		/// </summary>
		public int m_curdvdno = -1;
		public string m_curtdir = "";
		/// <summary>
		/// Entries of the form "label,ID,Pcompress", filled by SetZuBanImageNo and parsed by
		/// GetZuInfo.
		/// </summary>
		public ArrayList m_zubanno = new ArrayList();
		public xdbrtlib.XdbServer m_xserver;
		public string[] m_idx;
		public xdbrtlib.RtObject m_remote;
		public byte[] m_gaiji;
		public byte[] m_gindex;
		/// <summary>
		/// Seconds between ticks for both auto modes; the start methods multiply it by 1000 for the
		/// timers.
		/// </summary>
		public int m_interval = 3;
		public bool m_autopage = true;
		private System.ComponentModel.IContainer components;
		public int m_layouting = 0;
		public bool m_autodoc = false;
		public bool m_scrolldoc = false;
		public DocPageInfo m_dpi = null;
		private System.Windows.Forms.SplitContainer splitContainer1;
		public System.Windows.Forms.TreeView treeView1;
		public SyriRel.myLayout myLayout1;

		public LayoutForm()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();
		}
		private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
		private System.Windows.Forms.ToolStripMenuItem 次ページNToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem 前ページBToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem 次公報FToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem 前公報PToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripMenuItem 印刷DToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem pDF出力OToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem コピーCToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
		private System.Windows.Forms.ContextMenuStrip contextMenuStrip2;
		private System.Windows.Forms.ToolStripMenuItem 公報順DToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem ツリー分類TToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem ｉＰＣ分類IToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
		private System.Windows.Forms.ToolStripMenuItem 表示項目変更SToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem オプション設定OToolStripMenuItem;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.Timer timer2;
		private void LayoutForm_Load(object sender, System.EventArgs e)
		{
			// Restores window and splitter positions under the same keys that FormClosing saves,
			// so the layout persists between sessions.
			m_pfile.OpenWindowRec(this,"LayoutForm");
			m_pfile.OpenSplitContainer(this.splitContainer1,"LayoutForm");
			m_pfile.OpenSplitContainer(this.splitContainer2,"LayoutForm2");
			// Looks up the TreeView's non-public ForceScrollbarUpdate by reflection; the
			// null-conditional call makes this a no-op if the method is not found.
			System.Reflection.MethodInfo mi = treeView1.GetType().GetMethod("ForceScrollbarUpdate",System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
			mi?.Invoke(treeView1,new object[]{true});
			myLayout1.m_Sample = m_ai.IsAppInfo();
		}
		/// <summary>
		/// Rebuilds a flat tree with one node per m_mis entry, in list order. Each node has the
		/// text "wpn,title" and holds its MainInfo in Tag; the navigation methods treat only tagged
		/// nodes as documents.
		/// </summary>
		public void SetTreeData()
		{
			this.treeView1.Nodes.Clear();
			for (int i = 0; i < m_mis.Count; i++){
				MainInfo mi = (MainInfo)m_mis[i];
				TreeNode tn = new TreeNode(mi.wpn + "," + mi.title);
				tn.Tag = mi;
				this.treeView1.Nodes.Add(tn);
			}			
		}
		public void SetLayout()
		{
			this.myLayout1.ZuLink = true;
			this.myLayout1.WhellJump = this.m_pfile.GetProfileInt("LayoutForm","WhellJump",1);
			this.myLayout1.m_fnt = this.m_pfile.GetProfileString("LayoutForm","FontName","ＭＳ 明朝");
			this.SetTreeData();
			// Setting the selection raises AfterSelect and so DispLayout. m_mis must hold at least
			// one entry, because Nodes[0] is indexed.
			this.treeView1.SelectedNode = this.treeView1.Nodes[0];
			this.pictureBox1.Image = null;
			this.toolStripLabel1.Text = "未選択";
		}
		/// <summary>
		/// Clears the layout control and draws the items of the first page record. Each item comes
		/// from the source chosen by m_idx and m_remote, and is shifted up by m_topmarge. RTI and
		/// EMI items become images and TXF items become text; m_total is updated from dpi on each
		/// call.
		/// </summary>
		public void SetLayoutByXml(DocPageInfo dpi,MainInfo mi)
		{
			this.myLayout1.ClearData();
			m_total = dpi.TotalPage;
			// An empty Pages list leaves the control cleared, but it is still refreshed at the
			// end.
			if(dpi.Pages.Count > 0){
				DocPageRec pr = (DocPageRec)dpi.Pages[0];
				for (int i = 0; i < pr.Items.Count; i++){
					DocPageItem xml = (DocPageItem) pr.Items[i];
					if (xml.Type == "RTI"){
						byte[] b = null;
						// Source order: the xdb server when m_idx is set, else the local disc when
						// m_remote is null, else the remote object addressed by dvdno.
						if (m_idx != null){
							xdbrtlib.RtObject rtmain = m_xserver.GetMyObject(m_idx[mi.Id],"main");
							b = rtmain.GetImageData(m_curtdir,mi.ks,mi.file,xml.ID);
						}
						else{
							if (m_remote == null){
								b = m_cdroms[mi.Id].GetImageData(mi.ks,mi.file,xml.ID);
							}
							else{
								b = m_remote.GetImageData(mi.dvdno,mi.ks,mi.file,xml.ID);
							}
						}
						if (b != null){
							System.IO.MemoryStream ms = new System.IO.MemoryStream(b);
							myLayout1.DrawImage(ms,xml.PW,xml.PH,xml.X,xml.Y - m_topmarge,xml.W,xml.H,-1);
						}
					}
					else if (xml.Type == "TXF"){
						// Line spacing is passed as FH minus FS, so a 32 font height in a 50 line
						// height gives 18.
						int _fs = xml.FS ;
						int _ln = xml.FH ;
						myLayout1.m_nodan = pr.Danraku;
						myLayout1.DrawText(xml.Text,xml.X,xml.Y - m_topmarge,xml.W,xml.H,
							_fs,
							_ln,
							0,
							(_ln - _fs),m_gaiji,m_gindex,m_pver, false, -1, pr.Sdo);
					}
					else if (xml.Type == "EMI"){
						byte[] b = null;
						if (m_idx != null){
							xdbrtlib.RtObject rtmain = m_xserver.GetMyObject(m_idx[mi.Id],"main");
							b = rtmain.GetImageData(m_curtdir,mi.ks,mi.file,xml.ID);
						}
						else{
							// For Pcompress 6, the local and remote sources return raw bytes
							// through GetRawImageData; the xdb branch above makes no such
							// distinction.
							if (xml.Pcompress == 6){
								if (m_remote == null){
									b = m_cdroms[mi.Id].GetRawImageData(mi.ks,mi.file,xml.ID);
								}
								else{
									b = m_remote.GetRawImageData(mi.dvdno,mi.ks,mi.file,xml.ID);
								}
							}
							else{
								if (m_remote == null){
									b = m_cdroms[mi.Id].GetImageData(mi.ks,mi.file,xml.ID);
								}
								else{
									b = m_remote.GetImageData(mi.dvdno,mi.ks,mi.file,xml.ID);
								}
							}
						}
						if (b != null){
							// Raw bytes are decoded into a Bitmap and re-saved as BMP into a new
							// stream before drawing; other compressions are passed to DrawImage
							// unchanged.
							if (xml.Pcompress == 6){
								System.IO.MemoryStream ms = new System.IO.MemoryStream(b);
								Bitmap bm = new Bitmap(ms);
								System.IO.MemoryStream msbmp= new System.IO.MemoryStream();
								bm.Save(msbmp, System.Drawing.Imaging.ImageFormat.Bmp);
								myLayout1.DrawImage(msbmp,xml.PW,xml.PH,xml.X,xml.Y - m_topmarge,xml.W,xml.H,-1);
							}
							else{
								System.IO.MemoryStream ms = new System.IO.MemoryStream(b);
								myLayout1.DrawImage(ms,xml.PW,xml.PH,xml.X,xml.Y - m_topmarge,xml.W,xml.H,-1);
							}
						}
					}
				}
			}
			myLayout1.Refresh();
		}
		/// <summary>
		/// Saves splitter and window state for Load to restore, closes a Sansyous child if one is
		/// visible, then raises CloseJCode with the string "LayoutForm" as sender.
		/// </summary>
		private void LayoutForm_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
		{
			m_pfile.SaveSplitContainer(this.splitContainer1,"LayoutForm");
			m_pfile.SaveSplitContainer(this.splitContainer2,"LayoutForm2");
			m_pfile.SaveWindowRec(this,"LayoutForm");
			if (m_ssform != null && m_ssform.Visible){
				m_ssform.Close();
			}
			myLayoutForm_CloseJCode("LayoutForm",e);
		}
		/// <summary>
		/// Returns null, meaning no section filter, when the Layout/AllDisp flag is true (the
		/// default). Otherwise it returns the codes from PatUtil.GetSdoList whose Layout flag is
		/// set, and it also returns null if none is set.
		/// </summary>
		public string[] GetDispSDO()
		{
			string[] Sdos = null;
			if (m_pfile.GetProfileBool("Layout","AllDisp",true) == false){
				string d = "";
				string[][] li = PatUtil.GetSdoList();
				// These four codes default to on and all other codes default to off; each default
				// is passed to GetProfileBool as the fallback value.
				string wsdo = "BIJ,ABJ,CLJ,DRJ";
				string[] wsdos = wsdo.Split(',');
				for (int i = 0; i < li.Length; i++){
					bool v = false;
					if (StringUtil.IsAttrs(wsdos,li[i][0])){
						v = true;
					}
					if (m_pfile.GetProfileBool("Layout",li[i][0],v)){
						if (d != ""){
							d += ",";
						}
						d += li[i][0];
					}
				}
				if (d != ""){
					Sdos = d.Split(',');
				}
			}
			return Sdos;
		}
		private void treeView1_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			this.DispLayout(sender,e);
		}
		/// <summary>
		/// Rebuilds m_zubanno from the first section record. Each EMI item is paired with the most
		/// recent TXF text, trimmed of CR, LF, tab and the 【】 brackets, and passed through
		/// ToHankakuZuban. An EMI item with no earlier text gets the converted empty string as its
		/// label.
		/// </summary>
		public void SetZuBanImageNo(DocSdoInfo dsi)
		{
			m_zubanno.Clear();
			if(dsi.Sdos.Count > 0){
				char[] ch = "\r\n\t【】".ToCharArray();
				DocSdoRec sr = (DocSdoRec)dsi.Sdos[0];
				StringUtil su = new StringUtil();
				string tx = "";
				for (int i = 0; i < sr.Items.Count; i++){
					DocSdoItem di = (DocSdoItem)sr.Items[i];
					if (di.Type == "TXF"){
						tx = di.Text.Trim(ch);
					}
					else if (di.Type == "EMI"){
						m_zubanno.Add(su.ToHankakuZuban(tx)+ "," + 
							di.ID + "," +
							di.Pcompress);
					}
				}
			}
		}
		public MainInfo GetSelectionMainInfo()
		{
			if (this.treeView1.SelectedNode != null){
				MainInfo mi =(MainInfo)this.treeView1.SelectedNode.Tag;
				return mi;
			}
			return null;
		}
		/// <summary>
		/// Shows the selected document from page 1. When the disc number changes it loads that
		/// disc's directory and byte tables, fetches the page XML with the section filter from
		/// GetDispSDO, draws it, updates the title and raises AfterSelect. It also runs from
		/// SetDispItem with null arguments.
		/// </summary>
		public void DispLayout(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			MainInfo mi = GetSelectionMainInfo();
			if (mi != null){
				m_page = 1;
				m_dpi = null;
				string[] Sdos = GetDispSDO();
				if (m_idx != null){
					// Loading is skipped while the selection stays on the same disc. If the cdinfo
					// lookup returns null, m_curdvdno is left unchanged and the next call tries
					// again.
					if (m_curdvdno != mi.dvdno){
						xdbrtlib.RtObject rtcdinfo = m_xserver.GetMyObject(m_idx[mi.Id],"cdinfo");
						string[][] xmlp = rtcdinfo.GetPathInfo(m_idx[mi.Id],"cdinfo",null,0);
						string[] xmlr = rtcdinfo.GetDataByNo(m_idx[mi.Id],"cdinfo",xmlp,mi.dvdno);
						if (xmlr != null){
							// Element 9 of the disc record becomes m_curtdir, which GetPatPath and
							// GetImageData use afterwards.
							m_curtdir = xmlr[9];
							byte[][] ga = null;
							ga = rtcdinfo.GetGaiji(xmlr[9]);
							m_gaiji = ga[0];
							m_gindex = ga[1];
							m_curdvdno = mi.dvdno;
						}
					}
					xdbrtlib.RtObject rtmain = m_xserver.GetMyObject(m_idx[mi.Id],"main");
					string wpath = mi.GetPatPath(m_curtdir,0);
					string xmla = rtmain.GetPageXml(wpath,0,Sdos,m_page,32,50,18);
					if (xmla != ""){
						DocPageInfo dpi = new DocPageInfo(xmla);
						m_dpi = dpi;
					}
				}
				else{
					if (m_remote == null){
						// Only the local-disc branch refreshes the figure table, from the DRJ
						// section. The page fetch is locked on the shared PCdrom object.
						SetZuBanImageNo( m_cdroms[mi.Id].GetSdoXml(mi,"DRJ".Split(',')));
						lock(m_cdroms[mi.Id]){
							m_dpi = m_cdroms[mi.Id].GetPageXml(mi,Sdos,m_page,32,50,18);
						}
					}
					else{
						if (m_curdvdno != mi.dvdno){
							byte[][] ga = null;
							ga = m_remote.GetGaiji(mi.dvdno);
							m_gaiji = ga[0];
							m_gindex = ga[1];
							m_curdvdno = mi.dvdno;
						}
						string xmla = m_remote.GetPageXml(mi.dvdno, mi.ks, mi.file,Sdos,m_page,32,50,18);
						if (xmla != ""){
							DocPageInfo dpi = new DocPageInfo(xmla);
							m_dpi = dpi;
						}
					}
				}
				// Copies the AbjImage data and flags the layout when the first page's section is
				// BIJ, before drawing.
				if (m_dpi != null){
					this.myLayout1.m_AbjImage = m_dpi.m_AbjImage;
					DocPageRec pr = (DocPageRec)m_dpi.Pages[0];
					if (pr.Sdo == "BIJ"){
						myLayout1.m_BijPage = true;
					}
					else{
						myLayout1.m_BijPage = false;
					}
					SetLayoutByXml(m_dpi,mi);
				}
				string ftit = PatUtil.GetDocumentTitle(this.m_pr,mi.ks,mi.file);
				this.Text = "紙公報表示：" + ftit + " " + m_page + "/"+ m_total;
				// The MainInfo is passed as sender, so AfterSelect subscribers receive the
				// selected document directly.
				this.myLayoutForm_AfterSelect(mi,e);
			} 
			// Runs whether or not a document is selected. It empties the figure pane and restores
			// the label's initial text, because the old figure belongs to the previous document.
			this.pictureBox1.Image = null;
			this.toolStripLabel1.Text = "未選択";
		}
		/// <summary>
		/// These four checks need a selected node with a Tag. Group nodes in the arranged trees
		/// have no Tag, so paging and document stepping are reported as unavailable on them.
		/// </summary>
		public bool IsNextPage()
		{
			if (this.treeView1.SelectedNode != null){
				if (this.treeView1.SelectedNode.Tag != null){
					if (this.m_page < m_total){
						return true;
					}
				}
			}
			return false;
		}
		public bool IsBackPage()
		{
			if (this.treeView1.SelectedNode != null){
				if (this.treeView1.SelectedNode.Tag != null){
					if (this.m_page > 1){
						return true;
					}
				}
			}
			return false;
		}
		public bool IsNextDoc()
		{
			if (this.treeView1.SelectedNode != null){
				if (this.treeView1.SelectedNode.Tag != null){
					if (this.treeView1.SelectedNode.NextNode != null){
						return true;
					}
				}
			}
			return false;
		}
		public bool IsBackDoc()
		{
			if (this.treeView1.SelectedNode != null){
				if (this.treeView1.SelectedNode.Tag != null){
					if (this.treeView1.SelectedNode.PrevNode != null){
						return true;
					}
				}
			}
			return false;
		}
		/// <summary>
		/// Enables the page items only while in range; for example, with m_page 3 of 3 the
		/// next-page item is disabled. The document-step items are not toggled here.
		/// </summary>
		private void contextMenuStrip1_Opening(object sender, System.ComponentModel.CancelEventArgs e)
		{
			this.次ページNToolStripMenuItem.Enabled = this.IsNextPage();
			this.前ページBToolStripMenuItem.Enabled = this.IsBackPage();
		}
		/// <summary>
		/// Redraws the current m_page of the selected document without resetting the page, the disc
		/// cache or m_dpi. It then raises SelectedIndexChanged with a null sender.
		/// </summary>
		public void ShowPage()
		{
			if (this.treeView1.SelectedNode != null && this.treeView1.SelectedNode.Tag != null){
				MainInfo mi =(MainInfo)this.treeView1.SelectedNode.Tag;
				DocPageInfo dpi = null;
				string[] Sdos = GetDispSDO();
				if (m_idx != null){
					xdbrtlib.RtObject rtmain = m_xserver.GetMyObject(m_idx[mi.Id],"main");
					string wpath = mi.GetPatPath(m_curtdir,0);
					string xmla = rtmain.GetPageXml(wpath,0,Sdos,m_page,32,50,18);
					if (xmla != ""){
						dpi = new DocPageInfo(xmla);
					}

				}
				else{
					if (m_remote == null){
						dpi = m_cdroms[mi.Id].GetPageXml(mi,Sdos,m_page,32,50,18);
					}
					else{
						string xmla = m_remote.GetPageXml(mi.dvdno, mi.ks, mi.file,Sdos,m_page,32,50,18);
						if (xmla != ""){
							dpi = new DocPageInfo(xmla);
						}						

					}
				}
				if (dpi != null){
					DocPageRec pr = (DocPageRec)dpi.Pages[0];
					if (pr.Sdo == "BIJ"){
						myLayout1.m_BijPage = true;
					}
					else{
						myLayout1.m_BijPage = false;
					}
					SetLayoutByXml(dpi,mi);
				}
				string ftit = PatUtil.GetDocumentTitle(m_pr,mi.ks,mi.file);
				this.Text = "紙公報表示：" + ftit + " " + m_page + "/"+ m_total;
				myLayoutForm_SelectedIndexChanged(null,new EventArgs());
			} 
		}
		/// <summary>
		/// The context menu's Opening handler enables this item only while m_page &lt; m_total,
		/// which keeps the increment in range.
		/// </summary>
		private void 次ページNToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			m_page++;
			ShowPage();
		}

		private void 前ページBToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			m_page--;
			ShowPage();
		}
		public int GetTotalPage()
		{
			return m_total;
		}
		/// <summary>
		/// Finds the node to step to: flg 0 moves forward, any other value moves backward. From a
		/// group node it descends to the first or last child, and keeps descending while it lands
		/// on another group node; it returns null if a group has no children. From a document node
		/// it moves to the sibling, wrapping within the same parent, so stepping forward from the
		/// last of three siblings returns the first.
		/// </summary>
		public TreeNode IsNextDoc(int flg)
		{
			TreeNode tn = this.treeView1.SelectedNode;
			if (tn != null){
				int f = 0;
				while(f == 0){
					if (flg == 0){
						if (tn.Tag == null){
							if (tn.Nodes.Count > 0){
								tn = tn.Nodes[0];
								if (tn.Tag != null){
									f = 1;
								}
							}
							else{
								return null;
							}
						}
						else{
							if (tn.NextNode != null){
								tn = tn.NextNode;
							}
							else{
								if (tn.Parent == null){
									tn = this.treeView1.Nodes[0];
								}
								else{
									tn = tn.Parent.Nodes[0];
								}
							}
							f = 1;
						}
					}
					else{
						if (tn.Tag == null){
							if (tn.Nodes.Count > 0){
								tn = tn.Nodes[tn.Nodes.Count-1];
								if (tn.Tag != null){
									f = 1;
								}
							}
							else{
								return null;
							}
						}
						else{
							if (tn.PrevNode != null){
								tn = tn.PrevNode;
							}
							else{
								if (tn.Parent == null){
									tn = this.treeView1.Nodes[this.treeView1.Nodes.Count-1];
								}
								else{
									tn = tn.Parent.Nodes[tn.Parent.Nodes.Count-1];
								}
							}
							f = 1;
						}
					}
				}
				return tn;
			}
			return null;
		}
		/// <summary>
		/// Setting SelectedNode raises AfterSelect, so the new document is drawn through
		/// DispLayout.
		/// </summary>
		public void NextDoc(int flg)
		{
			TreeNode tn = IsNextDoc(flg);
			if (tn != null){
				this.treeView1.SelectedNode = tn;
			}
		}
		public void FindString(string moji,int flg)
		{
			this.myLayout1.FindString(moji,flg);
		}
		public void HantenString(string moji,string colorname)
		{
			this.myLayout1.HantenString(moji,colorname);
			this.Refresh();
		}
		
		private void 次公報FToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			this.NextDoc(0);
		}

		private void 前公報PToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			this.NextDoc(1);		
		}

		/// <summary>
		/// Places the object returned by the layout control's Copy on the clipboard; the Ctrl+C
		/// handling below uses the same path.
		/// </summary>
		public void Copy()
		{
			object o = myLayout1.Copy();
			System.Windows.Forms.Clipboard.SetDataObject(o);
		}
		private void コピーCToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			Copy();
		}

		/// <summary>
		/// Restores the flat list from m_mis, undoing either grouping.
		/// </summary>
		private void 公報順DToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			this.SetTreeData();
		}
		/// <summary>
		/// Collects tagged nodes depth-first into ar, skipping untagged group nodes. It must run
		/// before ArrangeTree, which clears the tree.
		/// </summary>
		public void BqMainInfo(ArrayList ar,TreeNodeCollection tNColl)
		{
			for (int i = 0; i < tNColl.Count; i++){
				MainInfo mi = (MainInfo)tNColl[i].Tag;
				if (mi != null){
					ar.Add(mi);
				}
				BqMainInfo(ar,tNColl[i].Nodes);
			}
		}
		/// <summary>
		/// Linear search for the group whose Title matches exactly; returns null when none matches.
		/// </summary>
		public ArrangeInfo GetArrangeInfo(ArrayList par,string dat)
		{
			for (int i = 0; i < par.Count; i++){
				ArrangeInfo ai = (ArrangeInfo)par[i];
				if (dat == ai.Title){
					return ai;
				}
			}
			return null;
		}
		/// <summary>
		/// Regroups the documents in ar into a new tree. flg 1 uses the name of each document's
		/// first pa entry as a heading, and sorts the groups by size. flg 2 uses a slice of the
		/// first ipc string, sorts by Title, and nests the groups under nodes keyed by the first
		/// character of the heading.
		/// </summary>
		public void ArrangeTree(ArrayList ar,int flg)
		{
			this.treeView1.Nodes.Clear();
			ArrayList wai = new ArrayList();
			for (int i = 0; i < ar.Count; i++){
				MainInfo mi = (MainInfo)ar[i];
				string wtit = "";
				if (flg == 1){
					CdPaInfo pa = (CdPaInfo)mi.pa[0];
					wtit = pa.name;
				}
				else if (flg == 2){
					// Only strings longer than 7 characters are used, taking characters 3 to 6;
					// for example "ABCDEFGH" gives "DEFG".
					string dat = (string)mi.ipc[0];
					if (dat.Length > 7){
						wtit = dat.Substring(3,4);
					}
				}
				// Documents with an empty heading are left out of the rebuilt tree.
				if (wtit != ""){
					ArrangeInfo wk = GetArrangeInfo(wai,wtit);
					if (wk == null){
						wk = new ArrangeInfo();
						wk.Title = wtit;
						wai.Add(wk);
					}
					wk.ar.Add(mi);
				}
			}
			TreeComparer tc = new TreeComparer();
			tc.sorttype = flg;
			wai.Sort(tc);
			if (flg == 1){
				for (int i = 0; i < wai.Count; i++){
					ArrangeInfo wk = (ArrangeInfo)wai[i];
					TreeNode tn = new TreeNode(wk.Title);
					for (int c = 0; c < wk.ar.Count; c++){
						MainInfo wmi = (MainInfo)wk.ar[c];
						TreeNode wtn = new TreeNode(wmi.wpn + "," + wmi.title);
						wtn.Tag = wmi;
						tn.Nodes.Add(wtn);
					}
					this.treeView1.Nodes.Add(tn);
				}
			}
			else if (flg == 2){
				string ft = "";
				string tex = "";
				TreeNode ttn = null;
				for (int i = 0; i < wai.Count; i++){
					ArrangeInfo wk = (ArrangeInfo)wai[i];
					// Because the groups are sorted by Title, headings with the same first
					// character are adjacent, so one parent node is opened per run of that
					// character.
					tex = wk.Title.Substring(0,1);
					if (ft != tex){
						ttn = new TreeNode(tex);
						this.treeView1.Nodes.Add(ttn);
						ft = tex;
					}
					TreeNode tn = new TreeNode(wk.Title);
					for (int c = 0; c < wk.ar.Count; c++){
						MainInfo wmi = (MainInfo)wk.ar[c];
						TreeNode wtn = new TreeNode(wmi.wpn + "," + wmi.title);
						wtn.Tag = wmi;
						tn.Nodes.Add(wtn);
					}
					ttn.Nodes.Add(tn);
				}
			}
		}

		private void ツリー分類TToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			ArrayList ar = new ArrayList();
			this.BqMainInfo(ar,this.treeView1.Nodes);
			ArrangeTree(ar,1);
		}

		private void ｉＰＣ分類IToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			ArrayList ar = new ArrayList();
			this.BqMainInfo(ar,this.treeView1.Nodes);
			ArrangeTree(ar,2);
		}

		/// <summary>
		/// Without Ctrl, Space stops either auto mode, Tab is kept as an input key for the control,
		/// and the arrow keys only write to the console. With Ctrl, C copies.
		/// </summary>
		private void myLayout1_PreviewKeyDown(object sender, System.Windows.Forms.PreviewKeyDownEventArgs e)
		{
			if (e.Control == false){
				switch(e.KeyCode){
					case Keys.Prior:
					case Keys.Next:
					case Keys.End:
					case Keys.Home:
						break;
					case Keys.Up:
					case Keys.Down:
					case Keys.Left:
					case Keys.Right:
						Console.WriteLine("矢印キーが押されました。");
						break;
					case Keys.Tab:
						e.IsInputKey = true;
						break;
					case Keys.Space:
						if (this.IsAutoDoc()) {
							this.StopAutoDoc();
						}
						if(this.IsScrollDoc()) {
							this.StopScrollDoc();
						}
						break;
				}
			}
			else{
				switch(e.KeyCode){
					case Keys.C:
						this.Copy();
						break;
				}
			}
		}

		private void 表示項目変更SToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			this.SetDispItem();
		}
		/// <summary>
		/// After the section dialog closes with OK, DispLayout reads the new selection through
		/// GetDispSDO and redraws from page 1.
		/// </summary>
		public void SetDispItem()
		{
			SelectSDO ss = new SelectSDO();
			ss.m_pfile = m_pfile;
			ss.FormName = "Layout";
			if (ss.ShowDialog() == DialogResult.OK){
				DispLayout(null,null);
			}
		}

		private void 印刷DToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			this.BeginPrint();
		}
		/// <summary>
		/// Opens the print dialog on m_mis and the current node. On OK it hands the sources and
		/// byte tables to a PrintingForm, which prints from the tree.
		/// </summary>
		public void BeginPrint()
		{
			SelectPrint sp = new SelectPrint();
			sp.m_pfile = m_pfile;
			sp.m_dn = m_cdn;
			sp.SetParam();
			sp.FromForm = "LayoutForm";
			sp.comboBox4.SelectedIndex = 0;
			sp.comboBox5.SelectedIndex = -1;
			sp.SetMis(m_mis,this.treeView1.SelectedNode);
			if (sp.ShowDialog() == DialogResult.OK){
				PrintingForm pf = new PrintingForm();
				pf.m_pfile = m_pfile;
				pf.m_pr = m_pr;
				pf.m_ai = m_ai;
				pf.m_cdroms = m_cdroms;
				pf.m_cdn = m_cdn;
				pf.m_remote = m_remote;
				pf.m_gaiji = m_gaiji;
				pf.m_gindex = m_gindex;
				pf.m_login = m_login;
				pf.SetPpiPd(sp,null,this.treeView1,-1);
				pf.ShowDialog();
			}
		}

		private void pDF出力OToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			this.BeginOutPdf();
		}

		public void DispJCode()
		{
			this.myLayoutForm_InputJCode(null,null);
		}
		
		private void 自社コードJToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			DispJCode();
		}
		/// <summary>
		/// Collects PDF options from SelectPDF and configures an OutPdfForm. Page range starts at 1
		/// with a count of 999999999 unless the range option is chosen. Style 1 also needs a layout
		/// XML file under m_cdn\Extract, and the form is not opened if that file is missing.
		/// </summary>
		public void BeginOutPdf()
		{
			SelectPDF sp = new SelectPDF();
			sp.m_pfile = m_pfile;
			sp.m_dn = m_cdn;
			sp.SetParam();
			sp.FromForm = "LayoutForm";
			sp.comboBox4.SelectedIndex = 0;
			sp.comboBox5.Items[0] = "表示公報";
			sp.comboBox5.Items[1] = "選択公報";
			sp.comboBox5.SelectedIndex = 0;
			sp.SetMis(sp.m_mis,m_mis);
			sp.SetSelDocCombo();
			if (sp.ShowDialog() == DialogResult.OK){
				OutPdfForm pf = new OutPdfForm();
				pf.m_pfile = m_pfile;
				pf.m_ai = m_ai;
				pf.m_ppi.m_mis.Clear();
				pf.m_ppi.PrintStyle = sp.comboBox4.SelectedIndex;
				pf.m_ppi.PrintType = sp.comboBox3.SelectedIndex;
				pf.m_ppi.StartPage = 1;
				pf.m_ppi.PrintPages = 999999999;
				// Style 0 with type 3 takes start and count from the numeric fields, then
				// continues as type 0.
				if (pf.m_ppi.PrintStyle == 0 && pf.m_ppi.PrintType == 3){
					pf.m_ppi.StartPage = (int)sp.numericUpDown3.Value;
					pf.m_ppi.PrintPages = (int)sp.numericUpDown2.Value;
					pf.m_ppi.PrintType = 0;
				}
				sp.SetMis(pf.m_ppi.m_mis,this.treeView1);
				pf.SetSDO(pf.m_ppi,sp.checkedListBox1);
				if (pf.m_ppi.PrintStyle == 1){
					string lfile = "";
					// A non-empty m_login selects the Lay3 key and an empty one the SLayoutPrint
					// key, each with its own default file name.
					if (this.m_login != ""){
						lfile = m_pfile.GetProfileString("Lay3","LayoutPrint","共有/Layout");
					}
					else{
						lfile = m_pfile.GetProfileString("SLayoutPrint","LayoutFileDvd","Layout");
					}
					if (File.Exists(m_cdn + "\\Extract\\" + lfile + ".xml") == false){
						MessageBox.Show("レイアウトファイルが存在しません。");
						return;
					}
					pf.m_ppi.m_sInfo = new SyourokuInfo(m_cdn + "\\Extract\\" + lfile + ".xml");
				}
				pf.m_ppi.OutDn = sp.textBox1.Text;
				pf.m_cdroms = m_cdroms;
				pf.m_remote = m_remote;
				pf.m_gaiji = m_gaiji;
				pf.m_gindex = m_gindex;
				pf.ShowDialog();
			}
		}

		/// <summary>
		/// Opens the options dialog on tab 3. Its mode is Main when there is a server but no remote
		/// object, Client when both are set, and Reader when there is no server. On OK it reloads
		/// the tree from the first document and raises ChangeLay3 if that option changed.
		/// </summary>
		private void オプション設定OToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			SetPatOption po = new SetPatOption();
			po.tabControl1.SelectedIndex = 3;
			po.m_pfile = m_pfile;
			po.m_cdn = m_cdn;
			po.m_login = m_login;
			if (m_xserver != null){
				po.m_mremote = m_xserver.GetMyObject("PatDB");
				if (m_remote == null){
					po.m_type = "Main";
				}else{
					po.m_type = "Client";
				}
			}else{
				po.m_type = "Reader";
			}
			if (po.ShowDialog() == DialogResult.OK){
				this.SetLayout();
				if (po.m_chglay3){
					this.myLayoutForm_ChangeLay3(sender,e);
				}
			}
		}

		private void myLayout1_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			myLayoutForm_KeyDown(sender,e);
		}

		/// <summary>
		/// Forwards every key to the form's KeyDown event first. Enter (key value 13) then toggles
		/// the selected node's expansion and suppresses the key's default handling.
		/// </summary>
		private void treeView1_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			myLayoutForm_KeyDown(sender,e);
			if (e.KeyValue == 13){
				e.Handled = true;
				e.SuppressKeyPress = true;
				if (treeView1.SelectedNode != null){
					if(!treeView1.SelectedNode.IsExpanded){
						treeView1.SelectedNode.Expand();
					}else{
						treeView1.SelectedNode.Collapse();
					}
				}
			}
		}

		/// <summary>
		/// Space stops either auto mode while the tree has focus, as it does in the layout control.
		/// </summary>
		private void treeView1_PreviewKeyDown(object sender, System.Windows.Forms.PreviewKeyDownEventArgs e)
		{
			switch(e.KeyCode){
				case Keys.Space:
					if (this.IsAutoDoc()) {
						this.StopAutoDoc();
					}
					if(this.IsScrollDoc()) {
						this.StopScrollDoc();
					}
					break;
			}
		}
		private System.Windows.Forms.SplitContainer splitContainer2;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.ToolStrip toolStrip1;
		private System.Windows.Forms.ToolStripLabel toolStripLabel1;
		private System.Windows.Forms.ToolStripButton toolStripButton1;
		private System.Windows.Forms.ToolStripButton toolStripButton2;
		private System.Windows.Forms.ToolStripMenuItem 自社コードJToolStripMenuItem;

		public void SetAutoDoc(int interval,bool autopage)
		{
			this.m_interval = interval;
			m_autopage = autopage;
		}
		public void StartAutoDoc()
		{
			this.m_autodoc = true;
			// For example, m_interval 3 gives a tick every 3000 ms.
			this.timer1.Interval = this.m_interval * 1000;
			this.timer1.Enabled = true;
		}
		public void StopAutoDoc()
		{
			this.m_autodoc = false;
			this.timer1.Enabled = false;
		}
		public bool IsAutoDoc()
		{
			return this.m_autodoc;
		}
		/// <summary>
		/// Shares m_interval with the auto-document mode, so setting one changes the other.
		/// </summary>
		public void SetScrollDoc(int interval)
		{
			this.m_interval = interval;
		}
		public void StartScrollDoc()
		{
			this.m_scrolldoc = true;
			this.timer2.Interval = this.m_interval * 1000;
			this.timer2.Enabled = true;
		}
		public void StopScrollDoc()
		{
			this.m_scrolldoc = false;
			this.timer2.Enabled = false;
		}
		public bool IsScrollDoc()
		{
			return this.m_scrolldoc;
		}
		
		/// <summary>
		/// The timer is disabled while the tick runs and re-enabled afterwards. With m_autopage
		/// off, each tick steps to the next document. With it on, a tick pages forward and steps to
		/// the next document after the last page; NextDoc wraps, so the mode cycles until stopped.
		/// </summary>
		private void timer1_Tick(object sender, System.EventArgs e)
		{
			this.timer1.Enabled = false;
			if (this.m_autopage == false){
				this.NextDoc(0);
			}
			else{
				if (this.m_page < m_total){
					this.m_page++;
					ShowPage();
				}
				else{
					this.NextDoc(0);
				}
			}
			this.timer1.Enabled = true;
		}

		/// <summary>
		/// Pages forward once per tick. At the last page it clears m_scrolldoc and returns without
		/// re-enabling the timer, so the mode ends by itself.
		/// </summary>
		private void timer2_Tick(object sender, System.EventArgs e)
		{
			this.timer2.Enabled = false;
			if (this.m_page < m_total){
				this.m_page++;
				this.ShowPage();
			}
			else{
				this.m_scrolldoc = false;
				return;
			}
			this.timer2.Enabled = true;
		}
		/// <summary>
		/// Finds the first m_zubanno entry whose label equals zutitle and parses its ID and
		/// compression; for example "X,12,6" gives m_ino 12 and m_compress 6. Returns null when no
		/// entry matches.
		/// </summary>
		public myLayout.SubDrawInfo GetZuInfo(string zutitle)
		{
			int c = this.m_zubanno.Count;
			for (int i = 0; i < c; i++){
				string dat = (string)m_zubanno[i];
				char[] ch= new char[]{','};
				string[] wk = dat.Split(ch);
				if (wk[0] == zutitle){
					myLayout.SubDrawInfo sub = new myLayout.SubDrawInfo();
					sub.m_ino = System.Convert.ToInt32(wk[1]);
					sub.m_compress = System.Convert.ToInt32(wk[2]);
					return sub;
				}
			}
			return null;
		}
		/// <summary>
		/// Searches the MDI parent's children by Name, so it requires the form to have an
		/// MdiParent.
		/// </summary>
		public Form GetForm(string fname)
		{
			for (int i = 0; i < this.MdiParent.MdiChildren.Length; i++){
				if (this.MdiParent.MdiChildren[i].Name == fname){
					return this.MdiParent.MdiChildren[i];
				}
			}
			return null;
		}
		/// <summary>
		/// The Sansyous child opened by ZuDisp; FormClosing closes it if it is visible.
		/// </summary>
		public Sansyous m_ssform = null;
		/// <summary>
		/// zuLink 1 looks up the figure by label text, fetches its image from the current source
		/// and shows it in the side picture box, re-encoding compression 6 as BMP. zuLink 2 reuses
		/// an open Sansyous child or creates one, then shows the linked item. Other values, or no
		/// selected document, do nothing.
		/// </summary>
		public void ZuDisp(myLayout.myLayoutRec mdr)
		{
			MainInfo mi = GetSelectionMainInfo();
			if (mdr.zuLink == 1){
				myLayout.SubDrawInfo subr = GetZuInfo(mdr.zuText);
				if (subr != null && mi != null){
					byte[] b = null;
					if (m_idx != null){
						xdbrtlib.RtObject rtmain = m_xserver.GetMyObject(m_idx[mi.Id],"main");
						b = rtmain.GetImageData(m_curtdir,mi.ks,mi.file,subr.m_ino);
					}
					else{
						if (subr.m_compress == 6){
							if (m_remote == null){
								b = m_cdroms[mi.Id].GetRawImageData(mi.ks,mi.file,subr.m_ino);
							}
							else{
								b = m_remote.GetRawImageData(mi.dvdno,mi.ks,mi.file,subr.m_ino);
							}
						}
						else{
							if (m_remote == null){
								b = m_cdroms[mi.Id].GetImageData(mi.ks,mi.file,subr.m_ino);
							}
							else{
								b = m_remote.GetImageData(mi.dvdno,mi.ks,mi.file,subr.m_ino);
							}
						}
					}
					if (b != null){
						this.toolStripLabel1.Text = mdr.zuText;
						if (subr.m_compress == 6){
							System.IO.MemoryStream ms = new System.IO.MemoryStream(b);
							Bitmap bm = new Bitmap(ms);
							System.IO.MemoryStream msbmp= new System.IO.MemoryStream();
							bm.Save(msbmp, System.Drawing.Imaging.ImageFormat.Bmp);
							this.pictureBox1.Image = System.Drawing.Image.FromStream(msbmp);
						}
						else{
							System.IO.MemoryStream ms = new System.IO.MemoryStream(b);
							this.pictureBox1.Image = System.Drawing.Image.FromStream(ms);
						}
					}
				}
			}
			else if (mdr.zuLink == 2 && mi != null){
				m_ssform = (Sansyous)GetForm("Sansyous");
				if (m_ssform == null){
					m_ssform = new Sansyous();
					m_ssform.m_pfile = m_pfile;
					m_ssform.m_cdn = m_cdn;
					m_ssform.m_idx = m_idx;
					m_ssform.m_cdroms = m_cdroms;
					m_ssform.MdiParent = this.MdiParent;
				}
				else{
					m_ssform.Activate();
				}
				// zuText must hold two tab-separated parts: the link first and the section code
				// second.
				string[] zd = mdr.zuText.Split('\t');
				m_ssform.m_mi = mi;
				m_ssform.m_link = zd[0];
				m_ssform.m_sdo = zd[1];
				m_ssform.SetLayout();
				m_ssform.Show();
			}
		}
		private void myLayout1_ZuClick(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			ZuDisp((myLayout.myLayoutRec) sender);
		}

		/// <summary>
		/// Hovering shows a figure only when LayoutForm/ZubanHover is true; it defaults to false.
		/// </summary>
		private void myLayout1_ZuOver(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (m_pfile.GetProfileBool("LayoutForm","ZubanHover",false)){
				ZuDisp((myLayout.myLayoutRec) sender);
			}
		}

		/// <summary>
		/// Rotates the shown image in place by 270 degrees, a quarter turn left; the refresh
		/// repaints the box with the rotated image.
		/// </summary>
		private void toolStripButton1_Click(object sender, System.EventArgs e)
		{
			if (pictureBox1.Image != null){
				this.pictureBox1.Image.RotateFlip(RotateFlipType.Rotate270FlipNone);
				this.pictureBox1.Refresh();
			}
		}

		/// <summary>
		/// Rotates the image in place by 90 degrees, a quarter turn right.
		/// </summary>
		private void toolStripButton2_Click(object sender, System.EventArgs e)
		{
			if (pictureBox1.Image != null){
				this.pictureBox1.Image.RotateFlip(RotateFlipType.Rotate90FlipNone);
				this.pictureBox1.Refresh();
			}
		}

		/// <summary>
		/// Draged receives a boxed bool as sender, true when the layout control reports a
		/// selection.
		/// </summary>
		private void myLayout1_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			bool df = myLayout1.IsSelected();
			myLayoutForm_Draged(df,e);
		}
		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// components owns the context menus and timers created in InitializeComponent, so
			// disposing it releases them with the form.
			if (disposing && components != null){
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		#region Windows フォーム デザイナで生成されたコード 
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LayoutForm));
			this.splitContainer1 = new System.Windows.Forms.SplitContainer();
			this.splitContainer2 = new System.Windows.Forms.SplitContainer();
			this.treeView1 = new System.Windows.Forms.TreeView();
			this.contextMenuStrip2 = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.公報順DToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.ツリー分類TToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.ｉＰＣ分類IToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.toolStrip1 = new System.Windows.Forms.ToolStrip();
			this.toolStripLabel1 = new System.Windows.Forms.ToolStripLabel();
			this.toolStripButton1 = new System.Windows.Forms.ToolStripButton();
			this.toolStripButton2 = new System.Windows.Forms.ToolStripButton();
			this.myLayout1 = new SyriRel.myLayout();
			this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.コピーCToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
			this.次ページNToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.前ページBToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.次公報FToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.前公報PToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.印刷DToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.pDF出力OToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.自社コードJToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
			this.表示項目変更SToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.オプション設定OToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.timer2 = new System.Windows.Forms.Timer(this.components);
			this.splitContainer1.Panel1.SuspendLayout();
			this.splitContainer1.Panel2.SuspendLayout();
			this.splitContainer1.SuspendLayout();
			this.splitContainer2.Panel1.SuspendLayout();
			this.splitContainer2.Panel2.SuspendLayout();
			this.splitContainer2.SuspendLayout();
			this.contextMenuStrip2.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.toolStrip1.SuspendLayout();
			this.contextMenuStrip1.SuspendLayout();
			this.SuspendLayout();
			// 
			// splitContainer1
			// 
			this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainer1.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
			this.splitContainer1.Location = new System.Drawing.Point(0, 0);
			this.splitContainer1.Margin = new System.Windows.Forms.Padding(2);
			this.splitContainer1.Name = "splitContainer1";
			// 
			// splitContainer1.Panel1
			// 
			this.splitContainer1.Panel1.Controls.Add(this.splitContainer2);
			// 
			// splitContainer1.Panel2
			// 
			this.splitContainer1.Panel2.Controls.Add(this.myLayout1);
			this.splitContainer1.Size = new System.Drawing.Size(632, 444);
			this.splitContainer1.SplitterDistance = 150;
			this.splitContainer1.SplitterWidth = 3;
			this.splitContainer1.TabIndex = 0;
			// 
			// splitContainer2
			// 
			this.splitContainer2.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainer2.Location = new System.Drawing.Point(0, 0);
			this.splitContainer2.Name = "splitContainer2";
			this.splitContainer2.Orientation = System.Windows.Forms.Orientation.Horizontal;
			// 
			// splitContainer2.Panel1
			// 
			this.splitContainer2.Panel1.Controls.Add(this.treeView1);
			// 
			// splitContainer2.Panel2
			// 
			this.splitContainer2.Panel2.Controls.Add(this.pictureBox1);
			this.splitContainer2.Panel2.Controls.Add(this.toolStrip1);
			this.splitContainer2.Size = new System.Drawing.Size(150, 444);
			this.splitContainer2.SplitterDistance = 222;
			this.splitContainer2.TabIndex = 1;
			// 
			// treeView1
			// 
			this.treeView1.ContextMenuStrip = this.contextMenuStrip2;
			this.treeView1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.treeView1.HideSelection = false;
			this.treeView1.Location = new System.Drawing.Point(0, 0);
			this.treeView1.Margin = new System.Windows.Forms.Padding(2);
			this.treeView1.Name = "treeView1";
			this.treeView1.Size = new System.Drawing.Size(150, 222);
			this.treeView1.TabIndex = 0;
			this.treeView1.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeView1_AfterSelect);
			this.treeView1.PreviewKeyDown += new System.Windows.Forms.PreviewKeyDownEventHandler(this.treeView1_PreviewKeyDown);
			this.treeView1.KeyDown += new System.Windows.Forms.KeyEventHandler(this.treeView1_KeyDown);
			// 
			// contextMenuStrip2
			// 
			this.contextMenuStrip2.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.公報順DToolStripMenuItem,
            this.ツリー分類TToolStripMenuItem,
            this.ｉＰＣ分類IToolStripMenuItem});
			this.contextMenuStrip2.Name = "contextMenuStrip2";
			this.contextMenuStrip2.Size = new System.Drawing.Size(146, 70);
			// 
			// 公報順DToolStripMenuItem
			// 
			this.公報順DToolStripMenuItem.Name = "公報順DToolStripMenuItem";
			this.公報順DToolStripMenuItem.Size = new System.Drawing.Size(145, 22);
			this.公報順DToolStripMenuItem.Text = "公報順(&D)";
			this.公報順DToolStripMenuItem.Click += new System.EventHandler(this.公報順DToolStripMenuItem_Click);
			// 
			// ツリー分類TToolStripMenuItem
			// 
			this.ツリー分類TToolStripMenuItem.Name = "ツリー分類TToolStripMenuItem";
			this.ツリー分類TToolStripMenuItem.Size = new System.Drawing.Size(145, 22);
			this.ツリー分類TToolStripMenuItem.Text = "出願人分類(&P)";
			this.ツリー分類TToolStripMenuItem.Click += new System.EventHandler(this.ツリー分類TToolStripMenuItem_Click);
			// 
			// ｉＰＣ分類IToolStripMenuItem
			// 
			this.ｉＰＣ分類IToolStripMenuItem.Name = "ｉＰＣ分類IToolStripMenuItem";
			this.ｉＰＣ分類IToolStripMenuItem.Size = new System.Drawing.Size(145, 22);
			this.ｉＰＣ分類IToolStripMenuItem.Text = "ＩＰＣ分類(&I)";
			this.ｉＰＣ分類IToolStripMenuItem.Click += new System.EventHandler(this.ｉＰＣ分類IToolStripMenuItem_Click);
			// 
			// pictureBox1
			// 
			this.pictureBox1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pictureBox1.Location = new System.Drawing.Point(0, 25);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(150, 193);
			this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
			this.pictureBox1.TabIndex = 1;
			this.pictureBox1.TabStop = false;
			// 
			// toolStrip1
			// 
			this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripLabel1,
            this.toolStripButton1,
            this.toolStripButton2});
			this.toolStrip1.Location = new System.Drawing.Point(0, 0);
			this.toolStrip1.Name = "toolStrip1";
			this.toolStrip1.Size = new System.Drawing.Size(150, 25);
			this.toolStrip1.TabIndex = 0;
			this.toolStrip1.Text = "toolStrip1";
			// 
			// toolStripLabel1
			// 
			this.toolStripLabel1.Name = "toolStripLabel1";
			this.toolStripLabel1.Size = new System.Drawing.Size(41, 22);
			this.toolStripLabel1.Text = "未選択";
			// 
			// toolStripButton1
			// 
			this.toolStripButton1.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.toolStripButton1.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton1.Image")));
			this.toolStripButton1.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.toolStripButton1.Name = "toolStripButton1";
			this.toolStripButton1.Size = new System.Drawing.Size(23, 22);
			this.toolStripButton1.Text = "左９０°回転";
			this.toolStripButton1.Click += new System.EventHandler(this.toolStripButton1_Click);
			// 
			// toolStripButton2
			// 
			this.toolStripButton2.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.toolStripButton2.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton2.Image")));
			this.toolStripButton2.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.toolStripButton2.Name = "toolStripButton2";
			this.toolStripButton2.Size = new System.Drawing.Size(23, 22);
			this.toolStripButton2.Text = "右９０°回転";
			this.toolStripButton2.Click += new System.EventHandler(this.toolStripButton2_Click);
			// 
			// myLayout1
			// 
			this.myLayout1.BackColor = System.Drawing.Color.White;
			this.myLayout1.ContextMenuStrip = this.contextMenuStrip1;
			this.myLayout1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.myLayout1.Location = new System.Drawing.Point(0, 0);
			this.myLayout1.Margin = new System.Windows.Forms.Padding(2);
			this.myLayout1.Name = "myLayout1";
			this.myLayout1.Size = new System.Drawing.Size(479, 444);
			this.myLayout1.TabIndex = 0;
			this.myLayout1.PreviewKeyDown += new System.Windows.Forms.PreviewKeyDownEventHandler(this.myLayout1_PreviewKeyDown);
			this.myLayout1.ZuOver += new SyriRel.myLayout.myLayoutZuOver(this.myLayout1_ZuOver);
			this.myLayout1.KeyDown += new System.Windows.Forms.KeyEventHandler(this.myLayout1_KeyDown);
			this.myLayout1.MouseUp += new System.Windows.Forms.MouseEventHandler(this.myLayout1_MouseUp);
			this.myLayout1.ZuClick += new SyriRel.myLayout.myLayoutZuClick(this.myLayout1_ZuClick);
			// 
			// contextMenuStrip1
			// 
			this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.コピーCToolStripMenuItem,
            this.toolStripSeparator2,
            this.次ページNToolStripMenuItem,
            this.前ページBToolStripMenuItem,
            this.次公報FToolStripMenuItem,
            this.前公報PToolStripMenuItem,
            this.toolStripSeparator1,
            this.印刷DToolStripMenuItem,
            this.pDF出力OToolStripMenuItem,
            this.自社コードJToolStripMenuItem,
            this.toolStripSeparator3,
            this.表示項目変更SToolStripMenuItem,
            this.オプション設定OToolStripMenuItem});
			this.contextMenuStrip1.Name = "contextMenuStrip1";
			this.contextMenuStrip1.Size = new System.Drawing.Size(178, 242);
			this.contextMenuStrip1.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip1_Opening);
			// 
			// コピーCToolStripMenuItem
			// 
			this.コピーCToolStripMenuItem.Name = "コピーCToolStripMenuItem";
			this.コピーCToolStripMenuItem.Size = new System.Drawing.Size(177, 22);
			this.コピーCToolStripMenuItem.Text = "コピー(&C)";
			this.コピーCToolStripMenuItem.Click += new System.EventHandler(this.コピーCToolStripMenuItem_Click);
			// 
			// toolStripSeparator2
			// 
			this.toolStripSeparator2.Name = "toolStripSeparator2";
			this.toolStripSeparator2.Size = new System.Drawing.Size(174, 6);
			// 
			// 次ページNToolStripMenuItem
			// 
			this.次ページNToolStripMenuItem.Name = "次ページNToolStripMenuItem";
			this.次ページNToolStripMenuItem.Size = new System.Drawing.Size(177, 22);
			this.次ページNToolStripMenuItem.Text = "次ページ(&N)";
			this.次ページNToolStripMenuItem.Click += new System.EventHandler(this.次ページNToolStripMenuItem_Click);
			// 
			// 前ページBToolStripMenuItem
			// 
			this.前ページBToolStripMenuItem.Name = "前ページBToolStripMenuItem";
			this.前ページBToolStripMenuItem.Size = new System.Drawing.Size(177, 22);
			this.前ページBToolStripMenuItem.Text = "前ページ(&B)";
			this.前ページBToolStripMenuItem.Click += new System.EventHandler(this.前ページBToolStripMenuItem_Click);
			// 
			// 次公報FToolStripMenuItem
			// 
			this.次公報FToolStripMenuItem.Name = "次公報FToolStripMenuItem";
			this.次公報FToolStripMenuItem.Size = new System.Drawing.Size(177, 22);
			this.次公報FToolStripMenuItem.Text = "次公報(&F)";
			this.次公報FToolStripMenuItem.Click += new System.EventHandler(this.次公報FToolStripMenuItem_Click);
			// 
			// 前公報PToolStripMenuItem
			// 
			this.前公報PToolStripMenuItem.Name = "前公報PToolStripMenuItem";
			this.前公報PToolStripMenuItem.Size = new System.Drawing.Size(177, 22);
			this.前公報PToolStripMenuItem.Text = "前公報(&P)";
			this.前公報PToolStripMenuItem.Click += new System.EventHandler(this.前公報PToolStripMenuItem_Click);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(174, 6);
			// 
			// 印刷DToolStripMenuItem
			// 
			this.印刷DToolStripMenuItem.Name = "印刷DToolStripMenuItem";
			this.印刷DToolStripMenuItem.Size = new System.Drawing.Size(177, 22);
			this.印刷DToolStripMenuItem.Text = "印刷(&D)";
			this.印刷DToolStripMenuItem.Click += new System.EventHandler(this.印刷DToolStripMenuItem_Click);
			// 
			// pDF出力OToolStripMenuItem
			// 
			this.pDF出力OToolStripMenuItem.Name = "pDF出力OToolStripMenuItem";
			this.pDF出力OToolStripMenuItem.Size = new System.Drawing.Size(177, 22);
			this.pDF出力OToolStripMenuItem.Text = "PDF出力(&O)";
			this.pDF出力OToolStripMenuItem.Click += new System.EventHandler(this.pDF出力OToolStripMenuItem_Click);
			// 
			// 自社コードJToolStripMenuItem
			// 
			this.自社コードJToolStripMenuItem.Name = "自社コードJToolStripMenuItem";
			this.自社コードJToolStripMenuItem.Size = new System.Drawing.Size(177, 22);
			this.自社コードJToolStripMenuItem.Text = "自社コード(&J)";
			this.自社コードJToolStripMenuItem.Click += new System.EventHandler(this.自社コードJToolStripMenuItem_Click);
			// 
			// toolStripSeparator3
			// 
			this.toolStripSeparator3.Name = "toolStripSeparator3";
			this.toolStripSeparator3.Size = new System.Drawing.Size(174, 6);
			// 
			// 表示項目変更SToolStripMenuItem
			// 
			this.表示項目変更SToolStripMenuItem.Name = "表示項目変更SToolStripMenuItem";
			this.表示項目変更SToolStripMenuItem.Size = new System.Drawing.Size(177, 22);
			this.表示項目変更SToolStripMenuItem.Text = "表示項目変更(&S)";
			this.表示項目変更SToolStripMenuItem.Click += new System.EventHandler(this.表示項目変更SToolStripMenuItem_Click);
			// 
			// オプション設定OToolStripMenuItem
			// 
			this.オプション設定OToolStripMenuItem.Name = "オプション設定OToolStripMenuItem";
			this.オプション設定OToolStripMenuItem.Size = new System.Drawing.Size(177, 22);
			this.オプション設定OToolStripMenuItem.Text = "特許オプション設定(&O)";
			this.オプション設定OToolStripMenuItem.Click += new System.EventHandler(this.オプション設定OToolStripMenuItem_Click);
			// 
			// timer1
			// 
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// timer2
			// 
			this.timer2.Tick += new System.EventHandler(this.timer2_Tick);
			// 
			// LayoutForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(632, 444);
			this.Controls.Add(this.splitContainer1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Margin = new System.Windows.Forms.Padding(2);
			this.MinimumSize = new System.Drawing.Size(293, 263);
			this.Name = "LayoutForm";
			this.Text = "紙公報表示：";
			this.Load += new System.EventHandler(this.LayoutForm_Load);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.LayoutForm_FormClosing);
			this.splitContainer1.Panel1.ResumeLayout(false);
			this.splitContainer1.Panel2.ResumeLayout(false);
			this.splitContainer1.ResumeLayout(false);
			this.splitContainer2.Panel1.ResumeLayout(false);
			this.splitContainer2.Panel2.ResumeLayout(false);
			this.splitContainer2.Panel2.PerformLayout();
			this.splitContainer2.ResumeLayout(false);
			this.contextMenuStrip2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.toolStrip1.ResumeLayout(false);
			this.toolStrip1.PerformLayout();
			this.contextMenuStrip1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
