/*
 * Keeps a per-host mail index in an XML document and runs a background polling loop over it. Open
 * loads the index file. RecMailFunc then repeatedly rebuilds the host list (dhis) from /top/Hosts
 * and polls each active host over POP. For each message id it has not recorded, it writes the raw
 * text to <home>\<host>\Recive\<fid>.dat, adds a list-view row, may forward the message by SMTP,
 * and finally rewrites the recs and lists nodes and saves. Other methods read the lists nodes back
 * to fill the list view, build tree keys or fetch one stored message. The al_ fields carry values
 * from the worker thread to methods that Form.Invoke runs on the UI thread.
 */
using System;
using System.IO;
using System.Xml;
using System.Net.Sockets;
using System.Net.Mime;
using System.Collections;
using System.Windows.Forms;
using System.Threading;


namespace EvsaVik {
	/// <summary>
	/// cMail ‚Ì ŠT—v‚Ìà–¾B
	/// </summary>
	public class cMail {
		/// <summary>
		/// Shared by the polling thread and UI-thread methods; the multi-step saves are wrapped in
		/// lock(m_doc).
		/// </summary>
		public XmlDocument m_doc;
		/// <summary>
		/// Holds DeliHostInfo objects; it is created by InitDeliHosts, which must run before any
		/// method that walks it.
		/// </summary>
		public ArrayList dhis;
		public System.Windows.Forms.Form m_form;
		public System.Windows.Forms.ListView m_listView1;
		public MsgBox m_mbox;
		public System.Windows.Forms.ToolStripStatusLabel m_toolStripStatusLabel1;
		public string m_home = "";
		public string m_fname = "";
		/// <summary>
		/// Tab-separated selector split by LoadRecMail and GetSubDatas: a tree type, a host id or
		/// "*", then optionally a Date prefix and a From prefix. The default lists every host.
		/// </summary>
		public string m_selmail = "Rec\t*";
		/// <summary>
		/// ShiftMail imports only when this is 0.
		/// </summary>
		public int m_mtype = -1;
		/// <summary>
		/// Directory handed to ShitAlMail by ShiftMail.
		/// </summary>
		public string m_dn = "";

		public cMail() {
			this.m_doc = new XmlDocument();
		}

		/// <summary>
		/// Returns -1 only when loading throws; a missing file still returns 0 and leaves the
		/// document unchanged.
		/// </summary>
		public int Open(string home, string fname) {
			int stat = 0;

			m_home = home;
			m_fname = fname;
			try {
				string fp = home + "\\" + fname;
				if (System.IO.File.Exists(fp)) {
					this.m_doc.Load(fp);
				}
			} catch {
				stat = -1;
			}
			return stat;
		}

		/// <summary>
		/// The al_ fields are set on the worker thread just before a blocking Form.Invoke call and
		/// are read by AddLog or DispMsg on the UI thread.
		/// </summary>
		public string al_msg = "";
		public string al_hostid = "";
		public int al_rsflg;
		public gMail.RecMail al_rmail;
		public int al_temp;
		delegate void AddLogDelegate();

		/// <summary>
		/// The first column stays empty; the Tag "hostid\tfid" uses the same format as the rows
		/// built by LoadRecMail.
		/// </summary>
		public void AddLog() {
			if (this.al_rmail != null) {
				ListViewItem lvi = new ListViewItem();
				lvi.SubItems.Add(this.al_rmail.date);
				lvi.SubItems.Add(this.al_rmail.date1);
				lvi.SubItems.Add(this.al_rmail.from);
				lvi.SubItems.Add(this.al_rmail.subject);
				lvi.Tag = this.al_hostid + "\t" + this.al_rmail.fid;
				this.m_listView1.Items.Add(lvi);
			}
		}
		public void DispMsg() {
			this.m_mbox.label1.Text = this.al_msg;
			this.m_mbox.Show();
		}
		/// <summary>
		/// Sends to dhi.to with the original sender as the from address, and passes an empty login
		/// when sauth is 0. Returns SendMail's status, or -1 if an exception is thrown.
		/// </summary>
		public int DeliveryMail(DeliHostInfo dhi, gMail.RecMail rmail) {
			int stat = 0;

			try {
				gMail gmail = new gMail();

				stat = gmail.SendMail(dhi.smtp, dhi.sport, dhi.sauth == 0 ? "" : dhi.login, dhi.passwd, dhi.to, rmail.orgfrom, gmail.MakeSendMailData(dhi.to, rmail.orgfrom, rmail.subject, "", "", rmail.body, null, "", "", 0, "Delivery"));
			} catch {
				stat = -1;
			}
			return stat;
		}
		/// <summary>
		/// Marshals LoadRecMail onto the form's thread, because it adds items to the list view.
		/// </summary>
		public void ReadMailFunc() {
			this.m_form.Invoke(new AddLogDelegate(LoadRecMail));
		}

