/*
 * Writes an in-memory record table back to numbered data files and rebuilds its key indexes and
 * maintenance files. CommitFunc walks the records in blocks of mdiv. It rewrites only the blocks
 * that UpdateDivData reports as changed, then flushes the membase and saves whichever key index
 * store is set. DbData loads one data file into 12-byte slot records plus a text stream. Other
 * helpers create table folders, rebuild membase.dat from the data files, and turn code files into
 * a built class library.
 */
using System;
using System.Collections;
using System.Xml;
using System.IO;
using System.Text;
using System.Threading;

namespace EvsaVik
{
	public partial class GXdb
	{
		/// <summary>
		/// Holds the byte range (pos to epos) of one key entry and, when loaded, its bytes in buf.
		/// </summary>
		public class KyRec
		{
			public int pos;
			public int epos;
			public byte[] buf;
			public int hostid = -1;

			/// <summary>
			/// Each new record takes the next host number from gxdb.m_hostsid in turn, wrapping to
			/// 0. With 3 hosts and m_hostsid at 2, hostid becomes 2 and the counter goes from 3
			/// back to 0.
			/// </summary>
			public KyRec(int lpos,int lepos, byte[] lbuf,GXdb gxdb)
			{
				pos = lpos;
				epos = lepos;
				buf = lbuf;
				hostid = gxdb.m_hostsid;
				gxdb.m_hostsid++;
				if (gxdb.m_hostsid >= gxdb.m_hosts.Count)
					gxdb.m_hostsid = 0;
				return;
			}

		}

		/// <summary>
		/// Loader for one data file. Each m_membase slot is 12 bytes: id at offset 0, update flag
		/// at 4, and the start of its text line in m_txts at 8, or -1 when there is no text.
		/// </summary>
		public class DbData
		{
			public string dn = "";
			public string co = "";
			public string table = "";
			public int id = -1;
			public int no = -1;
			public int nextid;
			public GXdb gdb;
			public int updcnt;
			public Encoding enc;
			public MemoryStream m_txts;
			public ArrayList m_membase;

			public Thread th;
			public int m_type;
			public DbData(int type)
			{
				m_txts = new MemoryStream();
				m_membase = new ArrayList();
				m_type = type;
				return;
			}

			/// <summary>
			/// Slots are indexed by pos modulo gdb.mdiv, so ids from one data file fold onto slot
			/// numbers 0..mdiv-1. A pos at or past the current slot count adds one new slot at the
			/// end.
			/// </summary>
			public void SetDataToArrayById(int pos,MemInfo mi)
			{
				if (mi.upd > 0)
					updcnt++;
				pos = pos % gdb.mdiv;
				byte[] bb = null;
				if (pos < m_membase.Count)
				{
					bb = (byte[])m_membase[pos];
					if (mi.txt != "")
					{
						int len = -1;
						int offs = ByteFunc.SubInt(bb,8);
						// An offset of -1 means the slot has no text yet, so the line is simply
						// appended to the end of the stream.
						if (offs == -1)
						{
							offs = (int)m_txts.Seek(0,SeekOrigin.End);
							byte[] buf = enc.GetBytes(mi.txt + "\r\n");
							m_txts.Write(buf,0,buf.Length);
							ByteFunc.SetInt(mi.id,bb,0);
							ByteFunc.SetInt(mi.upd,bb,4);
							ByteFunc.SetInt(offs,bb,8);
						}
						else
						{
							byte[] pb = null;
							// Rebuilds the stream as prefix + new line + tail. The prefix is the
							// bytes before offs. The tail starts at the position gdb.GetNextBrPos
							// returns for offs.
							if (offs > 0)
							{
								pb = new byte[offs];
								m_txts.Seek(0,SeekOrigin.Begin);
								m_txts.Read(pb,0,offs);
							}
							byte[] fb = null;
							int fbpos = gdb.GetNextBrPos(offs);
							if (fbpos > -1)
							{
								len = fbpos - offs;
								fb = new byte[m_txts.Length - fbpos];
								m_txts.Seek(fbpos,SeekOrigin.Begin);
								m_txts.Read(fb,0,(int)(m_txts.Length-fbpos));
							}
							m_txts.Close();
							m_txts = new MemoryStream();
							if (pb != null)
								m_txts.Write(pb,0,pb.Length);
							byte[] buf = enc.GetBytes(mi.txt + "\r\n");
							m_txts.Write(buf,0,buf.Length);
							if (fb != null)
								m_txts.Write(fb,0,fb.Length);
							ByteFunc.SetInt(mi.id,bb,0);
							ByteFunc.SetInt(mi.upd,bb,4);
							ByteFunc.SetInt(offs,bb,8);
							// When the replaced line changes size, later offsets must shift. An
							// old 10-byte line replaced by a 14-byte one passes +4 to
							// UpdatePosMemBase.
							if ((len > -1)&&(len != buf.Length))
							{
								gdb.UpdatePosMemBase(offs,buf.Length - len);
							}
						}
					}
					else
					{
						ByteFunc.SetInt(mi.upd,bb,4);
						ByteFunc.SetInt(-1,bb,8);
					}
					m_membase[pos] = bb;
				}
				else
				{
					bb = new byte[12];
					ByteFunc.SetInt(mi.id,bb,0);
					ByteFunc.SetInt(mi.upd,bb,4);
					if (mi.txt != "")
					{
						int offs = (int)m_txts.Seek(0,SeekOrigin.End);
						byte[] buf = enc.GetBytes(mi.txt + "\r\n");
						m_txts.Write(buf,0,buf.Length);
						ByteFunc.SetInt(offs,bb,8);
					}
					else
					{
						ByteFunc.SetInt(-1,bb,8);
					}
					m_membase.Add(bb);
				}
				return;
			}

