/*
 * Keeps a record table and a text store for one database directory and reads the data, index and
 * host settings around them. Each record is 12 bytes: an id at offset 0, an update flag at 4 and a
 * byte position into the text stream m_txts at 8, where -1 means no text. Record number n starts
 * at byte n*12. When m_newdb is above zero, reads (rw 0) use an in-memory copy of membase.dat and
 * writes go to the file stream m_tfilebase, and FlushMemBase then puts the written file in place
 * of membase.dat. Otherwise every call uses one MemoryStream. The SetDataToArray overloads rewrite
 * text in m_txts and call UpdatePosMemBase to shift the positions of later records.
 */
using System;
using System.Xml;
using System.IO;
using System.Collections;
using System.Text;

namespace EvsaVik {

	//---------------------------------------
	//GXdbHeader:対象xdb情報クラス
	//---------------------------------------
	public partial class GXdb {
	private Encoding enc;
	private int		mdiv;
	private int		cdiv;
	/// <summary>
	/// Counts SetDataToArray calls whose update flag is above zero.
	/// </summary>
	private int		autocommit;
	private int		updcnt;

	/**public変数**/
	public string	m_tdn;
	public string	m_dn;
	public string	m_data;
	private string	m_co;
	private string	m_table;
	private int		m_mem;
	public int		m_space;
	public string	m_subserver;
	private string	m_mkey;
	public XmlNode	m_baseNode;
	public string	m_tag;
	private XmlNode	m_subhosts;
	/// <summary>
	/// Next record id. It is set by ReadData, WaitReadData, ReadData_new and InitMemBase(); -1
	/// means not yet known.
	/// </summary>
	private int		nextid = -1;
	public int		m_newnextid = 1;
	public int		m_zload;
	public int		m_zcount;
	/**FileStream**/
	private FileStream m_tfilebase;
	/**Ctl File Header MemberObject**/
	public MemoryStream m_lockh = new MemoryStream();
	/**MemoryStreamのMemberObject**/
	public MemoryStream m_membase;
	/** MemoryBaseのキャッシュ用タイマ**/
	public long	m_lasttick = -1;
	/// <summary>
	/// Record numbers marked by DeleteDataToArray; SetDataToArray removes a number again when that
	/// record is rewritten.
	/// </summary>
	private ArrayList m_delbase = new ArrayList();
	/** textのMemberObject **/
	private MemoryStream m_txts;
	private ArrayList m_infos;
	private HTable[] m_hkey;
	public KeyDoc[] m_keydoc;
	public KeyIndex[] m_keyindex;
	private int m_minpos = -1;
	private int m_newdb;
	private System.Threading.Mutex mu;
	private System.Threading.Mutex wmu;
	public ArrayList m_adds = new ArrayList();
	public ArrayList m_dar = new ArrayList();
	public string m_myhost = "local";
	public int	m_binary;
	public ArrayList m_hosts = new ArrayList();
	public int m_hostsid;
	private ArrayList m_lar = new ArrayList();
	public string[] m_ref;

//---------------------------------------
// InitMemBase:（Public）
//      MemBaseの初期化
//---------------------------------------
	public void InitMemBase(string tdn) {
		m_tdn = tdn;
        // In file mode an existing membase.dat is left to be loaded lazily by OpenRFileBase. The
        // base is built with UpdateMemBase only when it is missing and data0.xml exists.
        if (m_newdb > 0) {
            if (Directory.Exists(tdn)) {
	            string dfn = tdn + "\\membase.dat";
	            if (File.Exists(dfn) == false) {
					if (File.Exists(tdn+"\\data0.xml") == true) {
						UpdateMemBase(tdn,dfn);
					}
                }
			}
        } else {
			m_membase = new MemoryStream();
		}
		m_delbase = new ArrayList();
	}
//--------------------------------------
// FlushMemBase:（Public）
//      MemBaseのキャッシュ出力
//      ファイルにする
//--------------------------------------
	public void FlushMemBase(){
        // Does nothing unless m_tfilebase is open. The stream is flushed and closed before the
        // rename so that File.Move finds the file released. The old membase.dat is deleted first
        // because File.Move will not overwrite an existing target.
        if (m_newdb > 0) {
            if (m_tfilebase != null) {
	            m_tfilebase.Flush();
	            m_tfilebase.Close();
	            string rfn = m_tdn + "\\membase.dat";
	            string bfn = m_tdn + "\\membase.dat$$$";
	            if (File.Exists(rfn)) {
					File.Delete(rfn);
                }

                File.Move(bfn, rfn);
	            m_tfilebase = null;
	            if (m_membase != null){
		            m_membase.Close();
		            m_membase = null;
	            }
            }
        }
	}
//--------------------------------------
// OpenRFileBase:（Public）
//      MemBaseのキャッシュをOpenする
//      iブロックのサーバスタート用
//--------------------------------------
	public void OpenRFileBase() {
        // Loads membase.dat whole into memory the first time and does nothing while m_membase is
        // set. With no file it starts an empty base, so read-side counts give 0.
        if (m_membase == null) {
            if (File.Exists(m_tdn + "\\membase.dat")) {
	            lock(m_lockh) {
		            FileStream fs = new FileStream(m_tdn + "\\membase.dat", FileMode.Open);
		            byte[] bf = new byte[fs.Length];
					fs.Read(bf,0,bf.Length);
		            fs.Close();
		            m_membase = new MemoryStream(bf);
					m_lasttick = GetTick();
				}
            } else {
				m_membase = new MemoryStream();
			}
        }
	}
//--------------------------------------
// GetTick:（Public）
//      タイマー
//--------------------------------------
	public long GetTick(){
		DateTime n = DateTime.Now;
		// DateTime ticks are 100 ns, so dividing by 10,000,000 gives whole seconds.
		long tick = n.Ticks/10000000;
		return(tick);
	}
//---------------------------------------
// InitMemBase:（Public）
//      MemBaseの初期化
//---------------------------------------
	public void InitMemBase() {
		if (m_membase != null) {
			m_membase.Close();
			m_membase = null;
		}
		// Sets nextid to 0, while the constructor's InitMemBase(tdn) leaves nextid at -1.
		nextid = 0;
	}
//--------------------------------------
// MemBaseCount:（Public）
//      membase読み込み
//      rw 0:Read 1:Write
//		共通関数化
//--------------------------------------
	public int MemBaseCount(int rw) {
		int cnt = -1;
        if (m_newdb > 0) {
            if (rw == 0) {
	            lock(m_lockh) {
		            OpenRFileBase();
					// The cast binds before the division, so this is a whole-record count: a
					// 36-byte base gives 3.
					cnt = (int)m_membase.Length/12;
					m_lasttick = GetTick();
				}
            } else {
                if (m_tfilebase != null) {
					// When no write file is open the write side counts as empty, so SetDataToArray
					// with rw 1 appends.
					cnt = (int)m_tfilebase.Length/12;
                } else {
					cnt = 0;
				}
            }
        } else {
			cnt = (int)m_membase.Length/12;
		}
		
		return(cnt);
	}
//--------------------------------------
// GetMemBase:（Public）
//      membase（１レイアウト）読み込み
//      rw 0:Read 1:Write
//		no レイアウトキー何件目
//		共通関数化
//--------------------------------------
	public byte[] GetMemBase(int rw,int no) {
		byte[] bh = new byte[12];
		if (m_newdb > 0) {
            if (rw == 0) {
	            lock(m_lockh) {
		            OpenRFileBase();
		            // Record no starts at no*12; reading past the end leaves the missing bytes of
		            // bh zero.
		            m_membase.Seek(no*12,SeekOrigin.Begin);
		            m_membase.Read(bh,0,12);
					m_lasttick = GetTick();
				}
            } else {
	            m_tfilebase.Seek(no*12,SeekOrigin.Begin);
	            m_tfilebase.Read(bh,0,12);
            }
		} else {
			m_membase.Seek(no*12,SeekOrigin.Begin);
			m_membase.Read(bh,0,12);
		}
		return(bh);
	}
//--------------------------------------
// PutMemBase:（Public）
//      membase（１レイアウト）入力
//      no レイアウトキー何件目
//		buf 入力データ（byte[12]）
//		memstreamだとseek再設定要
//		共通関数化
//--------------------------------------
	public void PutMemBase(int no,byte[] buf) {
        if (m_newdb > 0) {
	        // In file mode writes always go to the write-side file, whichever side the record was
	        // read from.
	        m_tfilebase.Seek(no*12,SeekOrigin.Begin);
	        m_tfilebase.Write(buf,0,12);
        } else {
			m_membase.Seek(no*12,SeekOrigin.Begin);
			m_membase.Write(buf,0,12);
		}
	}
//--------------------------------------
// AddMemBase:（Public）
//      membase（１レイアウト）末尾追加
//		buf 入力データ（byte[12]）
//		共通関数化
//--------------------------------------
	public void AddMemBase(byte[] buf) {
        if (m_newdb > 0) {
	        // Appends at the physical end, so the new record number equals the old count.
	        m_tfilebase.Seek(0,SeekOrigin.End);
	        m_tfilebase.Write(buf,0,12);
        } else {
			m_membase.Seek(0,SeekOrigin.End);
			m_membase.Write(buf,0,12);
		}
	}
//--------------------------------------
// CloseMemBase:（Public）
//		共通関数化
//--------------------------------------
	public void CloseMemBase() {
        if (m_newdb > 0) {
            if (m_tfilebase != null) {
	            m_tfilebase.Close();
            }
            m_tfilebase = null;
        } else {
			m_membase.Close();
			m_membase = null;
		}
	}
//---------------------------------------
//GXdbHeader:constructor(Public)
//---------------------------------------
	public GXdb(string tdn,int newdb) {
		// Defaults for the divisor (flag 6 of SetData can replace mdiv) and for the counts held in
		// cdiv and autocommit.
		mdiv = 10000;
		cdiv = 100;
		autocommit = 200000;
		//tdn:textbasedircetory name
		m_tdn="";
		//dn:index_textbasedircetory name
		m_dn="";
		//data:data_directry name
		m_data="";
		//co:company directory name
		m_co="";
		//table:talbe directory name
		m_table="";
		m_subserver="";
		m_mkey="";
		m_tag="";
		string refs = "System,System.Collections,System.Collections.Generic,System.Text,System.IO,System.Data,System.Xml";
		m_ref = refs.Split(',');

		m_newdb=newdb;
		// Shift-JIS is used for every text conversion in this class, both for m_txts lines and for
		// the fields that WriteLineData encodes.
		enc = Encoding.GetEncoding("SHIFT-JIS");

		m_dn = "";
	// m_newdb must be set before this call, because InitMemBase picks between file mode and memory
	// mode by its value.
	InitMemBase(tdn);
	m_txts = new MemoryStream();
	m_infos = new ArrayList();

	}
//--------------------
// GetHostIds:（Public）
//		skeyのｉブロック設置サーバ取得
//--------------------
	public string[] GetHostIds(string skey) {
		string[] rtn = null;
		// ctl.dat is read as a list of entries, each a 4-byte number, a 2-byte length and that
		// many bytes. Only the count of entries is used, and it gives the number of index blocks.
		string fn = m_dn + "\\" + m_co + "\\" + m_table + "\\" + "key" + skey + "\\" + "ctl.dat";
		if (File.Exists(fn)) {
			int ln = 0;
			FileStream fs = new FileStream(fn,FileMode.Open,FileAccess.Read);
			byte[] bo = new byte[fs.Length];
			fs.Read(bo,0,(int)fs.Length);
			ln = (int)fs.Length;
			fs.Close();
			int cnt = 0;
			int pos = 0;
			pos = 0;
			while (pos < ln) {
				int no = ByteFunc.SubInt(bo,pos); pos+=4;
				int hln = ByteFunc.SubShort(bo,pos); pos+=2;
				pos += hln;
				cnt ++;
			}
			// Every block defaults to host "0". ctl.xml sub entries then fill slot id with their
			// host: with two entries and a sub of id 1 and host 3, the result is ["0","3"]. If
			// ctl.dat is absent the method returns null.
			rtn = new string[cnt];
			for (int i = 0;i < rtn.Length;i ++) {
				rtn[i] = "0";
			}
			fn = m_dn + "\\" + m_co + "\\" + m_table + "\\" + "key" + skey + "\\" + "ctl.xml";
			if (File.Exists(fn)) {
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.Load(fn);
				XmlNode rNode = doc.SelectSingleNode("top/subs");
				for (int i = 0;i < rNode.ChildNodes.Count;i ++) {
					XmlNode wNode = rNode.ChildNodes[i].SelectSingleNode("id");
					int nid = Convert.ToInt32(wNode.InnerText);
					wNode = rNode.ChildNodes[i].SelectSingleNode("host");
					rtn[nid] = wNode.InnerText;
				}
			}
		}
		return(rtn);
	}
//--------------------
// GetSubHostNamePort:（Public）
//		subserver情報取得
//		ホストIDがキーのハッシュを作成する
//--------------------
	public Hashtable GetSubHostNamePort(string xdn) {
		Hashtable rtn = new Hashtable();
		if (xdn != null) {
			string fn = xdn + "\\serviceenv.xml";
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load(fn);
			XmlNode rNode = doc.SelectSingleNode("/serviceenv/subhosts");
			for (int i = 0;i < rNode.ChildNodes.Count;i ++) {
				XmlNode wNode = rNode.ChildNodes[i].SelectSingleNode("no");
				int nid = Convert.ToInt32(wNode.InnerText);
				wNode = rNode.ChildNodes[i].SelectSingleNode("host");
				string host = wNode.InnerText;
				wNode = rNode.ChildNodes[i].SelectSingleNode("port");
				string port = wNode.InnerText;
				// The table maps each host number to "no,host,port", for example 2 → "2,srv,9000".
				rtn[nid] = nid.ToString() + "," + host + "," + port;
			}
		}
		return(rtn);
	}
//--------------------
// GetSubHostObject:（Public）
//		registendSubObject
//--------------------
	public Hashtable GetSubHostObject(string xdn) {
		Hashtable rtn = new Hashtable();
		if (xdn != null) {
			string fn = xdn + "\\serviceenv.xml";
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load(fn);
			int sublocal = 0;
			XmlNode loNode = doc.SelectSingleNode("/serviceenv/sublocal");
			if (loNode != null) {
				sublocal = Convert.ToInt32(loNode.InnerText);
			}
			XmlNode rNode = doc.SelectSingleNode("/serviceenv/subhosts");
			for (int i = 0;i < rNode.ChildNodes.Count;i ++) {
				XmlNode wNode = rNode.ChildNodes[i].SelectSingleNode("no");
				int nid = Convert.ToInt32(wNode.InnerText);
				wNode = rNode.ChildNodes[i].SelectSingleNode("host");
				string host = wNode.InnerText;
				wNode = rNode.ChildNodes[i].SelectSingleNode("port");
				string port = wNode.InnerText;
				SubObject so = null;
				if (sublocal == 0) {
					so = (SubObject)Activator.GetObject(typeof(SubObject),"tcp://" + host + ":" + port + "/SubObject");
				} else {
					so = new SubObject();
					so.Init(@"C:\XdbSub");
				}
				rtn[nid] = so;
			}
		}
		return(rtn);
	}
//---------------------------
//ReadIdxData:（Public）
//		対象iブロックのindexファイル
//---------------------------
	public byte[] ReadIdxData(string skey,int no) {
		string fn;
		// Reads the whole index block file dat-<no>.dat under the key directory.
		fn = m_dn + "\\" + m_co + "\\" + m_table + "\\" + "key" + skey + "\\" + "dat" + "-" + no.ToString() + ".dat";
		FileStream rfs = new FileStream(fn,FileMode.Open,FileAccess.Read);
		byte[] dp = new byte[rfs.Length];
		rfs.Read(dp,0,(int)rfs.Length);
		rfs.Close();
		return(dp);
	}
//---------------------------
//SetHostIds:(Public)
//      ｉブロック設置サーバファイル作成
//		skey 検索キー
//		hosts hosts.Length＝ｉブロック数、hosts[n]=sh.Count+"-"+routingid 初期値0
//		sht subhost情報
//---------------------------
	public void SetHostIds(string skey,string[] hosts,Hashtable sht) {
		WsString sb = new WsString();
		sb.Write("<top><subs>");
		// Each hosts entry is split on ',' into o (the host written to ctl.xml) and n. If they
		// differ, block i is pushed to host o, or it is cleared on host n when o is 0. Example:
		// "2,0" writes host 2 and sends the block to sub 2. "0,2" clears it on sub 2 and leaves it
		// out of ctl.xml, so GetHostIds reports "0" for it. "1,1" is recorded and nothing is
		// moved.
		for (int i = 0;i < hosts.Length;i ++) {
			string[] di = hosts[i].Split(',');
			int o = Convert.ToInt32(di[0]);
			int n = Convert.ToInt32(di[1]);
			if (o != 0) {
				sb.Write("<sub><id>" + i.ToString() + "</id><host>" + di[0] + "</host></sub>");
			}
			if (o != n) {
				if (o == 0) {
					SubObject so = (SubObject)sht[n];
					so.ClearIdx(m_co,m_table,skey,i);
				} else {
					SubObject so = (SubObject)sht[o];
					byte[] idxs = ReadIdxData(skey,i);
					so.SetIdx(m_co,m_table,skey,i,idxs);
				}
			}
		}
		sb.Write("</subs></top>");
		string x = sb.GetString();
		string fn = m_dn + "\\" + m_co + "\\" + m_table + "\\" + "key" + skey + "\\" + "ctl.xml";
		XmlDocument doc = new XmlDocument();
		doc.XmlResolver = null;
		doc.LoadXml(x);
		doc.Save(fn);
	}
//--------------------------
// UpdatePosMemBase（Public）
//		textファイルに挿入・削除が会った場合の位置調整
//--------------------------
	public void UpdatePosMemBase(int tpos,int mplen) {
		byte[] bd = null;
		int mlen = MemBaseCount(1);
		for (int i = 0;i < mlen;i ++) {
			bd = GetMemBase(1,i);
			int spos = ByteFunc.SubInt(bd,8);
			if (spos > tpos) {
				ByteFunc.SetInt(spos+mplen,bd,8);
				PutMemBase(i,bd);
			}
		}
	}
//-------------