		/// <summary>
		/// Each pass reloads the host settings, so edits to the XML take effect on the next pass.
		/// Only hosts whose stat is 0 are polled. The pause comes from Connect/Check in minutes;
		/// the default of 5 gives Sleep(300000).
		/// </summary>
		public void RecMailFunc() {
			gMail gmail = new gMail();
			int cid;
			int temp = 0;
			int imax;
			string msg;
			gMail.RecMail[] rmail;
			int i;
			ArrayList oalst;
			RecMailInfo rmi;
			RecMailInfo orm;
			int no;

			InitDeliHosts();
			cid = 0;
			while (cid == 0) {
				imax = GetDeliHosts();
				// DeliHostInfos clears nMail, so each host's new-mail list holds only this pass's
				// messages before SaveNewMail appends them.
				for (no = 0; no < Count(); no++) {
					DeliHostInfo dhi = this.DeliHostInfos(no);
					if (dhi.stat == 0) {
						m_toolStripStatusLabel1.Text = "<" + dhi.id + ">メール受信中";
						msg = "";
						// A non-empty msg signals a receive error and is shown in the message box
						// instead.
						rmail = gmail.ReceiveMail(dhi.pop, dhi.pport, dhi.login, dhi.passwd, false, null, ref msg);
						if (msg == "") {
							if (rmail != null) {
								m_toolStripStatusLabel1.Text = "<" + dhi.id + ">" + rmail.Length + "件ﾒｰﾙﾁｪｯｸ";
								// Clears every cmail flag; the loop below sets it back to 1 for
								// each id still on the server, and DeleteRecMail then drops the
								// recs entries of the rest without deleting their files (flg 0).
								ResetRecMail(dhi);

								for (i = 0; i < rmail.Length; i++) {
									// A null result means this message id was never recorded for
									// the host, so it is treated as new.
									oalst = dhi.ht.GetHsKeyObject(rmail[i].mid);
									if (oalst == null) {
										dhi.nMail.Add(rmail[i]);
										temp++;
										// The file id must exist before AddLog and SaveReciveMail,
										// because both use it.
										rmail[i].fid = this.MakeFileId(dhi);
										this.al_hostid = dhi.id;
										this.al_rmail = rmail[i];
										this.al_temp = 0;
										this.m_form.Invoke(new AddLogDelegate(AddLog));
										SaveReciveMail(dhi.id, rmail[i]);
										// Forwarding happens only when one of the host's delis
										// rules matches the sender.
										if (ExeDeliCheck(dhi, rmail[i])) {
											DeliveryMail(dhi, rmail[i]);
										}
										rmi = new RecMailInfo();
										rmi.fid = rmail[i].fid;
										rmi.cmail = 1;
										// Recorded with cmail 1 so that SaveMidRecs keeps it in
										// recs.
										dhi.ht.HTableAddObject(rmail[i].mid, rmi);
									} else {
										orm = (RecMailInfo)oalst[0];
										orm.cmail = 1;
									}
								}
								DeleteRecMail(dhi, 0);
							}
						} else {
							this.al_msg = msg;
							this.al_rsflg = 0;
							this.m_form.Invoke(new AddLogDelegate(DispMsg));
						}
					}
					m_toolStripStatusLabel1.Text = "";
				}

				// SaveMidRecs rewrites recs and saves, then SaveNewMail appends list entries and
				// saves again; holding the lock keeps other saves of m_doc from interleaving.
				lock (this.m_doc) {
					SaveMidRecs();
					SaveNewMail();
				}
				Thread.Sleep(imax * 60000);
			}
			if (temp > 0) {
				this.al_msg = temp.ToString() + " 件の新着メール";
				this.al_rsflg = 0;
				this.m_form.Invoke(new AddLogDelegate(DispMsg));
			}
		}
		public void SaveXml() {

		}
		/// <summary>
		/// Ensures a Host with id Shift exists, with stat 2 so RecMailFunc never polls it, and a
		/// lists element for SaveNewMail(dhi). Saves only when the node was missing, even if
		/// /top/Hosts was absent and nothing was added.
		/// </summary>
		public void AddShift() {
			XmlNode shNode = m_doc.SelectSingleNode("/top/Hosts/Host/id[.='Shift']/..");

			if (shNode == null) {
				XmlNode hlist = m_doc.SelectSingleNode("/top/Hosts");
				if (hlist != null) {
					shNode = m_doc.CreateNode(XmlNodeType.Element, "Host", "");
					shNode.InnerXml = "<id>Shift</id><stat>2</stat><nextid>0</nextid><lists/>";
					hlist.AppendChild(shNode);
				}

				lock (m_doc) {
					m_doc.Save(m_home + "\\" + m_fname);
				}
			}
		}
		/// <summary>
		/// Returns a fresh DeliHostInfo that is not added to dhis; its only side effect is creating
		/// the host's Recive directory.
		/// </summary>
		public DeliHostInfo GetHostInfo(string hid) {
			DeliHostInfo dhi = new DeliHostInfo();

			dhi.id = hid;
			string rdir = m_home + "\\" + hid + "\\Recive";
			if (!System.IO.Directory.Exists(rdir)) {
				System.IO.Directory.CreateDirectory(rdir);
			}
			return dhi;
		}
		/// <summary>
		/// Each Entry.lst line names an .ALM file by the text before '='; for example, a line
		/// "12=x" reads Inbox.box\12.ALM. Each non-empty file is parsed with RecMail(dat, 1), given
		/// a file id, shown and stored under Shift. If Entry.lst cannot be opened, nothing happens.
		/// </summary>
		public void ShitAlMail(string dn) {
			DeliHostInfo dhi = GetHostInfo("Shift");
			StringUtil sutil = new StringUtil();
			string ifn = dn + "\\Inbox.box\\Entry.lst";
			System.IO.StreamReader sr = sutil.Open(ifn);
			if (sr != null) {
				string sline = null;
				sline = sutil.ReadLine(sr);
				while (sline != null) {
					string[] stmp = sline.Split('=');
					string dat = sutil.ReadFileString(dn + "\\Inbox.box\\" + stmp[0] + ".ALM");
					if (dat != "") {
						gMail.RecMail rmail = new gMail.RecMail(dat, 1);
						rmail.fid = MakeFileId(dhi);
						dhi.nMail.Add(rmail);
						this.al_hostid = dhi.id;
						this.al_rmail = rmail;
						// Carries the attachment count; the same count is saved as Attached by
						// SaveNewMail(dhi).
						this.al_temp = rmail.tar.Count;
						this.m_form.Invoke(new AddLogDelegate(AddLog));
						SaveReciveMail("Shift", rmail);
					}
					sline = sutil.ReadLine(sr);
				}
				sutil.Close(sr);

				lock (this.m_doc) {
					SaveNewMail(dhi);
				}
			}
		}
		public void ShiftMail() {
			if (m_mtype == 0) {
				ShitAlMail(m_dn);
			}
		}
		/// <summary>
		/// Starts with an empty host list; GetDeliHosts fills it from the XML.
		/// </summary>
		public void InitDeliHosts() {
			this.dhis = new ArrayList();
		}
		/// <summary>
		/// Mark phase: GetDeliHostInfo sets dflg back to 1 for hosts still in the XML, and
		/// DeleteHDeliHost removes those left at 0.
		/// </summary>
		public void ResetDelFlg() {
			int i;
			DeliHostInfo dhi;

			for (i = 0; i < dhis.Count; i++) {
				dhi = (DeliHostInfo)dhis[i];
				dhi.dflg = 0;
			}
		}