			/// <summary>
			/// Reads dn\co\table\data{id}.xml line by line. A line with an id is stored under that
			/// id and sets nextid to id+1. A line without an id is stored under its line count.
			/// </summary>
			public void ReadDataById()
			{
				string fname = dn + "\\" + co + "\\" + table + "\\" + "data" + id + ".xml";
				if (!File.Exists(fname))
					return;
				StreamReader sr;
				string s;
				int cnt;
				sr = new StreamReader(fname,enc);
				cnt = 0;
				s = sr.ReadLine();
				while (s != null)
				{
					MemInfo mi = new MemInfo();
					mi.id = gdb.GetIdFromXml(s);
					if (mi.id > -1)
					{
						nextid = mi.id + 1;
						SetDataToArrayById(mi.id,mi);
					}
					else
						SetDataToArrayById(cnt,mi);
					cnt++;
					s = sr.ReadLine();
				}
				sr.Close();
			}

			/// <summary>
			/// Runs ReadDataById on a new thread. The thread is kept in th so a caller can wait for
			/// it before reading m_membase.
			/// </summary>
			public void StartReadData()
			{
				th = new Thread(new ThreadStart(this.ReadDataById));
				th.Start();
			}
		}

		/// <summary>
		/// m is the first record index of a block. The file number is m/mdiv, so with mdiv 1000 and
		/// m 2000 the method writes data2.xml for records 2000..2999, capped at cnt.
		/// </summary>
		public void WriteMDivFile(int m,int cnt)
		{
			int i;

			if (m_binary == 0)
			{
				string fname = m_dn + "\\" + m_co + "\\" + m_table + "\\" + "data" + m/mdiv + ".xml";
				// Lines already in the file are kept by position so that unchanged records (upd 0)
				// can be copied back as they were.
				string[] txts = new string[mdiv];
				for (i=0;i<mdiv;i++)
					txts[i] = null;
				if (File.Exists(fname))
				{
					StreamReader sr;
					string s;
					sr = new StreamReader(fname,enc);
					i = 0;
					s = sr.ReadLine();
					while (s != null)
					{
						txts[i] = s;
						i++;
						s = sr.ReadLine();
					}
					sr.Close();
				}
				StreamWriter sw;
				sw = new StreamWriter(fname,false,enc);
				for (i=m;i<cnt && i<m+mdiv;i++)
				{
					MemInfo mi = (MemInfo)GetDataToArray(1,i);

					// upd 1 writes the new text, upd 2 writes a deletion marker with the id, and
					// any other value copies the old line. Each record is then reset to upd 0 with
					// empty text.
					if (mi.upd == 1)
						sw.Write(mi.txt + "\r\n");
					else if (mi.upd == 2)
					{
						sw.Write("<data id=\"" + mi.id + "\" del=\"1\"></data>\r\n");
					}
					else
					{
						if (txts[i-m] != null)
							sw.Write(txts[i-m] + "\r\n");
					}
					mi.upd = 0;
					mi.txt = "";
					SetDataToArray(1,i,mi);
				}
				sw.Close();
				return;
			}

			// Binary mode stores each record as a 2-byte length followed by that many bytes. A
			// deleted record is written as length 0.
			string bfname = m_dn + "\\" + m_co + "\\" + m_table + "\\" + "data" + m/mdiv + ".bdt";
			FileStream fs = null;
			byte[][] txt2s = new byte[mdiv][];
			byte[] buf2 = new byte[2];
			for (i=0;i<mdiv;i++)
				txt2s[i] = null;
			if (File.Exists(bfname))
			{
				int p,len;
				fs = new FileStream(bfname,FileMode.Open,FileAccess.Read);
				p = 0;
				i = 0;
				// Loads every existing record into txt2s by position. The file is then deleted and
				// recreated below.
				while (p < fs.Length)
				{
					fs.Read(buf2,0,2);
					p += 2;
					len = ByteFunc.SubShort(buf2,0);
					txt2s[i] = new byte[len];
					fs.Read(txt2s[i],0,len);
					p += len;
					i++;
				}
				fs.Close();
				File.Delete(bfname);
			}

			fs = new FileStream(bfname,FileMode.Create,FileAccess.ReadWrite);
			for (i=m;i<cnt && i<m+mdiv;i++)
			{
				BinaryInfo mi = (BinaryInfo)GetDataToArray(1,i);

				if (mi.upd == 1)
				{
					byte[] buf = WriteLineData(mi.dat);
					ByteFunc.SetShort(buf.Length,buf2,0);
					fs.Write(buf2,0,2);
					fs.Write(buf,0,buf.Length);
				}
				else if (mi.upd == 2)
				{
					ByteFunc.SetShort(0,buf2,0);
					fs.Write(buf2,0,2);
				}
				else
				{
					if (txt2s[i-m] != null)
					{
						ByteFunc.SetShort(txt2s[i-m].Length,buf2,0);
						fs.Write(buf2,0,2);
						fs.Write(txt2s[i-m],0,txt2s[i-m].Length);
					}
				}
				mi.upd = 0;
				mi.dat = null;
				SetDataToArray(1,i,mi);
			}
			fs.Close();
		}

