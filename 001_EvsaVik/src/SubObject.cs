/*
 * Serves key-index reads and writes and index-file access over one data folder, and derives from
 * MarshalByRefObject so it can be reached through .NET remoting. Its state is static and shared by
 * every instance. Init must run first, because it sets m_maindn, m_dreturn and the loaded
 * databases in m_gdbs, and the file methods build their paths from m_maindn. Key-data calls go
 * through GetKeyIndexHold, which caches one KeyIndexHold and its RtObject per folder and key pair.
 * File methods work under co\table\key<skey> or zkey<key> folders, and most pass their paths
 * through CheckMainPath.
 */
using System;
using System.IO;
using System.Collections;
using System.Windows.Forms;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Net.Sockets;

namespace EvsaVik
{
	/// <summary>
	/// BinaryInfo の概要の説明です。
	/// </summary>
	public class BinaryInfo
	{
		public int id;
		public int upd;
		public string [] dat;
		public BinaryInfo()
		{
			id = -1;
			upd = 0;
			dat = null;
		}
	}
	#region CLR

	public class SubObject : MarshalByRefObject
	{
		public static xdbrtlib.RtObject remote = null;

		/// <summary>
		/// Cache of KeyIndexHold objects, searched by GetKeyIndexHold and shared by all instances.
		/// </summary>
		public static ArrayList m_kiar=new ArrayList();
		#region KeyIndexHold
		/// <summary>
		/// OpenKeyIndex must run before the update and read methods, since they all call through
		/// ki.
		/// </summary>
		public class KeyIndexHold
		{
			public KeyIndex ki=null;
			public string dn="";
			public string skey="";
			public byte [] bc;
			public xdbrtlib.RtObject rc=null;
			public KeyIndexHold()
			{
				bc = new byte[8];
				bc[0]=0x01;
				bc[1]=0x02;
				bc[2]=0x04;
				bc[3]=0x08;
				bc[4]=0x10;
				bc[5]=0x20;
				bc[6]=0x40;
				bc[7]=0x80;
			}
			public void OpenKeyIndex(int ffind,int type)
			{
				ki=new KeyIndex();
				ki.m_dn=dn;
				ki.m_skey=skey;
				ki.m_ffind=ffind;
				ki.m_type=type;
				ki.m_keytype = 0;
			}
			public void UpdateKeyData(string dat,int mpos)
			{
				ki.UpdateKeyDataReal(rc,dat,mpos);
			}
			public void UpdateKeyDatas(KeyIndexBlock kib)
			{
				ki.UpdateKeyDatasReal(rc,kib);
			}
			public byte [][] ReadSaveData(string dn,string skey,byte [] sb)
			{
				// Passes the outer class's static m_maindn and m_dreturn, as Init set them.
				byte [][]bl=ki.ReadSaveDataSO(rc,dn,skey,sb,m_maindn,m_dreturn);
				return bl;
			}

			public byte [][] ReadDeleteData(string dn,string skey,byte [] sb)
			{
				byte [][]bl=ki.ReadDeleteDataSO(rc,dn,skey,sb,m_maindn,m_dreturn);
				return bl;
			}
		}
		#endregion

		#region CoRtData
		public class IdRtData
		{
			public byte [] tbuf;
			public IdRtData()
			{	
			}

		}
		public class TblRtData
		{
			public ArrayList idar=new ArrayList();
			public TblRtData()
			{	
			}
		}
		public class CoRtData// Connect
		{
			public  ArrayList tblar=new ArrayList();
			public CoRtData()
			{	
			}
			/// <summary>
			/// Returns null for every argument.
			/// </summary>
			public IdRtData GetMyRecData(string table,string id)
			{
				IdRtData idr = null;
				return idr;
			}
		}
		#endregion

		public static ArrayList coar=new ArrayList();

		~SubObject()
		{
		}