		/// <summary>
		/// Each child of the tag node becomes one rule; a missing itti defaults to 3, which
		/// ExeDeliCheck treats as a substring match.
		/// </summary>
		public ArrayList GetDeliInfo(XmlNode hNode, string tag) {
			ArrayList dlst = new ArrayList();
			XmlNode delNode = hNode.SelectSingleNode(tag);
			int i;

			if (delNode != null) {
				for (i = 0; i < delNode.ChildNodes.Count; i++) {
					DeliInfo di = new DeliInfo();
					di.addr = XmlUtil.GetInnerText(delNode.ChildNodes[i], "addr", "");
					di.itti = XmlUtil.GetInnerInt(delNode.ChildNodes[i], "itti", 3);
					dlst.Add(di);
				}
			}
			return dlst;
		}

		/// <summary>
		/// Reuses an existing entry with the same id, so its ht of seen message ids survives across
		/// passes. Only a newly added host loads recs from the XML, all with cmail 0. Connection
		/// settings are refreshed on every call, with defaults pport 110, sport 25, sauth 0 and
		/// stat -1, which is never polled.
		/// </summary>
		public DeliHostInfo GetDeliHostInfo(XmlNode hNode) {
			string hid = XmlUtil.GetInnerText(hNode, "id", "");
			DeliHostInfo dhi = GetDeliHostInfo(hid);

			if (dhi == null) {
				dhi = new DeliHostInfo();
				dhi.dflg = 1; 

				XmlNode recnode = hNode.SelectSingleNode("recs");
				if (recnode != null) {
					for (int i = 0; i < recnode.ChildNodes.Count; i++) {
						XmlNode vnode = recnode.ChildNodes[i];
						string fid = "";
						// A rec without a fid attribute is kept with an empty file id.
						XmlAttribute fa = vnode.Attributes["fid"];
						if (fa != null) {
							fid = fa.Value;
						}
						RecMailInfo rmi = new RecMailInfo();
						rmi.fid = fid;
						rmi.cmail = 0;
						dhi.ht.HTableAddObject(vnode.InnerText, rmi);
					}
				}
				dhis.Add(dhi);
			} else {
				dhi.dflg = 1; 
			}
			dhi.id = hid;
			dhi.pop = XmlUtil.GetInnerText(hNode, "pop", "");
			dhi.login = XmlUtil.GetInnerText(hNode, "login", "");
			StringUtil sutil = new StringUtil();
			string tmp = XmlUtil.GetInnerText(hNode, "passwd", "");
			// The stored password text goes through StringUtil.DeScramble before use.
			dhi.passwd = sutil.DeScramble(tmp);
			dhi.pport = XmlUtil.GetInnerInt(hNode, "pport", 110);
			dhi.smtp = XmlUtil.GetInnerText(hNode, "smtp", "");
			dhi.to = XmlUtil.GetInnerText(hNode, "to", "");
			dhi.sport = XmlUtil.GetInnerInt(hNode, "sport",25);
			dhi.sauth = XmlUtil.GetInnerInt(hNode, "sauth",0);
			dhi.stat = XmlUtil.GetInnerInt(hNode, "stat", -1);
			dhi.delis = GetDeliInfo(hNode, "delis");
			string rdir = m_home + "\\" + dhi.id + "\\Recive";
			if (!System.IO.Directory.Exists(rdir)) {
				System.IO.Directory.CreateDirectory(rdir);
			}
		
			return dhi;
		}