		/// <summary>
		/// Writes every key entry to a "$$$" temp file and then puts it in place of the key file.
		/// Entries not in memory are read by GetChildData from the old key file, so that file must
		/// stay unchanged until the loop ends.
		/// </summary>
		public void MakeKeyIndex(HTable ht,string tag)
		{
			string fn = m_dn + "\\" + m_co + "\\" + m_table + "\\" + "key" + tag.Replace('/','-') + ".xml";
			string fn2 = m_dn + "\\" + m_co + "\\" + m_table + "\\" + "key" + tag.Replace('/','-') + "$$$.xml";
			FileStream sw = new FileStream(fn2,FileMode.Create,FileAccess.ReadWrite);
			for (int i=0;i<ht.hsidx.Count;i++)
			{
				HTable.HTableObj hx = (HTable.HTableObj)ht.hsidx[i];
				KyRec kr = (KyRec)hx.objs[0];
				if (kr.buf == null)
				{
					byte[] buf = GetChildData(fn,ht,i);
					// Each entry's pos/epos are reset to its place in the new file. Buffers of 30
					// and 50 bytes become 0..30 and 30..80.
					kr.pos = (int)sw.Seek(0,SeekOrigin.Current);
					kr.epos = kr.pos + buf.Length;
					sw.Write(buf,0,buf.Length);
				}
				else
				{
					kr.pos = (int)sw.Seek(0,SeekOrigin.Current);
					kr.epos = kr.pos + kr.buf.Length;
					sw.Write(kr.buf,0,kr.buf.Length);
				}
			}
			sw.Close();

			if (File.Exists(fn))
			{
				File.Delete(fn);
			}
			File.Move(fn2,fn);
		}