		#region Public Func
		public void InitRc(string host)
		{
			if(host=="local")
			{
				remote=new xdbrtlib.RtObject();
			}
			else
			{
					remote = (xdbrtlib.RtObject)Activator.GetObject(typeof(xdbrtlib.RtObject), "tcp://"+host+"/RtObject");
			}
		}
		/// <summary>
		/// The cache is keyed on dn and skey only. rhost, ffind and type matter only when a hold is
		/// created, so a later call with another host reuses the first hold's RtObject.
		/// </summary>
		public SubObject.KeyIndexHold GetKeyIndexHold(string dn,string skey,string rhost,int ffind,int type)
		{
			SubObject.KeyIndexHold kih=null;
			for(int i=0;i<m_kiar.Count;i++)
			{
				kih=(SubObject.KeyIndexHold)m_kiar[i];
				if(kih.dn==dn && kih.skey==skey)
				{
					return kih;
				}
			}
			kih=new SubObject.KeyIndexHold();
			kih.dn=dn;
			kih.skey=skey;
			// This replaces the static remote; the new hold keeps its own reference to it.
			InitRc(rhost);
			kih.rc=remote;
			kih.OpenKeyIndex(ffind,type);
			m_kiar.Add(kih);
			return kih;
		}
		public int UpdateKeyData(string dn,string skey,string dat,int mpos,string rhost,int ffind,int type)
		{
			SubObject.KeyIndexHold kih=GetKeyIndexHold(dn,skey,rhost,ffind,type);
			kih.UpdateKeyData(dat,mpos);
			return 0;
		}
		public int UpdateKeyDatas(string dn,string skey,KeyIndexBlock kib,string rhost,int ffind,int type)
		{
			SubObject.KeyIndexHold kih=GetKeyIndexHold(dn,skey,rhost,ffind,type);
			kih.UpdateKeyDatas(kib);
			return 0;
		}
		public byte [][] ReadSaveData(string dn,string skey,byte [] sb,int type,string myhost)
		{
			SubObject.KeyIndexHold kih=GetKeyIndexHold(dn,skey,myhost,-1,type);
			byte [][] bl=kih.ReadSaveData(dn,skey,sb);
			return bl;
		}
		public byte [][] ReadDeleteData(string dn,string skey,byte [] sb,int type,string myhost)
		{
			SubObject.KeyIndexHold kih=GetKeyIndexHold(dn,skey,myhost,-1,type);
			byte [][] bl=kih.ReadDeleteData(dn,skey,sb);
			return bl;
		}
		public  SubObject.IdRtData GetMyRecData(string co,string table,string id)
		{
			SubObject.IdRtData idr=null;
			SubObject.CoRtData cor=null;
			// Since CoRtData.GetMyRecData returns null, the loop never returns early. Each call
			// appends a CoRtData holding one TblRtData with one empty IdRtData, and co, table and
			// id are not stored.
			for(int i=0;i<coar.Count;i++)
			{
				cor=(CoRtData)coar[i];
				idr=cor.GetMyRecData(table,id);
				if(idr!=null)
					return idr;
			}
			cor=new CoRtData();
			SubObject.TblRtData tbl=new SubObject.TblRtData();
			idr=new SubObject.IdRtData();
			tbl.idar.Add(idr);
			cor.tblar.Add(tbl);
			coar.Add(cor);
			return idr;
		}
		public void AddMyRecData(string co,string table,string id)
		{
			GetMyRecData(co,table,id);
		}
		#endregion


