/*
 * Dialog that keeps a list of CSV output patterns and writes the records picked in a caller's list
 * view to a delimited text file. On load it reads key definitions, saved patterns and JCode
 * definitions, either through m_xserver or from files under m_cdn. Each pattern becomes an
 * OutCsvInfo stored as the Tag of a listView3 row; OutCsvUpdate adds or edits patterns and
 * SaveOutCsvData writes the rows back. GoOutCsv takes the selected pattern and sends it to
 * OutCsvFromDb when m_idx is set, or to OutCsvFromDvd otherwise. Both fetch column arrays per
 * source, write the header, then pass rows to WriteCsvSLine or WriteCsvMLine; these share the m_ws
 * buffer and the m_lines counter and flush to the file every 101 lines.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using EvsaVik;
using SyriRel;
using xdbrtlib;

namespace zallaRen
{
	public partial class OutCsv : Form
	{
		/// <summary>
		/// Key definitions (KeyCsv.xml or KeySysCsv.xml) that GetKeyTitle searches under
		/// /top/Tables/Table/KeyCsvs to turn a stored "table:key" into a title and a type.
		/// </summary>
		public XmlDocument m_basedoc = new XmlDocument();
		public XmlDocument m_jcodedoc = new XmlDocument();
		/// <summary>
		/// Saved pattern document: /top/OutInfo/OutDir holds the output folder and /top/OutCsvs
		/// holds one OutCsv element per pattern; SaveOutCsvData rebuilds it from listView3.
		/// </summary>
		public XmlDocument m_doc = new XmlDocument();
		public   Profile m_pfile;
        public   string m_login = "";
        /// <summary>
        /// When non-null, every XML file is read and saved through its "PatDB" object instead of
        /// through the local file system under m_cdn.
        /// </summary>
        public   XdbServer m_xserver;
		/// <summary>
		/// Base directory for local files, and the fallback output folder when the saved OutDir is
		/// empty.
		/// </summary>
		public   string m_cdn = "";
		public   string m_co = "";
        public   string m_table = "";

        /// <summary>
        /// When non-null, GoOutCsv exports through OutCsvFromDb with one RtObject per entry; when
        /// null, it exports from m_cdroms.
        /// </summary>
        public   string[] m_idx;
        public   PCdrom[] m_cdroms;

		public int m_setting = 0;
		/// <summary>
		/// Set to 1 only by the output button, after the settings are saved; the settings-save
		/// button leaves it unchanged.
		/// </summary>
		public int m_outcsv = 0;
		/// <summary>
		/// 0 selects OutCsv.xml and KeyCsv.xml and any other value selects the Sys files, but the
		/// LastSelect profile key switches only when the value equals 1.
		/// </summary>
		public int m_mtype = 0;

		/// <summary>
		/// Output buffer shared by WriteHeader and the two row writers; it must exist before
		/// WriteHeader runs, and it is replaced by a new one each time it is flushed.
		/// </summary>
		public WsString m_ws;
		/// <summary>
		/// Rows written since the last flush; it is reset after the header, so the header line does
		/// not count.
		/// </summary>
		public int m_lines = 0;

		/// <summary>
		/// One output column: Source is "main", "keys" or "jcode", Key is the column key, and a
		/// non-empty Type marks a multi-valued column.
		/// </summary>
		public class OutCsvItem
		{
			public string Source = "";
			public string Key = "";
			public string Title = "";
			public string Type = "";
		}
		public class OutCsvInfo
		{
			public string Title = "";
			public string FileName = "";
			public bool Header = true;
			/// <summary>
			/// 1 selects tab as the separator; any other value gives a comma.
			/// </summary>
			public int Kugiri = 0;
			/// <summary>
			/// When true, an existing file is kept and gets no second header; when false, the file
			/// is deleted first.
			/// </summary>
			public bool Append = false;
			/// <summary>
			/// When true, WriteCsvMLine writes one line per value of the first multi-valued item
			/// instead of one line per record.
			/// </summary>
			public bool MultLine = false;
			public XmlDocument m_basedoc;
			public XmlDocument m_jcodedoc;
			public ArrayList Items = new ArrayList();	//	OutCsvItem

			public OutCsvInfo()
			{
			}
			/// <summary>
			/// Reads one OutCsv element. Each Items child holds "source:key" and is resolved to a
			/// full OutCsvItem by GetKeyTitle, which reads the two documents, so they are assigned
			/// before the loop.
			/// </summary>
			public OutCsvInfo(XmlDocument basedoc, XmlDocument jcodedoc, XmlNode cNode)
			{
				m_basedoc = basedoc;
				m_jcodedoc = jcodedoc;
				Title = XmlUtil.GetInnerText(cNode, "Title", "");
				FileName = XmlUtil.GetInnerText(cNode, "File", "");
				Header = XmlUtil.GetInnerBool(cNode, "Header", true);
				Append = XmlUtil.GetInnerBool(cNode, "Append", false);
				Kugiri = XmlUtil.GetInnerInt(cNode, "Kugiri", 0);
				Append = XmlUtil.GetInnerBool(cNode, "Append", false);
				MultLine = XmlUtil.GetInnerBool(cNode, "MultLine", false);

				XmlNode tNode = cNode.SelectSingleNode("Items");
				if (tNode != null)
				{
					for (int i = 0; i < tNode.ChildNodes.Count; i++)
					{
						string[] tg = GetKeyTitle(tNode.ChildNodes[i].InnerText);
						OutCsvItem oci = new OutCsvItem();
						oci.Title = tg[0];
						oci.Key = tg[1];
						oci.Source = tg[2];
						oci.Type = tg[3];
						Items.Add(oci);
					}
				}
			}
			/// <summary>
			/// Splits "source:key" and returns Title, Key, Source and Type in that order. When no
			/// definition matches, all four stay empty, which gives an item with no source that the
			/// writers output as an empty field. For example, "main:title" looks up
			/// Table[Name='main']/KeyCsvs/KeyCsv[Key='title'].
			/// </summary>
			public string[] GetKeyTitle(string key)
			{
				string[] tg = {"","","",""}; //	Title,Key,Source
				string[] kg = key.Split(':');
				if (kg[0] != "jcode")
				{
					XmlNode tn = m_basedoc.SelectSingleNode("/top/Tables/Table[Name='" +kg[0] +"']/KeyCsvs/KeyCsv[Key='" +kg[1] +"']");
					if (tn != null)
					{
						tg[0] = XmlUtil.GetInnerText(tn, "Title", "");
						tg[1] = kg[1];
						tg[2] = kg[0];
						tg[3] = XmlUtil.GetInnerText(tn, "Type", "");
					}
				}
				else
				{
					XmlNode tn = m_jcodedoc.SelectSingleNode("/top/SetJCodes/SetJCode[Code='" +kg[1] +"']");
					if (tn != null)
					{
						tg[0] = XmlUtil.GetInnerText(tn, "Title", "");
						tg[1] = kg[1];
						tg[2] = kg[0];
						// A JCode item gets the type "複数" only when Mult is true, and that type
						// makes it multi-valued for the writers.
						if (XmlUtil.GetInnerBool(tn, "Mult", false) == true)
							tg[3] = "複数";
						else
							tg[3] = "";
					}
				}
			   return tg;
			}
		}

		public OutCsv()
		{
			InitializeComponent();
		}
		/// <summary>
		/// Joins the item titles with "/" for the list's second column; for example, titles A, B
		/// and C give "A/B/C", and no items give "".
		/// </summary>
		public string GetCsvTitle(ArrayList Items)
		{
			string ss = "";
			for (int i = 0; i < Items.Count; i++)
			{
				OutCsvItem oci = (OutCsvItem)Items[i];
				if (ss != "")
					ss += "/";
				ss += oci.Title;
			}
			return ss;
		}
		/// <summary>
		/// Fills listView3 from m_doc, so the documents must already be loaded. Every row whose
		/// title equals the last title remembered in the profile is preselected, so duplicate
		/// titles can leave more than one row selected.
		/// </summary>
		public void SetCsvList()
		{
			XmlNode df = m_doc.SelectSingleNode("/top/OutInfo");
			textBox1.Text = XmlUtil.GetInnerText(df, "OutDir", "");

			string lk = "OutCsvTitle";
			if (m_mtype == 1)
				lk = "OutSysCsvTitle";

			string lastTitle = m_pfile.GetProfileString("LastSelect", lk, "");
			if (textBox1.Text == "")
				textBox1.Text = m_cdn;

			df = m_doc.SelectSingleNode("/top/OutCsvs");
			for (int i = 0; i < df.ChildNodes.Count; i++)
			{
				OutCsvInfo oci = new OutCsvInfo(m_basedoc, m_jcodedoc, df.ChildNodes[i]);
				ListViewItem itm = new ListViewItem(oci.Title);
				string ss = GetCsvTitle(oci.Items);
				itm.SubItems.Add(ss);
				itm.Tag = oci;
				if (lastTitle == oci.Title)
					itm.Selected = true;
				listView3.Items.Add(itm);
			}
		}
		/// <summary>
		/// m_pfile must be set before the form loads. The method picks the file pair by m_mtype,
		/// then loads through m_xserver or from m_cdn; if the key definition file is missing or
		/// empty, only a message is shown and the list stays empty. A missing pattern file falls
		/// back to a built-in document with one comma-separated pattern of three main-table items,
		/// and a missing JCode.xml falls back to empty JCode lists.
		/// </summary>
		private void OutCsv_Load(object sender, EventArgs e)
		{
			m_pfile.OpenWindowRec(this, "OutCsv");

			string fn = "OutCsv.xml";
			string kn = "KeyCsv.xml";
			if (m_mtype != 0)
			{
				fn = "OutSysCsv.xml";
				kn = "KeySysCsv.xml";
			}

			if (m_xserver != null)
			{
				RtObject pObj = m_xserver.GetMyObject("PatDB");
				string stm = pObj.GetXmlFile(kn);
				if (stm != "")
				{
					m_basedoc.LoadXml(stm);
					// On the server, patterns are stored per login; locally they sit in one shared
					// Def folder.
					stm = pObj.GetXmlFile("Def\\" + m_login + "\\" + fn);
					if (stm == "")
						m_doc.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><top><OutInfo><OutDir/></OutInfo><OutCsvs><OutCsv><Title>Ｃｓｖ出力</Title>\u003CFile>out.csv\u003C/File><Header>True</Header><Kugiri>0</Kugiri><Items><Item>main:wpn</Item><Item>main:title</Item><Item>main:pas</Item></Items></OutCsv></OutCsvs></top>");
					else
						m_doc.LoadXml(stm);
					//	JCode基本情報。
					string jw = pObj.GetXmlFile("JCode.xml");
					if (jw != "")
						m_jcodedoc.LoadXml(jw);
					else
						m_jcodedoc.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><top><SelectJCodes/><SetJCodes/></top>");

					SetCsvList();
				}
				else
					MessageBox.Show("出力キー設定ファイルがありません。");
			}
			else
			{
				if (File.Exists(m_cdn + "\\" + kn))
				{
					m_basedoc.Load(m_cdn + "\\" + kn);
					if (File.Exists(m_cdn + "\\Def\\" + fn) == false)
						m_doc.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><top><OutInfo><OutDir/></OutInfo><OutCsvs><OutCsv><Title>Ｃｓｖ出力</Title>\u003CFile>out.csv\u003C/File><Header>True</Header><Kugiri>0</Kugiri><Items><Item>main:wpn</Item><Item>main:title</Item><Item>main:pas</Item></Items></OutCsv></OutCsvs></top>");
					else
						m_doc.Load(m_cdn + "\\Def\\" + fn);

					if (File.Exists(m_cdn + "\\JCode.xml"))
						m_jcodedoc.Load(m_cdn + "\\JCode.xml");
					else
						m_jcodedoc.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><top><SelectJCodes/><SetJCodes/></top>");

					SetCsvList();
				}
				else
					MessageBox.Show("出力キー設定ファイルがありません。");
			}
		}

		private void OutCsv_FormClosing(object sender, FormClosingEventArgs e)
		{
			m_pfile.SaveWindowRec(this, "OutCsv");
		}

		private void button2_Click(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// The output, update and delete buttons and the file name box are usable only while
		/// exactly one pattern is selected.
		/// </summary>
		private void listView3_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (listView3.SelectedItems.Count == 1)
			{
				button1.Enabled = true;
				button10.Enabled = true;
				button11.Enabled = true;
				
				OutCsvInfo oci = (OutCsvInfo)listView3.SelectedItems[0].Tag;
				textBox2.Text = oci.FileName;
				textBox2.Enabled = true;
			}
			else
			{
				button1.Enabled = false;
				button10.Enabled = false;
				button11.Enabled = false;

				textBox2.Enabled = false;
			}
		}

		/// <summary>
		/// Hands a new, empty OutCsvInfo and the shared documents to OutCsvUpdate. A row is added
		/// only on OK, and it persists only after a later save, which is why the save button is
		/// enabled.
		/// </summary>
		private void button9_Click(object sender, EventArgs e)
		{
			OutCsvUpdate icu = new OutCsvUpdate();
			icu.m_oci = new OutCsvInfo();
			icu.m_pfile = m_pfile;
			icu.m_lv = listView3;
			icu.m_basedoc = m_basedoc;
			icu.m_jcodedoc = m_jcodedoc;
			icu.m_mtype = m_mtype;
			icu.m_co = m_co;
			icu.m_table = m_table;
			if (icu.ShowDialog() == DialogResult.OK)
			{
				ListViewItem itm = new ListViewItem(icu.m_oci.Title);
				string ss = GetCsvTitle(icu.m_oci.Items);
				itm.SubItems.Add(ss);
				itm.Tag = icu.m_oci;
				listView3.Items.Add(itm);
				button3.Enabled = true;
			}
		}
		/// <summary>
		/// Passes the selected row's own OutCsvInfo with UpdType 1; on OK, the row text, the Tag
		/// and the file name box are refreshed from icu.m_oci.
		/// </summary>
		private void button10_Click(object sender, EventArgs e)
		{
			if (listView3.SelectedItems.Count == 1)
			{
				OutCsvUpdate icu = new OutCsvUpdate();
				icu.m_pfile = m_pfile;
				icu.m_basedoc = m_basedoc;
				icu.m_jcodedoc = m_jcodedoc;
				icu.m_oci = (OutCsvInfo)listView3.SelectedItems[0].Tag;
				icu.m_lv = listView3;
				icu.UpdType = 1;
				icu.m_mtype = m_mtype;
				if (icu.ShowDialog() == DialogResult.OK)
				{
					listView3.SelectedItems[0].SubItems[0].Text = icu.m_oci.Title;
					listView3.SelectedItems[0].SubItems[1].Text = GetCsvTitle(icu.m_oci.Items);
					listView3.SelectedItems[0].Tag = icu.m_oci;
					textBox2.Text = icu.m_oci.FileName;
					button3.Enabled = true;
				}
			}
		}

		/// <summary>
		/// Removes only the list row; the saved document changes at the next SaveOutCsvData.
		/// </summary>
		private void button11_Click(object sender, EventArgs e)
		{
			if (listView3.SelectedItems.Count == 1)
			{
				listView3.Items.Remove(listView3.SelectedItems[0]);
				textBox2.Text = "";
				button3.Enabled = true;
			}
		}

		private void button4_Click(object sender, EventArgs e)
		{
			if (folderBrowserDialog1.ShowDialog() == DialogResult.OK)
			{
				textBox1.Text = folderBrowserDialog1.SelectedPath;
				button3.Enabled = true;
			}
		}

		/// <summary>
		/// Replaces every OutCsv element with the current listView3 rows, so the saved order and
		/// contents follow the list. Each item is stored as "Source:Key", the form GetKeyTitle
		/// splits on load; titles and types are not stored and are looked up again when the file is
		/// loaded.
		/// </summary>
		public void SaveOutCsvData()
		{
			XmlNode df = m_doc.SelectSingleNode("/top/OutInfo");
			XmlUtil.SetInnerText(df, "OutDir", textBox1.Text);
			df = m_doc.SelectSingleNode("/top/OutCsvs");
			df.RemoveAll();
			for (int i = 0; i < listView3.Items.Count; i++)
			{
				OutCsvInfo oci = (OutCsvInfo)listView3.Items[i].Tag;
				XmlNode Item = m_doc.CreateNode(XmlNodeType.Element, "OutCsv", "");
				XmlUtil.SetInnerText(Item, "Title", oci.Title);
				XmlUtil.SetInnerText(Item, "File", oci.FileName);
				XmlUtil.SetInnerBool(Item, "Header", oci.Header);
				XmlUtil.SetInnerBool(Item, "Append", oci.Append);
				XmlUtil.SetInnerInt(Item, "Kugiri", oci.Kugiri);
				XmlUtil.SetInnerBool(Item, "MultLine", oci.MultLine);
				XmlNode Items = m_doc.CreateNode(XmlNodeType.Element, "Items", "");
				for (int j = 0; j < oci.Items.Count; j++)
				{
					OutCsvItem oi = (OutCsvItem)oci.Items[j];
					XmlNode item = m_doc.CreateNode(XmlNodeType.Element, "Item", "");
					item.InnerText = oi.Source + ":" + oi.Key;
					Items.AppendChild(item);
				}
				Item.AppendChild(Items);
				df.AppendChild(Item);
			}
			// Uses the same file name and location rules as OutCsv_Load, so the saved file is the
			// one loaded next time; locally, the Def folder is created when it is missing.
			string fn = "OutCsv.xml";
			if (m_mtype != 0)
				fn = "OutSysCsv.xml";
			if (m_xserver != null)
			{
				RtObject pObj = m_xserver.GetMyObject("PatDB");
				pObj.SaveXmlFile("Def\\" + m_login + "\\" + fn, m_doc.OuterXml);
			}
			else
			{
				if (Directory.Exists(m_cdn + "\\Def") == false)
					Directory.CreateDirectory(m_cdn + "\\Def");
				m_doc.Save(m_cdn + "\\Def\\" + fn);
			}
		}

		/// <summary>
		/// DialogResult None keeps the dialog open when nothing is selected or the folder is
		/// missing. On success, settings are saved, m_outcsv 1 tells the caller to export and
		/// the dialog closes with OK (set here: Mono closes a dialog as soon as a button's
		/// DialogResult is set, before this handler could keep it open).
		/// </summary>
		private void button1_Click(object sender, EventArgs e)
		{
			if (listView3.SelectedItems.Count == 1)
			{
				if (Directory.Exists(textBox1.Text))
				{
					SaveOutCsvData();
					m_outcsv = 1;
					string lk = "OutCsvTitle";
					if (m_mtype == 1)
						lk = "OutSysCsvTitle";
					// Remembers the chosen title under the same profile key that SetCsvList reads,
					// so this pattern is preselected next time.
					m_pfile.WriteProfileString("LastSelect", lk, listView3.SelectedItems[0].SubItems[0].Text);
					this.DialogResult = DialogResult.OK;
				}
				else
				{
					MessageBox.Show("出力フォルダーがありません。");
					this.DialogResult = DialogResult.None;
				}
			}
			else
				this.DialogResult = DialogResult.None;
		}

		/// <summary>
		/// The designer gives this button DialogResult OK, so after saving, the dialog closes with
		/// OK while m_outcsv stays 0.
		/// </summary>
		private void button3_Click(object sender, EventArgs e)
		{
			SaveOutCsvData();
		}
		/// <summary>
		/// Joins, in item order, the keys of the items from the given source; for example, items
		/// main:wpn, keys:no and main:title give "wpn,title" for "main". The row writers read main
		/// and keys columns in this same order.
		/// </summary>
		public string MakeTableKeys(OutCsvInfo oci, string table)
		{
			string ss = "";
			for (int i = 0; i < oci.Items.Count; i++)
			{
				OutCsvItem oi = (OutCsvItem)oci.Items[i];
				if (oi.Source == table)
				{
					if (ss != "")
						ss += ",";
					ss += oi.Key;
				}
			}
			return ss;
		}
		/// <summary>
		/// Same as MakeTableKeys but for "jcode" items; its result builds the JCode paths for disc
		/// export.
		/// </summary>
		public string MakeTableJCode(OutCsvInfo oci)
		{
			string ss = "";
			for (int i = 0; i < oci.Items.Count; i++)
			{
				OutCsvItem oi = (OutCsvItem)oci.Items[i];
				if (oi.Source == "jcode")
				{
					if (ss != "")
						ss += ",";
					ss += oi.Key;
				}
			}
			return ss;
		}
		/// <summary>
		/// Prepares the target file and writes the title line into m_ws. With Append false, any
		/// existing file is deleted; with Append true, an existing file gets no header. Titles are
		/// written without quotes and joined by the chosen separator.
		/// </summary>
		public void WriteHeader(OutCsvInfo oci, string outdir, string fname)
		{
			if (oci.Append == false)
			{
				if (File.Exists(fname))
					File.Delete(fname);
			}
			else
			{
				if (File.Exists(fname))
					return;
			}
			if (oci.Header == false)
				return;
			string kugiri = ",";
			if (oci.Kugiri == 1)
				kugiri = "\t";
			for (int i = 0; i < oci.Items.Count; i++)
			{
				OutCsvItem oi = (OutCsvItem)oci.Items[i];
				if (i > 0) m_ws.Write(kugiri);
				m_ws.Write(oi.Title);
			}
			m_ws.Write("\r\n");
		}
		/// <summary>
		/// Makes sure "dockey" is in the comma-separated path list and returns its index in docno.
		/// For example, "wpn,title,dockey" keeps its text and gives docno 2, while "wpn,title"
		/// becomes "wpn,title,dockey", also with docno 2. Because an added dockey goes last, the
		/// main columns before it still line up with the items.
		/// </summary>
		public string IsAddDocKey(string mpath, ref int docno)
		{
			string[] smpath;
			docno = 0;
			smpath = mpath.Split(',');
			for (int i = 0; i < smpath.Length; i++)
			{
				if (smpath[i] == "dockey")
				{
					docno = i;
					return mpath;
				}
			}
			docno = smpath.Length;
			return mpath + ",dockey";
		}
		/// <summary>
		/// Extracts the text of each &lt;name&gt;…&lt;/name&gt; element (key "pas") or
		/// &lt;ipc&gt;…&lt;/ipc&gt; element (key "ipcs") and joins the texts with kugiri; any other
		/// key returns "". For example, "&lt;name&gt;A&lt;/name&gt;&lt;name&gt;B&lt;/name&gt;" with
		/// "," gives "A,B". The search resumes from the end tag, and a start tag with no end tag
		/// stops the loop.
		/// </summary>
		public string GetMultData(string mdat, string key, string kugiri)
		{
			string ss = "";
			string stag = "";
			string etag = "";
			if (key == "pas")
			{
				stag = "<name>";
				etag = "</name>";
			}
			else if (key == "ipcs")
			{
				stag = "<ipc>";
				etag = "</ipc>";
			}
			if (stag == "")
				return ss;
			int sp = 0;
			int ep = 0;
			sp = mdat.IndexOf(stag, ep);
			while (sp > -1)
			{
				ep = mdat.IndexOf(etag, sp);
				if (ep < 0)
					break;
				if (ep > sp)
				{
					string dt = mdat.Substring(sp + stag.Length, ep - sp - stag.Length);
					if (ss != "")
						ss += kugiri;
					ss += dt;
				}
				sp = mdat.IndexOf(stag, ep);
			}
			return ss;
		}
		/// <summary>
		/// Multi values in this form are tab-separated, and each tab is replaced by kugiri; for
		/// example, "A\tB" with "," gives "A,B".
		/// </summary>
		public string GetMultData(string mdat, string kugiri)
		{
			if (mdat != "")
				return mdat.Replace("\t",kugiri);
			else
				return "";
		}
		/// <summary>
		/// Writes one line per record. Rows are counted from mdat when it is present, else from
		/// kdat, and the same row index is used in kdat and jdat, so all the arrays must hold the
		/// same records in the same order. Every field is wrapped in double quotes, and multi
		/// values inside a field are always joined with commas, whatever the separator. dd 0 reads
		/// main multi values from tagged text; dd 1 reads them from tab-separated text.
		/// </summary>
		public void WriteCsvSLine(OutCsvInfo oci, string outdir, string fname, string[][] mdat, string[][] kdat, string[][] jdat, string[][] jpaths, int dd)
		{
			string kugiri = ",";
			if (oci.Kugiri == 1)
				kugiri = "\t";
			string[][] rdat = (mdat != null) ? mdat : kdat;
			if (rdat != null)
			{
				for (int i = 0; i < rdat.Length; i++)
				{
					int mno = 0;
					int kno = 0;
					// mno and kno each advance only for items from their own source, so each
					// value used follows the item's position within that source.
					for (int j = 0; j < oci.Items.Count; j++)
					{
						if (j > 0)
							m_ws.Write(kugiri);
						OutCsvItem oi = (OutCsvItem)oci.Items[j];
						if (oi.Source == "main")
						{
							if (oi.Type == "")
								m_ws.Write("\"" + mdat[i][mno] + "\"");
							else
							{
								string ss = "";
								if (dd == 0)
									ss = GetMultData(mdat[i][mno], oi.Key, ",");
								else
									ss = GetMultData(mdat[i][mno], ",");
								m_ws.Write("\"" + ss + "\"");
							}
							mno++;
						}
						else if (oi.Source == "keys")
						{
							if (oi.Type == "")
								m_ws.Write("\"" + kdat[i][kno] + "\"");
							else
							{
								string ss = GetMultData(kdat[i][kno], ",");
								m_ws.Write("\"" + ss + "\"");
							}
							kno++;
						}
						else if (oi.Source == "jcode")
						{
							string jd = "";
							int jcol = GetKeyNoByPath(jpaths, oi.Key);
							// A JCode key missing from jpaths, or a null value, gives an empty
							// field.
							if (jcol > -1 && jdat[i][jcol] != null)
								jd = jdat[i][jcol];
							if (oi.Type == "")
								m_ws.Write("\"" + jd + "\"");
							else
							{
								string ss = GetMultData(jd, ",");
								m_ws.Write("\"" + ss + "\"");
							}
						}
					}
					m_ws.Write("\r\n");
					m_lines++;
					// After every 101 lines, the buffer is handed to Append with the file name and
					// then replaced, so the text is written in chunks; the caller flushes the
					// remainder.
					if (m_lines > 100)
					{
						m_ws.Append(fname);
						m_lines = 0;
						m_ws = null;
						m_ws = new WsString();
					}
				}
			}
		}
		/// <summary>
		/// Returns the index of the first item with a non-empty Type, or -1; WriteCsvMLine expands
		/// lines on this item only.
		/// </summary>
		public int GetMultDataNo(ArrayList Items)
		{
			for (int i = 0; i < Items.Count; i++)
			{
				OutCsvItem oi = (OutCsvItem)Items[i];
				if (oi.Type != "")
					return i;
			}
			return -1;
		}
		/// <summary>
		/// Returns the row of jpaths whose first entry equals key, or -1. It is called only for
		/// jcode items, and both callers build jpaths whenever such items exist.
		/// </summary>
		public int GetKeyNoByPath(string[][] jpaths, string key)
		{
			int i;
			for (i = 0; i < jpaths.Length; i++)
			{
				if (jpaths[i][0] == key)
					return i;
			}
			return -1;
		}
		/// <summary>
		/// For each record, fills jds with the values of all items and mds with the split values of
		/// the item at mult, then writes one line per entry of mds, repeating the other fields. For
		/// example, a mult value of "A\tB" gives two lines that differ only in that column, and an
		/// empty value gives one line with an empty field. When no item has a Type, mult is -1 and
		/// nothing is written.
		/// </summary>
		public void WriteCsvMLine(OutCsvInfo oci, string outdir, string fname, string[][] mdat, string[][] kdat, string[][] jdat, string[][] jpaths, int dd)
		{
			string kugiri = ",";
			if (oci.Kugiri == 1)
				kugiri = "\t";
			string[] jds = new string[oci.Items.Count];
			string[] mds = null;
			int mult = GetMultDataNo(oci.Items);
			if (mult > -1)
			{
				string[][] rdat = (mdat != null) ? mdat : kdat;
				for (int i = 0; i < rdat.Length; i++)
				{
					int mno = 0;
					int kno = 0;
					int j;
					for (j = 0; j < oci.Items.Count; j++)
					{
						//	SetJData
						OutCsvItem oi = (OutCsvItem)oci.Items[j];
						if (oi.Source == "main")
						{
							if (oi.Type == "")
								jds[j] = mdat[i][mno];
							else
							{
								string ss = "";
								if (dd == 0)
									ss = GetMultData(mdat[i][mno], oi.Key, "\t");
								else
									ss = GetMultData(mdat[i][mno], "\t");
								// The value has been joined with tabs, so it is split for the mult
								// item and rejoined with commas for any other multi-valued item.
								if (j == mult)
									mds = ss.Split('\t');
								else
									jds[j] = GetMultData(ss, ",");
							}
							mno++;
						}
						else if (oi.Source == "keys")
						{
							if (oi.Type == "")
								jds[j] = kdat[i][kno];
							else if (j == mult)
								mds = kdat[i][kno].Split('\t');
							else
								jds[j] = GetMultData(kdat[i][kno], ",");
							kno++;
						}
						else if (oi.Source == "jcode")
						{
							string ss = "";
							int jcol = GetKeyNoByPath(jpaths, oi.Key);
							if (jcol > -1 && jdat[i][jcol] != null)
								ss = jdat[i][jcol];
							if (oi.Type == "")
								jds[j] = ss;
							else if (j == mult)
								mds = ss.Split('\t');
							else
								jds[j] = GetMultData(ss, ",");
						}
					}
					// jds keeps the other items by position, further multi-valued items joined
					// with commas, and mds holds the values of the item at mult.
					for (j = 0; j < mds.Length; j++)
					{
						for (int k = 0; k < oci.Items.Count; k++)
						{
							if (k > 0)
								m_ws.Write(kugiri);
							if (k != mult)
								m_ws.Write("\"" + jds[k] + "\"");
							else
								m_ws.Write("\"" + mds[j] + "\"");
						}
						m_ws.Write("\r\n");
						m_lines++;
						if (m_lines > 100)
						{
							m_ws.Append(fname);
							m_lines = 0;
							m_ws = null;
							m_ws = new WsString();
						}
					}
				}
			}
		}
		/// <summary>
		/// Exports through m_xserver, with one RtObject per m_idx entry. The selected rows, or all
		/// rows when none is selected, are marked with bm_set in the chkdat entry chosen by each
		/// row's m_Id, at bit m_idxno, and that map is what GetDatasByMap receives. The header is
		/// written once, and each index then adds its rows to the same buffer.
		/// </summary>
		public void OutCsvFromDb(myListView myListView1, OutCsvInfo oci, string outdir, int[] otable)
		{
			int i, j;
			byte[][] chkdat = new byte[m_idx.Length][];
			ByteFunc co = new ByteFunc();
			RtObject[] rob = new RtObject[m_idx.Length];
			string m_basekey = MakeTableKeys(oci, "main") + ",dockey";
			string k_basekey = MakeTableKeys(oci, "keys");

			for (i = 0; i < m_idx.Length; i++)
			{
				rob[i] = m_xserver.GetMyObject(m_idx[i], "main");
				int cnt = rob[i].GetCount(m_idx[i], "main");
				// One bit per record; for example, a count of 20 gives 19/8+1 = 3 bytes.
				chkdat[i] = new byte[(cnt - 1) / 8 + 1];
			}
			RtObject jsrc = m_xserver.GetMyObject("JCode", "keys");
			string[][] jpaths = jsrc.GetPathInfo("JCode", "keys", null, 0);

			if (myListView1.SelectedItems.Count > 0)
			{
				for (i = 0; i < myListView1.SelectedItems.Count; i++)
				{
					co.bm_set(chkdat[myListView1.SelectedItems[i].m_Id], myListView1.SelectedItems[i].m_idxno);
				}
			}
			else
			{
				for (i = 0; i < myListView1.Items.Count; i++)
				{
					co.bm_set(chkdat[myListView1.Items[i].m_Id], myListView1.Items[i].m_idxno);
				}
			}

			// The file goes in outdir, and ".csv" is added only when the name has no extension:
			// "out" becomes "out.csv", while "out.txt" is kept.
			string fn = outdir + "\\" + oci.FileName;
			FileInfo fi = new FileInfo(oci.FileName);
			if (fi.Extension == "")
				fn += ".csv";
			m_ws = new WsString();
			WriteHeader(oci, outdir, fn);
			m_lines = 0;
			int docno = -1;

			for (i = 0; i < m_idx.Length; i++)
			{
				string[][] mdat = null;
				string[][] kdat = null;
				// Main data is fetched for JCode-only patterns too, because its dockey column is
				// what links each record to its JCode data.
				if (otable[0] == 1 || otable[2] == 1)
				{
					//	ドキュメントキーの取得
					m_basekey = IsAddDocKey(m_basekey, ref docno);
					string[][] mpathi = rob[i].GetPathInfo(m_idx[i], "main", m_basekey.Split(','), 0);
					mdat = rob[i].GetDatasByMap(m_idx[i], "main", mpathi, chkdat[i]);
				}
				if (otable[1] == 1)
				{
					string[][] kpathi = rob[i].GetPathInfo(m_idx[i], "keys", k_basekey.Split(','), 0);
					kdat = rob[i].GetDatasByMap(m_idx[i], "keys", kpathi, chkdat[i]);
				}
				
				string[][] jpatht = null;
				string[][] jdat = null;
				if (otable[2] == 1)
				{
					// Each row of jpatht carries the record's dockey in column 3, the same index
					// passed to GetDatasByDatas; the returned rows are indexed by the columns of
					// jpaths, which GetKeyNoByPath finds.
					jpatht = new string[mdat.Length][];
					for (j = 0; j < mdat.Length; j++)
					{
						jpatht[j] = new string[jpaths.Length];
						jpatht[j][3] = mdat[j][docno];
					}
					jdat = jsrc.GetDatasByDatas("JCode", "keys", jpaths, jpatht, 3);
				}
				if (oci.MultLine == false)
					WriteCsvSLine(oci, outdir, fn, mdat, kdat, jdat, jpaths, 0);
				else
					WriteCsvMLine(oci, outdir, fn, mdat, kdat, jdat, jpaths, 0);
			}
			// Flushes the lines left after the last 101-line chunk.
			if (m_ws != null)
				m_ws.Append(fn);
		}

		/// <summary>
		/// Builds the path rows that GetKeyNoByPath reads, with the code in column 0 and the other
		/// columns empty; for example, ["A","B"] gives [["A","","",""],["B","","",""]].
		/// </summary>
		public string[][] GetPathInfoByJCode(string[] paths)
		{
			int i;
			string[][] ss = new string[paths.Length][];
			for (i = 0; i < paths.Length; i++)
			{
				ss[i] = new string[4];
				ss[i][0] = paths[i];
				ss[i][1] = "";
				ss[i][2] = "";
				ss[i][3] = "";
			}
			return ss;
		}
		/// <summary>
		/// Reads the JCode values for disc dvdno from a per-disc XML file in the profile's
		/// DirEnv/JCode folder (m_cdn by default), named from cdtype and hdate. It returns one row
		/// per mdat record and one column per pathj row, matching each record by the dockey at
		/// column docno; a missing file, document or code gives "".
		/// </summary>
		public string[][] GetDatasByDatasByJCode(string jcode, string keys, string[][] pathj, int dvdno, string[][] mdat, int docno)
		{
			string[][] jsData = null;
			int i, j;
			string fn = m_pfile.GetProfileString("DirEnv", "JCode", m_cdn) + "\\JCode\\" + m_cdroms[dvdno].cdtype + m_cdroms[dvdno].hdate + ".xml";
			if (File.Exists(fn))
			{
				XmlDocument xd = new XmlDocument();
				xd.Load(fn);
				XmlNode dn = xd.SelectSingleNode("/top/Docs");
				jsData = new string[mdat.Length][];
				for (i = 0; i < mdat.Length; i++)
				{
					XmlNode jn = dn.SelectSingleNode("Doc[dockey='" +mdat[i][docno] +"']/JCodes");
					if (jn != null)
					{
						jsData[i] = new string[pathj.Length];
						for (j = 0; j < pathj.Length; j++)
						{
							XmlNode jnt = jn.SelectSingleNode("JCode[Code='" +pathj[j][0] +"']/Data");
							if (jnt != null)
								jsData[i][j] = jnt.InnerText;
							else
								jsData[i][j] = "";
						}
					}
					else
					{
						jsData[i] = new string[pathj.Length];
						for (j = 0; j < pathj.Length; j++)
							jsData[i][j] = "";
					}
				}
			}
			else
			{
				jsData = new string[mdat.Length][];
				for (i = 0; i < mdat.Length; i++)
				{
					jsData[i] = new string[pathj.Length];
					for (j = 0; j < pathj.Length; j++)
						jsData[i][j] = "";
				}
			}
			return jsData;
		}
		/// <summary>
		/// Follows the same flow as OutCsvFromDb but reads from m_cdroms, with one bitmap per disc
		/// starting from GetAllMap(0). JCode values come from files, and dd 1 makes the writers
		/// read main multi values as tab-separated text.
		/// </summary>
		public void OutCsvFromDvd(myListView myListView1, OutCsvInfo oci, string outdir, int[] otable)
		{
			int i;
			byte[][] chkdat = new byte[m_cdroms.Length][];
			ByteFunc co = new ByteFunc();

			string m_basekey = MakeTableKeys(oci, "main") + ",dockey";
			string k_basekey = MakeTableKeys(oci, "keys");
			string j_basekey = MakeTableJCode(oci);

			for (i = 0; i < m_cdroms.Length; i++)
			{
				chkdat[i] = m_cdroms[i].GetAllMap(0);
			}
			if (myListView1.SelectedItems.Count > 0)
			{
				for (i = 0; i < myListView1.SelectedItems.Count; i++)
				{
					co.bm_set(chkdat[myListView1.SelectedItems[i].m_Id], myListView1.SelectedItems[i].m_idxno);
				}
			}
			else
			{
				for (i = 0; i < myListView1.Items.Count; i++)
				{
					co.bm_set(chkdat[myListView1.Items[i].m_Id], myListView1.Items[i].m_idxno);
				}
			}

			string fn = outdir + "\\" + oci.FileName;
			FileInfo fi = new FileInfo(oci.FileName);
			if (fi.Extension == "")
				fn += ".csv";
			m_ws = new WsString();
			WriteHeader(oci, outdir, fn);
			m_lines = 0;
			int docno = -1;

			for (i = 0; i < m_cdroms.Length; i++)
			{
				string[][] mdat = null;
				string[][] kdat = null;
				if (otable[0] == 1 || otable[2] == 1)
				{
					//	ドキュメントキーの取得
					m_basekey = IsAddDocKey(m_basekey, ref docno);
					string[][] mpathi = m_cdroms[i].GetPathInfo("main", m_basekey.Split(','), 0);
					mdat = m_cdroms[i].GetDatasByMap(mpathi, chkdat[i]);
				}
				if (otable[1] == 1)
				{
					string[][] kpathi = m_cdroms[i].GetPathInfo("keys", k_basekey.Split(','), 0);
					kdat = m_cdroms[i].GetDatasByMap(kpathi, chkdat[i]);
				}
				
				string[][] jpatht = null;
				string[][] jdat = null;
				if (otable[2] == 1)
				{
					jpatht = GetPathInfoByJCode(j_basekey.Split(','));
					jdat = GetDatasByDatasByJCode("JCode", "keys", jpatht, i, mdat, docno);
				}
				if (oci.MultLine == false)
					WriteCsvSLine(oci, outdir, fn, mdat, kdat, jdat, jpatht, 1);
				else
					WriteCsvMLine(oci, outdir, fn, mdat, kdat, jdat, jpatht, 1);
			}
			if (m_ws != null)
				m_ws.Append(fn);
		}

		/// <summary>
		/// Requires a row selected in listView3. otable flags which sources the pattern uses, so
		/// only the referenced tables are fetched; m_idx decides between database and disc export,
		/// and textBox1 gives the output folder.
		/// </summary>
		public void GoOutCsv(myListView myListView1)
		{
			OutCsvInfo oci = (OutCsvInfo)listView3.SelectedItems[0].Tag;
			int[] otable = {0, 0, 0};	// 0:main 1:keys 2:jcode
			int i;
			for (i = 0; i < oci.Items.Count; i++)
			{
				OutCsvItem ii = (OutCsvItem)oci.Items[i];
				if (ii.Source == "main")
					otable[0] = 1;
				else if (ii.Source == "keys")
					otable[1] = 1;
				else if (ii.Source == "jcode")
					otable[2] = 1;
			}
			if (m_idx != null)
				OutCsvFromDb(myListView1, oci, textBox1.Text, otable);
			else
				OutCsvFromDvd(myListView1, oci, textBox1.Text, otable);
		}
    }
}