		/// <summary>
		/// Writes buf in 1000-byte pieces. For 2500 bytes, d is 3 and the pieces are 1000, 1000 and
		/// 500. For exactly 2000 bytes the third piece has 0 bytes.
		/// </summary>
		public void divWrite(MemoryStream fs,byte[] buf)
		{
			int d, i;
			d = buf.Length / 1000 + 1;
			for (i=0;i<d;i++)
			{
				if (i == d-1)
					fs.Write(buf,i*1000,buf.Length % 1000);
				else
					fs.Write(buf,i*1000,1000);
			}
		}

		/// <summary>
		/// Joins the bytes of every in-memory key entry, skipping those with no buffer. It then
		/// wraps each trimmed line in &lt;code&gt;…&lt;/code&gt;.
		/// </summary>
		public string GetKeyIndex(HTable ht,string tag)
		{
			MemoryStream fm = new MemoryStream();
			for (int i=0;i<ht.hsidx.Count;i++)
			{
				HTable.HTableObj hx = (HTable.HTableObj)ht.hsidx[i];
				KyRec kr = (KyRec)hx.objs[0];
				if (kr.buf != null)
				{
					// Grows the stream's capacity to exactly the length needed before writing the
					// next buffer.
					if ((long)fm.Capacity < fm.Length + kr.buf.Length)
						fm.Capacity = (int)(fm.Length + kr.buf.Length);
					fm.Write(kr.buf,0,kr.buf.Length);
				}
			}
			fm.Flush();
			LineFile lf = new LineFile();
			WsString ws = new WsString();
			lf.Open(fm.GetBuffer(),enc);
			string s = "";
			s = lf.ReadLine();
			while (s != null)
			{
				s = s.Trim();
				ws.Write("<code>" + s + "</code>\r\n");
				s = lf.ReadLine();
			}
			string ret = ws.GetString();
			fm.Close();
			return ret;
		}

		/// <summary>
		/// The text stream and updcnt are reset only at the end. A failure partway leaves pending
		/// text in place.
		/// </summary>
		public void CommitFunc(Hashtable sht)
		{
			m_txts.Flush();
			//ドキュメントデータ
			for (int i=0;i<MemBaseCount(1);)
			{

				// UpdateDivData returns 1 when the block of mdiv records starting at i has
				// changes, and only those blocks are rewritten.
				int fflg = UpdateDivData(m_infos,i,MemBaseCount(1));
				if (fflg == 1)
				{
					WriteMDivFile(i,MemBaseCount(1));
				}

				i += mdiv;
			}
			FlushMemBase();

			// m_mkey is a comma-separated list of keys with one index per entry. The first
			// non-null store among m_keyindex, m_hkey and m_keydoc is the one saved.
			if (m_mkey != "")
			{
				//キー
				string[] keys = m_mkey.Split(',');
				//検索エンジン
				if (m_keyindex != null)
				{

					for (int n=0;n<keys.Length;n++)
					{
						if (m_keyindex[n].m_gdb != null)
						{
							// An index backed by its own m_gdb is closed through EndTohCd instead
							// of being saved here.
							m_keyindex[n].m_gdb.EndTohCd();
						}
						else
						{
							m_keyindex[n].Save();
						}
					}

				}
				else if (m_hkey != null)
				{

					for (int n=0;n<keys.Length;n++)
					{
						// Only the part of the key before ':' names the key file.
						string[] ktags = keys[n].Split(':');
						MakeKeyIndex(m_hkey[n],ktags[0]);
					}

				}
				else if (m_keydoc != null)
				{

					for (int n=0;n<keys.Length;n++)
					{
						if (m_keydoc[n].m_gdb != null)
						{
							m_keydoc[n].m_gdb.EndTohCd();
						}
						else
						{
							// The main record count is stored before saving so that the document
							// index is saved with the current table size.
							m_keydoc[n].m_maincount = GetCount();
							m_keydoc[n].Save(sht);
						}
					}

				}
			}

			m_txts.Close();
			updcnt = 0;
			m_txts = new MemoryStream();
		}

		/// <summary>
		/// Runs CommitFunc under lock 2. The finally block releases the lock even when the commit
		/// throws.
		/// </summary>
		public void Commit(Hashtable sht)
		{
			MemLock(2);
			try
			{
				CommitFunc(sht);
			}
			finally
			{
				MemUnLock(2);
			}
		}