		/// <summary>
		/// Reads /top/NextFID, builds a NumNN of width 8 and writes its Inc result back, so the
		/// next call continues from it. The change lives only in memory until the next save.
		/// Returns "" when the node is missing or an exception is thrown.
		/// </summary>
		public string MakeFileId(DeliHostInfo dhi) {
			string fid = "";
			XmlNode fNode = m_doc.SelectSingleNode("/top/NextFID");
			if (fNode != null) {
				try {
					NumNN n = new NumNN(fNode.InnerText, 8);
					fid = n.Inc();
					fNode.InnerText = fid;
				} catch {
				}
			}
			return fid;
		}
		public int Count() {
			return dhis.Count;
		}
		/// <summary>
		/// Also clears the host's nMail list as a side effect.
		/// </summary>
		public DeliHostInfo DeliHostInfos(int no) {
			DeliHostInfo dhi;

			dhi = (DeliHostInfo)dhis[no];
			dhi.nMail.Clear();
			return dhi;
		}
		/// <summary>
		/// Linear search returning the first host with this id, or null.
		/// </summary>
		public DeliHostInfo GetDeliHostInfo(string id) {
			int i;

			for (i = 0; i < dhis.Count; i++) {
				DeliHostInfo dhi = (DeliHostInfo)dhis[i];
				if (dhi.id == id) {
					return dhi;
				}
			}
			return null;
		}
		/// <summary>
		/// Walks backwards so that RemoveAt does not shift entries not yet visited.
		/// </summary>
		public void DeleteHDeliHost() {
			int i;
			DeliHostInfo dhi;

			for (i = dhis.Count - 1; i > -1; i--) {
				dhi = (DeliHostInfo)dhis[i];
				if (dhi.dflg == 0) {
					dhis.RemoveAt(i);
				}
			}
		}
		/// <summary>
		/// Rebuilds dhis from the XML by mark-and-sweep and returns the check interval in minutes.
		/// </summary>
		public int GetDeliHosts() {
			XmlNode delNode;
			XmlNode hNode;
			int i;


			ResetDelFlg();
			delNode = m_doc.SelectSingleNode("/top/Hosts");
			if (delNode != null) {
				if (delNode.ChildNodes.Count > 0) {
					for (i = 0; i < delNode.ChildNodes.Count; i++) {
						hNode = delNode.ChildNodes[i];
						GetDeliHostInfo(hNode);
					}
				}
			}
			DeleteHDeliHost();

            XmlNode cNode = m_doc.SelectSingleNode("/top");
			int imax = XmlUtil.GetInnerInt(cNode, "Connect/Check", 5);
			
			return imax;
		}
		public bool ExeDeliCheck(DeliHostInfo dhi, gMail.RecMail rmail) {
			int i;

			for (i = 0; i < dhi.delis.Count; i++) {
				DeliInfo di = (DeliInfo)dhi.delis[i];
				if (di.itti == 0) {
					if (di.addr == rmail.from) {
						return true;
					}
				} else if (di.itti == 1) {
					continue;
				} else if (di.itti == 2) {
					continue;
				} else if (di.itti == 3) {
					if (rmail.from.IndexOf(di.addr) > -1) {
						return true;
					}
				}
			}
			return false;
		}
		/// <summary>
		/// The first argument is used as the host directory name; the raw message text rmail.org is
		/// written to &lt;fid&gt;.dat.
		/// </summary>
		public void SaveReciveMail(string pop, gMail.RecMail rmail) {
			string sdir = m_home + "\\" + pop + "\\Recive\\" + rmail.fid+".dat";
			StringUtil sfile = new StringUtil();
			sfile.WriteFileString(sdir, rmail.org);
		}
		/// <summary>
		/// Entries whose objs is null are skipped.
		/// </summary>
		public void ResetRecMail(DeliHostInfo dhi) {
			int i;

			for (i = 0; i < dhi.ht.hsidx.Count; i++) {
				HTable.HTableObj htmp = (HTable.HTableObj)dhi.ht.hsidx[i];
				if (htmp.objs != null) {
					RecMailInfo rmi = (RecMailInfo)htmp.objs[0];
					rmi.cmail = 0;
				}
			}
		}
		/// <summary>
		/// For each entry still at cmail 0, removes its rec element from recs; with flg 1 it also
		/// deletes the stored .dat file. The entry itself stays in ht.
		/// </summary>
		public void DeleteRecMail(DeliHostInfo dhi, int flg) {
			XmlNode midNode = m_doc.SelectSingleNode("/top/Hosts/Host/id[.='" + dhi.id + "']/../recs");
			int i;

			for (i = 0; i < dhi.ht.hsidx.Count; i++) {
				HTable.HTableObj htmp = (HTable.HTableObj)dhi.ht.hsidx[i];
				if (htmp.objs != null) {
					RecMailInfo rmi = (RecMailInfo)htmp.objs[0];
					if (rmi.cmail == 0) {
						if (flg == 1) {
							string sdir = m_home + "\\" + dhi.id + "\\Recive\\" + rmi.fid + ".dat";
							if (System.IO.File.Exists(sdir)) {
								System.IO.File.Delete(sdir);
							}
						}

						XmlNode rNode = midNode == null ? null : midNode.SelectSingleNode("rec[.='" + htmp.key + "']");
						if (rNode != null) {
							midNode.RemoveChild(rNode);
						}
					}
				}
			}
		}
		/// <summary>
		/// Empties each host's recs element and rewrites only entries with cmail 1, each with a fid
		/// attribute, then saves the whole document. Hosts without a recs element are skipped.
		/// </summary>
		public void SaveMidRecs() {
			int i;

			for (i = 0; i < dhis.Count; i++) {
				DeliHostInfo dhi=(DeliHostInfo)dhis[i];

				XmlNode hnode = m_doc.SelectSingleNode("/top/Hosts/Host/id[.='" + dhi.id + "']/../recs");
				if (hnode != null) {
					int j;
					hnode.RemoveAll();
					for (j = 0; j < dhi.ht.hsidx.Count; j++) {
						HTable.HTableObj htmp = (HTable.HTableObj)dhi.ht.hsidx[j];
						RecMailInfo rmi = (RecMailInfo)htmp.objs[0];
						if (rmi.cmail == 1) {
							XmlNode cnode = m_doc.CreateNode(XmlNodeType.Element, "rec", "");
							cnode.InnerText = htmp.key;
							XmlAttribute xa = m_doc.CreateAttribute("fid");
							xa.Value = rmi.fid;
							cnode.Attributes.Append(xa);
							hnode.AppendChild(cnode);
						}
					}
				}
			}

			m_doc.Save(m_home + "\\" + m_fname);
		}
		/// <summary>
		/// Appends one list element per message in each host's nMail. No Attached child is written,
		/// so LoadRecMail shows a space in the first column for these rows.
		/// </summary>
		public void SaveNewMail() {
			int i;

			for (i = 0; i < dhis.Count; i++) {
				DeliHostInfo dhi = (DeliHostInfo)dhis[i];
				int j;

				XmlNode nNode = m_doc.SelectSingleNode("/top/Hosts/Host/id[.='" + dhi.id + "']/../lists");
				if (nNode != null) {
					for (j = 0; j < dhi.nMail.Count; j++) {
						gMail.RecMail rmail = (gMail.RecMail)dhi.nMail[j];
						XmlNode cNode = m_doc.CreateNode(XmlNodeType.Element, "list", "");
						XmlUtil.SetInnerText(cNode, "Date", rmail.date);
						XmlUtil.SetInnerText(cNode, "RSDate", rmail.date1);
						XmlUtil.SetInnerText(cNode, "From", rmail.from);
						XmlUtil.SetInnerText(cNode, "To", rmail.to);
						XmlUtil.SetInnerText(cNode, "Subject", rmail.subject);
						XmlAttribute xa = m_doc.CreateAttribute("fid");
						xa.Value = rmail.fid;
						cNode.Attributes.Append(xa);
						nNode.AppendChild(cNode);
					}
				}
			}
			m_doc.Save(m_home + "\\" + m_fname);
		}
		/// <summary>
		/// Same as the loop above for a single host, but also stores the attachment count as
		/// Attached.
		/// </summary>
		public void SaveNewMail(DeliHostInfo dhi) {
			int i;

			XmlNode nNode = m_doc.SelectSingleNode("/top/Hosts/Host/id[.='" + dhi.id + "']/../lists");
			if (nNode != null) {
				for (i = 0; i < dhi.nMail.Count; i++) {
					gMail.RecMail rmail = (gMail.RecMail)dhi.nMail[i];
					XmlNode cNode = m_doc.CreateNode(XmlNodeType.Element, "list", "");
					XmlUtil.SetInnerText(cNode, "Date", rmail.date);
					XmlUtil.SetInnerText(cNode, "RSDate", rmail.date1);
					XmlUtil.SetInnerText(cNode, "From", rmail.from);
					XmlUtil.SetInnerText(cNode, "To", rmail.to);
					XmlUtil.SetInnerText(cNode, "Subject", rmail.subject);
					string ss = rmail.tar.Count.ToString();
					XmlUtil.SetInnerText(cNode, "Attached", ss);
					XmlAttribute xa = m_doc.CreateAttribute("fid");
					xa.Value = rmail.fid;
					cNode.Attributes.Append(xa);
					nNode.AppendChild(cNode);
				}
			}
			m_doc.Save(m_home + "\\" + m_fname);
		}
		/// <summary>
		/// Returns null rather than an empty array when no hosts exist.
		/// </summary>
		public string[] GetHostIds() {
			XmlNodeList nlst;
			string[] hids = null;

			nlst = m_doc.SelectNodes("/top/Hosts/Host/id");
			if (nlst.Count > 0) {
				hids = new string[nlst.Count];
				for (int i = 0; i < nlst.Count; i++) {
					hids[i] = nlst[i].InnerText;
				}
			}
			return hids;
		}

