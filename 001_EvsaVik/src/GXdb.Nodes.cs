/*
 * Builds and queries per-tag key indexes over a table's records, and adds, updates and deletes
 * records passed in as XML fragments. Each record sits in a slot whose bytes hold an id, an update
 * flag and a buffer position. Its text comes either from that pending buffer or from a division
 * file: the slot number divided by mdiv picks the file, which GetMDivData loads into m_lar. Key
 * queries look for a prebuilt KeyIndex (GetKeyDatas also tries a KeyDoc) and otherwise scan every
 * record, gathering values in an HTable. Writes hold MemLock(2) and release it in a finally block,
 * while queries hold MemLock(0).
 */
using System;
using System.Collections;
using System.Text;
using System.IO;
using System.Xml;

namespace EvsaVik {
	public partial class GXdb {
		/// <summary>
		/// Each key entry is "tag:n"; the tag before ':' is looked up in the record XML, and the
		/// whole split pair is passed to ReadKeyIndex or ReadKeyDoc. m_newdb selects the index
		/// kind: 2 builds KeyIndex files, 1 builds KeyDoc files, and anything else collects values
		/// in one in-memory HTable and then calls MakeKeyIndex per tag. With setb 1, a record that
		/// lacks a tag is rebuilt by NewDataByBase and marked as updated, and lupd then forces the
		/// division files to be rewritten.
		/// </summary>
		public void MakeKey(string[] key,int setb,Hashtable sht) { //key tag1:0,tag2:1
			byte[]		idow = null;
			MemInfo		mi;
			int		i,j,k;
			int		idx = -1;
			int		lupd = 0;
			KeyIndex[]	pki = null;
			KeyDoc[]	pkd = null;
			HTable		phk = null;
			int		no;
			string[] xkey,datar;
			string	xml;
			int		pid;
			string[] kstr;
			if(m_newdb==2) {
				pki = new KeyIndex[key.Length];
				for(k=0;k<key.Length;k++) {
					pki[k] = ReadKeyIndex(m_dn+"\\"+m_co+"\\"+m_table,key[k].Split(':'));
				}
				// Slots whose first four bytes hold a negative id are skipped.
				for(i=0;i<MemBaseCount(0);i++) {
					idow = GetMemBase(0,i);
					no = ByteFunc.SubInt(idow,0);
					if(no > -1) {
						mi = (MemInfo)GetDataToArray(0,no);
						// idx carries across the loop, so GetOuterXml reloads a division file only
						// when the division of no changes.
						xml = GetOuterXml(mi,no,ref idx);
						datar = new string[key.Length];
						for(k=0;k<key.Length;k++) {
							xkey = key[k].Split(':');
							datar[k] = GetDataFromXml(xkey[0],xml);
							if(datar[k]==null && setb==1) {
								mi.txt = NewDataByBase(xml,xkey[0]);
								mi.upd = 1;
								SetDataToArray(0,i,mi);
								// The added tag counts as an empty value, so the record is still
								// indexed, under "".
								datar[k] = "";
								lupd = 1;
							}
							if(datar[k]!=null) {
								// A field can hold several tab-separated values, and each one
								// becomes a key entry. For example, "a\tb" adds mi.id under both
								// "a" and "b".
								kstr = datar[k].Split('\t');
								for(j=0;j<kstr.Length;j++) {
									pki[k].UpdateKeyData(kstr[j],mi.id);
								}
							}
						}
					}
				}
				for(k=0;k<key.Length;k++) {
					pki[k].Save();
				}
			} else if(m_newdb==1) {
				pkd = new KeyDoc[key.Length];
				for(k=0;k<key.Length;k++) {
					pkd[k] = ReadKeyDoc(m_dn+"\\"+m_co+"\\"+m_table,key[k].Split(':'));
				}
				for(i=0;i<MemBaseCount(0);i++) {
					idow = GetMemBase(0,i);
					no = ByteFunc.SubInt(idow,0);
					if(no > -1) {
						mi = (MemInfo)GetDataToArray(0,no);
						// Clearing txt means that, when m_mem is 0, GetOuterXml reads the record
						// from its division file and not from the pending buffer.
						mi.upd = 0; mi.txt = "";
						xml = GetOuterXml(mi,no,ref idx);
						datar = new string[key.Length];
						for(k=0;k<key.Length;k++) {
							xkey = key[k].Split(':');
							datar[k] = GetDataFromXml(xkey[0],xml);
							if(datar[k]==null && setb==1) {
								mi.txt = NewDataByBase(xml,xkey[0]);
								mi.upd = 1;
								SetDataToArray(0,i,mi);
								datar[k] = "";
								lupd = 1;
							}
							if(datar[k]!=null) {
								kstr = datar[k].Split('\t');
								for(j=0;j<kstr.Length;j++) {
									pkd[k].UpdateKeyData(kstr[j],mi.id,m_minpos,0);
								}
							}
						}
					}
				}
				for(k=0;k<key.Length;k++) {
					pkd[k].Save(sht);
				}
			} else {
				phk = new HTable();
				for(i=0;i<MemBaseCount(0);i++) {
					idow = GetMemBase(0,i);
					pid = ByteFunc.SubInt(idow,0);
					if(pid > -1) {
						mi = (MemInfo)GetDataToArray(0,pid);
						xml = GetOuterXml(mi,pid,ref idx);
						datar = new string[key.Length];
						for(k=0;k<key.Length;k++) {
							xkey = key[k].Split(':');
							datar[k] = GetDataFromXml(xkey[0],xml);
							if(datar[k]==null && setb==1) {
								mi.txt = NewDataByBase(xml,xkey[0]);
								mi.upd = 1;
								SetDataToArray(0,i,mi);
								datar[k] = "";
								lupd = 1;
							}
							if(datar[k]!=null) {
								kstr = datar[k].Split('\t');
								for(j=0;j<kstr.Length;j++) {
									// All tags share the single phk table, keyed per tag through
									// xkey[0]. MakeKeyIndex splits it into per-tag indexes after
									// the scan.
									UpdateKeyData(phk,xkey[0],kstr[j],mi.id);
								}
							}
						}
					}
				}
			}
			if(lupd==1) { //新規登録された場合
				// Runs once per division, passing the division's first slot. The division file is
				// rewritten only when UpdateDivData reports 1.
				for(i=0;i<MemBaseCount(0);i+=mdiv) {
					if(UpdateDivData(m_infos,i,MemBaseCount(0))==1) {
						WriteMDivFile(i,MemBaseCount(0));
					}
				}
			}
			// KeyIndex and KeyDoc were already saved inside their loops. Only the HTable path
			// still has to write its indexes and close the table.
			if(m_newdb==2) {
				return;
			} else if(m_newdb==1) {
				return;
			} else {	//キー情報の作成
				for(k=0;k<key.Length;k++) {
					xkey = key[k].Split(':');
					MakeKeyIndex(phk,xkey[0]);
				}
				phk.Close();
			}
		}
		//key 'no' datで完全一致 複数の時はリターン
		//key 'name'dat* で開始文字部分一致
		//key 'name*dat* で途中一致 最初は完全一致
		//key '*ts*' yy="*tok*" gg*t で複合
		public string[][] GetKeyDatas(string key,string dat,int withmpos,int getcount,Hashtable sht) {	//Xdb*
			byte[]		idow;
			MemInfo		mi;
			BinaryInfo	bi;
			int			i,j;
			int			idx = -1;
			int			no;
			string		xml,dtk;
			string[]	xdat;
			string[][]	dout = null;
			string[] val;
			MemLock(0);
			Regcmp reg = new Regcmp();

			KeyIndex ki = GetKeyIndex(key);
			if(ki!=null) {
				dout = ki.GetKeyList(null,dat,withmpos,getcount);
			} else {
				KeyDoc kd = GetKeyDoc(key);
				if(kd!=null) {
					dout = kd.GetKeyList(dat,withmpos,getcount,sht);
				} else {
					// No index exists for this tag, so every record is read. Each tab-separated
					// value is added to the HTable with itself as the key.
					idow = new byte[12];
					HTable ht = new HTable();
					for(i=0;i<MemBaseCount(0);i++) {
						idow = GetMemBase(0,i);
						no = ByteFunc.SubInt(idow,0);
						if(no > -1) {
							// When m_binary is 0, records are XML text (MemInfo). Otherwise they
							// are decoded field arrays (BinaryInfo).
							if(m_binary==0) {
								mi = (MemInfo)GetDataToArray(0,no);
								xml = GetOuterXml(mi,no,ref idx);
								if(xml!="") {
									dtk = GetDataFromXml(key,xml);	//xml=tag1=dat\ttag2=dat
									if(dtk!=null && dtk!="") {
										val = dtk.Split('\t');
										for(j=0;j<val.Length;j++) {
											ht.HTableAdd(val[j],val[j]);
										}
									}
								}
							} else {
								bi = (BinaryInfo)GetDataToArray(0,no);
								xdat = GetOuterXml(bi,no,null,ref idx);
								dtk = GetDataFromXml(key,xdat);	//xml=tag1=dat\ttag2=dat
								if(dtk!=null && dtk!="") {
									val = dtk.Split('\t');
									for(j=0;j<val.Length;j++) {
										ht.HTableAdd(val[j],val[j]);
									}
								}
							}
						}
					}
					if(ht.hsidx.Count>0) {
						dout = new string[ht.hsidx.Count][];
						for(i=0;i<ht.hsidx.Count;i++) {
							dout[i] = new string[2];
							HTable.HTableDat hd = (HTable.HTableDat)ht.hsidx[i];
							dout[i][0] = hd.key;
						}
					}
				}
			}
			MemUnLock(0);
			return dout;
		}
		/// <summary>
		/// Returns the values of one tag gathered in an HTable. Each value is cut to datalen
		/// characters when datalen is positive, so with datalen 3 "Tokyo" becomes "Tok". Unlike
		/// GetKeyDatas, empty values are kept, and values are not split on tabs.
		/// </summary>
		public string[] GetKeyAllData(string key,int datalen,byte[] map) { //val1(',')val2...
			byte[]		idow;
			MemInfo		mi;
			BinaryInfo	bi;
			string[] dout;
			int			i;
			int			idx = -1;
			int			no;
			string		xml,dtk;
			string[]	xdat,val;
			MemLock(0);

			KeyIndex ki = GetKeyIndex(key);
			if(ki!=null) {
				dout = ki.GetKeyAllData(null,datalen,map);
			} else {
				HTable ht = new HTable();		//リターンする文字列配列
				idow = new byte[12];
				for(i=0;i<MemBaseCount(0);i++) {
					idow = GetMemBase(0,i);
					no = ByteFunc.SubInt(idow,0);
					if(no > -1) {
						if(m_binary==0) {
							mi = (MemInfo)GetDataToArray(0,no);
							// Resetting idx to -1 makes GetOuterXml reload the division file for
							// every record that is read from disk.
							idx = -1;
							xml = GetOuterXml(mi,no,ref idx);
							if(xml!="") {
								dtk = GetDataFromXml(key,xml);	//xml=tag1=dat\ttag2=dat
								if(dtk!=null) {
									if(datalen>0 && dtk.Length>datalen) {
										dtk = dtk.Substring(0,datalen);
									}
									ht.HTableAdd(dtk,dtk);          //key=キー:値
								}
							}
						} else {
							bi = (BinaryInfo)GetDataToArray(0,no);
							idx = -1;
							xdat = GetOuterXml(bi,i,null,ref idx);
							// In binary mode only the tag part before ':' is used.
							val = key.Split(':');
							dtk = GetDataFromXml(val[0],xdat);
							if(dtk!=null) {
								if(datalen>0 && dtk.Length>datalen) {
									dtk = dtk.Substring(0,datalen);
								}
								ht.HTableAdd(dtk,dtk);
							}
						}
					}
				}
				if(ht.hsidx.Count>0) {
					dout = new string[ht.hsidx.Count];
					for(i=0;i<ht.hsidx.Count;i++) {
						HTable.HTableDat hd = (HTable.HTableDat)ht.hsidx[i];
						dout[i] = hd.key;                        //dout={キー}
					}
				} else {
					// Callers get null, not an empty array, when no record has the tag.
					dout = null;
				}
			}
			MemUnLock(0);
			return dout;
		}
		/// <summary>
		/// AddNode and UpdNode compare this count with autocommit to decide when to call
		/// CommitFunc.
		/// </summary>
		public int GetUpdCount() {
			return updcnt;
		}
		//-------------------------------------------------------
		public void WriteAttribute(WsString ws,XmlNode dNode) {
			for(int d=0;d<dNode.Attributes.Count;d++) {
				ws.Write(" ");
				ws.Write(dNode.Attributes[d].Name);
				ws.Write("=\"");
				ws.Write(System.Security.SecurityElement.Escape(dNode.Attributes[d].Value));
				ws.Write("\"");
			}
		}
		//---------------------------------------------------
		public void WriteChildData(WsString ws,XmlNode cNode,XmlNode bNode,string ppath) {
			// An empty template element produces no output.
			if(cNode.InnerXml=="")
				return;
			if(cNode.InnerXml.Substring(0,1)=="<") {	//子要素 セカンダリー
				XmlNode bc = bNode.SelectSingleNode(cNode.Name);	//データ側の子要素
				// When the data record lacks the container, its whole subtree is omitted rather
				// than written as empty elements.
				if(bc==null) {	//該当要素が空
					return;
				}
				for(int k=0;k<cNode.ChildNodes.Count;k++) {
					WriteChildData(ws,cNode.ChildNodes[k],bc,ppath);
				}
			} else {
				string[] telm = cNode.InnerText.Split(':');	//テーブル名が指定されている場合は取り除く
				XmlNode be = bNode.SelectSingleNode(cNode.Name);	//該当要素を検索
				if(be!=null) {	//該当要素の有無
					ws.Write("<"+telm[0]);
					WriteAttribute(ws,be);
					ws.Write(">");
					// Only the data element's inner text is copied, so any markup nested inside it
					// is written as escaped text.
					ws.Write(System.Security.SecurityElement.Escape(be.InnerText));
					ws.Write("</"+telm[0]+">");
				} else {
					// A missing data element still produces an empty element, so every leaf field
					// in the template appears in the output.
					ws.Write("<"+telm[0]+"></"+telm[0]+">");
				}
			}
		}
		//---------------------------------------------------
		public void GetLXmlNodes(WsString ws,XmlNode pNode,XmlNode bNode) {
			ws.Write("<data");
			WriteAttribute(ws,pNode); //pNode属性出力
			ws.Write(">");	//data
			for(int j=0;j<bNode.ChildNodes.Count;j++) {
				WriteChildData(ws,bNode.ChildNodes[j],pNode,bNode.ChildNodes[j].Name);
			}
			ws.Write("</data>");
		}
		/// <summary>
		/// Wrapping in &lt;top&gt; lets dat hold several records, or be empty. With template
		/// &lt;r&gt;&lt;a&gt;name&lt;/a&gt;&lt;/r&gt;, the input &lt;r
		/// id="3"&gt;&lt;a&gt;x&lt;/a&gt;&lt;/r&gt; becomes &lt;data
		/// id="3"&gt;&lt;name&gt;x&lt;/name&gt;&lt;/data&gt;.
		/// </summary>
		public string GetLXmlNodes(string dat) {
			WsString ws = new WsString();
			XmlDocument rootdoc = new XmlDocument();
			rootdoc.LoadXml("<top>"+m_baseNode.InnerXml+"</top>");
			XmlNode bNode = rootdoc.SelectSingleNode("/top");
        
			XmlDocument docs = new XmlDocument();
			docs.LoadXml("<top>"+dat+"</top>");
			XmlNode sNode = docs.SelectSingleNode("/top"); //top.ChildNodes 空文字対応
			for(int k=0;k<sNode.ChildNodes.Count;k++) {	//PARENTD親要素
				GetLXmlNodes(ws,sNode.ChildNodes[k],bNode.FirstChild);
			}
			string rt = ws.GetString();
			return(rt);
		}
		/// <summary>
		/// Records are normalised through GetLXmlNodes, stored in slot array 1 with upd 1 and their
		/// full XML, and then passed to UpdateKey with no old text.
		/// </summary>
		public int AddNode(string dat,Hashtable sht) {
			int i;
			MemInfo mi;
			MemLock(2);
			try {
			OpenTFileBase();
			string xdat = GetLXmlNodes(dat);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<top>"+xdat+"</top>");
			XmlNode topNode = doc.SelectSingleNode("top");
			for(i=0;i<topNode.ChildNodes.Count;i++) {
				XmlNode pNode = topNode.ChildNodes[i];
				XmlAttribute attr = pNode.Attributes["id"];
				if(attr==null) {
					attr = doc.CreateAttribute("id");
					pNode.Attributes.Append(attr);
				}
				// Any id already in the input is overwritten, so AddNode always inserts new
				// records.
				attr.Value = GetNewId().ToString();
				mi = new MemInfo();
				mi.id = Convert.ToInt32(attr.Value);
				mi.upd = 1; mi.txt = pNode.OuterXml;
				SetDataToArray(1,mi.id,mi);
				UpdateKey(mi,0,null,null,null);
			}
			if(GetUpdCount()>=autocommit) {
				CommitFunc(sht);
			}
			} finally { MemUnLock(2); }
			return nextid-1;	//最後に登録したID
		}
		/// <summary>
		/// A record with a missing or empty id is inserted under a new id. Otherwise its current
		/// text is read first and passed to UpdateKey as oxml, so the old key values can be
		/// matched; for new records oxml stays null.
		/// </summary>
		public int UpdNode(string dat,Hashtable sht) {	//dat=<r id="33">aaa</r>
			int i;
			MemInfo mi;
			MemLock(2);
			try {
			OpenTFileBase();
			string xdat = GetLXmlNodes(dat);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<top>"+xdat+"</top>");
			XmlNode topNode = doc.SelectSingleNode("top");
			for(i=0;i<topNode.ChildNodes.Count;i++) {
				string	oxml = null;
				XmlNode pNode = topNode.ChildNodes[i];
				XmlAttribute attr = pNode.Attributes["id"];	//属性番号取得
				if(attr==null) {
					attr = doc.CreateAttribute("id");
					pNode.Attributes.Append(attr);
					attr.Value = GetNewId().ToString();	//新規登録
				} else if(attr.Value=="") {
					attr.Value = GetNewId().ToString();	//新規登録
				} else {
					// A non-numeric id makes Convert.ToInt32 throw FormatException. The finally
					// block still releases the lock, but records processed earlier in the loop
					// stay stored.
					int no = Convert.ToInt32(attr.Value);	//キー番号
					MemInfo omi = (MemInfo)GetDataToArray(1,no);
					int idx = -1;
					oxml = GetOuterXml(omi,no,ref idx);
				}
				mi = new MemInfo();
				mi.id = Convert.ToInt32(attr.Value);	//キー番号
				mi.upd = 1; mi.txt = pNode.OuterXml;	//新データ
				SetDataToArray(1,mi.id,mi);
				UpdateKey(mi,0,oxml,null,null);
			}
			if(GetUpdCount()>=autocommit) {
				CommitFunc(sht);
			}
			} finally { MemUnLock(2); }
			return nextid-1;
		}
		/// <summary>
		/// Only records with a non-empty id are handled; each one has its keys removed before its
		/// slot is deleted. This method never triggers autocommit and always returns 0.
		/// </summary>
		public int DelNode(string dat) {
			int			i;
			MemInfo		mi;

			MemLock(2);
			try {
			OpenTFileBase();
			string xdat = GetLXmlNodes(dat);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<top>"+xdat+"</top>");
			XmlNode topNode = doc.SelectSingleNode("top");
			for(i=0;i<topNode.ChildNodes.Count;i++) {
				XmlNode pNode = topNode.ChildNodes[i];
				XmlAttribute attr = pNode.Attributes["id"];
				if(attr!=null && attr.Value!="") {
					int no = Convert.ToInt32(attr.Value);
					mi = (MemInfo)GetDataToArray(1,no);
					DeleteKey(mi,0);
					DeleteDataToArray(no);
				}
			}
			} finally { MemUnLock(2); }
			return 0;
		}
		/// <summary>
		/// Replaces the contents of m_lar with division m. A text file gives one entry per line; a
		/// .bdt file gives length-prefixed byte records. A missing file leaves m_lar empty.
		/// </summary>
		public void GetMDivData(int m) {
			m_lar.Clear();
			if(m_binary == 0) {
				string fn = m_dn+"\\"+m_co+"\\"+m_table+"\\data"+m.ToString()+".xml";
				if(File.Exists(fn)) {
					StreamReader sr = new StreamReader(fn,enc);
					string file = sr.ReadLine();
					while(file!=null) {
						m_lar.Add(file);
						file = sr.ReadLine();
					}
					sr.Close();
				}
			} else {
				string fn = m_dn+"\\"+m_co+"\\"+m_table+"\\data"+m.ToString()+".bdt";
				if(File.Exists(fn)) {
					FileStream	fs = new FileStream(fn,FileMode.Open,FileAccess.Read);
					byte[]		llen = new byte[2];
					int		i;
					int		rr = 0;
					// i counts the bytes consumed. For example, records of 3 and 5 bytes occupy
					// 2+3+2+5 = 12 bytes and yield two entries.
					for(i=0;i<fs.Length;) {
						fs.Read(llen,0,2);
						i+=2;
						rr = ByteFunc.SubShort(llen,0);
						byte[]	rec = new byte[rr];
						fs.Read(rec,0,rr);
						i+=rr;
						m_lar.Add(rec);
					}
					fs.Close();
				}
			}
		}
		/// <summary>
		/// om records which division is currently in m_lar, and callers start it at -1. With mdiv
		/// 100 and i 250, division 2 is loaded and entry 50 is returned. When m_mem is not 0, only
		/// mi.txt is used.
		/// </summary>
		public string GetOuterXml(MemInfo mi,int i,ref int om) {
			string xml = "";
			if(m_mem==0) {
				// Pending text in the buffer takes precedence over the division file.
				if(mi.txt != "") {
					xml = mi.txt;
				} else {
					int m = i/mdiv;
					if(m!=om) {
						GetMDivData(m);
						om = m;
					}
					xml = (string)m_lar[i%mdiv];
				}
			} else {
				xml = mi.txt;
			}
			return xml;
		}
		/// <summary>
		/// Binary counterpart of the method above. A null bi.dat means the record is not in the
		/// buffer, so the division record is decoded with ReadLineData, guided by paths.
		/// </summary>
		public string[] GetOuterXml(BinaryInfo bi,int i,string[][] paths,ref int om) {
			string[] xml = null;
			if(m_mem==0) {
				if(bi.dat != null) {
					xml = bi.dat;
				} else {
					int m = i/mdiv;
					if(m!=om) {
						GetMDivData(m);
						om = m;
					}
					byte[] rec = (byte[])m_lar[i%mdiv];
					xml = ReadLineData(rec,paths);
				}
			} else {
				xml = bi.dat;
			}
			return xml;
		}
		/// <summary>
		/// Always reads from the division file and ignores any pending buffer text.
		/// </summary>
		public string GetHDXml(MemInfo mi,int i,ref int om) {
			string xml = "";
			int m = i/mdiv;
			if(m!=om) {
				GetMDivData(m);
				om = m;
			}
			xml = (string)m_lar[i%mdiv];
			return xml;
		}
		public string[] GetHDXml(BinaryInfo bi,int i,ref int om) {
			string[] xml = null;
			int m = i/mdiv;
			if(m!=om) {
				GetMDivData(m);
				om = m;
			}
			byte[] rec = (byte[])m_lar[i%mdiv];
			xml = ReadLineData(rec,null);
			return xml;
		}
		/// <summary>
		/// The position of tag within the comma-separated m_mkey list selects the entry in
		/// m_keyindex, and the first match wins. GetKeyDoc and GetHTable below use the same lookup
		/// on their own arrays.
		/// </summary>
		public KeyIndex GetKeyIndex(string tag) {
			if(m_keyindex!=null && m_mkey!="") {
				string[] xkey = m_mkey.Split(',');	//tag1:0,tag2:1
				for(int i=0;i<xkey.Length;i++) {
					string[] telm = xkey[i].Split(':');
					if(telm[0]==tag) {
						return m_keyindex[i];
					}
				}
			}
			return null;
		}
		public KeyDoc GetKeyDoc(string tag) {
			if(m_keydoc!=null && m_mkey!="") {
				string[] xkey = m_mkey.Split(',');	//tag1:0,tag2:1
				for(int i=0;i<xkey.Length;i++) {
					string[] telm = xkey[i].Split(':');
					if(telm[0]==tag) {
						return m_keydoc[i];
					}
				}
			}
			return null;
		}
		public HTable GetHTable(string tag) {
			if(m_hkey!=null && m_mkey!="") {
				string[] xkey = m_mkey.Split(',');	//tag1:0,tag2:1
				for(int i=0;i<xkey.Length;i++) {
					string[] telm = xkey[i].Split(':');
					if(telm[0]==tag) {
						return m_hkey[i];
					}
				}
			}
			return null;
		}
		/// <summary>
		/// gno indexes ht.hsidx; a negative or out-of-range gno returns null. Bytes already held in
		/// KyRec.buf are returned directly; otherwise the range [pos, epos) is read from fname, and
		/// a missing file gives null.
		/// </summary>
		public byte[] GetChildData(string fname,HTable ht,int gno) {
			byte[] rt = null;
			if(gno < 0) {
				return rt;
			}
			if(gno < ht.hsidx.Count) {	//見つからない場合のgnoはマイナス値
				HTable.HTableObj hto = (HTable.HTableObj)ht.hsidx[gno];
				KyRec kr = (KyRec)hto.objs[0];
				if(kr.buf!=null) {	//バッファ上にのみ置く場合
					return kr.buf;
				}
				if(File.Exists(fname)) {
					FileStream	fs = new FileStream(fname,FileMode.Open);
					if(fs!=null) {
						rt = new byte[kr.epos-kr.pos];
						fs.Seek(kr.pos,SeekOrigin.Begin);
						fs.Read(rt,0,rt.Length);
						fs.Close();
					}
				}
			}
			return rt;
		}
		/// <summary>
		/// Like GetChildData, but the bytes read from disk are stored in kr.buf so later calls
		/// reuse them. gno must be a valid index into ht.hsidx.
		/// </summary>
		public KyRec GetChildRec(string fname,HTable ht,int gno) {
			HTable.HTableObj hto = (HTable.HTableObj)ht.hsidx[gno];
			KyRec kr = (KyRec)hto.objs[0];
			if(kr.buf==null && File.Exists(fname)) {
				FileStream	fs = new FileStream(fname,FileMode.Open);
				if(fs!=null) {
					kr.buf = new byte[kr.epos-kr.pos];
					fs.Seek(kr.pos,SeekOrigin.Begin);
					fs.Read(kr.buf,0,kr.buf.Length);
					fs.Close();
				}
			}
			return(kr);
		}
		/// <summary>
		/// Returns a zeroed bitmap with one bit per slot. 17 slots give (17-1)/8+1 = 3 bytes, and 0
		/// slots give 1 byte because -1/8 truncates to 0.
		/// </summary>
		public byte[] GetKeyMap(HTable ht,string tag,string dat) {
			byte[]	map = new byte[(MemBaseCount(0)-1)/8+1];
			return map;
		}
		/// <summary>
		/// Collects the distinct record numbers whose key matches dat from the tag's key file; any
		/// '/' in the tag becomes '-' in the file name. The search starts from the block GetHsKeyNo
		/// finds. A pattern containing * or ? is located by the text before its first wildcard.
		/// </summary>
		public ArrayList GetKeyAr(HTable ht,string tag,string dat) {
			string	fname = m_dn+"\\"+m_co+"\\"+m_table+"\\key"+tag.Replace('/','-')+".xml";
			ArrayList art = new ArrayList();
			int	fout = -2;
			int	gno = -1;
			int	pno = -1;
			int	i = dat.IndexOfAny("*?".ToCharArray());
			if(i==-1) {	//完全一致検索
				gno = ht.GetHsKeyNo(dat,ref fout,1);	//最初の検索
				if(gno > -1) {
					pno = fout;
				} else if(gno == -2) {
					pno = fout;
				} else if(gno == -1) {
					pno = -1;
					if(ht.hsidx.Count>0) {
						pno = ht.hsidx.Count-1;
					} else {
						return null;
					}
				}
			} else {	//部分一致検索
				string bdat = dat.Substring(0,i);
				gno = ht.GetHsKeyNo(bdat,ref fout,1);
				if(gno > -1) {
					pno = fout;
				} else if(gno == -2) {
					pno = fout;
				}
			}
			Regcmp reg = new Regcmp();
			for(i=pno+1;i<ht.hsidx.Count;i++) {
				HTable.HTableObj hto = (HTable.HTableObj)ht.hsidx[i];
				gno = reg.miRegcmp(dat,hto.key);
				if(gno==-1) {	//一致しない
					i = ht.hsidx.Count;
				}
			}
			int flg = 0;
			for(;flg==0;) {
				byte[]	buf = GetChildData(fname,ht,pno);
				if(buf!=null) {
					MemoryStream	ims = new MemoryStream(buf);
					StreamReader	sr = new StreamReader(ims,enc);
					int pflg = -1;
					string tl = sr.ReadLine();
					while(tl!=null) {
						int ek = tl.IndexOf("</dat>");
						// Skips the first five characters and takes the key text up to "</dat>".
						string dk = tl.Substring(5,ek-5);
						if(ht.RegCmp(dat,dk)==0) {
							pflg = 0;
							string no = GetDataFromXml("no",tl);
							if(no!=null) {
								// The no field holds comma-separated record numbers. Entries that
								// fail to parse are ignored, and numbers already collected are
								// skipped.
								string[] rec = no.Split(',');
								for(int r=0;r<rec.Length;r++) {
									int ino = -1;
									try {
										ino = Convert.ToInt32(rec[r]);
									}catch{};
									if(ino>-1) {
										if(art.IndexOf(ino)==-1) {
											art.Add(ino);
										}
									}
								}
							}
						} else {
							// Once a block has matched, the first non-matching line ends the outer
							// loop, though the rest of the current block is still read.
							if(pflg == 0) { //キーが続かなくなった場合
								flg = 1;
							}
						}
						tl = sr.ReadLine();
					}
					sr.Close();
					ims.Close();
				} else { //データが続かなくなったら終わる
					flg = 1;
				}
				pno++;
			}
			return art;
		}
		/// <summary>
		/// Reads the single text line that starts at byte pos of the buffer. Returns null if
		/// LineFile cannot open m_txts.
		/// </summary>
		public string ReadLineFromBuffer(int pos) {
			LineFile	lf = new LineFile();
			string data = null;
			if(lf.Open(m_txts,enc)) {
				lf.Seek(pos,SeekOrigin.Begin);
				data = lf.ReadLine();
				lf.Close();
			}
			return data;
		}
		/// <summary>
		/// Buffer records use the same framing as .bdt files: a 2-byte length, then that many
		/// bytes.
		/// </summary>
		public string[] ReadDataFromBuffer(int pos) {
			byte[]	llen = new byte[2];
			m_txts.Seek(pos,SeekOrigin.Begin);
			m_txts.Read(llen,0,2);
			int xlen = ByteFunc.SubShort(llen,0);
			byte[]	rec = new byte[xlen];
			m_txts.Read(rec,0,xlen);
			string[] xdat = ReadLineData(rec,null);
			return xdat;
		}
		/// <summary>
		/// Each slot entry packs the id at byte 0, the update flag at byte 4 and the buffer
		/// position at byte 8. Record text is loaded only when the flag is 1 and the position is
		/// non-negative. In this file, key scans read array 0 and AddNode, UpdNode and DelNode read
		/// array 1.
		/// </summary>
		public object GetDataToArray(int rw,int no) {
			if(m_binary == 0) {
				byte[] idow = GetMemBase(rw,no);
				MemInfo mi = new MemInfo();
				mi.id = ByteFunc.SubInt(idow,0);
				mi.upd = ByteFunc.SubInt(idow,4);
				if(mi.upd==1) {
					int pos = ByteFunc.SubInt(idow,8);
					if(pos > -1) {
						mi.txt = ReadLineFromBuffer(pos);
					}
				}
				return(mi);
			} else {
				byte[] idow = GetMemBase(rw,no);
				BinaryInfo bi = new BinaryInfo();
				bi.id = ByteFunc.SubInt(idow,0);
				bi.upd = ByteFunc.SubInt(idow,4);
				if(bi.upd==1) {
					int pos = ByteFunc.SubInt(idow,8);
					if(pos > -1) {
						bi.dat = ReadDataFromBuffer(pos);
					}
				}
				return(bi);
			}
		}
		/// <summary>
		/// A non-empty template element holds "path:mode". path selects the data child; mode "node"
		/// copies its inner XML, and any other mode copies its inner text. When the data child
		/// exists, a template text without ':' makes telm[1] throw IndexOutOfRangeException.
		/// </summary>
		public void SetRXmlNode(XmlNode tNode,XmlNode dNode) {
			for(int i=0;i<tNode.ChildNodes.Count;i++) {
				if(tNode.ChildNodes[i].NodeType == XmlNodeType.Element &&
						tNode.ChildNodes[i].InnerText != "") {
          char[] c = new char[] {':'};
					string[] telm = tNode.ChildNodes[i].InnerText.Split(c);	//n*name#node
					XmlNode cNode = dNode.SelectSingleNode(telm[0]);
					if(cNode!=null) {
						if(telm[1]=="node") {
							tNode.ChildNodes[i].InnerXml = cNode.InnerXml; //情報の取得
						} else {
							tNode.ChildNodes[i].InnerText = cNode.InnerText; //情報の取得(改行は保持される)
						}
					} else {
						// A template field with no matching data is emptied, so template text
						// never leaks into the result.
						tNode.ChildNodes[i].InnerText = ""; //データなしはクリア
					}
				}
			}
		}
		//rec1=node()でデータのみの取得
		public string GetRXmlNode(string xdat,string basexml) {
			//ベース作成
			XmlDocument baseDoc = new XmlDocument();
			baseDoc.LoadXml("<top>"+basexml+"</top>");
			XmlNode bNode = baseDoc.SelectSingleNode("/top");

			XmlDocument dDoc = new XmlDocument();
			dDoc.LoadXml("<top>"+xdat+"</top>");
			XmlNode dNode = dDoc.SelectSingleNode("/top");
			XmlAttribute battr = bNode.FirstChild.Attributes["id"];
			XmlAttribute dattr = dNode.FirstChild.Attributes["id"];
			if(battr!=null && dattr!=null) {
				battr.Value = dattr.Value; //レコード番号の設定
			}
			SetRXmlNode(bNode.FirstChild,dNode.FirstChild); //r
			return(bNode.InnerXml);
		}
		public int GetCount() {
			int count = MemBaseCount(0);
			return count;
		}
		/*ワイルドカード対応文字での文字列比較
		* regcmpArray(reg,'AI*TQ','AI*E{UQ|TQ}');
		* trueなら0
		*/
		public int RegcmpArray(Regcmp reg,string dat,string gval,char sp) {
			// An empty pattern matches only empty data. Otherwise both strings are split on sp,
			// and the result is 0 as soon as any data part and pattern part match through
			// miRegcmp.
			if(gval=="") {
				if(dat == "") {
					return 0;
				}
			} else {
				string[] g = dat.Split(sp);
				string[] k = gval.Split(sp);
				for(int i=0;i<g.Length;i++) {
					for(int j=0;j<k.Length;j++) {
						if(reg.miRegcmp(g[i],k[j])==0) {
							return 0;
						}
					}
				}
			}
			return -1;
		}
		/// <summary>
		/// Recurses through elements and blanks every non-element child, so element structure and
		/// attributes survive.
		/// </summary>
		public void ClearInnerNode(XmlNode fNode) {
			for(int i=0;i<fNode.ChildNodes.Count;i++) {
				if(fNode.ChildNodes[i].NodeType==XmlNodeType.Element) {
					ClearInnerNode(fNode.ChildNodes[i]);
				} else {
					fNode.ChildNodes[i].InnerText = "";
				}
			}
		}
		//flg0でインナーテキストクリアー
		public string GetBaseNode(int flg) {
			XmlDocument baseDoc = new XmlDocument();
			baseDoc.LoadXml("<top>"+m_baseNode.InnerXml+"</top>");
			XmlNode bNode = baseDoc.SelectSingleNode("/top");
			if(flg==0) {
				ClearInnerNode(bNode);
			}
			return(bNode.InnerXml);
		}
		//key データなしの初期値取得
		public string[] GetBaseData() {
			XmlDocument baseDoc = new XmlDocument();
			baseDoc.LoadXml("<top>"+m_baseNode.InnerXml+"</top>");
			XmlNode bNode = baseDoc.SelectSingleNode("/top");
			string[] dout = new string[bNode.FirstChild.ChildNodes.Count+3];
			for(int i=0;i<dout.Length;i++) {
				dout[i] = "";
			}
			return dout;
		}
		/// <summary>
		/// Appends ar1's items to ar in order; a null ar1 adds nothing.
		/// </summary>
		public void AddArrayList(ArrayList ar,ArrayList ar1) {
			if(ar1!=null) {
				for(int j=0;j<ar1.Count;j++) {
					ar.Add(ar1[j]);
				}
			}
		}
	}
}