		/// <summary>
		/// Builds one line per document index with its table, key, find setting and test/find
		/// counters. It returns an empty string when m_keydoc is null.
		/// </summary>
		public string Report()
		{
			string ret = "";
			if (m_keydoc != null)
			{
				for (int i=0;i<m_keydoc.Length;i++)
				{
					ret += m_keydoc[i].m_table + ":" + m_keydoc[i].m_skey + ":" + m_keydoc[i].m_ffind + 
						" same=" + m_keydoc[i].test_same_cnt + " last=" + m_keydoc[i].test_last_cnt +
						" /" + m_keydoc[i].test_total_cnt +
						" (" + m_keydoc[i].find_first_cnt + ":" + m_keydoc[i].find_old_cnt + "/" + m_keydoc[i].find_total_cnt + ")\r\n";
				}
			}
			return ret;
		}

		/// <summary>
		/// Creates the company folder if needed, then the table folder with a ctrl.xml whose nextid
		/// is 0. It returns 0 when created, -1 when the table folder exists, and -2 when creating
		/// it fails.
		/// </summary>
		public int AddTable(string co,string fname,string tag)
		{
			int ret = 0;
			string dd = m_dn + "\\" + co;
			if (!Directory.Exists(dd))
			{
				Directory.CreateDirectory(dd);
			}

			dd = dd + "\\" + fname;
			if (!Directory.Exists(dd))
			{
				try
				{
					Directory.CreateDirectory(dd);

					string ifname = dd + "\\ctrl.xml";

					XmlDocument bdoc = new XmlDocument();
					bdoc.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><top><sys><nextid>0</nextid></sys></top>");
					bdoc.Save(ifname);
				}
				catch
				{
					ret = -2;
				}
			}
			else
			{
				ret = -1;
			}

			return ret;
		}

		/// <summary>
		/// Replaces the text between "namespace " and the next CRLF. "namespace Foo\r\n{" with
		/// nspace "ClassDB" becomes "namespace ClassDB\r\n{".
		/// </summary>
		public string XChangeNameSpace(string nai,string nspace)
		{
			int pos = nai.IndexOf("namespace ");
			int epos = nai.IndexOf("\r\n",pos);
			string n1 = nai.Substring(0,pos);
			string n2 = nai.Substring(epos);
			return n1 + "namespace " + nspace + n2;
		}

		/// <summary>
		/// Moves the source into namespace ClassDB and writes it to ddn\ClassDB\fname. It always
		/// returns an empty string.
		/// </summary>
		public string AddClass(string ddn,string co,string fname,string nai)
		{
			nai = XChangeNameSpace(nai,"ClassDB");
			string dd = ddn + "\\" + "ClassDB";
			if (!Directory.Exists(dd))
			{
				Directory.CreateDirectory(dd);
			}

			StringUtil su = new StringUtil();
			su.WriteFileString(ddn + "\\" + "ClassDB" + "\\" + fname ,nai);
	
			return "";
		}

		/// <summary>
		/// Adds a Compile Include line for sfn just before the first "    &lt;Compile" line of the
		/// project file, then writes the file back.
		/// </summary>
		public void InsertProject(string fname,string sfn)
		{
			StringUtil su = new StringUtil();
			string nai = su.ReadFileString(fname);
			int pos = nai.IndexOf("    <Compile");
			string n1 = nai.Substring(0,pos);
			string n2 = nai.Substring(pos);
			nai = n1 + "    <Compile Include=\"" + sfn + "\" />\r\n" + n2;
			su.WriteFileString(fname ,nai);
		}

		/// <summary>
		/// Returns true when rr is listed in m_ref.
		/// </summary>
		public bool ExistRef(string rr)
		{
			for (int i=0;i<m_ref.Length;i++)
			{
				if (m_ref[i] == rr)
					return true;
			}
			return false;
		}

		/// <summary>
		/// For each line beginning "using ", takes the text between "using " and the last
		/// character. "using System.Xml;" gives "System.Xml". If that name is not in m_ref, it adds
		/// a Reference before the first "  &lt;/ItemGroup&gt;" line.
		/// </summary>
		public void InsertReference(string fname,string sfn)
		{
			StreamReader sr = new StreamReader(sfn);
			string line = "";
			line = sr.ReadLine();
			while (line != null)
			{
				if (line.IndexOf("using ") == 0)
				{
					string s = line.Substring(6,line.Length-7);
					if (!ExistRef(s))
					{
						{
							StringUtil su = new StringUtil();
							string nai = su.ReadFileString(fname);
							int pos = nai.IndexOf("  </ItemGroup>");
							string n1 = nai.Substring(0,pos);
							string n2 = nai.Substring(pos);
							nai = n1 + "    <Reference Include=\"" + s + "\" />\r\n" + n2;
							su.WriteFileString(fname ,nai);
						}
					}
				}
				else
					line = null;
				line = sr.ReadLine();
			}
			sr.Close();
		}