	public int GetNextBrPos(int tpos) {
		byte[] buf = new byte[1];
		int rtn = -1;
		// Returns the offset just past the next LF at or after tpos. With tpos 10 and LF at 14, i
		// reaches 4 and the result is 15. It returns -1 if tpos is at or past the end, or if no LF
		// follows.
		if (tpos < m_txts.Length) {
			m_txts.Seek(tpos,SeekOrigin.Begin);
			int i;
			int rf = 0;
			for (i = 0;rf == 0;i ++) {
				if (m_txts.Read(buf,0,1) == 0) {
					break;
				}
				if (buf[0] == 0x0a) {
					rf = 1;
					rtn = tpos+i+1;
				}
			}
		}
		return(rtn);
	}
	/// <summary>
	/// SetDataToArray:（Public）
	/// </summary>
	/// <param name="rw">０：管理テーブルを参照する　１：追加テーブルを参照する　２：ローカルテーブル</param>
	/// <param name="pos">管理テーブルのポジション</param>
	/// <param name="mi">管理テーブルを更新する数値とレイアウト</param>
	public void SetDataToArray(int rw,int pos,MemInfo mi) {
        if (mi.upd > 0) {
            updcnt ++;
        }
		byte[] bx = null;
		// Positions inside the base are updated in place. Any other position adds a new record at
		// the end, whatever pos is.
		if (pos < MemBaseCount(rw)) {
			bx = GetMemBase(rw,pos);
	        if (mi.txt != "") {
				int spos = -1;
				int tpos = ByteFunc.SubInt(bx,8);
				// The record has no text yet, so the line is appended and nothing else moves.
				if (tpos == -1) {
					tpos = (int)m_txts.Seek(0, SeekOrigin.End);
					byte[] towz = enc.GetBytes(mi.txt + "\r\n");
					m_txts.Write(towz,0,towz.Length);
					ByteFunc.SetInt(mi.id,bx,0);
					ByteFunc.SetInt(mi.upd,bx,4);
					ByteFunc.SetInt(tpos,bx,8);
				} else {
					// Otherwise the store is rebuilt as the bytes before the old line, the new
					// line, then the bytes after the old line's LF. If the old line was "abc\r\n"
					// (spos 5) at 20 and the new one is 8 bytes, every later position moves by 3.
					byte[] t1 = null;
					if (tpos > 0) {
						t1 = new byte[tpos];
						m_txts.Seek(0,SeekOrigin.Begin);
						m_txts.Read(t1,0,tpos);
					}
					byte[] t2 = null;
					int dpos = GetNextBrPos(tpos);
					if (dpos > -1) {
						spos = dpos - tpos;
						t2 = new byte[m_txts.Length - dpos];
						m_txts.Seek(dpos,SeekOrigin.Begin);
						m_txts.Read(t2,0,(int)(m_txts.Length - dpos));
					}
					m_txts.Close();
					m_txts = new MemoryStream();
					if (t1 != null) {
						m_txts.Write(t1,0,t1.Length);
					}
					byte[] t3 = enc.GetBytes(mi.txt + "\r\n");
					m_txts.Write(t3,0,t3.Length);
					if (t2 != null) {
						m_txts.Write(t2,0,t2.Length);
					}
					ByteFunc.SetInt(mi.id,bx,0);
					ByteFunc.SetInt(mi.upd,bx,4);
					ByteFunc.SetInt(tpos,bx,8);
					if (spos > -1) {
						if (spos != t3.Length) {
							UpdatePosMemBase(tpos,t3.Length-spos);
						}
					}
				}
			} else {
				// Empty text only updates the flag and unlinks the text. The id is kept, and the
				// old bytes stay in m_txts.
				ByteFunc.SetInt(mi.upd,bx,4);
				ByteFunc.SetInt(-1,bx,8);
			}
			// Writing a record takes it off the deleted list; ArrayList.IndexOf compares the boxed
			// ints by value.
			int fpos = m_delbase.IndexOf(pos);
			if (fpos > -1) {
				m_delbase.RemoveAt(fpos);
			}
			PutMemBase(pos,bx);
		} else {
			bx = new byte[12];
			ByteFunc.SetInt(mi.id,bx,0);
			ByteFunc.SetInt(mi.upd,bx,4);
			if (mi.txt != "") {
				int tpos = (int)m_txts.Seek(0, SeekOrigin.End);
				byte[] towz = enc.GetBytes(mi.txt + "\r\n");
				m_txts.Write(towz,0,towz.Length);
				ByteFunc.SetInt(tpos,bx,8);
			} else {
				ByteFunc.SetInt(-1,bx,8);
			}
			AddMemBase(bx);
		}
	}
//---------------------------
// WriteLineData:（Public）
//---------------------------
	public byte[] WriteLineData(string[] dat) {
		// Layout: a 2-byte field count equal to dat.Length, then, for each non-null dat[j] with j
		// ≥ 2, a 2-byte j, a 2-byte byte length and the Shift-JIS bytes. Slots 0 and 1 are never
		// stored. For [a,b,"7",null,"ab"] this gives count 5, then field 2 (length 1, "7"), then
		// field 4 (length 2, "ab").
		MemoryStream mx = new MemoryStream();
		ByteFunc bw = new ByteFunc();
		byte[] bz = new byte[2];
		ByteFunc.SetShort(dat.Length,bz,0);
		mx.Write(bz,0,2);
		for (int j = 2;j < dat.Length;j ++) {
			if (dat[j] != null) {
				ByteFunc.SetShort(j,bz,0);
				mx.Write(bz,0,2);
				byte[] wz = enc.GetBytes(dat[j]);
				ByteFunc.SetShort(wz.Length,bz,0);
				mx.Write(bz,0,2);
				mx.Write(wz,0,wz.Length);
			}
		}
		mx.Flush();
		mx.Seek(0,SeekOrigin.Begin);
		byte[] by = new byte[mx.Length];
		mx.Read(by,0,(int)mx.Length);
		mx.Close();
		return(by);
	}
//---------------------------
// ConvertPathNo:（Public）
//---------------------------
	public int ConvertPathNo(int[] cno,int kno) {
		// Returns the first slot holding kno, so when two paths map to one field only the first
		// receives it.
		for (int i = 0;i < cno.Length;i ++) {
			if (cno[i] == kno) {
				return(i);
			}
		}
		return(-1);
	}
//---------------------------
// ReadLineData:（Public）
//---------------------------
	public string[] ReadLineData(byte[] bdat,string[][] paths) {
		int no = ByteFunc.SubShort(bdat,0);
		string[] rtn = null;
		int pos = 2;
		int[] pno = null;
		// With paths, output slot i takes field @system→0, @filter→1, @id→2, or a field number
		// converted from paths[i][1] plus 2. Without paths, the array is sized by the stored count
		// and is indexed by field number. Slots 0 and 1 are "", and fields that were not stored
		// stay null.
		if (paths != null) {
			rtn = new string[paths.Length];
			pno = new int[paths.Length];
			for (int i = 0;i < paths.Length;i ++) {
				if (paths[i][0] == "@system") {
					pno[i] = 0;
				} else if (paths[i][0] == "@filter") {
					pno[i] = 1;
				} else if (paths[i][0] == "@id") {
					pno[i] = 2;
				} else {
					pno[i] = StringUtil.ToIntKBan(paths[i][1]) + 2;
				}
			}
		} else {
			rtn = new string[no];
			rtn[0] = "";
			rtn[1] = "";
		}
		while (pos < bdat.Length) {
			int tno = ByteFunc.SubShort(bdat,pos);
			pos += 2;
			no = ByteFunc.SubShort(bdat,pos);
			pos += 2;
			if (paths == null) {
				rtn[tno] = enc.GetString(bdat,pos,no);
				pos += no;
			} else {
				int cno = ConvertPathNo(pno,tno);
				if (cno > -1) {
					rtn[cno] = enc.GetString(bdat,pos,no);
					pos += no;
				} else {
					// Fields no path asks for are skipped by their length.
					pos += no;
				}
			}
		}
		return(rtn);
	}
//---------------------------
// SetDataToArray:（Public）
//		binary
//---------------------------
	public void SetDataToArray(int rw,int pos,BinaryInfo bi) {
        // Here each text entry is a 2-byte length followed by a WriteLineData block, so the old
        // entry's end comes from that prefix and not from a line break.
        byte[] bn = new byte[2];
        if (bi.upd > 0) {
            updcnt ++;
        }
		byte[] bx = null;
		if (pos < MemBaseCount(rw)) {
			bx = GetMemBase(rw,pos);
	        if (bi.dat != null) {
				int spos = -1;
				int tpos = ByteFunc.SubInt(bx,8);
				if (tpos == -1) {
					tpos = (int)m_txts.Seek(0, SeekOrigin.End);
					byte[] towz = WriteLineData(bi.dat);
					ByteFunc.SetShort(towz.Length,bn,0);
					m_txts.Write(bn,0,2);
					m_txts.Write(towz,0,towz.Length);
					ByteFunc.SetInt(bi.id,bx,0);
					ByteFunc.SetInt(bi.upd,bx,4);
					ByteFunc.SetInt(tpos,bx,8);
				} else {
					byte[] t1 = null;
					if (tpos > 0) {
						t1 = new byte[tpos];
						m_txts.Seek(0,SeekOrigin.Begin);
						m_txts.Read(t1,0,tpos);
					}
					byte[] t2 = null;
					byte[] bl = new byte[2];
					m_txts.Seek(tpos,SeekOrigin.Begin);
					m_txts.Read(bl,0,2);
					// dpos points just past the old entry. Because tpos is never negative on this
					// path, the test below always holds.
					int dpos = tpos + 2 + ByteFunc.SubShort(bl,0);
					if (dpos > -1) {
						spos = dpos - tpos;
						t2 = new byte[m_txts.Length - dpos];
						m_txts.Seek(dpos,SeekOrigin.Begin);
						m_txts.Read(t2,0,(int)(m_txts.Length - dpos));
					}
					m_txts.Close();
					m_txts = new MemoryStream();
					if (t1 != null) {
						m_txts.Write(t1,0,t1.Length);
					}
					byte[] t3 = WriteLineData(bi.dat);
					ByteFunc.SetShort(t3.Length,bn,0);
					m_txts.Write(bn,0,2);
					m_txts.Write(t3,0,t3.Length);
					if (t2 != null) {
						m_txts.Write(t2,0,t2.Length);
					}
					ByteFunc.SetInt(bi.id,bx,0);
					ByteFunc.SetInt(bi.upd,bx,4);
					ByteFunc.SetInt(tpos,bx,8);
					if (spos > -1) {
						// Compares the sizes including the 2-byte prefix: a 10-byte old block
						// (spos 12) replaced by a 13-byte one shifts later positions by 3.
						if (spos != t3.Length + 2) {
							UpdatePosMemBase(tpos,t3.Length + 2 - spos);
						}
					}
				}
			} else {
				ByteFunc.SetInt(bi.upd,bx,4);
				ByteFunc.SetInt(-1,bx,8);
			}
			int fpos = m_delbase.IndexOf(pos);
			if (fpos > -1) {
				m_delbase.RemoveAt(fpos);
			}
			PutMemBase(pos,bx);
		} else {
			bx = new byte[12];
			ByteFunc.SetInt(bi.id,bx,0);
			ByteFunc.SetInt(bi.upd,bx,4);
			if (bi.dat != null) {
				byte[] t4 = WriteLineData(bi.dat);
				int tpos = (int)m_txts.Seek(0, SeekOrigin.End);
				ByteFunc.SetShort(t4.Length,bn,0);
				m_txts.Write(bn,0,2);
				m_txts.Write(t4,0,t4.Length);
				ByteFunc.SetInt(tpos,bx,8);
			} else {
				ByteFunc.SetInt(-1,bx,8);
			}
			AddMemBase(bx);
		}
	}
//---------------------------
// DeleteDataToArray:（Public）
//		物理削除
//---------------------------
	public void DeleteDataToArray(int no) {
		// Marks the record as deleted (id -1, update flag 1, no text) on the write side. Its text
		// bytes remain in m_txts.
		byte[] bx = GetMemBase(1,no);
		ByteFunc.SetInt(-1,bx,0);
		ByteFunc.SetInt(1,bx,4);//upd=1
		ByteFunc.SetInt(-1,bx,8);
		PutMemBase(no,bx);
		m_delbase.Add(no);
	}
//---------------------------
//SetData:(Public)
//		member 設定
//---------------------------
	public void SetData(object dat,int flg) {
		// The flag picks which member dat sets, and each cast throws if dat is of another type.
		// Flag 3 leaves m_baseNode unchanged when the file is missing, and unknown flags do
		// nothing.
		if (flg == 0) {
			m_dn =(string)dat;
		} else if (flg == 1) {
			m_mem =(int)dat;
		} else if (flg == 2) {
			if (dat != null) {
			m_mkey =(string)dat;
			}
//--------------
// 論理file名
//--------------
		} else if (flg == 3) {
			if (File.Exists((string)dat)) {
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.Load((string)dat);
				m_baseNode = doc.SelectSingleNode("/top");
			}
//--------------
// データフォーマットタグ
//--------------
		} else if (flg == 4) {
			m_tag =(string)dat;
//--------------
// サブホスト情報
//-------------
		} else if (flg == 5) {
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.LoadXml((string)dat);
			m_subhosts = doc.SelectSingleNode("subhosts");
//--------------
// 除数
//-------------
		} else if (flg == 6) {
			mdiv =(int)dat;
//--------------
// 単語数比率
//--------------
		} else if (flg == 7) {
			m_space =(int)dat;
		} else if (flg == 8) {
			m_subserver =(string)dat;
		} else if (flg == 9) {
			m_data =(string)dat;
		}
	}
//---------------------------
// CnvInt:（Public）
//---------------------------
	public  int CnvInt(XmlNode fNode,int err) {
		int rtn = err;
		try {
			// Any failure, a null node included, gives err.
			rtn = Convert.ToInt32(fNode.InnerText);
		} catch {
			rtn = err;
		}
		return(rtn);
	}
//---------------------------
// CnvInt:（Public）
//---------------------------
	public  int CnvInt(string sdat,int err) {
		int rtn = err;
		// Only "" returns err without parsing. A null string passes the test, and Convert.ToInt32
		// turns it into 0.
		if (sdat != "") {
			try {
				rtn = Convert.ToInt32(sdat);
			} catch {
			}
		}
		return(rtn);
	}
//---------------------
// GetIdFromXml:（Public）
//		id値の抜き出し
//---------------------
	public int GetIdFromXml(string line) {
		int rtn = -1;
		try {
			// Parses the text between the first two double quotes, so `<r id="42">` gives 42. A
			// line with no quotes or a non-numeric value gives -1.
			int fp = line.IndexOf("\"",0);
			int ep = line.IndexOf("\"",fp+1);
			string sid = line.Substring(fp+1,ep - fp - 1);
			rtn = Convert.ToInt32(sid);
		} catch {
		}
		return(rtn);
	}
//--------------------
// GetDataFromXml:（Public）
//      xml textから単項目を取り出す
//      tag  項目名かユーザ定義属性名
//      dat  source
//--------------------
	public string GetDataFromXml(string tag,string[] dat) {
		string rtn = null;
		// Field tags become array slots by the same +2 offset that ReadLineData uses. Of the @
		// tags only @id (slot 2) is known; the rest return null.
		if (tag.Substring(0,1) == "@") {
			if (tag == "@id") {
				return(dat[2]);
			}
		} else {
			int tpos = StringUtil.ToIntKBan(tag) + 2;
			return(dat[tpos]);
		}
		return(rtn);
	}
//--------------------
// GetDataFromXml:（Public）
//      xml textから単項目を取り出す
//      tag  項目名かユーザ定義属性名
//      line source
//--------------------
	public string GetDataFromXml(string tag,string line) {
		string rtn = null;
		// "@x" reads the attribute value after ` x="` up to the next quote, and "n" reads the text
		// between <n> and </n>. In `<a x="5"><n>ab</n></a>` these give "5" and "ab". A line with
		// only </n> gives "", and a line with neither tag gives null.
		if (tag.Substring(0,1) == "@") {
			string stag = " " + tag.Substring(1) + "=\"";
			int p1 = line.IndexOf(stag);
			if (p1 > -1) {
				int p2 = line.IndexOf("\"",p1 + stag.Length);
				if (p2 > -1) {
					rtn = line.Substring(p1 + stag.Length,p2 - p1 - stag.Length);
				}
			}
		} else {
			string stag = "<" + tag + ">";
			int p1 = line.IndexOf(stag);
			if (p1 > -1) {
				int p2 = line.IndexOf("</" + tag + ">");
				rtn = line.Substring(p1 + stag.Length,p2 - p1 - stag.Length);
			} else {
				p1 = line.IndexOf("</" + tag + ">");
				if (p1 > -1) {
					rtn = "";
				}
			}
		}
		return(rtn);
	}
//-------------------------
// SetDataFromXml:(Public)
//      xml textに単項目を書き込む
//      tag  項目名
//      val  source value
//      line source
//-------------------------
	public String SetDataFromXml(string tag,string val,string line) {
		string rtn = line;
		string stag = "<" + tag + ">";
		int p1 = line.IndexOf(stag);
		// Replaces the text between the first <tag> and </tag>; a line without the opening tag is
		// returned unchanged.
		if (p1 > -1) {
			int p2 = line.IndexOf("</" + tag + ">");
			rtn = line.Substring(0,p1+stag.Length);
			rtn += val;
			rtn += line.Substring(p2);
		}
		return(rtn);
	}
//--------------
// ReadData:(Public)
//      単一クラスター用
//      xml textを読み込む
//      fdn ファイル名
//--------------
	public void ReadData(string fdn) {
		int fn = 0;
		int en = 0;
		fn = 0;
		// Reads data0.xml, data1.xml and so on until the first missing number.
		while (en == 0) {
			string fpn = fdn + "\\data" + fn + ".xml";
			if (File.Exists(fpn)) {
				StreamReader sr = new StreamReader(fpn,enc);
				int rcnt = 0;
				string s = sr.ReadLine();
				while (s != null) {
					MemInfo mi = new MemInfo();
					mi.id = GetIdFromXml(s);
					// A line with an id goes to record id, and nextid follows the last such line.
					// A line without one goes to its line number in the current file, and that
					// count starts again at 0 for each file.
					if (mi.id > -1) {
						nextid = mi.id + 1;
						SetDataToArray(0,mi.id,mi);//set datatoarray
					} else {
						SetDataToArray(0,rcnt,mi);//set datatoarray
					}
					rcnt ++;
					s = sr.ReadLine();
				}
				sr.Close();
			} else {
				en = 1;
			}
			fn ++;
		}
	}
//-------------------
// WaitReadData:(Public)
//-------------------
		public void WaitReadData(){
		int wz;
		int wc = 0;
		wc = 0;
		// Polls until no reader thread is alive, sleeping 200 ms after each entry checked, then
		// takes the largest nextid reported by the readers.
		while(wc==0){
			wc = 1;
			for(wz = 0;wz < m_dar.Count;wz ++){
				DbData di = (DbData)m_dar[wz];
				if(di.th.IsAlive == true){
                    wc = 0;
				}
				System.Threading.Thread.Sleep(200);
			}
		}
		nextid = -1;
		for(wz = 0;wz < m_dar.Count;wz ++){
			DbData di = ((DbData)m_dar[wz]);
			if (di.nextid > nextid) {
				nextid = di.nextid;
			}
		}
 	}
//-------------------------
// GetLastId:(Public)
//-------------------------
	public int GetLastId() {
		int rtn = 0;
		string mfn = m_tdn + "\\membase.dat";
		if (File.Exists(mfn)) {
			FileInfo fi = new FileInfo(mfn);
			// The number of 12-byte records in membase.dat, or 0 when the file is absent.
			rtn = (int)fi.Length/12;
		}
		return(rtn);
	}
//--------------
// ReadData_new:(Public)
//      複数クラスター用
//      xml textを読み込む
//--------------
	public void ReadData_new() {
		// Reader threads are all started before WaitReadData blocks. With no readers, nextid comes
		// from the size of the stored base.
		if(m_dar.Count > 0){
			for(int i = 0;i < m_dar.Count;i ++){
				DbData di = (DbData)(m_dar[i]);
				di.StartReadData();
			}
			WaitReadData();
		}else{
			nextid = GetLastId();
		}
	}
//--------------------------
// GetKeyType:(Public)
//		KEYの属性取得
//--------------------------
	public int GetKeyType(string key,int flg,ref int lvl,ref int press){
		lvl = 0;
		press = 0;
		// Each child of the first child of m_baseNode holds "key:type:…:index" split on ':'. A key
		// not found gives 0, and lvl and press are reset to 0 first.
		for(int i = 0;i < m_baseNode.FirstChild.ChildNodes.Count;i ++){
			string s = m_baseNode.FirstChild.ChildNodes[i].InnerText;
			string[] b1 = s.Split(':');
			if(b1[0] == key){
				// flg 0 maps String→0, Integer→1, node→-1. Any other type keeps the search going
				// to later entries.
				if(flg == 0){
					if(b1[1] == "String"){
						return(0);
					}else if(b1[1] == "Integer"){
						return(1);
					}else if(b1[1] == "node"){
						return(-1);
					}
				}else if(flg == 1){
					// flg 1 reads the fourth field. Its first '|' part, before '-', names the
					// index kind. For "name:String:x:zindex-geo|3|p" the result is 5 with lvl 3
					// and press 1.
					string[] b3 = b1[3].Split('|');
					string[] b2 = b3[0].Split('-');
					if (b2[0] == "NGramPos") {
						return(1);
					} else if (b2[0] == "NGram2") {
						return(2);
					} else if (b2[0] == "NGram3") {
						return(3);
					} else if (b2[0] == "AGram3") {
						return(4);
					} else if (b2[0] == "zindex") {
						if (b3.Length>1) {
							lvl = Convert.ToInt32(b3[1]);
							if (b3[2] == "p") {
								press = 1;
							}
						}
						return(5);
					}
					return(0);
				}
			}
		}
		return(0);
	}
//--------------------------
// GetKeySDO:(Public)
//		対象ｉブロック取得用のginfo名取得
//--------------------------
	public String GetKeySDO(string key){
		for(int i = 0;i < m_baseNode.FirstChild.ChildNodes.Count;i ++){
			string s = m_baseNode.FirstChild.ChildNodes[i].InnerText;
			string[] b1 = s.Split(':');
			if(b1[0] == key){
				string[] b3 = b1[3].Split('|');
				string[] b2 = b3[0].Split('-');
				// Returns the text after '-' for AGram3 and zindex index kinds, for example
				// "AGram3-grp" gives "grp". Any other kind, or a key that is not found, gives "".
				if (b2[0] == "AGram3") {
					return(b2[1]);
				} else if (b2[0] == "zindex") {
					if (b2.Length>1) {
					return(b2[1]);
					} else {
						return("");
					}
				}
				return("");
			}
		}
		return("");
	}
	}
}
