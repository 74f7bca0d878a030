/*
 * RtObject is a remotable facade over a set of open XML-backed tables and document files. Nearly
 * all of its state is static, so every instance and every remote proxy sees the same table list,
 * tool, settings and document registry. InitDir must run first to set the directories, the log
 * file and the PatReki used by every document read. InitXdb then loads the service settings
 * through xtool and either opens each company's tables into dblst or fills sublst through
 * LoadSubMemory, while starting a thread that closes idle in-memory bases every five seconds. Most
 * table methods take co and table or one "co^table" string, find the OpenDbInfo with GetOdi, turn
 * comma-separated key paths into the short tag at paths[0][1] through GetPathInfo, and hand the
 * work to m_xdb or m_gdb along with the shared m_sht. The rest read and write XML, log, index and
 * image files under xtool.m_data, xtool.m_db, xtool.m_dn, m_sdn or the save directory chosen by
 * m_port.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Lifetime;
using System.Collections;
using System.IO;
using System.Text;
using System.Threading;
using System.Drawing;
using System.Xml.Xsl;
using System.Xml;
using EvsaVik;



namespace xdbrtlib
{
	/// <summary>
	/// Every field except m_tH is static, so state set through one instance, such as the
	/// directories, m_port or the open table list, is seen by every other instance and by every
	/// caller holding a proxy.
	/// </summary>
	public class RtObject :MarshalByRefObject
	{
		/// <summary>
		/// Holds an id and a name; the constructor sets both to empty strings so a fresh instance
		/// carries no nulls.
		/// </summary>
		public class CoInfo
		{
			public string id;
			public string name;
			public CoInfo()
			{
				id = "";
				name = "";
			}
		}
		/// <summary>
		/// Record of one table entry with file name, tag, main key and two numbers; strings start
		/// empty and numbers at zero. GetTableInfoOld names an array of these as its return type.
		/// </summary>
		public class TableInfo
		{
			public string fname;
			public string tag;
			public string mkey;
			public int mem;
			public int no;
			public TableInfo()
			{
				fname = "";
				tag = "";
				mkey = "";
				mem = 0;
				no = 0;
			}
		}

		public class AcessServerInfo
		{	
			public string host="";
			public string port="";
			public string co="";
			public string table="";
			/// <summary>
			/// Splits on '^': with two parts, e.g. "c1^t1", co becomes "c1" and table "t1"; with
			/// four or more, e.g. "c1^t1^h^9000", host and port are set as well, and with exactly
			/// three they stay empty. A string with no '^' leaves every field empty, so a following
			/// GetOdi lookup matches only a table registered under empty names.
			/// </summary>
			public AcessServerInfo(string cotable)
			{
				string[] wk = cotable.Split('^');
				if(wk.Length > 1)
				{
					co = wk[0];
					table = wk[1];
					if(wk.Length > 3)
					{
						host = wk[2];
						port = wk[3];
					}
				}
			}
		}

		/// <summary>
		/// Holds one OpenDbInfo per open table, filled through CreateCoXdb, AddDbInfo and related
		/// GXtool calls. GetOdi, IsTable, GetTag and the list methods scan it front to back, so if
		/// two entries share co and table the earlier one is the one every lookup returns.
		/// </summary>
		static public ArrayList dblst = new ArrayList();
		/// <summary>
		/// Filled by LoadSubMemory when SetTool returns 1 and searched through GetSubMemoryInfo in
		/// GetPCodeMap; ReMemoryLoad hands it to ReLoadSubMemory.
		/// </summary>
		static public ArrayList sublst = new ArrayList();

		/// <summary>
		/// Shared hashtable given to SetTool at start-up and then passed to most m_xdb reads and
		/// writes; this class never reads or changes its entries itself.
		/// </summary>
		static public Hashtable m_sht = new Hashtable();

		/// <summary>
		/// Home directory from InitDir; SetTool receives it, and GetMapSetMid and ReadZindex pass
		/// it on to m_xdb.
		/// </summary>
		static public string m_dir="";
		/// <summary>
		/// Base directory from InitDir for PatDocReki.xml, PatDbLst.xml, the Extract layouts, the
		/// JCode files, SdiClass and GetXmlFile/SaveXmlFile.
		/// </summary>
		static public string m_sdn="";
		/// <summary>
		/// One GXtool shared by all callers; its m_data, m_db, m_dn and m_doc fields supply the
		/// data, database and settings locations and the loaded settings document used throughout
		/// this class.
		/// </summary>
		static public GXtool xtool = new GXtool();



		/// <summary>
		/// Connect number stored by InitXdb and handed to CreateCoXdb for each company;
		/// GetConnectNo returns it.
		/// </summary>
		static public int m_no = 0;
		/// <summary>
		/// Port that picks the Save entry in GetSaveDirctory. It stays -1 until SetSubPort or one
		/// of the Sub memory-load methods stores a value, and because it is static the last stored
		/// port applies to every caller.
		/// </summary>
		static public int m_port = -1;
		static public string m_msg="";
		/// <summary>
		/// Shift-JIS encoding used by WriteLog(msg) and to turn m_ks into bytes in GetPatDoc.
		/// </summary>
		static public Encoding enc = Encoding.GetEncoding("SHIFT-JIS");
		/// <summary>
		/// Relative log file name until InitDir replaces it with hdir\Log\StartLog.log.
		/// </summary>
		static public string m_logfname="xmllog.log";
		/// <summary>
		/// The only instance field: the monitor thread started by InitXdb, so UnInitXdb can stop it
		/// only when called on the same instance that ran InitXdb.
		/// </summary>
		private Thread m_tH;

		/// <summary>
		/// Opens m_logfname in append mode with enc, writes msg plus a line break and closes the
		/// file at once, so nothing stays buffered between calls. Unlike WriteLog(app,msg), it
		/// neither creates directories nor removes old files.
		/// </summary>
		public void WriteLog(string msg)
		{
			StreamWriter sw = new StreamWriter(m_logfname,true,enc);
			sw.WriteLine(msg);
			sw.Close();
		}

		/// <summary>
		/// Disc records loaded by SetDvdList and searched by GetDvdListRec; the disc-based
		/// document, image and PDF methods find their directories through it.
		/// </summary>
		static public DvdListInfo m_dvdlst = new DvdListInfo();
		/// <summary>
		/// PatReki built in InitDir; until then it is null, and it is passed to every PatDoc,
		/// myuPatDoc, PatUtil and gProDB call that opens a document.
		/// </summary>
		static PatReki m_pr=null;
		public RtObject()
		{
		}
		~RtObject()
		{
		}

		/// <summary>
		/// Call before InitXdb: it sets the home and base directories, moves the start-up log under
		/// hdir\Log and loads the PatReki from sdn\PatDocReki.xml that the document methods depend
		/// on.
		/// </summary>
		public void InitDir(string hdir,string sdn)
		{
			m_dir = hdir;
			m_sdn = sdn;
			m_logfname = hdir + "\\Log\\StartLog.log";
			m_pr = new PatReki(sdn + "\\PatDocReki.xml");
		}

		/// <summary>
		/// Replaces the disc list with the records in dlss. The list is cleared first, so a
		/// document without /top/Dvds leaves it empty rather than unchanged. Each child of Dvds
		/// becomes one record whatever its element name; missing No and Data give -1, a missing
		/// Pver gives 0 and missing text fields give empty strings.
		/// </summary>
		public void SetDvdList(string dlss)
		{
			m_dvdlst.Dvds.Clear();
			XmlDocument doc = new XmlDocument();
			// With no resolver the parser does not fetch external entities or DTDs named in dlss.
			doc.XmlResolver = null;
			doc.LoadXml(dlss);
			XmlNode top = doc.SelectSingleNode("/top/Dvds");
			if(top != null)
			{
				for(int i=0;i<top.ChildNodes.Count;i++)
				{
					DvdListRec rec = new DvdListRec();
					rec.No = XmlUtil.GetInnerInt(top.ChildNodes[i],"No",-1);
					rec.Type = XmlUtil.GetInnerText(top.ChildNodes[i],"Type","");
					rec.Ver = XmlUtil.GetInnerText(top.ChildNodes[i],"Ver","");
					rec.HDate = XmlUtil.GetInnerText(top.ChildNodes[i],"HDate","");
					rec.Ban = XmlUtil.GetInnerText(top.ChildNodes[i],"Ban","");
					rec.Nen = XmlUtil.GetInnerText(top.ChildNodes[i],"Nen","");
					rec.NBan = XmlUtil.GetInnerText(top.ChildNodes[i],"NBan","");
					rec.Dn = XmlUtil.GetInnerText(top.ChildNodes[i],"Dn","");
					rec.Date = XmlUtil.GetInnerText(top.ChildNodes[i],"Date","");
					rec.Dirctory = XmlUtil.GetInnerText(top.ChildNodes[i],"Dirctory","");
					rec.Pver = XmlUtil.GetInnerInt(top.ChildNodes[i],"Pver",0);
					rec.Data = XmlUtil.GetInnerInt(top.ChildNodes[i],"Data",-1);
					m_dvdlst.Dvds.Add(rec);
				}
			}
		}

		/// <summary>
		/// Returns null when xtool.m_data\ZMapInfo.xml or its /top/ZMapInfos node is missing;
		/// otherwise one comma-joined line per child in the order Id, Host, Port, Start, Count. A
		/// child with Id 2, Host h1, Port 9000, Start 100 and Count 50 gives "2,h1,9000,100,50",
		/// and absent elements leave empty fields such as "2,,,,".
		/// </summary>
		public string[] ZMapInfo()
		{
			string[] wks = null;
			string xname = xtool.m_data + "\\ZMapInfo.xml";
			if(File.Exists(xname))
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(xname);
				XmlNode top = doc.SelectSingleNode("/top/ZMapInfos");
				if(top != null)
				{
					wks = new string[top.ChildNodes.Count];
					for(int i=0;i<top.ChildNodes.Count;i++)
					{
						wks[i] = XmlUtil.GetInnerText(top.ChildNodes[i],"Id","")
							+ "," + XmlUtil.GetInnerText(top.ChildNodes[i],"Host","")
							+ "," + XmlUtil.GetInnerText(top.ChildNodes[i],"Port","")
							+ "," + XmlUtil.GetInnerText(top.ChildNodes[i],"Start","")
							+ "," + XmlUtil.GetInnerText(top.ChildNodes[i],"Count","");
					}
				}
			}
			return(wks);
		}

		/// <summary>
		/// Closes the in-memory base of each open table that has been idle for more than 100 units
		/// of GetTick. With m_lasttick 1000 and GetTick 1150 the difference 150 exceeds 100, so
		/// m_membase is closed and set to null and m_lasttick becomes -1, which makes later passes
		/// skip the table until something sets m_lasttick again.
		/// </summary>
		public void MemBaseKansi()
		{
			for(int i=0;i<dblst.Count;i++)
			{
				OpenDbInfo odi = (OpenDbInfo)dblst[i];
				if(odi.m_xdb != null)
				{
				if(odi.m_xdb.m_lasttick > -1)
				{
					long t = odi.m_xdb.GetTick();
					if(t - odi.m_xdb.m_lasttick > 100)
					{

						// The close happens under m_lockh so it cannot interleave with other code
						// holding the same lock; the idle test above runs outside the lock.
						lock(odi.m_xdb.m_lockh)
						{
							if(odi.m_xdb.m_membase != null)
							{
								odi.m_xdb.m_membase.Close();
								odi.m_xdb.m_membase = null;
							}
							odi.m_xdb.m_lasttick = -1;
						}
					}
				}
				}
			}
		}

		public void SysKansiFunc()
		{
			MemBaseKansi();
		}

		/// <summary>
		/// Runs SysKansiFunc and then sleeps 5000 ms, with no exit condition; only the Abort in
		/// UnInitXdb ends the loop.
		/// </summary>
		public void TimerFunc()
		{
			while(true)
			{
				SysKansiFunc();
				Thread.Sleep(5000);
			}
		}

		/// <summary>
		/// Starts the idle monitor, stores no, then loads settings through SetTool(m_dir, m_sht),
		/// so InitDir must have set m_dir. A return of 0 opens the tables of every company listed
		/// under cos/co/id into dblst when xtool.m_db is not empty; 1 loads sublst from the
		/// directory GetSubDir gives for port; any other value leaves both lists untouched while
		/// the monitor keeps running.
		/// </summary>
		public void InitXdb(int no,int port)
		{
			m_tH = new Thread(new ThreadStart(TimerFunc));
			m_tH.Start();
			m_no = no;
			int iret = xtool.SetTool(m_dir,m_sht);
			if(iret == 0)
			{
				if(xtool.m_db != "")
				{
					// Each company id opens its tables with the same connect number no.
					string[] cons = xtool.GetDatas("cos/co/id");
					if(cons != null)
					{
						for(int i=0;i<cons.Length;i++)
						{
							xtool.CreateCoXdb(dblst,cons[i],no);
						}
					}
				}
			}
			else if(iret == 1)
			{
				string subdir = xtool.GetSubDir(port);
				xtool.LoadSubMemory(sublst,subdir);
			}
		}
		/// <summary>
		/// Stops the monitor, closes each table's m_xdb and empties dblst; afterwards GetOdi finds
		/// nothing, so most methods that go through it return their not-found value, such as null,
		/// -1, -2, an empty string or the unchanged dat array.
		/// </summary>
		public void UnInitXdb()
		{
			if(m_tH != null)
				m_tH.Abort();
			for(int i=0;i<dblst.Count;i++)
			{
				OpenDbInfo odi = (OpenDbInfo)dblst[i];
				if(odi.m_xdb != null)
					odi.m_xdb.Close();
			}
			dblst.Clear();
		}

		public string GetXmlNode(string fname,string path)
		{
			return null;
		}
		public int SetXmlNode(string fname,string path,string nai)
		{
			int retcode=-2;

			retcode = 0;
			return retcode;
		}
		/// <summary>
		/// Reads xtool.m_data\fname and returns it re-serialised by XmlDocument, or an empty string
		/// when the file is absent.
		/// </summary>
		public string LoadXmlDoc(string fname)
		{
			string rets="";
			if(File.Exists(xtool.m_data + "\\"  + fname))
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(xtool.m_data + "\\"  + fname);
				rets= doc.OuterXml;
			}
			return rets;
		}
		/// <summary>
		/// An empty nai deletes xtool.m_data\fname instead of writing it. Return codes: 0 for
		/// success, including a delete of a file that was already absent; -2 when the delete
		/// throws; -1 when nai does not parse or the save fails.
		/// </summary>
		public int SaveXmlDoc(string fname,string nai)
		{
			int retcode=0;
			if(nai == "")
			{
				try
				{
					if(File.Exists(xtool.m_data +"\\" +  fname))
					{
						File.Delete(xtool.m_data +"\\" +  fname);
					}
				}
				catch
				{
					retcode = -2;
				}
			}
			else
			{
				try
				{
					XmlDocument doc = new XmlDocument();
					doc.XmlResolver = null;
					doc.LoadXml(nai);
					doc.Save(xtool.m_data +"\\" +  fname);
				}
				catch
				{
					retcode = -1;
				}
			}
			return retcode;
		}
		/// <summary>
		/// Merges a directory line into a disc line. Lines are tab-separated as drive, directory,
		/// status and server, and column 1 is compared ignoring case. On a match the drive column
		/// of the stored line is kept and the other three come from nline, so stored
		/// "E:&lt;tab&gt;W\ID1&lt;tab&gt;A&lt;tab&gt;S1" with nline
		/// "&lt;tab&gt;w\id1&lt;tab&gt;B&lt;tab&gt;S2" becomes
		/// "E:&lt;tab&gt;w\id1&lt;tab&gt;B&lt;tab&gt;S2"; returns false when no line matches.
		/// </summary>
		public bool GetDvdLine(ArrayList ar,string dirs,string nline)
		{
			for(int i=0;i<ar.Count;i++)
			{
				string str = (string)ar[i];
				string[] wks = str.Split('\t');
				if(wks[1].ToLower() == dirs.ToLower())
				{
					string[] wkn = nline.Split('\t');
					str = wks[0] + "\t" + wkn[1] + "\t" + wkn[2] + "\t" + wkn[3];
					ar[i] = str;
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Lists work directories as tab-separated drive, directory, status and server lines.
		/// First, each existing drive in the comma-separated dvddn that PCdrom can open adds a line
		/// for workdn\&lt;disc id&gt;. Then every subdirectory of workdn whose stat flag is above
		/// -1 either updates the drive line for the same directory through GetDvdLine or is added
		/// with an empty drive column. The result is null when workdn is missing, even if drive
		/// lines were found, or when no lines were collected.
		/// </summary>
		public string[] GetTohDvdList(string dvddn,string workdn)
		{
			string[] rets = null;
			ArrayList al = new ArrayList();
			// One StatFile is reused: each Open and ReadStat reloads it for the next directory.
			StatFile st = new StatFile();
			StringUtil su = new StringUtil();
			if(dvddn != "")
			{
				string[] drvs = dvddn.Split(',');
				for(int i=0;i<drvs.Length;i++)
				{
					if(Directory.Exists(drvs[i]))
					{
						PCdrom pc = new PCdrom();
						if(pc.Open(drvs[i]) == 0)
						{
							string id = pc.GetCdTohId();
							st.Open(workdn + "\\" + id + "\\stat.dat");
							st.ReadStat();
							string svv = su.ReadFileString(workdn + "\\" + id + "\\server.dat");
							// When ReadFileString returns null for server.dat, a fixed label takes
							// its place in the fourth column.
							if(svv == null)
								svv = "未定義";
							string sts = st.DispStatus();
								string line = drvs[i] + "\t" + workdn + "\\" + id + "\t" + sts + "\t" + svv;
								al.Add(line);
							pc.Close();
						}
					}
				}
			}
			if(Directory.Exists(workdn))
			{
				string[] dirs = Directory.GetDirectories(workdn);
				for(int i=0;i<dirs.Length;i++)
				{
					st.Open(dirs[i] + "\\stat.dat");
					st.ReadStat();
					// Directories whose stat flag is -1 or lower are left out of the list.
					if(st.m_flg > -1)
					{
						string svv = su.ReadFileString(dirs[i] + "\\server.dat");
						if(svv == null)
							svv = "未定義";
						string sts = st.DispStatus();
							string line = "\t" + dirs[i] + "\t" + sts + "\t" + svv;
						// Matching ignores case, so a directory already listed for a drive is
						// updated in place instead of being listed twice.
						if(GetDvdLine(al,dirs[i],line) == false)
							al.Add(line);
					}
				}
				if(al.Count > 0)
				{
					rets = new string[al.Count];
					for(int i=0;i<al.Count;i++)
					{
						rets[i] = (string)al[i];
					}
				}
			}
			return rets;
		}

		/// <summary>
		/// Returns the whole file only when it exists and PCdrom.IsUnderFolder accepts it as lying
		/// under xtool.m_db; otherwise null.
		/// </summary>
		public byte[] GetFileData(string fname)
		{
			byte[] rba=null;
			if(File.Exists(fname) && PCdrom.IsUnderFolder(xtool.m_db,fname))
			{
				FileStream fs = new FileStream(fname,FileMode.Open);
				rba = new byte[fs.Length];
				fs.Read(rba,0,rba.Length);
				fs.Close();
			}
			return rba;
		}

		/// <summary>
		/// Image and text reads by file name both go through a fresh PatUtil with the shared m_pr.
		/// </summary>
		public byte[] GetImageData(string fname,int ino)
		{
			PatUtil pu = new PatUtil();
			byte[] rba = pu.GetImageData(m_pr,fname,ino);
			return rba;
		}


		public string GetTextData(string fname,int sp,int ep)
		{
			PatUtil pu = new PatUtil();
			string rts = pu.GetTextData(m_pr,fname,sp,ep);
			return rts;
		}
		/// <summary>
		/// Only type "pos" produces data; any other type returns null, as does a document that
		/// fails to open. Layout: bytes 0-3 hold m_pver, bytes 4-7 the length n of m_ks in
		/// Shift-JIS, then those n bytes, then stream 2 read from its start. With m_ks encoding to
		/// 6 bytes and stream 2 of 100 bytes the array is 114 bytes and the stream data starts at
		/// offset 14.
		/// </summary>
		public byte[] GetPatDoc(string fname,string type)
		{
			byte[] rba = null;
			
			if(type == "pos")
			{
				PatDoc pd = new PatDoc();
				if(pd.Open(m_pr,fname))
				{
					byte[] wks = enc.GetBytes(pd.m_ks);
					rba = new byte[pd.Length(2) + 8 + wks.Length];
					ByteFunc.SetInt(pd.m_pver,rba,0);
					ByteFunc.SetInt(wks.Length,rba,4);
					ByteFunc.SetByte(wks,rba,8,wks.Length);
					pd.Seek(0,SeekOrigin.Begin,2);
					pd.Read(rba,8+wks.Length,pd.Length(2),2);
					pd.Close();
				}		
			}
			return rba;
		}
		/// <summary>
		/// This and the following getters and setters down to UpdCoName pass straight through to
		/// the shared xtool and add no checks, so their results and failures are those of GXtool.
		/// </summary>
		public string[] GetSubServer()
		{
			string[] sss = xtool.GetSubServer();
			return sss;
		}
		public string[] GetSubServer(string name)
		{
			string[] sss = xtool.GetSubServer(name);
			return sss;
		}
		public void SetSubServer(string[] ssv)
		{
			xtool.SetSubServer(ssv);
		}
		public string[] GetPorts()
		{
			string[] ps = xtool.GetPorts();
			return ps;
		}
		public string[] GetCos()
		{
			string[] cos = xtool.GetCos();
			return cos;
		}
		public string[] GetCoNames()
		{
			string[] coney = xtool.GetCoNames(); 
			return coney;
		}
		/// <summary>
		/// Forwards with binary 0.
		/// </summary>
		public int AddCo(string co,string name)
		{
			int ret = AddCo(co,name,0);
			return ret;
		}
		public int AddCo(string co,string name,int binary)
		{
			int ret = xtool.AddCo(co,name,binary);
			return ret;
		}
		public int DeleteCo(string co)
		{
			int ret = xtool.DeleteCo(co);
			return ret;
		}
		public int UpdCoName(string co,string nname)
		{
			int ret = xtool.UpdCoName(co,nname);
			return ret;
		}
		public string GetServiceEnvNode(string node)
		{
			string ret = xtool.GetServiceEnvNode(node);
			return ret;
		}
		public void SetServiceEnvNode(string node,string nai)
		{
			xtool.SetServiceEnvNode(node,nai);
		}
		/// <summary>
		/// Returns the company's table node as XML text from xtool, or an empty string when
		/// GetCoTable finds none.
		/// </summary>
		public string GetTableInfo(string co)
		{
			string rets="";
			System.Xml.XmlNode node = xtool.GetCoTable(co);
			if(node != null)
			{
				rets = node.OuterXml;
			}
			return rets;
		}
		public RtObject.TableInfo[] GetTableInfoOld(string co)
		{
			RtObject.TableInfo[] ret = null;
			System.Xml.XmlNode node = xtool.GetCoTable(co);
			return ret;
		}
		public string GetStartMsg()
		{
			return(m_msg);
		}

		/// <summary>
		/// Counts open tables across all companies, not just one.
		/// </summary>
		public int GetDbListCount()
		{
            int c = dblst.Count;
			return c;
		}
		/// <summary>
		/// Finds the company node first, then the table node named fname inside it; an empty string
		/// means either step found nothing.
		/// </summary>
		public string GetTableXml(string co,string fname)
		{
			string xml="";
			System.Xml.XmlNode node = xtool.GetCoTable(co);
			if(node != null)
			{
				System.Xml.XmlNode tnode = xtool.GetTableNode(node,fname);
				if(tnode != null)
				{
					xml = tnode.OuterXml;
				}
			}
			return xml;
		}

		/// <summary>
		/// Hands dblst and m_sht to WriteTableNode together with the new data and returns 0
		/// whatever that call does.
		/// </summary>
		public int WriteTableXml(string co,string fname,string xdat,string xmsg)
		{
			xtool.WriteTableNode(dblst,co,fname,xdat,xmsg,m_sht);
			return 0;
		}

		/// <summary>
		/// Removes the table in three steps: its entry in the settings, its base XML, then its open
		/// entry in dblst. Always returns 0.
		/// </summary>
		public int DeleteTableXml(string co,string fname)
		{
			xtool.DeleteTableNode(co,fname);
			xtool.DeleteBaseXml(co,fname);
			xtool.DeleteTable(dblst,co,fname);
			return 0;
		}
		/// <summary>
		/// Unlike AcessServerInfo, this split reads wks[1] directly, so cotable must contain at
		/// least one '^'; host and port parts after the table are ignored. The other "co^table"
		/// wrappers that split directly follow the same rule.
		/// </summary>
		public string GetBaseXml(string cotable)
		{
			string[] wks = cotable.Split('^');
			string rets = GetBaseXml(wks[0],wks[1]);
			return rets;
		}
		public string GetBaseXml(string co,string fname)
		{
			string rets = xtool.GetBaseXml(co,fname);
			return rets;
		}
		public string[][] GetPathInfo(string cotable,string[] paths,int mc)
		{
			string[] wks = cotable.Split('^');
			string[][] retss = GetPathInfo(wks[0],wks[1],paths,mc);
			return retss;
		}
		/// <summary>
		/// Translates path names for a table through xtool. Callers here pass key.Split(',') with
		/// mc 0 and use the row paths[0], whose column 1 is the short tag m_xdb expects;
		/// GetShortTag shows column 0 is the full name and column 2 a kind. Callers pass null paths
		/// when they need the list to rewrite a whole query with ConvertShortPath or
		/// ConvertShortKey.
		/// </summary>
		public string[][] GetPathInfo(string co,string fname,string[] paths,int mc)
		{
			string[][] retss = xtool.GetPathInfo(co,fname,paths,mc);
			return retss;
		}
		/// <summary>
		/// Returns null when the table is not open; otherwise skey goes to m_xdb unchanged, without
		/// the path translation most methods apply.
		/// </summary>
		public string[] GetHostIds(string co,string table,string skey)
		{
			string[] rets=null;
			OpenDbInfo odi = GetOdi(co,table);
			if(odi != null)
			{
				rets = odi.m_xdb.GetHostIds(skey);
			}
			return rets;
		}
		/// <summary>
		/// Does nothing when the table is not open; the shared m_sht goes along with the hosts.
		/// </summary>
		public void SetHostIds(string co,string table,string skey,string[] hosts)
		{
			OpenDbInfo odi = GetOdi(co,table);
			if(odi != null)
			{
				odi.m_xdb.SetHostIds(skey,hosts,m_sht);
			}
		}
		public int GetConnectNo()
		{
			return(m_no);
		}
		public string[] GetConnectNos()
		{
			string[] retss = xtool.GetConnectNos();
			return retss;
		}

		
		/// <summary>
		/// Exact, case-sensitive match on both company and table name among the open tables.
		/// </summary>
		public bool IsTable(string co,string table)
		{
		for(int i=0;i<dblst.Count;i++)
		{
		OpenDbInfo odi = (OpenDbInfo)dblst[i];
		if(odi.m_co==co && table==odi.m_table)
		{
			return true;
		}
		}
			return false;
		}
		/// <summary>
		/// Collects the open table names of co in dblst order; returns null when co has none.
		/// </summary>
		public string[] GetTables(string co)
		{
		string aa = "";
		for(int i=0;i<dblst.Count;i++)
		{
		OpenDbInfo odi = (OpenDbInfo)dblst[i];
		if(odi.m_co==co)
		{
			if(aa != "")
				aa += ",";
			aa += odi.m_table;
		}
		}
			string[] rets = null;
			if(aa != "")
				rets = aa.Split(',');
			return rets;
		}
		/// <summary>
		/// Like GetTables, but each entry is "table&lt;tab&gt;subserver", taken from
		/// m_xdb.m_subserver.
		/// </summary>
		public string[] GetTableInfos(string co)
		{
			string aa = "";
			for(int i=0;i<dblst.Count;i++)
			{
				OpenDbInfo odi = (OpenDbInfo)dblst[i];
				if(odi.m_co==co)
				{
					if(aa != "")
						aa += ",";
					aa += odi.m_table + "\t" + odi.m_xdb.m_subserver;
				}
			}
			string[] rets = null;
			if(aa != "")
				rets = aa.Split(',');
			return rets;
		}

		/// <summary>
		/// Returns the m_tag of the first open table matching co and table, or null.
		/// </summary>
		public string GetTag(string co,string table)
		{
			for(int i=0;i<dblst.Count;i++)
			{
				OpenDbInfo odi = (OpenDbInfo)dblst[i];
				if(odi.m_co == co && odi.m_table == table)
				{
					return odi.m_xdb.m_tag;
				}
			}
			return null;
		}
		/// <summary>
		/// Parses with AcessServerInfo, so host and port parts are read but not used, and a string
		/// without '^' looks up empty names instead of throwing.
		/// </summary>
		public string GetTag(string cotable)
		{
			AcessServerInfo ass = new AcessServerInfo(cotable);
			string rets = GetTag(ass.co,ass.table);
			return rets;
		}

		/// <summary>
		/// Central lookup used by almost every table method: a front-to-back scan of dblst with
		/// exact, case-sensitive names. Null means the table is not open, and most callers turn
		/// that into their failure value instead of calling m_xdb.
		/// </summary>
		public OpenDbInfo GetOdi(string co,string table)
		{
			for(int i=0;i<dblst.Count;i++)
			{
				OpenDbInfo odi = (OpenDbInfo)dblst[i];
				if(odi.m_co == co && odi.m_table == table)
				{
					return odi;
				}
			}
			return null;
		}
		public int GetCount(string cotable)
		{
			AcessServerInfo ass = new AcessServerInfo(cotable);
			int rets = GetCount(ass.co,ass.table);
			return rets;
		}
		/// <summary>
		/// Returns -1 when the table is not open, so a real count of 0 stays distinct from failure.
		/// </summary>
		public int GetCount(string co,string table)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			int rets = odi.m_xdb.GetCount();
			return rets;
		}
			return -1;
		}
		// AllMap
		public byte[] GetAllMap(string cotable)
		{
			string[] wks = cotable.Split('^');
			byte[] rba = GetAllMap(wks[0],wks[1]);
			return rba;
		}
		/// <summary>
		/// Null when the table is not open; otherwise the map m_xdb.GetAllMap builds.
		/// </summary>
		public byte[] GetAllMap(string co,string table)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			byte[] rba = odi.m_xdb.GetAllMap();
			return rba;
		}
			return null;
		}

		public string GetBaseNode(string cotable)
		{
			AcessServerInfo ass = new AcessServerInfo(cotable);
			string rets = GetBaseNode(ass.co,ass.table,0);
			return rets;
		}
		public string GetBaseNode(string cotable,int flg)
		{
			AcessServerInfo ass = new AcessServerInfo(cotable);
			string rets = GetBaseNode(ass.co,ass.table,flg);
			return rets;
		}
		public string GetBaseNode(string co,string table)
		{
			string rets = GetBaseNode(co,table,0);
			return rets;
		}
		/// <summary>
		/// All GetBaseNode overloads end here; the shorter ones pass flg 0.
		/// </summary>
		public string GetBaseNode(string co,string table,int flg)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			string rets = odi.m_xdb.GetBaseNode(flg);
			return rets;
		}
			return null;
		}
		public string[] GetBaseData(string cotable)
		{
			AcessServerInfo ass = new AcessServerInfo(cotable);
			string[] rets = GetBaseData(ass.co,ass.table);
			return rets;
		}
		public string[] GetBaseData(string co,string table)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			string[] rets = odi.m_xdb.GetBaseData();
			return rets;
		}
			return null;
		}
		// Node
		public string GetNode(string cotable,string key,string dat)
		{
			AcessServerInfo ass = new AcessServerInfo(cotable);
			string rets = GetNode(ass.co,ass.table,key,dat);
			return rets;
		}
		/// <summary>
		/// Two modes chosen by odi.zdb. When it is 0, the query runs through m_gdb over companion
		/// tables: every number from the m_cdtable table and the record count of the m_rtable table
		/// go to Kensaku with dat, and the resulting map is turned into nodes of the m_rtable
		/// table. Otherwise dat is a query on this table: with key null its path names are
		/// shortened by ConvertShortPath, and with a key that key's short tag is passed and dat is
		/// sent unchanged.
		/// </summary>
		public string GetNode(string co,string table,string key,string dat)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
		if(odi.zdb == 0)
		{
		// Both companion tables must be open in the same company, since odim and odir are used
		// without a null check.
		OpenDbInfo odim = GetOdi(co,odi.m_cdtable);
		int[] ccs = odim.m_xdb.GetAllNos();
		OpenDbInfo odir = GetOdi(co,odi.m_rtable);
		int rtalen = odir.m_xdb.GetCount();
		byte[] map = odi.m_gdb.Kensaku(dat,ccs,rtalen,null,null,0,0);
		// A null map from Kensaku, or a result table that is not open at this point, falls through
		// to the null return.
		if(map != null)
		{
			OpenDbInfo odir2 = GetOdi(co,odi.m_rtable);
			if(odir2 != null)
			{
				string node = odir2.m_xdb.GetNodesByMap(map);
				return node;
			}
		}
		}
		else
		{
			if(key == null)
			{
				string[][] sps=GetPathInfo(co,table,null,0);
				string dats = ConvertShortPath(sps,dat);
				string node = odi.m_xdb.GetNode(null,dats);
				return node;
			}
			// Only the first path of a comma-separated key is used; when it does not resolve the
			// method returns null.
			string[][] paths = GetPathInfo(co,table,key.Split(','),0);
			if(paths != null && paths[0] != null)
			{
				string node = odi.m_xdb.GetNode(paths[0][1],dat);
				return node;
			}
		}
		}
			return null;
		}
		// Nodes
		public string GetNodes(string cotable,string key,string dat)
		{
			string[] wks = cotable.Split('^');
			string rets = GetNodes(wks[0],wks[1],key,dat);
			return rets;
		}
		/// <summary>
		/// Same two modes as GetNode; the zdb 0 branch is identical and returns the same nodes,
		/// while the other branch calls m_xdb.GetNodes in place of GetNode.
		/// </summary>
		public string GetNodes(string co,string table,string key,string dat)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
				if(odi.zdb == 0)
		{
		OpenDbInfo odim = GetOdi(co,odi.m_cdtable);
		int[] ccs = odim.m_xdb.GetAllNos();
		OpenDbInfo odir = GetOdi(co,odi.m_rtable);
		int rtalen = odir.m_xdb.GetCount();
		byte[] map = odi.m_gdb.Kensaku(dat,ccs,rtalen,null,null,0,0);
		if(map != null)
		{
			OpenDbInfo odir2 = GetOdi(co,odi.m_rtable);
			if(odir2 != null)
			{
				string node = odir2.m_xdb.GetNodesByMap(map);
				return node;
			}
		}
		}
		else
		{
			if(key == null)
			{
				string[][] sps=GetPathInfo(co,table,null,0);
				string dats = ConvertShortPath(sps,dat);

				string node = odi.m_xdb.GetNodes(null,dats);
				return node;
			}
			string[][] paths = GetPathInfo(co,table,key.Split(','),0);
			if(paths != null && paths[0] != null)
			{
				string node = odi.m_xdb.GetNodes(paths[0][1],dat);
				return node;
			}
		}
		}
			return null;
		}


		public byte[] GetBaseMap(string cotable)
		{
			string[] wks = cotable.Split('^');
			byte[] rba = GetBaseMap(wks[0],wks[1]);
			return rba;
		}
		public byte[] GetBaseMap(string co,string table)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			byte[] rba = odi.m_xdb.GetBaseMap();
			return rba;
		}
			return null;
		}
		public byte[] GetLinkMap(string cotable,byte[] map,string key,string dat,string lnk)
		{
			string[] wks = cotable.Split('^');
			byte[] rba = GetLinkMap(wks[0],wks[1],map,key,dat,lnk);
			return rba;
		}

		/// <summary>
		/// Maps one path name to the form m_xdb uses. The first row whose column 0 equals dd
		/// decides: a row of kind "System" keeps column 0, any other kind gives the short tag in
		/// column 1. A name with no row comes back unchanged, so unknown names and literal values
		/// pass through.
		/// </summary>
		public string GetShortTag(string[][] paths,string dd)
		{
			for(int i=0;i<paths.Length;i++)
			{
				if(paths[i][0] == dd)
				{
					if(paths[i][2] == "System")
					{
						return paths[i][0];
					}
					else
					{
						return paths[i][1];
					}
				}
			}
			return dd;
		}
		/// <summary>
		/// Rewrites the name on the left of every sp operator in dat. The operators are swapped for
		/// tabs, and in each piece but the last the text after the last '(' or space is replaced
		/// through GetShortTag. For "(a/b=1 and c/d=2)" with sp "=" the pieces are "(a/b", "1 and
		/// c/d" and "2)"; if a/b maps to k1 and c/d to k2 the result is "(k1=1 and k2=2)". A dat
		/// without sp is returned as is.
		/// </summary>
		public string ConvertShortPathFunc(string[][] paths,string dat,string sp)
		{
			if(dat.IndexOf(sp) > -1)
			{
				int p;
				char[] wkcs = "( ".ToCharArray();
				dat = dat.Replace(sp,"\t");
				string[] wkss = dat.Split('\t');
				for(int i=0;i<wkss.Length-1;i++)
				{
					// p is -1 when the piece has neither '(' nor a space, so the whole piece is
					// treated as the name.
					p = wkss[i].LastIndexOfAny(wkcs);
					string wkss1 = wkss[i].Substring(p+1);
					string wkstag;
					wkstag = GetShortTag(paths,wkss1);
					if(p == -1)
						wkss[i] = wkstag;
					else
						wkss[i] = wkss[i].Substring(0,p + 1) + wkstag;
				}
				// Pieces are rejoined with the original operator, so only names change and values
				// stay as written.
				dat = "";
				for(int i=0;i<wkss.Length;i++)
				{
					if(i>0)
						dat += sp;
					dat += wkss[i];
				}

			}
			return dat;
		}

		/// <summary>
		/// Runs the rewrite once per operator: "=" first, then the dotted forms .eq., .ge., .gt.,
		/// .le., .lt. and .ne., so a query may mix both styles. Only text directly before an
		/// operator is treated as a name.
		/// </summary>
		public string ConvertShortPath(string[][] paths,string dat)
		{
			dat = ConvertShortPathFunc(paths,dat,"=");
			dat = ConvertShortPathFunc(paths,dat,".eq.");
			dat = ConvertShortPathFunc(paths,dat,".ge.");
			dat = ConvertShortPathFunc(paths,dat,".gt.");
			dat = ConvertShortPathFunc(paths,dat,".le.");
			dat = ConvertShortPathFunc(paths,dat,".lt.");
			dat = ConvertShortPathFunc(paths,dat,".ne.");
			return dat;

		}
		
		/// <summary>
		/// With key null the whole query in dat has its names shortened first; with a key, that
		/// key's short tag is passed and dat goes unchanged. The incoming map and lnk go to
		/// m_xdb.GetLinkMap together with m_sht.
		/// </summary>
		public byte[] GetLinkMap(string co,string table,byte[] map,string key,string dat,string lnk)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			if(key == null)
			{
				string[][] paths2 = GetPathInfo(co,table,null,0);
				string dats = ConvertShortPath(paths2,dat);

				byte[] rbyte = odi.m_xdb.GetLinkMap(map,null,dats,lnk,m_sht);
				return rbyte;
			}
			string[][] paths = GetPathInfo(co,table,key.Split(','),0);
			if(paths != null && paths[0] != null)
			{
				byte[] rbyte = odi.m_xdb.GetLinkMap(map,paths[0][1],dat,lnk,m_sht);
				return rbyte;
			}
		}
			return null;
		}
		public int GetKeyCount(string cotable,string key,string dat)
		{
			string[] wks = cotable.Split('^');
			int rets = GetKeyCount(wks[0],wks[1],key,dat);
			return rets;
		}
		/// <summary>
		/// key must not be null since it is split directly; unlike most methods the whole first
		/// path row is passed, not just its short tag. -1 means the table is not open or the key
		/// did not resolve.
		/// </summary>
		public int GetKeyCount(string co,string table,string key,string dat)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			string[][] paths = GetPathInfo(co,table,key.Split(','),0);
			if(paths != null && paths[0] != null)
			{
				int rets = odi.m_xdb.GetMapCount(paths[0],dat,m_sht);
				return rets;
			}
		}
			return -1;
		}
		public byte[] GetMap(string cotable,string key,string dat,int[] tcd)
		{
			string[] wks = cotable.Split('^');
			byte[] rba = GetMap(wks[0],wks[1],key,dat,tcd);
			return rba;
		}
		public byte[] GetMap(string cotable,string key,string dat)
		{
			string[] wks = cotable.Split('^');
			byte[] rba = GetMap(wks[0],wks[1],key,dat,null);
			return rba;
		}
		public byte[] GetMap(string co,string table,string key,string dat)
		{
			byte[] rba = GetMap(co,table,key,dat,null);
			return rba;
		}
		/// <summary>
		/// The zdb 0 branch returns Kensaku's map directly, passing tcd through, instead of turning
		/// it into nodes as GetNode does; both companion tables must be open. Otherwise it follows
		/// GetLinkMap's key rules, except that a resolved key hands m_xdb the whole path row
		/// paths[0].
		/// </summary>
		public byte[] GetMap(string co,string table,string key,string dat,int[] tcd)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
		if(odi.zdb == 0)
		{
		OpenDbInfo odim = GetOdi(co,odi.m_cdtable);
		int[] ccs = odim.m_xdb.GetAllNos();
		OpenDbInfo odir = GetOdi(co,odi.m_rtable);
		int rtalen = odir.m_xdb.GetCount();
		byte[] map = odi.m_gdb.Kensaku(dat,ccs,rtalen,null,tcd,0,0);
		return map;
		}
		else
		{
			if(key == null)
			{
				string[][] paths2 = GetPathInfo(co,table,null,0);
				string dats = ConvertShortPath(paths2,dat);

				byte[] rbyte = odi.m_xdb.GetMap(null,dats,m_sht,tcd);
				return rbyte;
			}
			string[][] paths = GetPathInfo(co,table,key.Split(','),0);
			if(paths != null && paths[0] != null)
			{
				byte[] rbyte = odi.m_xdb.GetMap(paths[0],dat,m_sht,tcd);
				return rbyte;
			}
		}
		}
			return null;
		}
		public byte[][] GetMapsByOwnData(string cotable,string key,string[] dats,int len)
		{
			string[] wks = cotable.Split('^');
			byte[][] rbas = GetMapsByOwnData(wks[0],wks[1],key,dats,len,null);
			return rbas;
		}
		public byte[][] GetMapsByOwnData(string cotable,string key,string[] dats,int len,int[] tcd)
		{
			string[] wks = cotable.Split('^');
			byte[][] rbas = GetMapsByOwnData(wks[0],wks[1],key,dats,len,tcd);
			return rbas;
		}
		public byte[][] GetMapsByOwnData(string co,string table,string key,string[] dats,int len)
		{
			byte[][] rbas = GetMapsByOwnData(co,table,key,dats,len,null);
			return rbas;
		}
		/// <summary>
		/// If GetPathInfo returns rows but the first is null, the raw key text is passed to m_xdb
		/// instead of failing; null is returned directly only when the table is not open or
		/// GetPathInfo returns null.
		/// </summary>
		public byte[][] GetMapsByOwnData(string co,string table,string key,string[] dats,int len,int[] tcd)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			string[][] paths = GetPathInfo(co,table,key.Split(','),0);
			if(paths != null)
			{
				if(paths[0] != null)
				{
					byte[][] rbas = odi.m_xdb.GetMapsByOwnData(paths[0][1],dats,len,m_sht,tcd);
					return rbas;
				}
				byte[][] rbas2 = odi.m_xdb.GetMapsByOwnData(key,dats,len,m_sht,tcd);
				return rbas2;
			}
		}
			return null;
		}

		/// <summary>
		/// kkey must resolve to a short tag first, or null comes back. key is then resolved the
		/// same way, falling back to the raw key text when its first row is null, and the call also
		/// passes kcnt, kkey's tag and m_dir.
		/// </summary>
		public byte[] GetMapSetMid(string co,string table,string key,string dat,int kcnt,string kkey)
        {
            
            OpenDbInfo odi = GetOdi(co, table);
			if(odi != null)
			{
				string tname = "";
				string[][] paths = GetPathInfo(co, table, kkey.Split(','),0);
				if (paths != null && paths[0] != null)
				{
					tname = paths[0][1];
				}
				if (tname != "")
				{
					paths = GetPathInfo(co, table, key.Split(','),0);
					if (paths != null)
					{
						if (paths[0] != null)
						{
							byte[] mmap = odi.m_xdb.GetMapSetMid(paths[0][1],dat,kcnt,tname,m_dir);
							return mmap;
						}
						byte[] mmap2 = odi.m_xdb.GetMapSetMid(key, dat, kcnt, tname,m_dir);
						return mmap2;
					}		
				}
			}
			return null;
		}

		public string[][] GetDatas(string cotable,string[][] paths,string key,string dat)
		{
			string[] wks = cotable.Split('^');
			string[][] retss = GetDatas(wks[0],wks[1],paths,key,dat);	
			return retss;
		}
		/// <summary>
		/// With key null, both key and dat are sent as null, so dat is ignored and the request
		/// rests on paths alone; with a key, its short tag and dat are sent and the paths are
		/// passed as given.
		/// </summary>
		public string[][] GetDatas(string co,string table,string[][] paths,string key,string dat)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			if(key == null)
			{
				string[][] retss = odi.m_xdb.GetDatas(paths,null,null,m_sht);
				return retss;
			}

			string[][] newpath = GetPathInfo(co,table,key.Split(','),0);
			if(newpath != null && newpath[0] != null)
			{
				string[][] retss = odi.m_xdb.GetDatas(paths,newpath[0][1],dat,m_sht);
				return retss;
			}
		}
			return null;
		}

		public string[][] GetDatas(string cotable,string[] keys,string key,string dat)
		{
			string[] wks = cotable.Split('^');
			string[][] retss = GetDatas(wks[0],wks[1],keys,key,dat);
			return retss;
		}
		/// <summary>
		/// Here key is required, and keys are translated through GetPathInfo before use, so callers
		/// pass plain names instead of path rows.
		/// </summary>
		public string[][] GetDatas(string co,string table,string[] keys,string key,string dat)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			string[][] newpath = GetPathInfo(co,table,key.Split(','),0);
			if(newpath != null && newpath[0] != null)
			{
				string[][] paths = GetPathInfo(co,table,keys,0);
				string[][] retss = odi.m_xdb.GetDatas(paths,newpath[0][1],dat,m_sht);
				return retss;
			}
		}
			return null;
		}
		public string GetNodesByMap(string cotable,byte[] map)
		{
			string[] wks = cotable.Split('^');
			string rets = GetNodesByMap(wks[0],wks[1],map);
			return rets;
		}
		public string GetNodesByMap(string co,string table,byte[] map)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			string rets = odi.m_xdb.GetNodesByMap(map);
			return rets;
		}
			return null;
		}
		/// <summary>
		/// The shorter GetDatasByMap overloads pass pagestart -1 and pagecnt 0.
		/// </summary>
		public string[][] GetDatasByMap(string cotable,string[][] paths,byte[] map)
		{
			return GetDatasByMap(cotable,paths,map,-1,0);
		}
		public string[][] GetDatasByMap(string co,string table,string[][] paths,byte[] map)
		{
			return GetDatasByMap(co,table,paths,map,-1,0);
		}

		public string[][] GetDatasByMap(string cotable,string[][] paths,byte[] map,int pagestart,int pagecnt)
		{
			string[] wks = cotable.Split('^');
			string[][] retss = GetDatasByMap(wks[0],wks[1],paths,map,pagestart,pagecnt);
			return retss;
		}
		public string[][] GetDatasByMap(string co,string table,string[][] paths,byte[] map,int pagestart,int pagecnt)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			string[][] retss = odi.m_xdb.GetDatasByMap(paths,map,pagestart,pagecnt);
			return retss;
		}
			return null;
		}
		public string[][] GetDatasByMap(string cotable,string[] keys,byte[] map)
		{
			string[] wks = cotable.Split('^');
			string[][] retss = GetDatasByMap(wks[0],wks[1],keys,map);
			return retss;
		}
		public string[][] GetDatasByMap(string co,string table,string[] keys,byte[] map)
		{
			string[][] retss = GetDatasByMap(co,table,keys,map,-1,0);
			return retss;
		}
		/// <summary>
		/// Null when the table is not open or keys cannot be translated.
		/// </summary>
		public string[][] GetDatasByMap(string co,string table,string[] keys,byte[] map,int pagestart,int pagecnt)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			string[][] paths = GetPathInfo(co,table,keys,0);
			if(paths != null)
			{
				string[][] retss = odi.m_xdb.GetDatasByMap(paths,map,pagestart,pagecnt);
				return retss;
			}
		}
			return null;
		}
		/// <summary>
		/// key is required; -1 when the table is not open or the key does not resolve.
		/// </summary>
		public int GetId(string co,string table,string key,string dat)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			string[][] paths = GetPathInfo(co,table,key.Split(','),0);
			if(paths != null && paths[0] != null)
			{
				int rets = odi.m_xdb.GetId(paths[0][1],dat);
				return rets;
			}
		}
			return -1;
		}

		// ADD
		public int AddNode(string cotable,string dat)
		{
			string[] wks = cotable.Split('^');
			int retv = AddNode(wks[0],wks[1],dat);
			return retv;
		}
		/// <summary>
		/// Returns -1 when the table is not open; otherwise m_xdb's result. UpdNode below works the
		/// same way, and DelNode differs only in not passing m_sht.
		/// </summary>
		public int AddNode(string co,string table,string dat)
		{
			int retv = -1;
			OpenDbInfo odi = GetOdi(co,table);
			if(odi != null)
			{
				retv = odi.m_xdb.AddNode(dat,m_sht);
			}
			return retv;
		}
		//Update
		public int UpdNode(string cotable,string dat)
		{
			string[] wks = cotable.Split('^');
			int retv = UpdNode(wks[0],wks[1],dat);
			return retv;
		}
		public int UpdNode(string co,string table,string dat)
		{
			int retv = -1;
			OpenDbInfo odi = GetOdi(co,table);
			if(odi != null)
			{
				retv = odi.m_xdb.UpdNode(dat,m_sht);
			}
			return retv;
		}
		//Delete
		public int DelNode(string cotable,string dat)
		{
			string[] wks = cotable.Split('^');
			int retv = DelNode(wks[0],wks[1],dat);
			return retv;
		}
		public int DelNode(string co,string table,string dat)
		{
			int retv = -1;
			OpenDbInfo odi = GetOdi(co,table);
			if(odi != null)
			{
				retv = odi.m_xdb.DelNode(dat);
			}
			return retv;
		}

		/// <summary>
		/// key holds tab-separated groups, each a comma-separated path; each group becomes the
		/// short tag of its first path and the tags are rejoined with tabs. If "a,b&lt;tab&gt;c"
		/// has a mapping to k1 and c to k2, the result is "k1&lt;tab&gt;k2".
		/// </summary>
		public string GetKeyDivTag(string co,string table,string key)
		{
			string rets="";
			string[] wks = key.Split('\t');
			for(int i=0;i<wks.Length;i++)
			{
				string[][] paths = GetPathInfo(co,table,wks[i].Split(','),0);
				if(rets != "")
					rets += "\t";
				rets+= paths[0][1];
			}
			return rets;
		}
		public int[][] GetNos(string cotable,string key,string dat,int nn)
		{
			string[] wks = cotable.Split('^');
			int[][] rets = GetNos(wks[0],wks[1],key,dat,nn);
			return rets;
		}
		/// <summary>
		/// A null key asks m_xdb for numbers with null key and data, passing nn; a key that does
		/// not resolve returns null.
		/// </summary>
		public int[][] GetNos(string co,string table,string key,string dat,int nn)
		{
			int[][] retv=null;
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			if(key != null)
			{
			string[][] paths = GetPathInfo(co,table,key.Split(','),0);
			if(paths != null && paths[0] != null)
			{
				retv = odi.m_xdb.GetNos(paths[0][1],dat,nn);
			}
			}
			else
			{
				retv = odi.m_xdb.GetNos(null,null,nn);
			}
		}
			return retv;
		}
		/// <summary>
		/// Collects the short tag in column 1 of every path row, keeping their order.
		/// </summary>
		public string[] MakeSKeyPaths(string[][] paths)
		{
			string[] retss = new string[paths.Length];
			for(int i=0;i<retss.Length;i++)
			{
				retss[i] = paths[i][1];
			}
			return retss;
		}
		/// <summary>
		/// Translates all keys and sends their short tags together with dat, ao, nn and m_sht; null
		/// keys falls back to the single-key form with null key and data.
		/// </summary>
		public int[][] GetNos(string co,string table,string[] keys,string[] dat,int ao,int nn)
		{
			int[][] retv=null;
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			if(keys != null)
			{
			string[][] paths = GetPathInfo(co,table,keys,0);
			if(paths != null)
			{
				string[] skeys = MakeSKeyPaths(paths);
				retv = odi.m_xdb.GetNos(skeys,dat,ao,nn,m_sht);
			}
			}
			else
			{
				retv = odi.m_xdb.GetNos(null,null,nn);
			}
		}
			return retv;
		}

		public int[][] GetNosByMap(string co,string table,byte[] map,int nn)
		{
			int[][] retv=null;
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			retv = odi.m_xdb.GetNosByMap(map,nn);
		}
			return retv;
		}
		//GetNodeByNo
		public string GetNodeByNo(string cotable,int no)
		{
			string[] wks = cotable.Split('^');
			string rets = GetNodeByNo(wks[0],wks[1],no);
			return rets;
		}
		public string GetNodeByNo(string co,string table,int no)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			string rets = odi.m_xdb.GetNodeByNo(no);
			return rets;
		}
			return null;
		}

		//GetNodesByNos
		public string GetNodesByNos(string cotable,int[] nos)
		{
			string[] wks = cotable.Split('^');
			string rets = GetNodesByNos(wks[0],wks[1],nos);
			return rets;
		}
		public string GetNodesByNos(string co,string table,int[] nos)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			string rets = odi.m_xdb.GetNodesByNos(nos);
			return rets;
		}
			return null;
		}

		//GetData
		public string[] GetData(string co,string table,string[][] paths,string key,string dat)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			// With key null the whole query in dat has its names shortened and paths is passed as
			// given; with a key, its short tag is sent and dat is left unchanged.
			if(key == null)
			{
			string[][] paths2 = GetPathInfo(co,table,null,0);
			string dats = ConvertShortPath(paths2,dat);
			string[] rets = odi.m_xdb.GetData(paths,null,dats,m_sht);
			return rets;
			}
			string[][] newpath = GetPathInfo(co,table,key.Split(','),0);
			if(newpath != null && newpath[0] != null)
			{
				string[] rets = odi.m_xdb.GetData(paths,newpath[0][1],dat,m_sht);
				return rets;
			}
		}
			return null;
		}
		public string[] GetData(string cotable,string[][] paths,string key,string dat)
		{
			string[] wks = cotable.Split('^');
			string[] rets = GetData(wks[0],wks[1],paths,key,dat);
			return rets;
		}
		/// <summary>
		/// key is required here, and keys are translated through GetPathInfo before the call.
		/// </summary>
		public string[] GetData(string co,string table,string[] keys,string key,string dat)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			string[][] newpath = GetPathInfo(co,table,key.Split(','),0);
			if(newpath != null && newpath[0] != null)
			{
				string[][] paths = GetPathInfo(co,table,keys,0);
				string[] rets = odi.m_xdb.GetData(paths,newpath[0][1],dat,m_sht);
				return rets;
			}
		}
			return null;
		}
		public string[] GetData(string cotable,string[] keys,string key,string dat)
		{
			string[] wks = cotable.Split('^');
			string[] rets = GetData(wks[0],wks[1],keys,key,dat);
			return rets;
		}

		public string[] GetDataByNo(string co,string table,string[][] paths,int no)
		{
		string[] rets=null;
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			rets = odi.m_xdb.GetDataByNo(paths,no);
		}
			return rets;
		}
		public string[] GetDataByNo(string cotable,string[][] paths,int no)
		{
			string[] wks = cotable.Split('^');
			string[] rets = GetDataByNo(wks[0],wks[1],paths,no);
			return rets;
		}
		/// <summary>
		/// keys are translated and the result is passed to m_xdb as GetPathInfo returned it.
		/// </summary>
		public string[] GetDataByNo(string co,string table,string[] keys,int no)
		{
		string[] rets=null;
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			string[][] paths = GetPathInfo(co,table,keys,0);
			rets = odi.m_xdb.GetDataByNo(paths,no);
		}
			return rets;
		}
		public string[] GetDataByNo(string cotable,string[] keys,int no)
		{
			string[] wks = cotable.Split('^');
			string[] rets = GetDataByNo(wks[0],wks[1],keys,no);
			return rets;
		}

		public string[][] GetDatasByNos(string cotable,string[] keys,int[] nos)
		{
			string[] wks = cotable.Split('^');
			string[][] rets = GetDatasByNos(wks[0],wks[1],keys,nos);
			return rets;		
		}
		public string[][] GetDatasByNos(string co,string table,string[] keys,int[] nos)
		{
		string[][] rets=null;
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			string[][] paths = GetPathInfo(co,table,keys,0);
			rets = odi.m_xdb.GetDatasByNos(paths,nos);
		}
			return rets;
		}
		public string[][] GetDatasByNos(string cotable,string[][] paths,int[] nos)
		{
			string[] wks = cotable.Split('^');
			string[][] rets = GetDatasByNos(wks[0],wks[1],paths,nos);
			return rets;		
		}
		public string[][] GetDatasByNos(string co,string table,string[][] paths,int[] nos)
		{
		string[][] rets=null;
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			rets = odi.m_xdb.GetDatasByNos(paths,nos);
		}
			return rets;
		}

		/// <summary>
		/// Returns the dat array the caller passed, whether or not the table is open, so any
		/// results are whatever m_xdb.GetDatasByDatas left in it. For remote callers the array is
		/// copied across the boundary, so only the returned array shows those results.
		/// </summary>
		public string[][] GetDatasByDatas(string co,string table,string[] keys,string[][] dat,int sid)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			string[][] paths = GetPathInfo(co,table,keys,0);
			odi.m_xdb.GetDatasByDatas(paths,dat,sid,m_sht);
		}
			return dat;
		}
		public string[][] GetDatasByDatas(string co,string table,string[][] paths,string[][] dat,int sid)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			odi.m_xdb.GetDatasByDatas(paths,dat,sid,m_sht);
		}
			return dat;
		}

		/// <summary>
		/// Same pattern as GetDatasByDatas with an array of sid values; dat is returned as passed
		/// in.
		/// </summary>
		public string[][] GetDatasByDatasAnd(string co,string table,string[][] paths,string[][] dat,int[] sid)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			odi.m_xdb.GetDatasByDatasAnd(paths,dat,sid,m_sht);
		}
			return dat;
		}

		public string[][] GetDatasByDatasAnd(string co,string table,string[] keys,string[][] dat,int[] sid)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			string[][] paths = GetPathInfo(co,table,keys,0);
			odi.m_xdb.GetDatasByDatasAnd(paths,dat,sid,m_sht);
		}
			return dat;
		}
		public string[][] GetDatasByDatasAnd(string cotable,string[] keys,string[][] dat,int[] sid)
		{
		string[] wks = cotable.Split('^');
		string[][] retss = GetDatasByDatasAnd(wks[0],wks[1],keys,dat,sid);
		return  retss;
		}
		public string[][] GetDatasByDatasAnd(string cotable,string[][] paths,string[][] dat,int[] sid)
		{
		string[] wks = cotable.Split('^');
		string[][] retss = GetDatasByDatasAnd(wks[0],wks[1],paths,dat,sid);
		return  retss;
		}

		/// <summary>
		/// Same pattern with sid and cid; dat comes back as the result.
		/// </summary>
		public string[][] GetTreeDatasByDatas(string co,string table,string[][] paths,string[][] dat,int sid,int cid)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			odi.m_xdb.GetTreeDatasByDatas(paths,dat,sid,cid,m_sht);
		}
			return dat;
		}
		public string[][] GetTreeDatasByDatas(string cotable,string[][] paths,string[][] dat,int sid,int cid)
		{
		string[] wks = cotable.Split('^');
		string[][] retss = GetTreeDatasByDatas(wks[0],wks[1],paths,dat,sid,cid);
		return  retss;
		}

		public string GetRanking(string cotable,int flg,int nn,string tag,string tag1)
		{
			string[] wks = cotable.Split('^');
			string rets = GetRanking(wks[0],wks[1],flg,nn,tag,tag1);
			return rets;
		}

		/// <summary>
		/// Shortens each name in a comma-separated list through GetShortTag; "a/b,x" gives "k1,x"
		/// when a/b maps to k1 and x has no row.
		/// </summary>
		public string ConvertShortKey(string[][] paths,string tag)
		{
			string rets="";
			string[] wks = tag.Split(',');
			for(int i=0;i<wks.Length;i++)
			{
				if(rets != "")
					rets += ",";
				rets += GetShortTag(paths,wks[i]);
			}
			return rets;
		}

		/// <summary>
		/// Fetches the full path list once and shortens both tag lists before calling m_xdb; an
		/// empty string means the table is not open.
		/// </summary>
		public string GetRanking(string co,string table,int flg,int nn,string tag,string tag1)
		{
			string retr = "";
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			string[][] paths = GetPathInfo(co,table,null,0);
			string tags = ConvertShortKey(paths,tag);
			string tag1s = ConvertShortKey(paths,tag1);
			retr = odi.m_xdb.GetRanking(flg,nn,tags,tag1s);
		}
			return retr;
		}

		public int DeleteByNos(string cotable,int[][] nos)
		{
			string[] wks = cotable.Split('^');
			int rets = DeleteByNos(wks[0],wks[1],nos);
			return rets;
		}
		public int DeleteByNos(string co,string table,int[][] nos)
		{
			int retv = -1;
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			retv = odi.m_xdb.DeleteByNos(nos);
		}
			return retv;
		}
		/// <summary>
		/// Only dat[2] is read: it must hold a record number, which is wrapped as a one-by-one
		/// array, so "42" becomes {{42}}. An empty or non-numeric dat[2] returns -1 without
		/// touching the table.
		/// </summary>
		public int DeleteData(string co,string table,string[] dat)
		{
			int retv = -1;
			int[][] nos = null;
			if(dat[2] != "")
			{
				try
				{
					nos = new int[1][];
					nos[0] = new int[1];
					nos[0][0] = Convert.ToInt32(dat[2]);
				}
				catch
				{
					nos = null;
				}
			}
			if(nos != null)
			{
				OpenDbInfo odi = GetOdi(co,table);
				if(odi != null)
				{
					retv = odi.m_xdb.DeleteByNos(nos);
				}
			}
			return retv;
		}

		// Save
		public int SaveData(string co,string table,string[] keys,string[] dat,string txt,string actxt)
		{
			// Four SaveData forms: the keys forms translate names through GetPathInfo while the
			// path-row forms pass paths as given, and the text goes either as txt and actxt or as
			// sdotxt. All return -1 when the table is not open.
			int retv = -1;
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			string[][] paths = GetPathInfo(co,table,keys,0);
			retv = odi.m_xdb.SaveData(paths,dat,txt,actxt,m_sht);
		}
			return retv;
		}

		public int SaveData(string co,string table,string[] keys,string[] dat,string[][] sdotxt)
		{
			int retv = -1;
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			string[][] paths = GetPathInfo(co,table,keys,0);
			retv = odi.m_xdb.SaveData(paths,dat,sdotxt,m_sht);
		}
			return retv;
		}

		// Save
		public int SaveData(string co,string table,string[][] paths,string[] dat,string txt,string actxt)
		{
			int retv = -1;
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			retv = odi.m_xdb.SaveData(paths,dat,txt,actxt,m_sht);
		}
			return retv;
		}
		public int SaveData(string co,string table,string[][] paths,string[] dat,string[][] sdotxt)
		{
			int retv = -1;
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			retv = odi.m_xdb.SaveData(paths,dat,sdotxt,m_sht);
		}
			return retv;
		}
		public int SaveData(string cotable,string[][] paths,string[] dat,string[][] sdotxt)
		{
			string[] wks = cotable.Split('^');
			int retv = SaveData(wks[0],wks[1],paths,dat,sdotxt);
			return retv;
		}
		// SaveDatas
		public int[] SaveDatas(string co,string table,string[] keys,string[][] dat)
		{
			// The SaveDatas forms follow the same split between translated keys and ready path
			// rows, and return null when the table is not open.
			int[] rets=null;
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			string[][] paths = GetPathInfo(co,table,keys,0);
			rets = odi.m_xdb.SaveDatas(paths,dat,m_sht);
		}
			return rets;
		}
		// SaveDatas
		public int[] SaveDatas(string co,string table,string[][] paths,string[][] dat)
		{
			int[] rets=null;
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			rets = odi.m_xdb.SaveDatas(paths,dat,m_sht);
		}
			return rets;
		}
		public int[] SaveDatas(string co,string table,string[][] paths,ArrayList dats)
		{
			int[] rets=null;
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			rets = odi.m_xdb.SaveDatas(paths,dats,m_sht);
		}
			return rets;
		}
		/// <summary>
		/// path is resolved and its short tag goes to m_xdb with no; SaveKeyValueByNo and
		/// IncKeyValueByNo below use the same lookup.
		/// </summary>
		public string GetKeyValueByNo(string co,string table,string path,int no)
		{
			string rets=null;
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			string[][] mps = GetPathInfo(co,table,path.Split(','),0);
			rets = odi.m_xdb.GetKeyValueByNo(mps[0][1],no);
		}
			return rets;
		}
		public int SaveKeyValueByNo(string co,string table,string path,string val,int no)
		{
			int rets=-1;
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			string[][] mps = GetPathInfo(co,table,path.Split(','),0);
			rets = odi.m_xdb.SaveKeyValueByNo(mps[0][1],val,no);
		}
			return rets;
		}
		public string IncKeyValueByNo(string co,string table,string path,string rout,int no)
		{
			string rets=null;
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			string[][] mps = GetPathInfo(co,table,path.Split(','),0);
			rets = odi.m_xdb.IncKeyValueByNo(mps[0][1],rout,no);
		}
			return rets;
		}
		public void Commit(string cotable)
		{
			string[] wks = cotable.Split('^');
			Commit(wks[0],wks[1]);
		}
		/// <summary>
		/// Commits with m_sht; does nothing when the table is not open.
		/// </summary>
		public void Commit(string co,string table)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			odi.m_xdb.Commit(m_sht);
		}
		}

		/// <summary>
		/// Empty string when the table is not open.
		/// </summary>
		public string Report(string co,string table)
		{
			string rets="";
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			rets = odi.m_xdb.Report();
		}
			return rets;
		}

		/// <summary>
		/// Builds the key for the first path of key with setb; does nothing if the table is not
		/// open or the path does not resolve.
		/// </summary>
		public void MakeKey(string co,string table,string key,int setb)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			string[][] paths = GetPathInfo(co,table,key.Split(','),0);
			if(paths != null && paths[0] != null)
			{
				odi.m_xdb.MakeKey(paths[0][1],setb,m_sht);
			}
		}
		}

		/// <summary>
		/// Reads the index of this table's key from a key index of another table in the same
		/// company. abtable must be open and ab must resolve, since both are used without checks;
		/// the file handed over is the key index's m_dn plus "\ki" and its m_skey, together with
		/// m_dir.
		/// </summary>
		public void ReadZindex(string co,string table,string key,string abtable,string ab)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
		OpenDbInfo odif = GetOdi(co,abtable);
			string[][] abpaths = GetPathInfo(co,abtable,ab.Split(','),0);
			KeyIndex ki = odif.m_xdb.GetKeyIndex(abpaths[0][1]);
			string[][] paths = GetPathInfo(co,table,key.Split(','),0);
			if(paths != null && paths[0] != null)
			{
				odi.m_xdb.ReadZindex(paths[0][1],ki.m_dn + "\\ki" +  ki.m_skey,m_dir);
			}
		}
		}

		public string GetKeyDataByHit(string co,string table,string key)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			string[][] paths = GetPathInfo(co,table,key.Split(','),0);
			if(paths != null && paths[0] != null)
			{
				string rets = odi.m_xdb.GetKeyDataByHit(paths[0][1]);
				return rets;
			}
		}
			return null;
		}

		public string[][] UpdateCdMapInfo(string co,string table,string key,string[] lines)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			string[][] paths = GetPathInfo(co,table,key.Split(','),0);
			if(paths != null && paths[0] != null)
			{
				string[][] rets = odi.m_xdb.UpdateCdMapInfo(paths[0][1],lines);
				return rets;
			}
		}
			return null;
		}

		/// <summary>
		/// -2 means the table is not open or key did not resolve; other values come from
		/// m_xdb.SendZIndex.
		/// </summary>
		public int SendZIndex(string co,string table,string key,string cdid,string subhostid)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			string[][] paths = GetPathInfo(co,table,key.Split(','),0);
			if(paths != null && paths[0] != null)
			{
				int rets = odi.m_xdb.SendZIndex(paths[0][1],cdid,subhostid,m_sht);
				return rets;
			}
		}
			return -2;
		}

		public string[] CdMapInfo(string co,string table,string key)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			string[][] paths = GetPathInfo(co,table,key.Split(','),0);
			if(paths != null && paths[0] != null)
			{
				string[] rets = odi.m_xdb.CdMapInfo(paths[0][1]);
				return rets;
			}
		}
			return null;
		}

		public string[] CdMapUnited(string co,string table,string key,int[] cds)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			string[][] paths = GetPathInfo(co,table,key.Split(','),0);
			if(paths != null && paths[0] != null)
			{
				string[] rets = odi.m_xdb.CdMapUnited(paths[0][1],cds);
				return rets;
			}
		}
			return null;
		}

		/// <summary>
		/// -1 when the table is not open or key does not resolve.
		/// </summary>
		public int ReLoadZKey(string co,string table,string key)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			string[][] paths = GetPathInfo(co,table,key.Split(','),0);
			if(paths != null && paths[0] != null)
			{
				int rets = odi.m_xdb.ReLoadZKey(paths[0][1]);
				return rets;
			}
		}
			return -1;
		}
		public string[][] GetKeyDatas(string cotable,string key,string dat,int withmpos,int getcount)
		{
			string[] wks = cotable.Split('^');
			string[][] rets = GetKeyDatas(wks[0],wks[1],key,dat,withmpos,getcount);
			return rets;
		}
		/// <summary>
		/// Resolves key, then passes dat, withmpos, getcount and m_sht; null on any lookup failure.
		/// </summary>
		public string[][] GetKeyDatas(string co,string table,string key,string dat,int withmpos,int getcount)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			string[][] paths = GetPathInfo(co,table,key.Split(','),0);
			if(paths != null && paths[0] != null)
			{
				string[][] rets = odi.m_xdb.GetKeyDatas(paths[0][1],dat,withmpos,getcount,m_sht);
				return rets;
			}
		}
			return null;
		}
		/// <summary>
		/// Resolves key and passes datalen and map; null on any lookup failure.
		/// </summary>
		public string[] GetKeyAllData(string co,string table,string key,int datalen,byte[] map)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			string[][] paths = GetPathInfo(co,table,key.Split(','),0);
			if(paths != null && paths[0] != null)
			{
				string[] rets = odi.m_xdb.GetKeyAllData(paths[0][1],datalen,map);
				return rets;
			}
		}
			return null;
		}

		public string[] GetFiles(string type,string code)
		{
			string[] retss=null;
			string fname = xtool.m_data + "\\users\\" + code  + "\\" + type ;
			if(Directory.Exists(fname))
			{
				retss = Directory.GetFiles(fname,"*.xml");
			}
			return retss;
		}
		/// <summary>
		/// Reads fname as given, with no base directory added.
		/// </summary>
		public string GetFileString(string fname)
		{
			StringUtil su = new StringUtil();
			string rets = su.ReadFileString(fname);
			return rets;
		}

		public string GetFileString(string type,string code,string fname)
		{
			string retss="";
			string bfname = xtool.m_data + "\\users\\" + code  + "\\" + type + "\\" + fname;
			StringUtil su = new StringUtil();
			retss = su.ReadFileString(bfname);
			return retss;
		}
		/// <summary>
		/// Creates users\code and then users\code\type under xtool.m_data one level at a time, then
		/// writes nai. Always returns 0.
		/// </summary>
		public int SaveFileString(string type,string code,string fname,string nai)
		{
			string bfname = xtool.m_data + "\\users\\" + code ;
			if(!Directory.Exists(bfname))
				Directory.CreateDirectory(bfname);
			bfname = xtool.m_data + "\\users\\" + code  + "\\" + type ;
			if(!Directory.Exists(bfname))
				Directory.CreateDirectory(bfname);
			bfname = xtool.m_data + "\\users\\" + code + "\\" + type + "\\" + fname;
			StringUtil su = new StringUtil();
			su.WriteFileString(bfname,nai);
			return 0;
		}

		/// <summary>
		/// Appends msg to xtool.m_data\Log\app-&lt;month&gt;.log, named by month number only,
		/// creating folders as needed. It then deletes the files for three to eleven months back,
		/// so in May it removes the files for February back to the previous June and keeps March,
		/// April and May.
		/// </summary>
		public void WriteLog(string app,string msg)
		{
			if(!Directory.Exists(xtool.m_data))
				Directory.CreateDirectory(xtool.m_data);
			string bfname = xtool.m_data + "\\Log" ;
			if(!Directory.Exists(bfname))
				Directory.CreateDirectory(bfname);
			DateTime dt = DateTime.Now;
			bfname = xtool.m_data + "\\Log\\" + app + "-" + dt.Month.ToString()  + ".log";
			StringUtil su = new StringUtil();
			su.AddFileString(bfname,msg);
			for(int i=0;i<9;i++)
			{
				DateTime dtr = dt.AddMonths(-3-i);
				bfname = xtool.m_data + "\\Log\\" + app + "-" + dtr.Month.ToString()  + ".log";
				if(File.Exists(bfname))
					File.Delete(bfname);
			}

		}
		/// <summary>
		/// month is the month number used in WriteLog's file name, 1 to 12; an empty string means
		/// no such log.
		/// </summary>
		public string ReadLog(string app,int month)
		{
			string rets = "";
			string bfname = xtool.m_data + "\\Log\\" + app + "-" + month.ToString()  + ".log";
			if(File.Exists(bfname))
			{
				StringUtil su = new StringUtil();
				rets = su.ReadFileString(bfname);
			}
			return rets;
		}
		public void ClearLog(string app,int month)
		{
			string bfname = xtool.m_data + "\\Log\\" + app + "-" + month.ToString()  + ".log";
			if(File.Exists(bfname))
				File.Delete(bfname);
		}
		/// <summary>
		/// Looks up /serviceenv/path in the loaded settings. A missing node gives def; with flg 0
		/// the raw text is returned, otherwise non-empty text is passed through DeScramble and
		/// empty text stays empty.
		/// </summary>
		public string GetServiceParam(string path,string def,int flg)
		{
			string rets = def;
			XmlNode top = xtool.m_doc.SelectSingleNode("/serviceenv/" + path);
			if(top != null)
			{
				if(flg == 0)
					rets = top.InnerText;
				else
				{
					if(top.InnerText != "")
					{
						StringUtil su = new StringUtil();
						rets = su.DeScramble(top.InnerText);
					}
					else
						rets = "";
				}
			}
			return rets;
		}
		/// <summary>
		/// Walks path one '/'-separated name at a time under /serviceenv, creating each missing
		/// element, and sets the last one; "param/sendmail/smtphost" creates param, sendmail and
		/// smtphost as needed. With flg not 0 non-empty text is stored through Scramble, matching
		/// GetServiceParam with the same flg. The whole document is saved to
		/// xtool.m_dn\serviceenv.xml on every call.
		/// </summary>
		public void SaveServiceParam(string path,string dat,int flg)
		{
			XmlNode top = xtool.m_doc.SelectSingleNode("/serviceenv");
			string[] ids = path.Split('/');
			for(int i=0;i<ids.Length;i++)
			{
				XmlNode f = top.SelectSingleNode(ids[i]);
				if(f == null)
				{
					f = xtool.m_doc.CreateNode(XmlNodeType.Element,ids[i],"");
					top.AppendChild(f);
				}
				if(i==ids.Length-1)
				{
					if(flg == 0)
						f.InnerText = dat;
					else
					{
						if(dat != "")
						{
							StringUtil su = new StringUtil();
							f.InnerText = su.Scramble(dat);
						}
						else
							f.InnerText = "";
					}
				}
				else
					top = f;
			}
			xtool.m_doc.Save(xtool.m_dn + "\\serviceenv.xml");

		}

		/// <summary>
		/// Sends one test mail using the values under /serviceenv/param/sendmail, from and to the
		/// same address; login and passwd are descrambled as GetServiceParam does with flg not 0.
		/// Any exception, including a port that does not parse, leaves the result at -2; otherwise
		/// SendMail's result is returned.
		/// </summary>
		public int GoTestMail()
		{
			int rets = -2;
			string host="";
			int port=-1;
			string login="";
			string passwd="";
			string email="";
			StringUtil su = new StringUtil();
			try
			{
			XmlNode top = xtool.m_doc.SelectSingleNode("/serviceenv/param/sendmail/smtphost");
			if(top != null)
				host = top.InnerText;
			top = xtool.m_doc.SelectSingleNode("/serviceenv/param/sendmail/smtpport");
			if(top != null)
				port = Convert.ToInt32(top.InnerText);
			top = xtool.m_doc.SelectSingleNode("/serviceenv/param/sendmail/login");
			if(top != null)
				login =su.DeScramble(top.InnerText);
			top = xtool.m_doc.SelectSingleNode("/serviceenv/param/sendmail/passwd");
			if(top != null)
				passwd =su.DeScramble(top.InnerText);
			top = xtool.m_doc.SelectSingleNode("/serviceenv/param/sendmail/address");
			if(top != null)
				email = top.InnerText;
			
			gMail gm = new gMail();
			string fmsg = gm.MakeSendMailData(email,email,"テストメール送信","","","テストメール送信 by obvalio.",null,"","SNTEST",0,"send testmail");
			rets = gm.SendMail(host,port,login,passwd,email,email,fmsg);
			}
			catch
			{
			}
			return rets;
		}
		/// <summary>
		/// flg 0 returns xtool.m_db; any other value returns xtool.m_data.
		/// </summary>
		public string GetDbDataPath(int flg)
		{
			string rets = "";
			if(flg == 0)
				rets = xtool.m_db;
			else
				rets = xtool.m_data;
			return rets;
		}
		/// <summary>
		/// flg 0 sets the db element and flg 1 the data element under /serviceenv, creating it when
		/// missing, saves serviceenv.xml and then updates xtool's path from SetDbDataPath's result;
		/// the data path also gets a Log folder. Other flg values, or a settings document without
		/// /serviceenv, return -1.
		/// </summary>
		public int SetDbDataPath(int flg,string sdn)
		{
			int rets = -1;
			XmlNode top = xtool.m_doc.SelectSingleNode("/serviceenv");
			if(top != null)
			{
				if(flg == 0)
				{
					XmlNode tn = top.SelectSingleNode("db");
					if(tn == null)
					{
						tn = xtool.m_doc.CreateNode(XmlNodeType.Element,"db","");
						top.AppendChild(tn);
					}
					if(tn != null)
					{
						tn.InnerText = sdn;
						xtool.m_doc.Save(xtool.m_dn + "\\serviceenv.xml");
						xtool.m_db = xtool.SetDbDataPath(sdn);
						rets = 0;
					}
				}
				else if(flg==1)
				{
					XmlNode tn = top.SelectSingleNode("data");
					if(tn == null)
					{
						tn = xtool.m_doc.CreateNode(XmlNodeType.Element,"data","");
						top.AppendChild(tn);
					}
					if(tn != null)
					{
						tn.InnerText = sdn;
						xtool.m_doc.Save(xtool.m_dn + "\\serviceenv.xml");
						xtool.m_data = xtool.SetDbDataPath(sdn);
						if(!Directory.Exists(xtool.m_data + "\\Log"))
							Directory.CreateDirectory(xtool.m_data + "\\Log");
						rets = 0;
					}
				}
			}
			return rets;
		}
		/// <summary>
		/// Returns the used share of the drive holding xtool.m_db, in percent, taking the drive
		/// from the first character of that path. With TotalSize 500,000,000,000 and TotalFreeSpace
		/// 125,000,000,000, lt is 5,000,000,000 and 375e9 / 5e9 gives 75. The division is done on
		/// long values, so the fraction is dropped before the result becomes a double; an empty
		/// m_db gives 0.
		/// </summary>
		public double GetDriveFree()
		{
			double drf=0;
			if(xtool.m_db != "")
			{
				DriveInfo dri = new DriveInfo(xtool.m_db.Substring(0,1));
				long lt = dri.TotalSize / 100;
				drf = (dri.TotalSize - dri.TotalFreeSpace) / lt;
			}
			return drf;
		}
		/// <summary>
		/// Checks the in-memory settings document for a co element whose id equals co exactly.
		/// </summary>
		public bool ExistsCo(string co)
		{
			bool rets = false;
			XmlNode wk = xtool.m_doc.SelectSingleNode("/serviceenv/cos/co[id='" + co +"']");
			if(wk != null)
				rets = true;
			return rets;
		}
		/// <summary>
		/// Adds a table to co's tables.xml under xtool.m_dn and prepares its files. If the table is
		/// already listed nothing changes and 0 is returned; otherwise the entry is appended and
		/// saved, base\table.xml is created when absent, xtool.m_db\co\table with ctrl.xml is
		/// created, and the table is registered in dblst through AddDbInfo. The return value stays
		/// -1 both then and when tables.xml is missing.
		/// </summary>
		public int AddTable(string co,string table,string node,string[] nai,string mkey,int no)
		{
			string myhost = xtool.GetMyHost();
			int rets = -1;
			string fname = xtool.m_dn +  "\\"  + co  + "\\tables.xml";
			if(File.Exists(fname))
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(fname);
				XmlNode top = doc.SelectSingleNode("/top");
				int iz = 2;
				// Company-wide settings read from /top with defaults 0, 0, 1 and 0; they and iz
				// are passed to AddDbInfo.
				int loadzkey = XmlUtil.GetInnerInt(top,"LoadZKey",0);
				int zcount = XmlUtil.GetInnerInt(top,"ZCount",0);
				int nextid = XmlUtil.GetInnerInt(top,"newnextid",1);
				int binary = XmlUtil.GetInnerInt(top,"Binary",0);
				XmlNode topt = doc.SelectSingleNode("/top/tables");
				XmlNode wk = topt.SelectSingleNode("table[fname='" + table + "']");
				if(wk == null)
				{
					wk = doc.CreateNode(XmlNodeType.Element,"table","");
					XmlUtil.SetInnerText(wk,"fname",table);
					XmlUtil.SetInnerText(wk,"tag",node);
					XmlUtil.SetInnerText(wk,"mkey",mkey);
					XmlUtil.SetInnerInt(wk,"no",no);
					topt.AppendChild(wk);
					doc.Save(fname);
					fname = xtool.m_dn +  "\\"  + co  + "\\base\\" + table + ".xml";
					if(!File.Exists(fname))
					{
						XmlDocument newdoc = new XmlDocument();
						newdoc.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><top/>");
						topt = newdoc.SelectSingleNode("/top");
						XmlNode wk2 = newdoc.CreateNode(XmlNodeType.Element,node,"");
						XmlAttribute atr = newdoc.CreateAttribute("id");
						wk2.Attributes.Append(atr);
						// Each nai entry is tab-separated with at least five fields: the first
						// names a child element and the next four are joined with ':', so
						// "price<tab>a<tab>b<tab>c<tab>d" adds price with text "a:b:c:d". The root
						// element is named by node and carries an empty id attribute.
						for(int i=0;i<nai.Length;i++)
						{
							string[] wks = nai[i].Split('\t');
							XmlUtil.SetInnerText(wk2,wks[0],wks[1] + ":" + wks[2] + ":" + wks[3] + ":" + wks[4]);
						}
						topt.AppendChild(wk2);
						newdoc.Save(fname);
					}
					fname = xtool.m_db + "\\" + co;
					if(!Directory.Exists(fname))
						Directory.CreateDirectory(fname);
					fname += "\\" + table;
					if(!Directory.Exists(fname))
						Directory.CreateDirectory(fname);
					fname += "\\ctrl.xml";
					if(!File.Exists(fname))
					{
						XmlDocument newdoc = new XmlDocument();
						// A new ctrl.xml starts with nextid 0; an existing one is kept.
						newdoc.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><top><sys><nextid>0</nextid></sys></top>");
						newdoc.Save(fname);
					}
					xtool.AddDbInfo(dblst,co,wk,iz,loadzkey,zcount,nextid,myhost,binary);
				}
				else
				{
					rets = 0;
				}
			}
			return rets;
		}
		/// <summary>
		/// Updates an existing table entry and rewrites base\table.xml from nai in the same format
		/// as AddTable, then refreshes its dblst entry through UpdDbInfo. Returns -1 after an
		/// update or when tables.xml is missing, and 0 when the table is not listed.
		/// </summary>
		public int UpdTable(string co,string table,string node,string[] nai,string mkey,int no)
		{
			string myhost = xtool.GetMyHost();
			int rets = -1;
			string fname = xtool.m_dn +  "\\"  + co  + "\\tables.xml";
			if(File.Exists(fname))
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(fname);
				XmlNode top = doc.SelectSingleNode("/top");
				int iz = 2;
				int loadzkey = XmlUtil.GetInnerInt(top,"LoadZKey",0);
				int zcount = XmlUtil.GetInnerInt(top,"ZCount",0);
				int nextid = XmlUtil.GetInnerInt(top,"newnextid",1);
				int binary = XmlUtil.GetInnerInt(top,"Binary",0);
				XmlNode topt = doc.SelectSingleNode("/top/tables");
				XmlNode wk = topt.SelectSingleNode("table[fname='" + table + "']");
				if(wk != null)
				{
					XmlUtil.SetInnerText(wk,"fname",table);
					XmlUtil.SetInnerText(wk,"tag",node);
					XmlUtil.SetInnerText(wk,"mkey",mkey);
					XmlUtil.SetInnerInt(wk,"no",no);
					doc.Save(fname);
					fname = xtool.m_dn +  "\\"  + co  + "\\base\\" + table + ".xml";
					XmlDocument newdoc = new XmlDocument();
					newdoc.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><top/>");
					topt = newdoc.SelectSingleNode("/top");
					XmlNode wk2 = newdoc.CreateNode(XmlNodeType.Element,node,"");
					XmlAttribute atr = newdoc.CreateAttribute("id");
					wk2.Attributes.Append(atr);
					for(int i=0;i<nai.Length;i++)
					{
						string[] wks = nai[i].Split('\t');
						XmlUtil.SetInnerText(wk2,wks[0],wks[1] + ":" + wks[2] + ":" + wks[3] + ":" + wks[4]);
					}
					topt.AppendChild(wk2);
					newdoc.Save(fname);
					xtool.UpdDbInfo(dblst,co,wk,iz,loadzkey,zcount,nextid,myhost,binary);
				}
				else
				{
					rets = 0;
				}
			}
			return rets;
		}

		/// <summary>
		/// Empties a table's data folder: each immediate subfolder is emptied of files and removed,
		/// then every top-level file except ctrl.xml (compared ignoring case) is deleted. The
		/// folder xtool.m_db\co\table must exist, since GetDirectories throws otherwise. If the
		/// table is open, its memory base is reset and the block lists of each key index are
		/// cleared. Returns 0.
		/// </summary>
		public int InitTable(string co,string table)
		{
			string fname = xtool.m_db +  "\\"  + co  + "\\"  + table;
			string[] dirs = Directory.GetDirectories(fname);
			string[] fs=null;
			for(int i=0;i<dirs.Length;i++)
			{
				fs = Directory.GetFiles(dirs[i]);
				foreach(string f in fs)
				{
					File.Delete(f);
				}
				Directory.Delete(dirs[i]);
			}
			fs = Directory.GetFiles(fname);
			for(int i=0;i<fs.Length;i++)
			{
				FileInfo finfo = new FileInfo(fs[i]);
				if(finfo.Name.ToLower() != "ctrl.xml")
				{
					File.Delete(fs[i]);
				}
			}
			OpenDbInfo odi = GetOdi(co,table);
			if(odi != null)
			{
				odi.m_xdb.InitMemBase();
				if(odi.m_xdb.m_keyindex != null)
				{
					for(int i=0;i<odi.m_xdb.m_keyindex.Length;i++)
					{
						odi.m_xdb.m_keyindex[i].m_block.Clear();
						odi.m_xdb.m_keyindex[i].m_bheads.Clear();
						odi.m_xdb.m_keyindex[i].m_openblk.Clear();
					}
				}
			}
			return 0;
		}
		public string AddClass(string cotable,string fname,string nai)
		{
			string[] wks = cotable.Split('^');
			string rets = AddClass(wks[0],wks[1],fname,nai);		
			return rets;
		}
		/// <summary>
		/// Empty string when the table is not open; otherwise m_xdb.AddClass gets xtool.m_data and
		/// co.
		/// </summary>
		public string AddClass(string co,string table,string fname,string nai)
		{
			string rets="";
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			rets = odi.m_xdb.AddClass(xtool.m_data,co,fname,nai);
		}
			return rets;
		}


		/// <summary>
		/// odi here is the returned GXdb.OutDllInfo, while wds holds the table lookup; null when
		/// the table is not open.
		/// </summary>
		public GXdb.OutDllInfo MakeDll(string co,string table,string[] codes)
		{
			GXdb.OutDllInfo odi=null;
		OpenDbInfo wds=GetOdi(co,table);
		if(wds != null)
		{
			odi = wds.m_xdb.MakeDll(xtool.m_data,co,codes);
		}
			return odi;
		}

		/// <summary>
		/// BeginTohCd goes to m_xdb, while EndTohCd, GetAddFileNo and AddFile below go to m_gdb of
		/// the same table.
		/// </summary>
		public void BeginTohCd(string co,string table,int cdid,int cnt,string cdn)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			odi.m_xdb.BeginTohCd(cdid,cnt,cdn);
		}
		}
		public void EndTohCd(string co,string table)
		{
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			odi.m_gdb.EndTohCd();
		}
		}
		public int GetAddFileNo(string co,string table)
		{
			int ret = -1;
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			ret = odi.m_gdb.GetAddFileNo();
		}
			return ret;
		}
		public int AddFile(string co,string table,string tdir,string cd,string ks,string file,string txt,int mid)
		{
			int ret = -1;
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			ret = odi.m_gdb.AddFile(tdir,cd,ks,file,txt,mid);
		}
			return ret;
		}
		/// <summary>
		/// Each child of /top/DBs in m_sdn\PatDbLst.xml yields "Title&lt;tab&gt;Name"; null when
		/// the file is missing.
		/// </summary>
		public string[] GetDbList(string user)
		{
			string[] rets=null;
			string bfname = m_sdn + "\\PatDbLst.xml";
			if(File.Exists(bfname))
			{

				XmlDocument doc = new XmlDocument();
				doc.Load(bfname);
				XmlNode top = doc.SelectSingleNode("/top/DBs");
				rets = new string[top.ChildNodes.Count];
				for(int i=0;i<top.ChildNodes.Count;i++)
				{
					string ti = XmlUtil.GetInnerText(top.ChildNodes[i],"Title","");
					string na = XmlUtil.GetInnerText(top.ChildNodes[i],"Name","");
					rets[i] = ti + "\t" + na;
				}
			}
			return rets;
		}

		/// <summary>
		/// A new SdiClass is made per call and pointed at m_sdn; GetSdiXml does the same.
		/// </summary>
		public string[] GetSdiList(string user)
		{
			SdiClass sdi = new SdiClass();
			sdi.m_sdn = m_sdn;
			string[] rets = sdi.GetSdiList(user);
			return rets;
		}
		public string GetSdiXml(string file,string user,string[] jckey)
		{
			SdiClass sdi = new SdiClass();
			sdi.m_sdn = m_sdn;
			string rets = sdi.GetSdiXml(file,user,jckey);
			return rets;
		}
		/// <summary>
		/// Returns the first record in m_dvdlst whose No equals dvdno, or null.
		/// </summary>
		public DvdListRec GetDvdListRec(int dvdno)
		{
			if(m_dvdlst != null)
			{
				for(int i=0;i<m_dvdlst.Dvds.Count;i++)
				{
					DvdListRec rec = (DvdListRec)m_dvdlst.Dvds[i];
					if(rec.No == dvdno)
					{
						return rec;
					}
				}
			}
			return null;
		}
		/// <summary>
		/// Always returns a two-slot array: [0] holds font.32 and [1] GAIINDEX from the disc's
		/// GAIJI folder, both null when the disc is unknown or the folder is missing.
		/// </summary>
		public byte[][] GetGaiji(int dvdno)
		{
			byte[][] rba = new byte[2][];
			DvdListRec rec = GetDvdListRec(dvdno);
			if(rec != null)
			{
				if(Directory.Exists(rec.Dirctory + "\\" + rec.Dn + "\\GAIJI"))
				{
					ByteFile bf = new ByteFile();
					rba[0] = bf.ReadFile(rec.Dirctory + "\\" + rec.Dn + "\\GAIJI\\font.32");
					rba[1] = bf.ReadFile(rec.Dirctory + "\\" + rec.Dn + "\\GAIJI\\GAIINDEX");
				}
			}
			return rba;
		}

		/// <summary>
		/// Locates the document from the disc's Dirctory\Dn and Pver through MainInfo.GetPatPath,
		/// opens it with m_pr and calls SetSgml(-1, ...) before reading pages; returns an empty
		/// string when the disc is unknown or the open fails. The next overload does the same for a
		/// path given directly.
		/// </summary>
		public string GetPageXml(int dvdno,string ks,string file,string[] sdo,int getpage,int fs,int fh,int gkan)
		{
			string rets="";
			DvdListRec rec = GetDvdListRec(dvdno);
			if(rec != null)
			{
				MainInfo mif = new MainInfo();
				mif.file = file;
				mif.ks = ks;
				string fname = mif.GetPatPath(rec.Dirctory + "\\" + rec.Dn,rec.Pver);
				myuPatDoc md = new myuPatDoc();
				if(md.Open(m_pr,fname))
				{
					md.SetSgml(-1,null,null,null,null,-1);
					rets = md.GetPageXml(sdo,getpage,fs,fh,gkan,rec.Pver);
					md.Close();
				}
			}
			return rets;
		}
		public string GetPageXml(string fname,int pver,string[] sdo,int getpage,int fs,int fh,int gkan)
		{
			string rets="";

				myuPatDoc md = new myuPatDoc();
				if(md.Open(m_pr,fname))
				{
					md.SetSgml(-1,null,null,null,null,-1);
					rets = md.GetPageXml(sdo,getpage,fs,fh,gkan,pver);
					md.Close();
				}
			
				return rets;
			}

		/// <summary>
		/// Returns -1 when the list file or the entry for ks and file is missing; an entry whose No
		/// is absent or -1 yields 1.
		/// </summary>
		public int GetFirstImageNo(string fname,string ks,string file)
		{
			int rets=-1;
			if(File.Exists(fname))
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(fname);
				XmlNode wk = doc.SelectSingleNode("/top/ImageNos/ImageNo[Ks='" + ks + "' and File='" + file + "']");
				if(wk != null)
				{
					rets = XmlUtil.GetInnerInt(wk,"No",-1);
					if(rets == -1)
						rets = 1;
				}
			}
			return rets;
		}
		public byte[][] GetGaiji(string fname)
		{
			byte[][] rba = new byte[2][];
			rba[0] = null;
			rba[1] = null;
			if(Directory.Exists(fname + "\\GAIJI"))
			{
				ByteFile bf = new ByteFile();
				rba[0] = bf.ReadFile(fname + "\\GAIJI\\font.32");
				rba[1] = bf.ReadFile(fname + "\\GAIJI\\GAIINDEX");
			}
			return rba;
		}
		/// <summary>
		/// An id of -1 picks the image after the listed first one: No 3 gives id 4, an entry
		/// without No gives 1 and so id 2, and no entry gives -1 and also id 2. The TIFF item is
		/// then copied out of its MemoryStream into a new array; null when the item is not found or
		/// the document does not open.
		/// </summary>
		public byte[] GetImageData(int dvdno,string ks,string file,int id)
		{
			byte[] rett=null;
			DvdListRec rec = GetDvdListRec(dvdno);
			if(rec != null)
			{
				MainInfo mif = new MainInfo();
				mif.file = file;
				mif.ks = ks;
				string fname = mif.GetPatPath(rec.Dirctory + "\\" + rec.Dn,rec.Pver);
				myuPatDoc md = new myuPatDoc();
				if(md.Open(m_pr,fname))
				{
					md.SetSgml(-1,null,null,null,null,-1);
					if(id == -1)
					{
						id = GetFirstImageNo(rec.Dirctory + "\\" + rec.Dn + "\\ChoosenImgList.xml",mif.ks,mif.file);
						if(id > -1)
							id++;
						else
							id = 2;
					}
					TiffItem ti = md.GetTiffItem(id);
					if(ti != null)
					{
						MemoryStream ms = md.GetImageOne(ti);
						ms.Flush();
						ms.Seek(0,SeekOrigin.Begin);
						rett = new byte[ms.Length];
						ms.Read(rett,0,(int)(ms.Length));
						ms.Close();
					}
					md.Close();
				}
			}
			return rett;
		}
		/// <summary>
		/// Same as the disc form, but the directory is tdir and GetPatPath gets version 0.
		/// </summary>
		public byte[] GetImageData(string tdir,string ks,string file,int id)
		{
			byte[] rett=null;
			myuPatDoc md = new myuPatDoc();
			MainInfo mif = new MainInfo();
			mif.ks = ks;
			mif.file = file;
			string fname = mif.GetPatPath(tdir,0);
			if(md.Open(m_pr,fname))
			{
				md.SetSgml(-1,null,null,null,null,-1);
				if(id == -1)
				{
					id = GetFirstImageNo(tdir + "\\ChoosenImgList.xml",ks,file);
					if(id > -1)
						id++;
					else
						id = 2;
				}
				TiffItem ti = md.GetTiffItem(id);
				if(ti != null)
				{
					MemoryStream ms = md.GetImageOne(ti);
					ms.Flush();
					ms.Seek(0,SeekOrigin.Begin);
					rett = new byte[ms.Length];
					ms.Read(rett,0,(int)(ms.Length));
					ms.Close();
				}
				md.Close();
			}
			return rett;
		}
		/// <summary>
		/// Returns the raw TIFF data for id, with no substitution for -1.
		/// </summary>
		public byte[] GetRawImageData(int dvdno,string ks,string file,int id)
		{
			byte[] rett=null;
			DvdListRec rec = GetDvdListRec(dvdno);
			if(rec != null)
			{
				MainInfo mif = new MainInfo();
				mif.file = file;
				mif.ks = ks;
				string fname = mif.GetPatPath(rec.Dirctory + "\\" + rec.Dn,rec.Pver);
				myuPatDoc md = new myuPatDoc();
				if(md.Open(m_pr,fname))
				{
					md.SetSgml(-1,null,null,null,null,-1);
					TiffItem ti = md.GetTiffItem(id);
					rett = md.GetTiffData(ti);
				md.Close();
				}
			}
			return rett;
		}

		/// <summary>
		/// Here dvdno is a record number in the company's cdinfo table, and column 9 of that record
		/// is the directory handed to GetPatPath; cdinfo must be open. GetPdfData, GetSdoText,
		/// GetImageData and GetSLayoutPdf below find their directory the same way.
		/// </summary>
		public byte[] GetRawImageData(string co,int dvdno,string ks,string file,int id)
		{
			byte[] rett=null;
			string[][] paths;
			OpenDbInfo odi = GetOdi(co,"cdinfo");
			if(odi != null)
			{
			paths = GetPathInfo(co,"cdinfo",null,0);
			string[] cds = odi.m_xdb.GetDataByNo(paths,dvdno);
			if(cds != null)
			{
				MainInfo mif = new MainInfo();
				mif.file = file;
				mif.ks = ks;
				string fname = mif.GetPatPath(cds[9],0);
				myuPatDoc md = new myuPatDoc();
				if(md.Open(m_pr,fname))
				{
					md.SetSgml(-1,null,null,null,null,-1);
					TiffItem ti = md.GetTiffItem(id);
					rett = md.GetTiffData(ti);
					md.Close();
				}
			}
			}
			return rett;
		}

		/// <summary>
		/// SetSgml gets mif.kstype after GetPatPath, and the PDF is built with the disc's Pver;
		/// null when the disc is unknown, the path is null or the open fails.
		/// </summary>
		public byte[] GetPdfData(int dvdno,string ks,string file,string[] sdo,int pages)
		{
			byte[] rba=null;
			DvdListRec rec = GetDvdListRec(dvdno);
			if(rec != null)
			{
				MainInfo mif = new MainInfo();
				mif.file = file;
				mif.ks = ks;
				string fname = mif.GetPatPath(rec.Dirctory + "\\" + rec.Dn,rec.Pver);
				if(fname != null)
				{
				myuPatDoc md = new myuPatDoc();
				if(md.Open(m_pr,fname))
				{
					md.SetSgml(mif.kstype,null,null,null,null,-1);
					string warn="";
					rba = md.GetPdf(sdo,"",-1,-1,pages,"",rec.Pver,ref warn);
					md.Close();
				}
				}
			}
			return rba;
		}

		public byte[] GetPdfData(string co,int dvdno,string ks,string file,string[] sdo,int pages)
		{
			byte[] rba=null;
			string[][] paths;

			OpenDbInfo odi = GetOdi(co,"cdinfo");
			if(odi != null)
			{
			paths = GetPathInfo(co,"cdinfo",null,0);
			string[] cds = odi.m_xdb.GetDataByNo(paths,dvdno);
			if(cds != null)
			{
				MainInfo mif = new MainInfo();
				mif.file = file;
				mif.ks = ks;
				string fname = mif.GetPatPath(cds[9],0);
			if(fname != null)
			{
				myuPatDoc md = new myuPatDoc();
				if(md.Open(m_pr,fname))
				{
					md.SetSgml(mif.kstype,null,null,null,null,-1);
					string warn="";
					rba = md.GetPdf(sdo,"",-1,-1,pages,"",0,ref warn);
					md.Close();
				}
			}
			}
			}
			return rba;
		}

		/// <summary>
		/// Each docs row is directory, ks and file; rows whose document fails to open are skipped
		/// and all others are added, in order, to one PdfFile that becomes a single PDF. Returns
		/// null when docs is null.
		/// </summary>
		public byte[] GetPdfData(string[][] docs,string[] sdo,int pages)
		{
			byte[] rba=null;
			if(docs != null)
			{
				myuPatDoc md = new myuPatDoc();
				PdfFile pdf = md.CreatePdfFile("",0);
				for(int i=0;i<docs.Length;i++)
				{
					MainInfo mif = new MainInfo();
					mif.file = docs[i][2];
					mif.ks = docs[i][1];
					string fname = mif.GetPatPath(docs[i][0],0);
					if(md.Open(m_pr,fname))
					{
						md.SetSgml(mif.kstype,null,null,null,null,-1);
						string warn="";
						md.AddPdf(pdf,sdo,pages,0,ref warn);
						md.Close();
					}
				}
				rba = pdf.makePDF();
			}
			return rba;
		}
		public string GetSdoText(string co,int dvdno,string ks,string file,string[] sdo)
		{
			string rets="";
			string[][] paths;
			OpenDbInfo odi = GetOdi(co,"cdinfo");
			if(odi != null)
			{
				paths = GetPathInfo(co,"cdinfo",null,0);
				string[] cds = odi.m_xdb.GetDataByNo(paths,dvdno);
				if(cds != null)
				{
					MainInfo mif = new MainInfo();
					mif.ks = ks;
					mif.file = file;
					string fname = mif.GetPatPath(cds[9],0);
					if(fname != null)
					{
						myuPatDoc md = new myuPatDoc();
						if(md.Open(m_pr,fname))
						{
							md.SetSgml(mif.kstype,null,null,null,null,-1);
							string warn="";
							rets = md.GetSdoText(sdo,-1,-1,ref warn);
							md.Close();
						}
					}
				}
			}
			return rets;
		}

		/// <summary>
		/// Opens the image file before fetching item ino, then re-encodes the image as GIF through
		/// System.Drawing.
		/// </summary>
		public byte[] GetImageData(string co,int dvdno,string ks,string file,int ino)
		{
			byte[] rets=null;
			string[][] paths;
			OpenDbInfo odi = GetOdi(co,"cdinfo");
			if(odi != null)
			{
			paths = GetPathInfo(co,"cdinfo",null,0);
			string[] cds = odi.m_xdb.GetDataByNo(paths,dvdno);
			if(cds != null)
			{
				MainInfo mif = new MainInfo();
				mif.ks = ks;
				mif.file = file;
				string fname = mif.GetPatPath(cds[9],0);
				if(fname != null)
				{
				myuPatDoc md = new myuPatDoc();
				if(md.Open(m_pr,fname))
				{
				md.OpenImageFile();
				TiffItem ti = md.GetTiffItem(ino);
				if(ti != null)
				{
					MemoryStream ims = md.GetImageOne(ti);
					Image img = Image.FromStream(ims);
					MemoryStream ms = new MemoryStream();
					img.Save(ms,System.Drawing.Imaging.ImageFormat.Gif);
					rets = ms.GetBuffer();
					ims.Close();
				}
				md.Close();
				}
				}
			}
			}
			return rets;
		}

		/// <summary>
		/// Builds a one-page PDF from the layout m_sdn\Extract\layfile.xml. The BIJ, ABJ, CLJ and
		/// DEJ positions, the first image number from ChoosenImgList.xml and the disc's gaiji data
		/// feed the layout before the page is closed; null when cdinfo, the record, the document or
		/// MakePdf fails.
		/// </summary>
		public byte[] GetSLayoutPdf(string co,int dvdno,string ks,string file,string layfile)
		{
			byte[] rba=null;
			string[][] paths;
			OpenDbInfo odi = GetOdi(co,"cdinfo");
			if(odi != null)
			{
			paths = GetPathInfo(co,"cdinfo",null,0);
			string[] cds = odi.m_xdb.GetDataByNo(paths,dvdno);
			if(cds != null)
			{
				MainInfo mif = new MainInfo();
				mif.ks = ks;
				mif.file = file;
				string fname = mif.GetPatPath(cds[9],0);
			if(fname != null)
			{
				SyourokuInfo si = new SyourokuInfo(m_sdn + "\\Extract\\" + layfile + ".xml");
				myuPatDoc md = new myuPatDoc();
				if(md.Open(m_pr,fname))
				{
					MakePdf mp = new MakePdf();
					if(mp.Open(""))
					{
					mp.StartPage();
					md.SetSgml(mif.kstype,null,null,null,null,-1);
					ArrayList myItems = md.GetSdoPosRec("BIJ,ABJ,CLJ,DEJ".Split(','));
					string BIJ_POS = md.GetSdoString(myItems,"BIJ");
					string ABJ_POS = md.GetSdoString(myItems,"ABJ");
					string CLJ_POS = md.GetSdoString(myItems,"CLJ");
					string DEJ_POS = md.GetSdoString(myItems,"DEJ");
					int tifno = GetFirstImageNo(cds[9] + "\\ChoosenImgList.xml",mif.ks,mif.file);
					byte[][] gaiji = GetGaiji(cds[9]);
					SyourokuInfo.SyourokuDoc sd = new SyourokuInfo.SyourokuDoc();
                    sd.m_items = si.GetLayoutData(md, si.m_items, BIJ_POS, ABJ_POS, CLJ_POS, DEJ_POS,1,tifno);
					si.m_mis.Add(sd);
					mp.SetPdfLayout(si,gaiji[0],gaiji[1]);
					mp.EndPage();
					rba = mp.Close();
					}
					md.Close();
				}
			}
			}
			}
			return rba;
		}

		/// <summary>
		/// Empty string when the disc is unknown or the document fails to open; the fname overload
		/// below skips the disc lookup.
		/// </summary>
		public string GetSdoXml(int dvdno,string ks,string file,string[] sdo)
		{
			string rets="";
			DvdListRec rec = GetDvdListRec(dvdno);
			if(rec != null)
			{
				MainInfo mif = new MainInfo();
				mif.file = file;
				mif.ks = ks;
				string fname = mif.GetPatPath(rec.Dirctory + "\\" + rec.Dn,rec.Pver);
				myuPatDoc md = new myuPatDoc();
				if(md.Open(m_pr,fname))
				{
					md.SetSgml(-1,null,null,null,null,-1);
					rets = md.GetSdoXml(sdo);
					md.Close();
				}
			}
			return rets;
		}
		public string GetSdoXml(string fname,string[] sdo)
		{
			string rets="";
			myuPatDoc md = new myuPatDoc();
			if(md.Open(m_pr,fname))
			{
				md.SetSgml(-1,null,null,null,null,-1);
				rets = md.GetSdoXml(sdo);
				md.Close();
			}
			return rets;
		}

		/// <summary>
		/// Reads image numbers through a PCdrom pointed at the disc directory with m_pver 0; empty
		/// string when the disc is unknown.
		/// </summary>
		public string GetDrjImageNos(int dvdno,string ks,string file)
		{
			string rets="";
			DvdListRec rec = GetDvdListRec(dvdno);
			if(rec != null)
			{
				PCdrom pc = new PCdrom();
				pc.m_dn = rec.Dirctory + "\\" + rec.Dn;
				pc.m_pver = 0;
				rets = pc.GetDrjImageNos(ks,file);
			}
			return rets;
		}
		public string GetDrjImageNos(string tdir,string ks,string file)
		{
			PCdrom pc = new PCdrom();
			pc.m_dn = tdir;
			pc.m_pver = 0;
			string rets = pc.GetDrjImageNos(ks,file);
			return rets;
			
		}

		/// <summary>
		/// Parses nai into layout items, fills them from the document's BIJ, ABJ, CLJ and DEJ
		/// positions with flag 0 and image number fno, and returns them re-serialised; an empty
		/// string when the document does not open.
		/// </summary>
		public string GetSyourokuDoc(string tdir,string ks,string file,int fno,string nai)
		{
			string rets="";
			SyourokuInfo syr = new SyourokuInfo();
			ArrayList doclst = syr.GetItemsString(nai);
			MainInfo mif = new MainInfo();
			mif.ks = ks;
			mif.file = file;
			string fname = mif.GetPatPath(tdir,0);
			myuPatDoc md = new myuPatDoc();
			if(md.Open(m_pr,fname))
			{
				md.SetSgml(mif.kstype,null,null,null,null,-1);
				ArrayList myItems = md.GetSdoPosRec("BIJ,ABJ,CLJ,DEJ".Split(','));
				string BIJ_POS = md.GetSdoString(myItems,"BIJ");
				string ABJ_POS = md.GetSdoString(myItems,"ABJ");
				string CLJ_POS = md.GetSdoString(myItems,"CLJ");
				string DEJ_POS = md.GetSdoString(myItems,"DEJ");

				doclst = syr.GetLayoutData(md,doclst,BIJ_POS,ABJ_POS,CLJ_POS,DEJ_POS,0,fno);
				rets = syr.MakeItemsString(doclst);
				md.Close();
			}
			return rets;
		}

		/// <summary>
		/// Fills the items of every document listed in nai from its disc; documents whose disc is
		/// unknown or that fail to open keep the items as parsed. The result is the whole layout as
		/// text.
		/// </summary>
		public string GetLayXml(string nai)
		{
			SyourokuInfo syr = new SyourokuInfo(nai);
			for(int i=0;i<syr.m_mis.Count;i++)
			{
				SyourokuInfo.SyourokuDoc syd = (SyourokuInfo.SyourokuDoc)syr.m_mis[i];
				DvdListRec rec = GetDvdListRec(syd.dvdno);
				if(rec != null)
				{
					MainInfo mif = new MainInfo();
					mif.file = syd.file;
					mif.ks = syd.ks;
					string fname = mif.GetPatPath(rec.Dirctory + "\\" + rec.Dn,rec.Pver);
					myuPatDoc md = new myuPatDoc();
					if(md.Open(m_pr,fname))
					{
						md.SetSgml(mif.kstype,null,null,null,null,-1);
						ArrayList myItems = md.GetSdoPosRec("BIJ,ABJ,CLJ,DEJ".Split(','));
						string BIJ_POS = md.GetSdoString(myItems,"BIJ");
						string ABJ_POS = md.GetSdoString(myItems,"ABJ");
						string CLJ_POS = md.GetSdoString(myItems,"CLJ");
						string DEJ_POS = md.GetSdoString(myItems,"DEJ");
						int fno = GetFirstImageNo(rec.Dirctory + "\\" + rec.Dn + "\\ChoosenImgList.xml",mif.ks,mif.file);
						syd.m_items = syr.GetLayoutData(md,syd.m_items,BIJ_POS,ABJ_POS,CLJ_POS,DEJ_POS,0,fno);
						md.Close();
					}
				}
			}
			return syr.ToString();
		}

		public string GetLayXml(string co,string nai)
		{
			SyourokuInfo syr = new SyourokuInfo(nai);
			for(int i=0;i<syr.m_mis.Count;i++)
			{
				SyourokuInfo.SyourokuDoc syd = (SyourokuInfo.SyourokuDoc)syr.m_mis[i];
				DvdListRec rec = GetDvdListRec(syd.dvdno);
				if(rec != null)
				{
					MainInfo mif = new MainInfo();
					mif.file = syd.file;
					mif.ks = syd.ks;
					string fname = mif.GetPatPath(rec.Dirctory + "\\" + rec.Dn,rec.Pver);
					myuPatDoc md = new myuPatDoc();
					if(md.Open(m_pr,fname))
					{
						md.SetSgml(mif.kstype,null,null,null,null,-1);
						ArrayList myItems = md.GetSdoPosRec("BIJ,ABJ,CLJ,DEJ".Split(','));
						string BIJ_POS = md.GetSdoString(myItems,"BIJ");
						string ABJ_POS = md.GetSdoString(myItems,"ABJ");
						string CLJ_POS = md.GetSdoString(myItems,"CLJ");
						string DEJ_POS = md.GetSdoString(myItems,"DEJ");
						int fno = GetFirstImageNo(rec.Dirctory + "\\" + rec.Dn + "\\ChoosenImgList.xml",mif.ks,mif.file);
						syd.m_items = syr.GetLayoutData(md,syd.m_items,BIJ_POS,ABJ_POS,CLJ_POS,DEJ_POS,0,fno);
						md.Close();
					}
				}
			}
			return syr.ToString();
		}

		/// <summary>
		/// Reads m_sdn\file and returns it re-serialised, or an empty string when absent.
		/// </summary>
		public string GetXmlFile(string file)
		{
			string fname = m_sdn + "\\" + file;
			if(File.Exists(fname))
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(fname);
				return doc.OuterXml;
			}
			return "";
		}
		/// <summary>
		/// Creates each folder named in the backslash-separated file path under m_sdn before
		/// saving, so "a\b\c.xml" creates m_sdn\a and m_sdn\a\b. nai must be well-formed XML, since
		/// LoadXml throws otherwise.
		/// </summary>
		public void SaveXmlFile(string file,string nai)
		{
			string[] files = file.Split('\\');
			string tname = m_sdn;
			for(int i=0;i<files.Length-1;i++)
			{
				tname += "\\" + files[i];
				if(!Directory.Exists(tname))
					Directory.CreateDirectory(tname);
			}
			string fname = m_sdn + "\\" + file;
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.LoadXml(nai);
			doc.Save(fname);
		}

		public string GetJCodeDataXml(string user)
		{
			return("");
		}
		/// <summary>
		/// Stores each record of jcxml in m_sdn\JCode\&lt;user&gt;-&lt;disc No&gt;.xml, creating
		/// the file with an empty JCodes list when absent. A JCode element is found or added by Ks
		/// and File, a Data element by Key, and its Dat is overwritten; entries with null dat are
		/// skipped, as are records for unknown discs.
		/// </summary>
		public void SetJCodeDataXml(string user,string jcxml)
		{
			JCodeInfo ji = new JCodeInfo(jcxml);
			for(int i=0;i<ji.m_jcar.Count;i++)
			{
				JCodeInfo.JCodeRec jr = (JCodeInfo.JCodeRec)ji.m_jcar[i];
				DvdListRec dr = GetDvdListRec(jr.dvdno);
				if(dr != null)
				{
					// Locks the shared disc record, so two calls in this process writing the file
					// of the same disc run one after another.
					lock(dr)
					{
					string fname = m_sdn + "\\JCode";
					if(!Directory.Exists(fname))
						Directory.CreateDirectory(fname);
					fname = fname + "\\" + user + "-" + dr.No.ToString() + ".xml";
					XmlDocument doc = new XmlDocument();
					if(!File.Exists(fname))
					{
						doc.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><top><JCodes/></top>");
					}
					else
						doc.Load(fname);
					XmlNode top = doc.SelectSingleNode("/top/JCodes");
					if(top != null)
					{
					XmlNode node = top.SelectSingleNode("JCode[Ks='" + jr.ks + "' and File='" + jr.file + "']");
					if(node == null)
					{
						node = doc.CreateNode(XmlNodeType.Element,"JCode","");
						XmlUtil.SetInnerText(node,"Ks",jr.ks);
						XmlUtil.SetInnerText(node,"File",jr.file);
						top.AppendChild(node);
					}
					XmlNode dws = node.SelectSingleNode("Datas");
					if(dws == null)
					{
						dws = doc.CreateNode(XmlNodeType.Element,"Datas","");
						node.AppendChild(dws);
					}
					for(int j=0;j<jr.m_dat.Count;j++)
					{
						JCodeInfo.JCodeKeyData jd = (JCodeInfo.JCodeKeyData)jr.m_dat[j];
						if(jd.dat != null)
						{
							XmlNode nd = dws.SelectSingleNode("Data[Key='" + jd.key + "']");
							if(nd == null)
							{
								nd = doc.CreateNode(XmlNodeType.Element,"Data","");
								XmlUtil.SetInnerText(nd,"Key",jd.key);
								dws.AppendChild(nd);
							}
							XmlUtil.SetInnerText(nd,"Dat",jd.dat);
						}
					}
					doc.Save(fname);
					}
					}
				}
			}
		}


		public string GetPatText(string cotable,string[] docinfo,string[] sdo,string xslpath)
		{
			string[] wks = cotable.Split('^');
			string rets = GetPatText(wks[0],wks[1],docinfo,sdo,xslpath);
			return rets;
		}
		public string GetPatText(string co,string table,string[] docinfo,string[] sdo,string xslpath)
		{
			string rets = null;
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			rets = odi.m_gdb.GetPatText(m_pr,docinfo,sdo,xslpath);
		}
			return rets;
		}
		// ZMap
		public string[] GetZMapInfo(int id)
		{
			string[] wks = null;
			string xname = xtool.m_data + "\\ZMapInfo.xml";
			if(File.Exists(xname))
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(xname);
				XmlNode top = doc.SelectSingleNode("/top/ZMapInfos");
				if(top != null)
				{
					// Finds which entry covers id, using the half-open range Start to Start+Count:
					// with Start 100 and Count 50, ids 100 to 149 match and 150 does not. The loop
					// does not stop at a match, so the last matching entry wins; missing Start and
					// Count give -1 and an empty range. Returns id, Id, Host and Port, or null.
					for(int i=0;i<top.ChildNodes.Count;i++)
					{
						int istart = XmlUtil.GetInnerInt(top.ChildNodes[i],"Start",-1);
						int icount = XmlUtil.GetInnerInt(top.ChildNodes[i],"Count",-1);
						if(istart <= id && id < istart + icount)
						{
						wks = new string[4];
						wks[0] = id.ToString();
						wks[1] = XmlUtil.GetInnerText(top.ChildNodes[i],"Id","");
						wks[2] = XmlUtil.GetInnerText(top.ChildNodes[i],"Host","");
						wks[3] = XmlUtil.GetInnerText(top.ChildNodes[i],"Port","");
						}
					}
				}
			}
			return(wks);
		}


		/// <summary>
		/// Uses a fresh gProDB built with empty arguments instead of an open table; GetPatImage,
		/// GetPatPdf(docinfo,page), MakePdfData and MakePdfDatas do the same.
		/// </summary>
		public string GetPatText(string[] docinfo,string[] sdo)
		{
			gProDB gp =  new gProDB("","");
			string rets = gp.GetPatText(m_pr,docinfo,sdo,"");
			return rets;
		}
		public byte[] GetPatImage(string[] docinfo,string no)
		{
			gProDB gp =  new gProDB("","");
			byte[] rba = gp.GetPatImage(docinfo,no);
			return rba;
		}
		public byte[] GetPatImage(string co,string table,string[] docinfo,string no)
		{
			byte[] rba = null;
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			rba = odi.m_gdb.GetPatImage(docinfo,no);
		}
			return rba;
		}

		// PDF
		public byte[] GetPatPdf(string[] docinfo,int page)
		{
			gProDB gp =  new gProDB("","");
			byte[] rba = gp.GetPatPdf(m_pr,docinfo,"",null,page);
			return rba;
		}

		// PDF
		public byte[] GetPatPdf(string co,string table,string[] docinfo,string xslpath)
		{
			byte[] rba = null;
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			rba = odi.m_gdb.GetPatPdf(m_pr,docinfo,xslpath,null,9999999);
		}
			return rba;
		}

		/// <summary>
		/// Each child of /top/Samples becomes ks, doc, tdir and an empty fourth column; null when
		/// SampleList.xml is missing.
		/// </summary>
		public string[][] GetSampleDatas()
		{
			string[][] rtss=null;
			string fname = xtool.m_data + "\\Sample\\Lay\\SampleList.xml";
			if(File.Exists(fname))
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(fname);
				XmlNode top = doc.SelectSingleNode("/top/Samples");
				rtss = new string[top.ChildNodes.Count][];
				for(int i=0;i<top.ChildNodes.Count;i++)
				{
					rtss[i] = new string[4];
					rtss[i][0] = XmlUtil.GetInnerText(top.ChildNodes[i],"ks","");
					rtss[i][1] = XmlUtil.GetInnerText(top.ChildNodes[i],"doc","");
					rtss[i][2] = XmlUtil.GetInnerText(top.ChildNodes[i],"tdir","");
					rtss[i][3] = "";
				}
			}
			return rtss;
		}

		public byte[] MakePdfData(string xmsg,string[] docinfo)
		{
			gProDB gp =  new gProDB("","");
			byte[] rba = gp.MakePdfData(xmsg,docinfo,1,xtool.m_dn);
			return rba;
		}
		public byte[] MakePdfDatas(string xmsg,string[][] docinfos)
		{
			gProDB gp =  new gProDB("","");
			byte[] rba = gp.MakePdfDatas(xmsg,docinfos,1,xtool.m_dn);
			return rba;
		}

		public int ReUpdateKey(string co,string table,string[][] paths)
		{
			int retv = -1;
		OpenDbInfo odi = GetOdi(co,table);
		if(odi != null)
		{
			retv = odi.m_xdb.ReUpdateKey(paths,m_sht);
		}
			return retv;
		}

		public void MenteData(string co,string table)
		{
			OpenDbInfo odi = GetOdi(co,table);
			if(odi != null)
			{
				if(odi.m_xdb != null)
					odi.m_xdb.MenteData();
			}
		}

		/// <summary>
		/// -1 when the table or its m_xdb is missing; otherwise the result of MenteMemBase(0,
		/// null).
		/// </summary>
		public int MenteMemBase(string co,string table)
		{
			int ret=-1;
			OpenDbInfo odi = GetOdi(co,table);
			if(odi != null)
			{
				if(odi.m_xdb != null)
					ret = odi.m_xdb.MenteMemBase(0,null);
			}
			return ret;
		}

		/// <summary>
		/// key's first path is resolved and its short tag passed; DeleteTempFiles and
		/// RestoreTempFiles below resolve key the same way and return -1 when the table is not
		/// open.
		/// </summary>
		public string GetKensakuHistory(string co,string table,string key)
		{
			string ret="";
			OpenDbInfo odi = GetOdi(co,table);
			if(odi != null)
			{
				if(odi.m_xdb != null)
				{
					string[][] paths = GetPathInfo(co,table,key.Split(','),0);
					ret = odi.m_xdb.GetKensakuHistory(paths[0][1]);
				}
			}
			return ret;
		}
		public int DeleteTempFiles(string co,string table,string key)
		{
			int ret=-1;
			OpenDbInfo odi = GetOdi(co,table);
			if(odi != null)
			{
				if(odi.m_xdb != null)
				{
					string[][] paths = GetPathInfo(co,table,key.Split(','),0);
					ret = odi.m_xdb.DeleteTempFiles(paths[0][1]);
				}
			}
			return ret;
		}
		public int RestoreTempFiles(string co,string table,string key)
		{
			int ret=-1;
			OpenDbInfo odi = GetOdi(co,table);
			if(odi != null)
			{
				if(odi.m_xdb != null)
				{
					string[][] paths = GetPathInfo(co,table,key.Split(','),0);
					ret = odi.m_xdb.RestoreTempFiles(paths[0][1]);
				}
			}
			return ret;
		}
		/// <summary>
		/// Reads m_xdb.m_dn\co\table\zkey&lt;skey&gt;\idcount.dat as tab-separated rows, skipping
		/// empty lines; null when the file is missing or has no rows.
		/// </summary>
		public string[][] GetIdCount(string co,string table,string key,string skey)
		{
			string[][] rets = null;
			OpenDbInfo odi = GetOdi(co,table);
			if(odi != null)
			{
				string fname = odi.m_xdb.m_dn + "\\" + co + "\\" + table + "\\zkey" + skey + "\\idcount.dat";
				if(File.Exists(fname))
				{
					ArrayList al = new ArrayList();
					Encoding enc = Encoding.GetEncoding("SHIFT-JIS");
					string line="";
					StreamReader sr = new StreamReader(fname,enc);
					line = sr.ReadLine();
					while(line != null)
					{
						if(line != "")
						{
						string[] wks = line.Split('\t');
						al.Add(wks);
						}
						line = sr.ReadLine();
					}
					sr.Close();
					if(al.Count > 0)
					{
						rets = new string[al.Count][];
						for(int j=0;j<al.Count;j++)
						{
							rets[j] = (string[])(al[j]);
						}
					}
				}
			}
			return rets;
		}

		/// <summary>
		/// Overwrites the same idcount.dat that GetIdCount reads, writing the first four columns of
		/// each row joined by tabs and ending each row with CRLF.
		/// </summary>
		public void WriteIdCount(string co,string table,string key,string skey,string[][] ndat)
		{
			OpenDbInfo odi = GetOdi(co,table);
			if(odi != null)
			{
				string fname = odi.m_xdb.m_dn + "\\" + co + "\\" + table + "\\zkey" + skey + "\\idcount.dat";
				string nai="";
				for(int i=0;i<ndat.Length;i++)
				{
					nai += ndat[i][0] + "\t" + ndat[i][1] + "\t" + ndat[i][2] + "\t" + ndat[i][3] + "\r\n";
				}
				StringUtil su = new StringUtil();
				su.WriteFileString(fname,nai);
			}
		}

		/// <summary>
		/// Returns column 1 of the first line whose column 0 equals id, as an int; -1 when the file
		/// or the id is missing.
		/// </summary>
		public int GetCountById(string fname,string id)
		{
			int ret=-1;
			if(File.Exists(fname))
			{
				Encoding enc = Encoding.GetEncoding("SHIFT-JIS");
				string line="";
				StreamReader sr = new StreamReader(fname,enc);
				line = sr.ReadLine();
				while(line != null)
				{
					if(line != "")
					{
						string[] wk = line.Split('\t');
						if(wk[0] == id)
						{
							sr.Close();
							return Convert.ToInt32(wk[1]);
						}
					}
					line = sr.ReadLine();
				}
				sr.Close();
			}
			return ret;
		}
		/// <summary>
		/// cnts[0] counts the consecutive index files cd-&lt;id&gt;-0.idx, cd-&lt;id&gt;-1.idx and
		/// so on, stopping at the first gap or after 1000; if 0, 1 and 2 exist and 3 does not, it
		/// is 3. cnts[1] is id's count from idcount.dat, -1 when absent. Null when the table is not
		/// open.
		/// </summary>
		public int[] GetIndexInfo(string co,string table,string skey,string id)
		{
			int[] cnts = null;
			OpenDbInfo odi = GetOdi(co,table);
			if(odi != null)
			{
				cnts = new int[2];
				cnts[0] = 0;
				for(int i=0;i<1000;i++)
				{
					string fname = odi.m_xdb.m_dn + "\\" + co + "\\" + table + "\\zkey" + skey + "\\cd-" + id + "-" + i.ToString() + ".idx";
					if(File.Exists(fname))
						cnts[0]++;
					else
						i = 1000;
				}
				cnts[1] = GetCountById(odi.m_xdb.m_dn + "\\" + co + "\\" + table + "\\zkey" + skey + "\\idcount.dat",id);
			}
			return cnts;
		}
		/// <summary>
		/// Reads one chunk of an index file and flags its place: 0 for a first chunk with more
		/// left, 1 for a later chunk with more left, 2 for the rest of the file. With a 1000-byte
		/// file and count 400, pos 0 gives flag 0, pos 400 gives flag 1, and pos 800 gives flag 2
		/// with 200 bytes; a count equal to what remains also gives flag 2. Null when the table is
		/// not open or the file is missing.
		/// </summary>
		public byte[][] GetIndexData(string co,string table,string skey,string id,int no,int pos,int count)
		{
			byte[][] rets = null;
			OpenDbInfo odi = GetOdi(co,table);
			if(odi != null)
			{
				string fname = odi.m_xdb.m_dn + "\\" + co + "\\" + table + "\\zkey" + skey + "\\cd-" + id + "-" + no.ToString() + ".idx";
				if(File.Exists(fname))
				{
					rets = new byte[2][];
					rets[0] = new byte[1];
					FileStream fs = new FileStream(fname,FileMode.Open,FileAccess.Read);
					fs.Seek(pos,SeekOrigin.Begin);
					if(count < fs.Length - pos)
					{
						if(pos == 0)
							rets[0][0] = 0;
						else
							rets[0][0] = 1;
						rets[1] = new byte[count];
						fs.Read(rets[1],0,count);
					}
					else
					{
						rets[0][0] = 2;
						rets[1] = new byte[fs.Length-pos];
						fs.Read(rets[1],0,(int)(fs.Length)-pos);
					}
					fs.Close();
				}
			}
			return rets;
		}

		public void SetSubPort(int port)
		{
			m_port = port;
		}
		/// <summary>
		/// Reads ClassSub\SaveDirectory.xml under the current working directory and returns the Dn
		/// of the Save entry whose Port equals m_port, or an empty string; the port must be set
		/// beforehand.
		/// </summary>
		public string GetSaveDirctory()
		{
			string dn="";
			string bfname = Directory.GetCurrentDirectory();
			bfname = bfname + "\\ClassSub\\SaveDirectory.xml";
			if(File.Exists(bfname))
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(bfname);
				XmlNode top = doc.SelectSingleNode("/top/Saves/Save[Port='" + m_port.ToString() + "']/Dn");
				if(top != null)
					dn = top.InnerText;
			}
			return dn;
		}

		/// <summary>
		/// Finds or adds the Id element whose No equals id and sets its Count, creating the file
		/// with an empty Ids list when absent.
		/// </summary>
		public void SaveIdCount(string fname,string id,int count)
		{
			XmlDocument doc = new XmlDocument();
			if(File.Exists(fname))
				doc.Load(fname);
			else
				doc.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><top><Ids/></top>");
			XmlNode top = doc.SelectSingleNode("/top/Ids");
			if(top != null)
			{
				XmlNode node = top.SelectSingleNode("Id[No='" + id + "']");
				if(node == null)
				{
					node = doc.CreateNode(XmlNodeType.Element,"Id","");
					XmlUtil.SetInnerText(node,"No",id);
					top.AppendChild(node);
				}
				XmlUtil.SetInnerInt(node,"Count",count);
				doc.Save(fname);
			}
		}

		/// <summary>
		/// Receives chunks shaped like GetIndexData's output into the save directory for m_port.
		/// Flag 0 replaces the file; any other flag appends, so chunks must arrive in file order.
		/// For file number 0 a fresh write also records count in idcount.xml, a separate XML file
		/// from the tab-separated idcount.dat read by GetCountById. Nothing happens when no save
		/// directory is set for the port.
		/// </summary>
		public void SetIndexData(string idx,string skey,string id,int no,byte[][] dat,int count)
		{
			string dn = GetSaveDirctory();
			if(dn != "")
			{
				string fname = dn + "\\" + idx;
				if(!Directory.Exists(fname))
					Directory.CreateDirectory(fname);
				fname = fname + "\\zkey" + skey;
				if(!Directory.Exists(fname))
					Directory.CreateDirectory(fname);
				fname = fname + "\\cd-" + id + "-" + no.ToString() + ".idx";
				if(dat[0][0] == 0)
				{
					if(File.Exists(fname))
						File.Delete(fname);
					FileStream fs = new FileStream(fname,FileMode.Create,FileAccess.Write);
					fs.Write(dat[1],0,dat[1].Length);
					fs.Close();
					if(no == 0)
					{
						SaveIdCount(dn + "\\" + idx + "\\zkey" + skey + "\\idcount.xml",id,count);
					}
				}
				else
				{
					FileStream fs = new FileStream(fname,FileMode.Append,FileAccess.Write);
					fs.Write(dat[1],0,dat[1].Length);
					fs.Close();
				}
			}
		}

		/// <summary>
		/// Removes the Id entry for id and saves; a missing file is left alone.
		/// </summary>
		public void DeleteId(string fname,string id)
		{
			XmlDocument doc = new XmlDocument();
			if(File.Exists(fname))
			{
				doc.Load(fname);
				XmlNode top = doc.SelectSingleNode("/top/Ids");
				if(top != null)
				{
					XmlNode node = top.SelectSingleNode("Id[No='" + id + "']");
					if(node != null)
						top.RemoveChild(node);
					doc.Save(fname);
				}
			}
		}
		/// <summary>
		/// Deletes cd-&lt;id&gt;-0.idx, cd-&lt;id&gt;-1.idx and onward until the first missing
		/// number or 10000, then drops id from idcount.xml; requires a save directory for m_port.
		/// </summary>
		public void DelIndexData(string idx,string skey,string id)
		{
			string dn = GetSaveDirctory();
			if(dn != "")
			{
				for(int i=0;i<10000;i++)
				{
					string fname = dn + "\\" + idx + "\\zkey" + skey + "\\cd-" + id + "-" + i.ToString() + ".idx";
					if(File.Exists(fname))
					{
						if(File.Exists(fname))
							File.Delete(fname);
					}
					else
						i = 10000;
				}
				DeleteId(dn + "\\" + idx + "\\zkey" + skey + "\\idcount.xml",id);
			}
		}

		/// <summary>
		/// Returns the whole buffer of the first loaded entry matching cdid and lvl, or null so the
		/// caller reads the file instead.
		/// </summary>
		public byte[] GetMemLoadPCode(GXtool.SubMemoryInfo smi,int cdid,int lvl,int pcode)
		{
			byte[] reta=null;
			for(int i=0;i<smi.m_loadpcode.Count;i++)
			{
				LoadPcodeInfo lpi = (LoadPcodeInfo)smi.m_loadpcode[i];
				if(lpi.m_cdno == cdid && lpi.m_lvl == lvl)
				{
					return lpi.m_buf;
				}
			}
			return reta;
		}

		/// <summary>
		/// Returns the bitmap slice for pcode. Each slice is (count-1)/8+1 bytes, enough for count
		/// bits, and slice pcode starts at pcode times that size: count 20 gives 3-byte slices and
		/// pcode 5 starts at byte 15. A buffer already loaded for cdid and lvl is returned whole
		/// instead of reading the file. InCreaseKensaku runs whenever a save directory exists,
		/// whether or not data was found.
		/// </summary>
		public byte[] GetPCodeMap(string idx,string skey,int cdid,int lvl,int count,int pcode)
		{
			byte[] reta = null;
			string dn = GetSaveDirctory();
			if(dn != "")
			{
				GXtool.SubMemoryInfo smi = xtool.GetSubMemoryInfo(sublst,idx,"zkey" + skey);
				reta = GetMemLoadPCode(smi,cdid,lvl,pcode);
				if(reta == null)
				{
					string fname = dn + "\\" + idx + "\\zkey" + skey + "\\cd-" + cdid + "-" + lvl.ToString() + ".idx";
					if(File.Exists(fname))
					{
						FileStream fs = new FileStream(fname,FileMode.Open);
						fs.Seek(pcode * ((count-1)/8+1),SeekOrigin.Begin);
						reta = new byte[(count-1)/8+1];
						fs.Read(reta,0,(count-1)/8+1);
						fs.Close();
					}
				}
				xtool.InCreaseKensaku(smi,dn,idx,"zkey" + skey,lvl,pcode);
			}
			return reta;
		}
		/// <summary>
		/// Reads MemLoad from zkey&lt;skey&gt;\MemLoad.xml of an open table, 0 when anything is
		/// missing.
		/// </summary>
		public int GetMemoryLoadValue(string co,string table,string skey)
		{
			int iload=0;
			OpenDbInfo odi = GetOdi(co,table);
			if(odi != null)
			{
				string fname = odi.m_xdb.m_dn + "\\" + co + "\\" + table + "\\zkey" + skey + "\\MemLoad.xml";
				if(File.Exists(fname))
				{
					XmlDocument doc = new XmlDocument();
					doc.Load(fname);
					XmlNode top = doc.SelectSingleNode("/top");
					if(top != null)
					{
						iload = XmlUtil.GetInnerInt(top,"MemLoad",0);
					}
				}
			}
			return iload;
		}
		/// <summary>
		/// Creates MemLoad.xml with an empty MemLoad element when absent, then stores mload.
		/// </summary>
		public void SetMemoryLoadValue(string co,string table,string skey,int mload)
		{
			OpenDbInfo odi = GetOdi(co,table);
			if(odi != null)
			{
				string fname = odi.m_xdb.m_dn + "\\" + co + "\\" + table + "\\zkey" + skey + "\\MemLoad.xml";
				XmlDocument doc = new XmlDocument();
				if(!File.Exists(fname))
				{
					doc.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><top><MemLoad/></top>");
				}
				else
					doc.Load(fname);
				XmlNode top = doc.SelectSingleNode("/top");
				XmlUtil.SetInnerInt(top,"MemLoad",mload);
				doc.Save(fname);
			}
		}

		/// <summary>
		/// Stores port in the shared m_port before resolving the save directory, so the port stays
		/// set for later calls from any caller; SetSubMemoryLoadValue does the same.
		/// </summary>
		public int GetSubMemoryLoadValue(int port,string idx,string skey)
		{
			int ret = 0;
			m_port = port;
			string dn = GetSaveDirctory();
			if(dn != "")
			{
				string fname = dn + "\\" + idx + "\\zkey" + skey + "\\MemLoad.xml";
				if(File.Exists(fname))
				{
					XmlDocument doc = new XmlDocument();
					doc.Load(fname);
					XmlNode top = doc.SelectSingleNode("/top");
					if(top != null)
					{
						ret = XmlUtil.GetInnerInt(top,"MemLoad",0);
					}
				}
			}
			return ret;
		}

		public void SetSubMemoryLoadValue(int port,string idx,string skey,int mload)
		{
			m_port = port;
			string dn = GetSaveDirctory();
			if(dn != "")
			{
				string fname = dn + "\\" + idx + "\\zkey" + skey + "\\MemLoad.xml";
				XmlDocument doc = new XmlDocument();
				if(!File.Exists(fname))
				{
					doc.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><top><MemLoad/></top>");
				}
				else
					doc.Load(fname);
				XmlNode top = doc.SelectSingleNode("/top");
				XmlUtil.SetInnerInt(top,"MemLoad",mload);
				doc.Save(fname);
			}
		}
		/// <summary>
		/// Reloads the sub memory for idx and skey into sublst from the save directory of the
		/// current m_port.
		/// </summary>
		public void ReMemoryLoad(string idx,string skey)
		{
			string dn = GetSaveDirctory();
			xtool.ReLoadSubMemory(sublst,dn + "\\" + idx + "\\zkey" + skey,idx,"zkey" + skey);
		}
	}
}