		/// <summary>
		/// Copies the csbase template for co into cswork, adds each code file to the project with
		/// its references, rebuilds the solution in Release mode with MSBuild, and captures its
		/// output. If the DLL was produced, its bytes are read into m_rb. The work folder is
		/// deleted last.
		/// </summary>
		public OutDllInfo MakeDll(string ddn,string co,string[] codes)
		{
			OutDllInfo odi = new OutDllInfo();

			DirUtil du = new DirUtil();
			du.DirectoryCopy(ddn + "\\" + "csbase" + "\\" + co ,ddn + "\\" + "cswork" + "\\" + co);

			for (int i=0;i<codes.Length;i++)
			{
				System.IO.File.Copy(ddn + "\\" + co + "\\" + codes[i],
					ddn + "\\" + "cswork" + "\\" + co + "\\" + co + "\\" + codes[i]);
				InsertProject(ddn + "\\" + "cswork" + "\\" + co + "\\" + co + "\\" + co + ".csproj" ,codes[i]);
				InsertReference(ddn + "\\" + "cswork" + "\\" + co + "\\" + co + "\\" + co + ".csproj" ,
					ddn + "\\" + co + "\\" + codes[i]);
			}

			ProcUtil pu = new ProcUtil();
			string slnpath = (ddn + "\\" + "cswork" + "\\" + co + "\\" + co + ".sln").Replace("\"","");
			// The flags make the call wait for the build and collect its standard output in
			// pu.m_stdout.
			pu.ExeProcess("C:\\WINDOWS\\Microsoft.NET\\Framework\\v2.0.50727\\MSBuild.exe",
				"\"" + slnpath + "\" /t:Rebuild /p:Configuration=Release",
				pu.PWAIT | pu.PSOUT);

			odi.m_stdout = pu.m_stdout;

			if (File.Exists(ddn + "\\" + "cswork" + "\\" + co + "\\" + co + "\\" + "bin" + "\\" + "Release" + "\\" + co + ".dll"))
			{
				FileStream fs;
				fs = new FileStream(ddn + "\\" + "cswork" + "\\" + co + "\\" + co + "\\" + "bin" + "\\" + "Release" + "\\" + co + ".dll" ,FileMode.Open);
				odi.m_rb = new byte[fs.Length];
				fs.Read(odi.m_rb,0,(int)fs.Length);
				fs.Close();
			}
			
			du.DirectoryDelete(ddn + "\\" + "cswork" + "\\" + co);

			return odi;
		}

		/// <summary>
		/// Under lock 2, re-reads every record and passes the values at paths to UpdateKeyFunc.
		/// Text records are parsed from their XML, and binary records are read through the binary
		/// overload. st carries position state between these calls by reference.
		/// </summary>
		public int ReUpdateKey(string[][] paths,Hashtable sht)
		{
			MemLock(2);
			OpenTFileBase();

			int st = -1;
			for (int i=0;i<MemBaseCount(0);i++)
			{
				string[] doc = null;
				MemInfo mi = null;
				BinaryInfo bi = null;
				if (m_binary == 0)
				{
					mi = (MemInfo)GetDataToArray(0,i);
					string nai = GetOuterXml(mi,i,ref st);
					if (nai != "")
					{
						doc = GetDataByXml(mi,nai,paths);
					}
				}
				else
				{
					bi = (BinaryInfo)GetDataToArray(0,i);
					doc = GetOuterXml(bi,i,paths,ref st);
				}
				if (doc != null)
				{
					UpdateKeyFunc(paths,doc,sht,ref st,1);
				}
			}

			MemUnLock(2);
			return 0;
		}