		/// <summary>
		/// Reads /top/Application/&lt;sec&gt;/&lt;param&gt;, or returns def when the node is
		/// absent.
		/// </summary>
		public string GetProfileString(string sec, string param, string def) {
			string wdir=def;

			XmlNode wNode = m_doc.SelectSingleNode("/top/Application/"+sec+"/"+param);
			if (wNode != null) {
				wdir = wNode.InnerText;
			}
			return wdir;
		}
		/// <summary>
		/// Falls back to def when the node is missing or its text does not convert to an int.
		/// </summary>
		public int GetProfileInt(string sec, string param, int def) {
			int ival=def;

			XmlNode wNode = m_doc.SelectSingleNode("/top/Application/" + sec + "/" + param);
			if (wNode != null) { 
				try {
					ival = Convert.ToInt32(wNode.InnerText);
				} catch {
				}
			}
			return ival;
		}
		/// <summary>
		/// Writes into the node returned by XmlUtil.CreatePath under /top; nothing is saved to disk
		/// here.
		/// </summary>
		public void SetProfileString(string sec, string param, string val) {
			XmlNode tNode = m_doc.SelectSingleNode("/top");
			XmlNode xNode = XmlUtil.CreatePath(tNode, "Application/" + sec + "/" + param);
			if (xNode!=null) {
				xNode.InnerText = val;
			}
		}
		public void SetProfileInt(string sec, string param, int val) {
			XmlNode tNode = m_doc.SelectSingleNode("/top");
			XmlNode xNode = XmlUtil.CreatePath(tNode, "Application/" + sec + "/" + param);
			if (xNode!=null) {
				xNode.InnerText = val.ToString();
			}
		}
		/// <summary>
		/// stmp comes from the selector: [0] tree type, [1] host id, [2] first-level key. The first
		/// RecSubTree's Type selects the prefix length: 0 takes 10 characters of the Tag field, 1
		/// takes 7, and anything else gives "". For "Rec2", it collects the second tree's field
		/// from entries whose prefix equals stmp[2], and only when that tree's type is 0 or 10.
		/// Otherwise it collects the prefixes. Returns the keys in hsidx, or null if none.
		/// </summary>
		public string[] GetSubDatas(string[] stmp) {
			string[] idt = null;
			string tag="";
			string tag2="";
			int type=-1;
			int type2=-1;

			XmlNode znode;
			znode = m_doc.SelectSingleNode("/top/Application/RecSubTrees/RecSubTree[position()=1]");
			if (znode!=null) {
				XmlNode wnode = znode.SelectSingleNode("Tag");
				if (wnode!=null) {
					tag=wnode.InnerText;
				}
				wnode = znode.SelectSingleNode("Type");
				if (wnode!=null) {
					type=Convert.ToInt32(wnode.InnerText);
				}
			}
            if (stmp[0] == "Rec2") {
                znode = m_doc.SelectSingleNode("/top/Application/RecSubTrees/RecSubTree[position()=2]");
				if (znode!=null) {
					XmlNode wnode = znode.SelectSingleNode("Tag");
					if (wnode!=null) {
						tag2=wnode.InnerText;
					}
					wnode = znode.SelectSingleNode("Type");
					if (wnode!=null) {
						type2=Convert.ToInt32(wnode.InnerText);
					}
				}
			}
			HTable hhash = new HTable();
		    XmlNode hlist = m_doc.SelectSingleNode("/top/Hosts/Host/id[.='" + stmp[1] + "']/../lists");
            if (hlist != null)
            {
				for (int i=0; i<hlist.ChildNodes.Count; i++) {
					XmlNode wnode = hlist.ChildNodes[i].SelectSingleNode(tag);
					if (wnode!=null) {
						string stmp2="";
						if (type==0) {
							stmp2=wnode.InnerText.Substring(0,10);
						} else if (type==1) {
							stmp2=wnode.InnerText.Substring(0,7);
						}
						if (tag2!="") {
							XmlNode wnode2 = hlist.ChildNodes[i].SelectSingleNode(tag2);
							if (wnode2!=null) {
								if (stmp2==stmp[2]) {
									if (type2==0) {
										hhash.HTableAddObject(wnode2.InnerText,wnode2.InnerText);
									} else if (type2==10) {
										hhash.HTableAddObject(wnode2.InnerText,wnode2.InnerText);
									}
								}
							}
						} else {
							hhash.HTableAddObject(stmp2,wnode.InnerText);
						}
					}
				}
			}
			if (hhash.hsidx.Count>0) {
				idt=new string[hhash.hsidx.Count];
				for (int i=0; i<hhash.hsidx.Count; i++) { 
					HTable.HTableObj htmp = (HTable.HTableObj)hhash.hsidx[i];
					idt[i]=htmp.key;
				}
			}
			return idt;
		}
		/// <summary>
		/// Collects 10-character prefixes of the tag field only when flg is 0; any other flg yields
		/// null.
		/// </summary>
		public string[] GetSubDatas(string hid, string tag, int flg) {
			string[] idt = null;
			HTable hhash = new HTable();

			XmlNode hlist = m_doc.SelectSingleNode("/top/Hosts/Host/id[.='" + hid + "']/../lists");
			if (hlist != null) {
				for (int i = 0; i < hlist.ChildNodes.Count; i++) {
					XmlNode wnode = hlist.ChildNodes[i].SelectSingleNode(tag);
					if (wnode != null && flg == 0) {
						hhash.HTableAddObject(wnode.InnerText.Substring(0, 10), wnode.InnerText);
					}
				}
			}
			if (hhash.hsidx.Count > 0) {
				idt = new string[hhash.hsidx.Count];
				for (int i = 0; i < hhash.hsidx.Count; i++) {
					HTable.HTableObj htmp = (HTable.HTableObj)hhash.hsidx[i];
					idt[i] = htmp.key;
				}
			}
			return idt;
		}
		/// <summary>
		/// "*" matches every host.
		/// </summary>
		public bool IsHostName(string selw, string hid) {
			if (selw == "*") {
				return true;
			} else if (selw == hid) {
				return true;
			}
			return false;
		}
		/// <summary>
		/// With fewer than three selector parts no date filter applies; otherwise Date must start
		/// with stmp[2].
		/// </summary>
		public bool IsSelData(string[] stmp, XmlNode cNode) {
			if (stmp.Length < 3) {
				return true;
			}
			XmlNode snode = cNode.SelectSingleNode("Date");
			if (snode!=null) {
				if (snode.InnerText.IndexOf(stmp[2], 0) == 0) {
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// With fewer than four parts no sender filter applies; otherwise From must start with
		/// stmp[3].
		/// </summary>
		public bool IsSelAddr(string[] stmp, XmlNode cNode) {
			if (stmp.Length <4) {
				return true;
			}	
			XmlNode snode = cNode.SelectSingleNode("From");
			if (snode!=null) {
				if (snode.InnerText.IndexOf(stmp[3], 0) == 0)	{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Appends rows without clearing the list, so the view must be cleared beforehand if
		/// needed. Must run on the UI thread, as ReadMailFunc arranges. Rows without a fid
		/// attribute are skipped.
		/// </summary>
		public void LoadRecMail() {
			string mtmp;
			string[] stmp;

			mtmp = this.m_selmail;
			stmp = mtmp.Split('\t');

			// 	hostid‚جژو“¾
			XmlNodeList hid_list = m_doc.SelectNodes("/top/Hosts/Host/id");
			if (hid_list.Count > 0) {
				for (int i = 0; i < hid_list.Count; i++) {
					if (IsHostName(stmp[1], hid_list[i].InnerText)) {
						XmlNode hNode = m_doc.SelectSingleNode("/top/Hosts/Host/id[.='" + hid_list[i].InnerText + "']/../lists");
						if (hNode != null) {
							for (int j = 0; j < hNode.ChildNodes.Count; j++) {
								if (IsSelData(stmp, hNode.ChildNodes[j]) && IsSelAddr(stmp, hNode.ChildNodes[j])) {
									XmlAttribute xa = hNode.ChildNodes[j].Attributes["fid"];
									if (xa != null) {
										string ss = " ";
										string atthd = XmlUtil.GetInnerText(hNode.ChildNodes[j], "Attached", "0");
										// The first column shows the attachment count, or a single
										// space when it is 0 or missing.
										if (atthd != "0") {
											ss = atthd;
										}
										ListViewItem lvi = new ListViewItem(ss);
										lvi.SubItems.Add(XmlUtil.GetInnerText(hNode.ChildNodes[j], "Date", ""));
										lvi.SubItems.Add(XmlUtil.GetInnerText(hNode.ChildNodes[j], "RSDate", ""));
										lvi.SubItems.Add(XmlUtil.GetInnerText(hNode.ChildNodes[j], "From", ""));
										lvi.SubItems.Add(XmlUtil.GetInnerText(hNode.ChildNodes[j], "Subject", ""));
										lvi.Tag = hid_list[i].InnerText + "\t" + xa.Value;
										this.m_listView1.Items.Add(lvi);
									}
								}
							}
						}

					}
				}
			}

		}
		/// <summary>
		/// Returns null when there is no matching list entry or the file read returns null. The
		/// header fields from the XML replace those parsed from the stored text.
		/// </summary>
		public gMail.RecMail GetMailInfo(string hid, string fid) {
			gMail.RecMail rmail = null;
			XmlNode hNode = m_doc.SelectSingleNode("/top/Hosts/Host/id[.='" + hid + "']/../lists/list[@fid='" + fid + "']");
			if (hNode != null) {
				StringUtil sutil = new StringUtil();
				string filepath = m_home + "\\" + hid + "\\Recive\\" + fid + ".dat";
				string datas = sutil.ReadFileString(filepath);
				if (datas != null) {
					rmail = new gMail.RecMail(datas);
					rmail.date = XmlUtil.GetInnerText(hNode, "Date", "");
					rmail.date1 = XmlUtil.GetInnerText(hNode, "RSDate", "");
					rmail.from = XmlUtil.GetInnerText(hNode, "From", "");
					rmail.to = XmlUtil.GetInnerText(hNode, "To", "");
					rmail.subject = XmlUtil.GetInnerText(hNode, "Subject", "");
				}
			}
			return rmail;
		}
		/// <summary>
		/// Returns "" when no list entry matches; otherwise returns whatever ReadFileString gives
		/// for the .dat file.
		/// </summary>
		public string GetMailData(string hid, string fid) {
			string datas = "";
			XmlNode hNode = m_doc.SelectSingleNode("/top/Hosts/Host/id[.='" + hid + "']/../lists/list[@fid='" + fid + "']");
			if (hNode != null) {
				StringUtil sutil = new StringUtil();
				string filepath = m_home + "\\" + hid + "\\Recive\\" + fid + ".dat";
				datas = sutil.ReadFileString(filepath);
			}
			return datas;
		}
	}
}