		#region GproDB
		public static  ArrayList m_gdbs=new ArrayList();
		public static string m_sysdn="";
		public static string m_maindn="";
		/// <summary>
		/// Set from /serviceenv/dr by Init and passed to every KeyIndex read.
		/// </summary>
		public static int m_dreturn = 0;
		public static string m_datadn="";
		/// <summary>
		/// Resolves the root and fn to absolute paths and requires fn to start with the root plus a
		/// backslash, ignoring case. With m_maindn D:\data, D:\data\A\..\B passes, while
		/// D:\data\..\x becomes D:\x and throws. The added backslash keeps D:\database from
		/// matching. fn is returned unresolved.
		/// </summary>
		private static string CheckMainPath(string fn)
		{
			string bdn=Path.GetFullPath(m_maindn+@"\.").TrimEnd('\\')+@"\";
			string full=Path.GetFullPath(fn);
			if(!full.StartsWith(bdn,StringComparison.OrdinalIgnoreCase))
			{
				throw new UnauthorizedAccessException("Path is outside the data folder: "+fn);
			}
			return fn;
		}
		/// <summary>
		/// Clears m_gdbs, then reads &lt;m_sysdn&gt;\&lt;db&gt;\SubWork.xml. Each MemLoads child
		/// with a Path becomes a gProDB for db\Path under m_maindn, with its Level, or 16 when
		/// Level is absent. A missing file leaves m_gdbs empty.
		/// </summary>
		public void InitDB(string db)
		{
			m_gdbs.Clear();
			string fn=m_sysdn+@"\"+db+@"\SubWork.xml";
			if(File.Exists(fn))
			{
				XmlDocument doc =new XmlDocument();
				doc.Load(fn);
				XmlNode mynd = doc.SelectSingleNode("/top/MySubHostNo");
				if(mynd!=null)
				{
					string dn=mynd.InnerText;
				}
				int zloadlevel=0;
				mynd = doc.SelectSingleNode("/top/LoadZKey");
				if(mynd!=null)
				{
					zloadlevel=Convert.ToInt32(mynd.InnerText);
				}
				mynd = doc.SelectSingleNode("/top/MemLoads");
				for(int i=0;i<mynd.ChildNodes.Count;i++)
				{
					XmlNode n=mynd.ChildNodes[i].SelectSingleNode("Path");
					if(n!=null)
					{
						gProDB db1 = new gProDB(m_maindn,db+@"\"+n.InnerText);
						int lvl=16;
						n=mynd.ChildNodes[i].SelectSingleNode("Level");
						if(n!=null)
						{
							lvl=Convert.ToInt32(n.InnerText);
						}
						db1.m_lvl=lvl;
						m_gdbs.Add(db1);
					}
				}
			}
		}
		/// <summary>
		/// Sets m_sysdn. If serviceenv.xml exists there, it takes m_maindn from /serviceenv/db and
		/// m_dreturn from a non-empty /serviceenv/dr, then calls InitDB for each child of
		/// /serviceenv/cos in order.
		/// </summary>
		public void Init(string hdir)
		{
			m_sysdn=hdir;
			if(File.Exists(hdir+@"\serviceenv.xml"))
			{
				XmlDocument doc =new XmlDocument();
				doc.Load(hdir+@"\serviceenv.xml");
				XmlNode nd=doc.SelectSingleNode("/serviceenv/db");
				if(nd != null)
				{
					m_maindn = nd.InnerText;
				}
				nd=doc.SelectSingleNode("/serviceenv/dr");
				if(nd != null)
				{
					if(nd.InnerText != "")
					{
						m_dreturn=Convert.ToInt32(nd.InnerText);

					}
				}
				nd=doc.SelectSingleNode("/serviceenv/cos");
				if(nd != null)
				{
					for(int i=0;i<nd.ChildNodes.Count;i++)
					{
						InitDB(nd.ChildNodes[i].InnerText);
					}
				}
			}
		}
		/// <summary>
		/// For co A, table T, skey 1 and no 3 the file is &lt;m_maindn&gt;\A\T\key1\dat-3.dat; a
		/// missing file is ignored.
		/// </summary>
		public void ClearIdx(string co,string table,string skey,int no)
		{
			string dn=CheckMainPath(m_maindn+@"\"+co+@"\"+table+@"\key"+skey+@"\dat-"+no+
				@".dat");
			if(File.Exists(dn))
			{
				File.Delete(dn);
			}
		}
		/// <summary>
		/// Checks and creates each level in turn and returns the key folder.
		/// </summary>
		public string CheckCreateDir(string co,string table,string skey)
		{
			string dn=CheckMainPath(m_maindn+@"\"+co);
			if(!Directory.Exists(dn))
			{
				Directory.CreateDirectory(dn);
			}
			dn = CheckMainPath(dn+@"\"+table);
			if(!Directory.Exists(dn))
			{
				Directory.CreateDirectory(dn);
			}
			dn = CheckMainPath(dn+@"\key"+skey);
			if(!Directory.Exists(dn))
			{
				Directory.CreateDirectory(dn);
			}
			return dn;
		}
		public void SetIdx(string co,string table,string skey,int no,byte [] buf)
		{
			string dn = CheckCreateDir(co,table,skey);
			string dn1 = dn+@"\dat-"+no+
				@".dat";
			if(File.Exists(dn1))
			{
				File.Delete(dn1);
			}
			FileStream fs = new FileStream(dn1,FileMode.Create,FileAccess.ReadWrite);
			fs.Write(buf,0,buf.Length);
			fs.Close();
		}
		#region SubKeyMap
		/// <summary>
		/// Each block starts from a zeroed bitmap of tcnt/8+1 bytes (tcnt 20 gives 3), which
		/// DocBlock.ReadKeyMPos fills. Later streams are merged into the first with bf.bm_or. An
		/// empty bno leaves retms null, and Flush then throws.
		/// </summary>
		public byte [] GetSubKeyMap(string co,string table,string skey
			,int [] bno,int tcnt,string dat,int flg)
		{
			byte [] buf=null;
			ByteFunc bf=new ByteFunc();
			Encoding code= Encoding.GetEncoding("SHIFT-JIS");

			Regcmp hrgc= new Regcmp(); 
			CheckMainPath(m_maindn+@"\"+co+@"\"+table);
			CheckMainPath(m_maindn+@"\"+co+@"\"+table+@"\key"+skey);
			MemoryStream retms=null;
			for(int i=0;i<bno.Length;i++)
			{
				MemoryStream ms=new MemoryStream();
				byte [] map=new byte[(tcnt/8)+1]; 
				ms.Write(map,0,map.Length);
				DocBlock doc=new DocBlock(0);
				doc.no=bno[i];
				doc.ReadKeyMPos(m_maindn+@"\"+co+@"\"+table,skey,bf,ms,flg,dat,code,hrgc);
				if(retms==null)
				{
					retms=ms;
				}
				else
				{
					bf.bm_or(retms,ms,0);
				}
			}
			retms.Flush();
			buf=new byte[retms.Length];
			retms.Seek(0,SeekOrigin.Begin);
			retms.Read(buf,0,(int)retms.Length);
			retms.Close();
			return buf;
		}
		/// <summary>
		/// Queries cd-N for each N in nos and merges the maps into the first with bm_or; an empty
		/// nos returns null.
		/// </summary>
		public byte [] SubKensaku(string idx,int [] nos,int kcnt,string moji)
		{
			CheckMainPath(m_maindn+@"\"+idx);
			gProDB db = new gProDB(m_maindn,idx);
			ByteFunc bf=new ByteFunc();
			byte [] buf=null;
			for(int i=0;i<nos.Length;i++)
			{
				byte [] mp= db.KensakuCd(moji,"cd-"+nos[i].ToString(),null,kcnt);
				if(buf==null)
				{
					buf=mp;
				}
				else
				{
					bf.bm_or(buf,mp,0);
				}
			}
			return buf;
		}
		/// <summary>
		/// Searches only the databases that Init loaded into m_gdbs, matching on m_idx; returns
		/// null when none matches.
		/// </summary>
		public byte [] HZKensaku(string idx,int cdid,int count,string moji)
		{
			for(int i=0;i<m_gdbs.Count;i++)
			{
				gProDB db=(gProDB)m_gdbs[i];
				if(db.m_idx==idx)
				{
					HzFile hf = new HzFile();
					hf.m_loadpcode=db.m_loadpcode;
					hf.Open(m_maindn+@"\"+idx,cdid,count);
					byte [] map=hf.KensakuMap(moji,0);
					hf.Close();
					return map;
				}
			}
			return null;
		}
		/// <summary>
		/// With press 0, the .idx file holds records of (count-1)/8+1 bytes: count 100 gives
		/// 13-byte records, so pcode 2 starts at byte 26. Otherwise the 13-byte .ppc entry at
		/// pcode*13 holds a compression flag at byte 0, an offset at byte 1 and a length at byte 9.
		/// These locate the record in the .pdx file, which is decompressed to (count-1)/8+1 bytes
		/// when the flag is 1. A missing .idx or .pdx returns null.
		/// </summary>
		public byte [] GetDiskPCode(string idx,int cdid,int press,int count,int lvl,int pcode)
		{
			byte [] buf=null;
			if(press==0)
			{
				string fn=CheckMainPath(m_maindn+@"\"+idx+@"\cd-"+cdid.ToString()+@"-"+lvl.ToString()+@".idx");
				if(File.Exists(fn))
				{
					FileStream f1=new FileStream(fn,FileMode.Open,FileAccess.Read,FileShare.Read);
					buf = new byte[(count-1)/8+1];	
					f1.Seek(pcode*((count-1)/8+1),SeekOrigin.Begin);
					f1.Read(buf,0,(count-1)/8+1);
					f1.Close();
				}
			}
			else
			{
				string fn=CheckMainPath(m_maindn+@"\"+idx+@"\cd-"+cdid.ToString()+@"-"+lvl.ToString()+@".pdx");
				if(File.Exists(fn))
				{
					string pgn=CheckMainPath(m_maindn+@"\"+idx+@"\cd-"+cdid.ToString()+@"-"+lvl.ToString()+@".ppc");
					FileStream pgf=new FileStream(pgn,FileMode.Open,FileAccess.Read,FileShare.Read);
					pgf.Seek(pcode*13,SeekOrigin.Begin);
					byte [] pbuf= new byte[13];
					pgf.Read(pbuf,0,pbuf.Length);
					pgf.Close();
					int cmpr=ByteFunc.SubByte(pbuf,0);
					long offset=ByteFunc.SubLong(pbuf,1);
					int leng=ByteFunc.SubInt(pbuf,9);
					pgf=new FileStream(fn,FileMode.Open,FileAccess.Read,FileShare.Read);
					pgf.Seek(offset,SeekOrigin.Begin);
					buf = new byte[leng];	
					pgf.Read(buf,0,leng);
					pgf.Close();
					if(cmpr==1)
					{
						ByteFunc bf=new ByteFunc();
						buf=bf.DeCompress(buf,(count-1)/8+1);
					}
				}
			}
			return buf;
		}
		/// <summary>
		/// Searches the preloaded codes of the loaded database matching idx; returns null when none
		/// matches.
		/// </summary>
		public byte [] GetLoadPCode(string idx,int cdid,int lvl,int pcode)
		{
			for(int i=0;i<m_gdbs.Count;i++)
			{
				gProDB db=(gProDB)m_gdbs[i];
				if(db.m_idx==idx)
				{
					for(int j=0;j<db.m_loadpcode.Count;j++)
					{
						LoadPcodeInfo lpi = (LoadPcodeInfo)db.m_loadpcode[j];
						if(lpi.m_cdno==cdid && lpi.m_lvl==lvl && lpi.m_pcode==pcode)
						{
							return lpi.m_buf;
						}
					}
				}
			}
			return null;
		}
		#endregion
		/// <summary>
		/// Builds folders as CheckCreateDir does, but under zkey&lt;key&gt;; cdid 5, lvl 2 and ext
		/// .pdx give cd-5-2.pdx. clear 1 recreates the file, otherwise the first len bytes of buf
		/// are appended.
		/// </summary>
		public int SendZIndexFunc(string co,string table,string key,string cdid,int lvl,
			byte [] buf,int len,string ext,int clear)
		{
			string dn=CheckMainPath(m_maindn+@"\"+co);
			if(!Directory.Exists(dn))
			{
				Directory.CreateDirectory(dn);
			}
			dn = CheckMainPath(dn+@"\"+table);
			if(!Directory.Exists(dn))
			{
				Directory.CreateDirectory(dn);
			}
			dn = CheckMainPath(dn+@"\zkey"+key);
			if(!Directory.Exists(dn))
			{
				Directory.CreateDirectory(dn);
			}
			string fn = CheckMainPath(dn+@"\"+ @"cd-"+cdid+@"-"+lvl.ToString()+ext);
			FileStream fs = null;
			if(clear==1)
			{
				if(File.Exists(fn))
				{
					File.Delete(fn);
				}
				fs=new FileStream(fn,FileMode.Create,FileAccess.ReadWrite);
			}
			else
			{
				if(File.Exists(fn))
				{
					fs=new FileStream(fn,FileMode.Append,FileAccess.Write);
				}
				else
				{
					fs=new FileStream(fn,FileMode.Create,FileAccess.ReadWrite);
				}
			}
			fs.Write(buf,0,len);
			if(fs != null)
			{
				fs.Close();
			}
			return 0;
		}
		public byte [][] SaveTmp(string co,string table,string skey,int no,byte []mbuf,ArrayList addar,int minpos,int maincount)
		{
			DocBlock doc=new DocBlock(0);
			doc.buf=mbuf;
			doc.no=no;
			doc.m_addar=addar;
			CheckMainPath(m_maindn+@"\"+co+"\\"+table);
			CheckMainPath(m_maindn+@"\"+co+"\\"+table+@"\key"+skey);
			doc.SaveTmp(m_maindn+@"\"+co+"\\"+table,skey,minpos,maincount); // to tmp
			return doc.maxbuf;
		}
		/// <summary>
		/// Renames tmp-&lt;bno&gt;-&lt;bno1&gt;.dat to dat-&lt;newno&gt;.dat and returns its whole
		/// content, or null if the tmp file is absent. File.Move throws if the target already
		/// exists.
		/// </summary>
		public byte [] GetTmpData(string co,string table,string skey,int bno,int bno1,int newno)
		{
			byte [] buf=null;
			string fn=CheckMainPath(m_maindn+@"\"+co+"\\"+table+@"\key"+skey+@"\tmp-"+bno+"-"+bno1+@".dat");
			if(File.Exists(fn))
			{
				string fn1 = CheckMainPath(m_maindn+@"\"+co+"\\"+table+@"\key"+skey+@"\dat-"+newno+@".dat");
				File.Move(fn,fn1);
				FileStream fs = new FileStream(fn1,FileMode.Open,FileAccess.Read);
				buf=new byte[fs.Length];
				fs.Read(buf,0,(int)fs.Length);
				fs.Close();
			}
			return buf;
		}
		#endregion

		/// <summary>
		/// True once Init has set a non-empty m_maindn.
		/// </summary>
		public bool IsSubObject()
		{
			if(m_maindn != "")
			{
				return true;
			}
			return false;
		}
	}
	#endregion
}