		/// <summary>
		/// This resets nextid to 0 and lowers every id by one in data0 to data999, stopping at the
		/// first missing file. For example, id="5" becomes id="4". Empty lines (deleted records)
		/// stay.
		/// </summary>
		public void MenteData()
		{
			string fname = m_dn + "\\" + m_co + "\\" + m_table + "\\ctrl.xml";
			XmlDocument doc;
			XmlNode nd;
			doc = new XmlDocument();
			doc.Load(fname);
			nd = doc.SelectSingleNode("/top/sys/nextid");
			if (nd != null)
				nd.InnerText = "0";
			doc.Save(fname);

			// The loop ends at the first missing data file by setting lp to 1000.
			for (int lp=0;lp<1000;lp++)
			{
				fname = m_dn + "\\" + m_co + "\\" + m_table + "\\" + "data" + lp + ".xml";
				if (File.Exists(fname))
				{
					LineFile lf;
					WsString ws;
					lf = new LineFile();
					ws = new WsString();
					if (lf.Open(fname,enc))
					{
						string line;
						line = lf.ReadLine();
						while (line != null)
						{
							//id="～"を取り出す
							int pos = line.IndexOf("id=\"");
							if (pos > -1)
							{
								// Searching from pos+5 skips at least one character after the
								// opening quote before looking for the closing one.
								int epos = line.IndexOf('"',pos+5);
								string num = line.Substring(pos+4,epos-pos-4);
								int nnum = Convert.ToInt32(num) - 1;
								line = line.Substring(0,pos+4) + nnum + line.Substring(epos);
							}
							ws.Write(line + "\r\n");
							line = lf.ReadLine();
						}
						lf.Close();
					}
					string ands = ws.GetString();
					string fname2 = m_dn + "\\" + m_co + "\\" + m_table + "\\" + "data" + lp + "$$$.xml";
					// The old file is kept under a "$$$" name, and the renumbered text is written
					// under the original name.
					File.Move(fname,fname2);
					StringUtil su = new StringUtil();
					su.WriteFileString(fname,ands);
				}
				else
				{
					lp = 1000;
				}
			}
		}

		/// <summary>
		/// Appends one 12-byte membase record: id, update flag and a text offset of -1.
		/// </summary>
		public int AddMembase(FileStream fs,int id,MemInfo mi)
		{
			if (mi.upd > 0)
				updcnt++;
			byte[] buf = new byte[12];
			ByteFunc.SetInt(mi.id,buf,0);
			ByteFunc.SetInt(mi.upd,buf,4);
			ByteFunc.SetInt(-1,buf,8);
			fs.Write(buf,0,12);
			return 0;
		}

		/// <summary>
		/// Reads data0.xml, data1.xml and so on until a file is missing, from tdn or, when tdn is
		/// null, from the table folder. It writes one record per line and returns the last id read.
		/// It returns -1 as soon as a line has no id.
		/// </summary>
		public int MakeMembase(FileStream fs,string tdn)
		{
			string fname;
			int max = 0;
			int end = 0;
			int no = 0;
			while (end == 0)
			{
				fname = "";
				if (tdn == null)
					fname = m_dn + "\\" + m_co + "\\" + m_table + "\\" + "data" + no + ".xml";
				else
					fname = tdn + "\\" + "data" + no + ".xml";
				if (File.Exists(fname))
				{
					StreamReader sr;
					string s;
					sr = new StreamReader(fname,enc);
					s = sr.ReadLine();
					while (s != null)
					{
						MemInfo mi = new MemInfo();
						mi.id = GetIdFromXml(s);
						if (mi.id > -1)
						{
							AddMembase(fs,mi.id,mi);
						}
						else
						{
							sr.Close();
							return -1;
						}
						max = mi.id;
						s = sr.ReadLine();
					}
					sr.Close();
				}
				else
					end = 1;
				no++;
			}
			return max;
		}

		/// <summary>
		/// Recreates fname as an empty file and fills it from the data files in tdn only if that
		/// folder exists.
		/// </summary>
		public int UpdateMemBase(string tdn,string fname)
		{
			FileStream fs = new FileStream(fname,FileMode.Create,FileAccess.ReadWrite);
			if (Directory.Exists(tdn))
				MakeMembase(fs,tdn);
			fs.Close();
			return 0;
		}

		/// <summary>
		/// Rebuilds membase.dat. With nolock 0 it holds lock 2 and releases it on every return
		/// path. The open m_tfilebase is closed first. It returns 0 on success, -1 when the file
		/// cannot be created, and -4 when reading or writing fails.
		/// </summary>
		public int MenteMemBase(int nolock,string tdn)
		{
			if (nolock == 0)
				MemLock(2);
			try
			{
				if (m_tfilebase != null)
				{
					m_tfilebase.Close();
					m_tfilebase = null;
				}
			}
			catch
			{
			}
			FileStream fs = null;
			string fname = "";
			try
			{
				if (tdn != null)
					fname = tdn + "\\" + "membase.dat";
				else
					fname = m_dn + "\\" + m_co + "\\" + m_table     + "\\" + "membase.dat";
				if (File.Exists(fname))
					File.Delete(fname);
				fs = new FileStream(fname,FileMode.Create,FileAccess.ReadWrite);
			}
			catch
			{
				if (nolock == 0)
					MemUnLock(2);
				return -1;
			}

			try
			{
				updcnt = 0;
				string dn;
				if (tdn != null)
					dn = tdn;
				else
					dn = m_dn + "\\" + m_co + "\\" + m_table;
				if (Directory.Exists(dn))
				{
					fname = dn + "\\" + "ctrl.xml";
					if (File.Exists(fname))
					{
						XmlDocument doc;
						XmlNode nd;
						doc = new XmlDocument();
						doc.Load(fname);
						nd = doc.SelectSingleNode("/top/sys/nextid");
						// Records are rebuilt only when ctrl.xml gives a nextid other than -1.
						// Otherwise membase.dat is left empty.
						nextid = CnvInt(nd,-1);
						if (nextid != -1)
							MakeMembase(fs,tdn);
					}
				}
				fs.Close();
			}
			catch
			{
				if (nolock == 0)
					MemUnLock(2);
				return -4;
			}

			if (nolock == 0)
				MemUnLock(2);
			return 0;
		}

		/// <summary>
		/// Only for a key of type 5, lists each search history entry: a blank line, a label line
		/// with the searched text, then the stored history text.
		/// </summary>
		public string GetKensakuHistory(string key)
		{
			string ret = "";
			KeyIndex ki = GetKeyIndex(key);
			if (ki.m_keytype == 5)
			{
				for (int i=0;i<ki.m_gdb.m_history.Count;i++)
				{
					gProDB.KensakuHistoryInfo kh = (gProDB.KensakuHistoryInfo)ki.m_gdb.m_history[i];
					ret += "\r\n";
					ret += "検索文字：" + kh.m_moji + "\r\n";
					ret += kh.m_hist;
				}
			}
			return ret;
		}

		/// <summary>
		/// Returns -1 for every key.
		/// </summary>
		public int DeleteTempFiles(string key)
		{
			int ret = -1;
			KeyIndex ki = GetKeyIndex(key);
			if (ki.m_keytype == 5)
			{
			}
			return ret;
		}

		/// <summary>
		/// Returns -1 for every key.
		/// </summary>
		public int RestoreTempFiles(string key)
		{
			int ret = -1;
			KeyIndex ki = GetKeyIndex(key);
			if (ki.m_keytype == 5)
			{
			}
			return ret;
		}

		public partial class NGram
		{
			public char[] m_ss;
			public string word;
			public int pos = -1;
			public int stno;
			public int NUM = 2;

			public NGram()
			{
			}

			/// <summary>
			/// Starts reading nai from position 0.
			/// </summary>
			public bool Open(string nai)
			{
				pos = 0;
				m_ss = nai.ToCharArray();
				return true;
			}

			/// <summary>
			/// Returns 0 for separators (spaces, full-width space, commas, brackets, CR/LF), 1 for
			/// the full-width full stop, and -1 for any other character.
			/// </summary>
			public int IsNGramWord(char cc)
			{
				if (" 　、，・【】「」｛｝{}（）()\r\n".IndexOf(cc) > -1)
					return 0;
				if ("。".IndexOf(cc) > -1)
					return 1;
				return -1;
			}

			/// <summary>
			/// Returns the index just after the next '&gt;' from cpos, or -1 if there is none. For
			/// "&lt;a&gt;x" and cpos 0 the result is 3.
			/// </summary>
			public int NextTxt(int cpos)
			{
				int i;
				int ncnt = 0;
				for (i=cpos;i<m_ss.Length;i++)
				{
					ncnt++;
					if (m_ss[i] == '>')
					{
						return i+1;
					}
				}
				return -1;
			}
		}
	}
}
