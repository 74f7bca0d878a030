/*
 * Groups several independent helpers. DvdListInfo and DvdListRec load a list of disc records from
 * an XML file and write the same element shape back through ToString. zenvatroAppInfo reads or
 * seeds an AppInfo.xml file and checks its stored hk value against a letter code derived from
 * code, sn and limit, with an optional date limit. PatDoc gives one Seek/Read/Length interface
 * over two document layouts: three separate files, or one combined file with a header. NumNN
 * counts upward in base 36 with zero padding.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Collections;

namespace EvsaVik
{
	/// <summary>
	/// Keeps disc records in Dvds. LoadList and ReLoadList fill it from an XML file and ToString
	/// serializes it in the same shape. Loading and lookups lock on the Dvds list itself.
	/// </summary>
	public class DvdListInfo
	{
		/// <summary>
		/// Read from /top/Next. It keeps its previous value when that node is absent.
		/// </summary>
		public int Next = 0;
		public ArrayList Dvds = new ArrayList();
		/// <summary>
		/// Remembered by LoadList so that ReLoadList can re-read the same file without a path.
		/// </summary>
		public string FileName = "";

		public DvdListInfo()
		{
		}

		/// <summary>
		/// Each absent child tag falls back to its default: -1 for No, Pver and Data, and empty
		/// text for the rest. A node with no recognised children therefore still adds a record
		/// whose No is -1.
		/// </summary>
		public void AddDvdList(XmlNode fNode)
		{
			DvdListRec des = new DvdListRec();
			des.No = XmlUtil.GetInnerInt(fNode,"No",-1);
			des.Type = XmlUtil.GetInnerText(fNode,"Type","");
			des.Ver = XmlUtil.GetInnerText(fNode,"Ver","");
			des.HDate = XmlUtil.GetInnerText(fNode,"HDate","");
			des.Ban = XmlUtil.GetInnerText(fNode,"Ban","");
			des.Nen = XmlUtil.GetInnerText(fNode,"Nen","");
			des.NBan = XmlUtil.GetInnerText(fNode,"NBan","");
			des.Dn = XmlUtil.GetInnerText(fNode,"Dn","");
			des.Date = XmlUtil.GetInnerText(fNode,"Date","");
			des.Dirctory = XmlUtil.GetInnerText(fNode,"Dirctory","");
			des.Pver = XmlUtil.GetInnerInt(fNode,"Pver",-1);
			des.Data = XmlUtil.GetInnerInt(fNode,"Data",-1);
			this.Dvds.Add(des);
		}

		/// <summary>
		/// Clears the list before reading, so a missing file leaves Dvds empty rather than stale,
		/// while Next keeps its old value.
		/// </summary>
		public void LoadList(string fname)
		{
			lock(this.Dvds)
			{
				this.FileName = fname;
				this.Dvds.Clear();
				XmlDocument myDocument = new XmlDocument();
				if(File.Exists(fname))
				{
					myDocument.Load(fname);
					XmlNode fNode = myDocument.SelectSingleNode("/top/Next");
					if(fNode != null)
					{
						this.Next = Convert.ToInt32(fNode.InnerText);
					}
					fNode = myDocument.SelectSingleNode("/top/Dvds");
					// Every child of /top/Dvds counts as a record, in document order, and that
					// order is what GetDvdRec searches.
					for(int i=0;i<fNode.ChildNodes.Count;i++)
					{
						this.AddDvdList(fNode.ChildNodes[i]);
					}
				}
			}
		}

		/// <summary>
		/// Same parse as LoadList but uses the stored FileName. Call LoadList first, since FileName
		/// starts empty and File.Exists then leaves the list cleared.
		/// </summary>
		public void ReLoadList()
		{
			lock(this.Dvds)
			{
				this.Dvds.Clear();
				XmlDocument myDocument = new XmlDocument();
				if(File.Exists(this.FileName))
				{
					myDocument.Load(this.FileName);
					XmlNode fNode = myDocument.SelectSingleNode("/top/Next");
					if(fNode != null)
					{
						this.Next = Convert.ToInt32(fNode.InnerText);
					}
					fNode = myDocument.SelectSingleNode("/top/Dvds");
					for(int i=0;i<fNode.ChildNodes.Count;i++)
					{
						this.AddDvdList(fNode.ChildNodes[i]);
					}
				}
			}
		}

		/// <summary>
		/// Linear search that returns the first record whose No matches, so with duplicate numbers
		/// later records are never returned. It returns null when there is no match.
		/// </summary>
		public DvdListRec GetDvdRec(int no)
		{
			lock(this.Dvds)
			{
				for (int i = 0; i < this.Dvds.Count; i++)
				{
					DvdListRec des = (DvdListRec)this.Dvds[i];
					if(des.No == no)
					{
						return des;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Joins Dirctory and Dn with a backslash, as DvdListRec.GetDn does. For example, Dirctory
		/// "D:\disc" and Dn "01" give "D:\disc\01". It returns an empty string when No is not
		/// found.
		/// </summary>
		public string GetDvdDn(int no)
		{
			lock(this.Dvds)
			{
				for (int i = 0; i < this.Dvds.Count; i++)
				{
					DvdListRec des = (DvdListRec)this.Dvds[i];
					if(des.No == no)
					{
						return des.Dirctory+"\\"+des.Dn;
					}
				}
			}
			return "";
		}

		/// <summary>
		/// Produces the document LoadList reads: Next, then each record's Dvd element inside Dvds.
		/// The declaration names Shift_JIS, so text written from this string needs that encoding to
		/// load back consistently.
		/// </summary>
		public override string ToString()
		{
			WsString wss = new WsString();
			wss.Write("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><top>");
			wss.Write("<Next>"+this.Next.ToString()+"</Next>");
			wss.Write("<Dvds>");
			for(int i = 0;i<this.Dvds.Count;i++)
			{
				DvdListRec des = (DvdListRec)this.Dvds[i];
				wss.Write(des.ToString());
			}
			wss.Write("</Dvds></top>");
			string ss = wss.GetString();
			return ss;
		}
	}

	/// <summary>
	/// One disc entry. ToString emits exactly the tag names AddDvdList reads, including the
	/// spelling Dirctory, so renaming a field must change both sides.
	/// </summary>
	public class DvdListRec
	{
		public int No = -1;
		public string Type = "";
		public string Ver = "";
		public string HDate = "";
		public string Ban = "";
		public string Nen = "";
		public string NBan = "";
		public string Dn = "";
		public string Date = "";
		public string Dirctory = "";
		public int Pver = 0;
		public int Data = -1;

		public DvdListRec()
		{
		}

		public string GetDn()
		{
			string dn = this.Dirctory+"\\"+this.Dn;
			return dn;
		}

		/// <summary>
		/// Escapes only &amp;, &lt; and &gt;, which is enough for element text but not for
		/// attribute values. Ampersand is replaced first so the entities added afterwards are not
		/// escaped twice.
		/// </summary>
		private string EscXml(string s)
		{
			if(s == null) return s;
			return s.Replace("&","&amp;").Replace("<","&lt;").Replace(">","&gt;");
		}

		public override string ToString()
		{
			WsString wss = new WsString();
			wss.Write("<Dvd>");
			wss.Write("<No>"+this.No.ToString()+"</No>");
			wss.Write("<Type>"+EscXml(this.Type)+"</Type>");
			wss.Write("<Ver>"+EscXml(this.Ver)+"</Ver>");
			wss.Write("<HDate>"+EscXml(this.HDate)+"</HDate>");
			wss.Write("<Ban>"+EscXml(this.Ban)+"</Ban>");
			wss.Write("<Nen>"+EscXml(this.Nen)+"</Nen>");
			wss.Write("<NBan>"+EscXml(this.NBan)+"</NBan>");
			wss.Write("<Dn>"+EscXml(this.Dn)+"</Dn>");
			wss.Write("<Date>"+EscXml(this.Date)+"</Date>");
			wss.Write("<Dirctory>"+EscXml(this.Dirctory)+"</Dirctory>");
			wss.Write("<Pver>"+this.Pver.ToString()+"</Pver>");
			wss.Write("<Data>"+this.Data.ToString()+"</Data>");
			wss.Write("</Dvd>");
			string ss = wss.GetString();
			return ss;
		}
	}

	/// <summary>
	/// m_result codes: -2 when the file's code is not among the requested codes, -1 when hk does
	/// not match or nothing was decided, 0 when valid with no limit, 1 when valid and within limit,
	/// 2 when valid but the limit has passed.
	/// </summary>
	public class zenvatroAppInfo
	{
		public int m_result = -1;
		public string m_name = "";
		public string m_code = "";
		public string m_sn = "";
		public string m_hk = "";
		public string m_login = "";
		public string m_passwd = "";
		public string m_limit = "";
		public string m_fname = "";
		public string m_dn = "";

		/// <summary>
		/// Uses the ver 0 derivation, GetZenvatroAppCode.
		/// </summary>
		public zenvatroAppInfo(string appcode,string dn)
		{
			this.zenvatroAppInfoFunc(appcode,dn,0);
		}

		public zenvatroAppInfo(string appcode,string dn,int ver)
		{
			this.zenvatroAppInfoFunc(appcode,dn,ver);
		}

		/// <summary>
		/// appcode may hold several comma-separated codes. The file's code must equal one of them
		/// exactly, or m_result becomes -2.
		/// </summary>
		public void zenvatroAppInfoFunc(string appcode,string dn,int ver)
		{
			this.m_dn = dn;
			this.m_fname = dn+"\\AppInfo.xml";
			string scode = appcode;
			string[] appcodes = scode.Split(',');
			try
			{
				XmlDocument myDocument = new XmlDocument();
				// With no file present, a default document is chosen from appcode and saved with
				// sn Init and an empty hk. That empty hk never equals the ten-letter derived code,
				// so a freshly seeded file yields -1.
				if(File.Exists(this.m_fname))
				{
					myDocument.Load(this.m_fname);
				}
				else if(appcode == "MM001")
				{
					myDocument.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><AppInfo><name>zenvatroMail</name><code>MM001</code><sn>Init</sn><hk></hk></AppInfo>");
					myDocument.Save(this.m_fname);
				}
				else if(IsApps(appcodes,"MT001"))
				{
					myDocument.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><AppInfo><name>zenvatroTrans</name><code>MT002</code><sn>Init</sn><hk></hk><limit></limit></AppInfo>");
					myDocument.Save(this.m_fname);
				}
				else if( 
					IsApp(appcode,"EK001")
					||  IsApp(appcode,"EK002")
					||  IsApp(appcode,"EK003")
					)
				{
					myDocument.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><AppInfo><name>Enkakus</name><code>EK002</code><sn>Init</sn><hk></hk><limit></limit></AppInfo>");
					myDocument.Save(this.m_fname);
				}

				XmlNode fNode = myDocument.SelectSingleNode("/AppInfo");
				this.m_name = XmlUtil.GetInnerText(fNode,"name","");
				this.m_code = XmlUtil.GetInnerText(fNode,"code","");
				if(IsApps(appcodes,this.m_code))
				{
					this.m_sn = XmlUtil.GetInnerText(fNode,"sn","");
					this.m_limit = XmlUtil.GetInnerText(fNode,"limit","");
					this.m_hk = XmlUtil.GetInnerText(fNode,"hk","");
					StringUtil su = new StringUtil();
					string ss = "";
					// The derivation input is code and sn, plus limit when limit is non-empty,
					// joined by commas. For example, code X, sn 7 and limit L give "X,7,L".
					// Editing limit in the file without recomputing hk therefore makes the check
					// fail.
					if(this.m_limit == "")
					{
						if (ver == 0)
						{
							ss = GetZenvatroAppCode(this.m_code+","+this.m_sn);
						}
						else
						{
							ss = GetNewAppCode(this.m_code+","+this.m_sn);
						}
					}
					else
					{
						if (ver == 0)
						{
							ss = GetZenvatroAppCode(this.m_code+","+this.m_sn+","+this.m_limit);
						}
						else
						{
							ss = GetNewAppCode(this.m_code+","+this.m_sn+","+this.m_limit);
						}
					}
					if(this.m_hk == ss)
					{
						this.m_result = 0;
						if(this.m_limit != "")
						{
							this.m_result = 1;
							// Dates are compared as strings, so GetDateString(1) and the stored
							// limit must use the same format and field order. A current string
							// that sorts after the limit yields 2.
							string cd = su.GetDateString(1);
							if(cd.CompareTo(this.m_limit) > 0)
							{
								this.m_result = 2;
							}
						}
					}
					else
					{
						this.m_result = -1;
					}
				}
				else
				{
					this.m_result = -2;
				}
			}
			catch
			{}
		}

		/// <summary>
		/// Re-reads the existing file and overwrites only code, sn, hk and limit, leaving name and
		/// any other nodes untouched. The file must already exist, as Load is called on m_fname.
		/// </summary>
		public void Save()
		{
			XmlDocument myDocument = new XmlDocument();
			myDocument.Load(this.m_fname);
			XmlNode myNode = myDocument.SelectSingleNode("/AppInfo");
			XmlUtil.SetInnerText(myNode,"code",this.m_code);
			XmlUtil.SetInnerText(myNode,"sn",this.m_sn);
			XmlUtil.SetInnerText(myNode,"hk",this.m_hk);
			XmlUtil.SetInnerText(myNode,"limit",this.m_limit);
			myDocument.Save(this.m_fname);
		}

		/// <summary>
		/// Only codes 0 and 1 count as valid; an expired limit (2) does not.
		/// </summary>
		public bool IsAppInfo()
		{
			if(this.m_result == 0 || this.m_result == 1)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Exact, case-sensitive match against an already split array. A null array returns false.
		/// </summary>
		public bool IsApps(string[] apps,string app)
		{
			if(apps != null)
			{
				for(int i=0;i<apps.Length;i++)
				{
					if(apps[i] == app)
					{
						return true;
					}
				}
			}
			return false;
		}
		/// <summary>
		/// Splits app on commas itself, so a single code or a list both work.
		/// </summary>
		public bool IsApp(string app,string code)
		{
			string[] appcodes = app.Split(',');
			foreach(string ss in appcodes)
			{
				if(ss == code)
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Used when ver is non-zero. Each slot starts at its index and adds, for every character,
		/// the character value times (slot + 2) divided by 3 with integer division. For "A" (65),
		/// slot 0 becomes 0 + 130/3 = 43, and 43 % 26 = 17 gives R.
		/// </summary>
		private string GetNewAppCode(string ss)
		{
			string rc = "";
			string[] cc = new string[]{
										 "A","B","C","D","E","F","G","H","I","J",
										 "K","L","M","N","O","P","Q","R","S","T",
										 "U","V","W","X","Y","Z"
									 };
			int i,j;
			int[] ia = new int[10];
			for(i=0;i<ia.Length;i++)
			{
				ia[i]=i;
			}
			char[] sc = ss.ToCharArray();
			for(i=0;i<sc.Length;i++)
			{
				for(j=0;j<ia.Length;j++)
				{
					ia[j] += sc[i]*(j+2)/3;
				}
			}
			for(i=0;i<ia.Length;i++)
			{
				rc += cc[ia[i]%cc.Length];
			}
			return rc;
		}
		/// <summary>
		/// Ten slots start at 0..9. Each character adds its value times (slot + 2), and each slot
		/// modulo 26 picks a letter. For "A" (65), slot 0 is 130 % 26 = 0, giving A, and slot 1 is
		/// 1 + 195 = 196, whose remainder 14 gives O.
		/// </summary>
		private string GetZenvatroAppCode(string ss)
		{
			string[] cc = new string[]{
										 "A","B","C","D","E","F","G","H","I","J",
										 "K","L","M","N","O","P","Q","R","S","T",
										 "U","V","W","X","Y","Z"
									 };
			int i,j;
			int[] ia = new int[10];
			for(i=0;i<ia.Length;i++)
			{
				ia[i]=i;
			}
			char[] sc = ss.ToCharArray();
			for(i=0;i<sc.Length;i++)
			{
				for(j=0;j<ia.Length;j++)
				{
					ia[j] += sc[i]*(j+2);
				}
			}
			string rc = "";
			for(i=0;i<ia.Length;i++)
			{
				rc += cc[ia[i]%cc.Length];
			}
			return rc;
		}
	}

	/// <summary>
	/// Section index 0 is text, 1 is image and 2 is position data throughout. m_doctype 0 means
	/// separate files chosen by m_pver: .txt/.img/.pos when it is 0, .xml/.tif/.pos when it is 1.
	/// m_doctype 1 means one .doc file with a 12-byte header of three int lengths followed by the
	/// sections back to back.
	/// </summary>
	public class PatDoc
	{
		public int m_doctype;
		public string m_fname = "";
		public byte[] m_gaiji;
		public byte[] m_gindex;
		public FileStream m_fs;
		public FileStream m_txtfs;
		public FileStream m_imgfs;
		public FileStream m_posfs;
		public int m_headlen;
		public int m_txtlen;
		public int m_imglen;
		public int m_poslen;
		public MemoryStream m_tms;
		public MemoryStream m_ims;
		public MemoryStream m_pms;
		public MemoryStream m_xtms;
		public MemoryStream m_xpms;
		public int m_pver = -1;
		public string m_tdir = "";
		public string m_ks = "";
		public string m_ftitle = "";
		public int m_txtopen = 0;
		public int m_imgopen = 0;
		public int m_posopen = 0;
		public string m_pndocnumber = "";

		public PatDoc()
		{
			this.m_headlen = this.m_txtlen = this.m_imglen = this.m_poslen = 0;
			this.m_txtopen = this.m_imgopen = this.m_posopen = 0;
		}
		/// <summary>
		/// Walks the path segments and stops at the first segment equal to document in any case.
		/// For C:\root\Document\jp\A001 it sets m_tdir to C:\root, m_ks to jp and m_ftitle to A001.
		/// The gaiji tables are reloaded only when that root changes and m_pver is 0.
		/// </summary>
		public void SetTDir(PatReki pr,string fname)
		{
			ByteFile bf = new ByteFile();
			FileInfo fi = new FileInfo(fname);
			string fn = fi.Name;
			string[] fns = fn.Split('.');
			this.m_ftitle = fns[0];
			string sdir = "";
			string[] fss = fname.Split('\\');
			this.m_ks = "";
			for(int j=0;j<fss.Length;j++)
			{
				if(fss[j].ToLower() == "document")
				{
					if(this.m_tdir != sdir)
					{
						if(this.m_pver == 0)
						{
							this.m_gaiji = bf.ReadFile(sdir+"\\GAIJI\\font.32");
							this.m_gindex  = bf.ReadFile(sdir+"\\GAIJI\\GAIINDEX");
						}
						this.m_tdir = sdir;
					}
					this.m_ks = fss[j+1].ToLower();
					if(pr != null)
					{
						this.m_pndocnumber = PatUtil.GetDocumentTitle(pr,this.m_ks,this.m_ftitle);
					}
					return;
				}
				if(sdir != "")
				{
					sdir += "\\";
				}
				sdir += fss[j];
			}
		}

		public bool Open(PatReki pr,string fname)
		{
			return this.Open(pr,fname,-1,"");
		}
		public bool Open(PatReki pr,string fname,string stype)
		{
			return this.Open(pr,fname,-1,stype);
		}
		/// <summary>
		/// With doctype -1 the layout is detected from which file exists, and m_pver must be set
		/// before SetTDir runs because the gaiji loading depends on it. An explicit doctype skips
		/// detection and keeps the previous m_pver. When m_pver is 2, no stream is opened and the
		/// result is false.
		/// </summary>
		public bool Open(PatReki pr,string fname,int doctype,string stype)
		{
			bool bl = false;
			if(doctype == -1)
			{
				if(File.Exists(fname+".doc"))
				{
					doctype = 1;
					this.m_pver = 0;
				}
				else
				{
					doctype = 0;
					if(File.Exists(fname+".txt"))
					{
						this.m_pver = 0;
					}
					else if(File.Exists(fname+".xml"))
					{
						this.m_pver = 1;
					}
					else if(File.Exists(fname+".sgm"))
					{
						this.m_pver = 2;
					}
				}
			}
			this.SetTDir(pr,fname);
			this.m_doctype = doctype;
			if(doctype == 0)
			{
				if(this.m_pver == 0)
				{
					this.m_txtfs = new FileStream(fname+".txt",FileMode.Open,FileAccess.Read);
					this.m_txtlen = (Int32)this.m_txtfs.Length;
					if(File.Exists(fname+".img"))
					{
						this.m_imgfs = new FileStream(fname+".img",FileMode.Open,FileAccess.Read);
						this.m_imglen = (Int32)this.m_imgfs.Length;
					}
					this.m_posfs = new FileStream(fname+".pos",FileMode.Open,FileAccess.Read);
					this.m_poslen = (Int32)this.m_posfs.Length;
					this.m_headlen = 0;
					bl = true;
				}
				else if(this.m_pver == 1)
				{
					this.m_txtfs = new FileStream(fname+".xml",FileMode.Open,FileAccess.Read);
					this.m_txtlen = (Int32)this.m_txtfs.Length;
					if(File.Exists(fname+".tif"))
					{
						this.m_imgfs = new FileStream(fname+".tif",FileMode.Open,FileAccess.Read);
						this.m_imglen = (Int32)this.m_imgfs.Length;
					}
					this.m_posfs = new FileStream(fname+".pos",FileMode.Open,FileAccess.Read);
					this.m_poslen = (Int32)this.m_posfs.Length;
					this.m_headlen = 0;
					bl = true;
				}
			}
			else
			{
				// Header layout: bytes 0-3 hold the text length, 4-7 the image length and 8-11 the
				// position length. The sections follow in that order starting at byte 12.
				this.m_headlen = 12;
				this.m_fs = new FileStream(fname+".doc",FileMode.Open,FileAccess.Read);
				byte[] bb = new byte[this.m_headlen];
				this.m_fs.Read(bb,0,this.m_headlen);
				this.m_txtlen  = ByteFunc.SubInt(bb,0);
				this.m_imglen  = ByteFunc.SubInt(bb,4);
				this.m_poslen  = ByteFunc.SubInt(bb,8);
				bl = true;
			}
			// stype such as "txt,pos" also buffers those sections into memory streams right after
			// opening.
			if(stype != "") { this.GetMemoryStream(stype); }
			return bl;
		}

		/// <summary>
		/// Standalone read that opens and closes its own file, leaving the member streams
		/// untouched. It returns null for the xml or sgm layouts, an unknown type, or a missing
		/// image section.
		/// </summary>
		public MemoryStream OpenMemoryStream(string fname,int type)
		{
			MemoryStream rms = null;
			int doctype = -1;
			if(File.Exists(fname+".doc"))
			{
				doctype = 1;
				this.m_pver = 0;
			}
			else
			{
				doctype = 0;
				if(File.Exists(fname+".txt"))
				{
					this.m_pver = 0;
				}
				else if(File.Exists(fname+".xml"))
				{
					this.m_pver = 1;
				}
				else if(File.Exists(fname+".sgm"))
				{
					this.m_pver = 2;
				}
			}
			this.m_doctype = doctype;
			FileStream fs = null;
			if(doctype == 0)
			{
				if(this.m_pver == 0)
				{
					byte[] bs = null;
					switch(type)
					{
						case 0:
							fs = new FileStream(fname+".TXT",FileMode.Open,FileAccess.Read);
							bs = new byte[fs.Length];
							fs.Read(bs,0,bs.Length);
							fs.Close();
							break;
						case 1:
							if(File.Exists(fname+".IMG"))
							{
								fs = new FileStream(fname+".IMG",FileMode.Open,FileAccess.Read);
								bs = new byte[fs.Length];
								fs.Read(bs,0,bs.Length);
								fs.Close();
							}
							break;
						case 2:
							fs = new FileStream(fname+".POS",FileMode.Open,FileAccess.Read);
							bs = new byte[fs.Length];
							fs.Read(bs,0,bs.Length);
							fs.Close();
							break;
						default:
							break;
					}
					if(bs != null)
					{
						rms = new MemoryStream(bs);
					}
				}
			}
			else
			{
				this.m_headlen = 12;
				fs = new FileStream(fname+".DOC",FileMode.Open,FileAccess.Read);
				byte[] bs = null;
				byte[] bb = new byte[this.m_headlen];
				fs.Read(bb,0,this.m_headlen);
				this.m_txtlen  = ByteFunc.SubInt(bb,0);
				this.m_imglen  = ByteFunc.SubInt(bb,4);
				this.m_poslen  = ByteFunc.SubInt(bb,8);
				switch(type)
				{
					case 0:
						fs.Seek((long)this.m_headlen,SeekOrigin.Begin);
						bs = new byte[this.m_txtlen];
						fs.Read(bs,0,bs.Length);
						break;
					case 1:
						if(this.m_imglen > 0)
						{
							fs.Seek((long)(this.m_headlen+this.m_txtlen),SeekOrigin.Begin);
							bs = new byte[this.m_imglen];
							fs.Read(bs,0,bs.Length);
						}
						break;
					case 2:
						fs.Seek((long)(this.m_headlen+this.m_txtlen+this.m_imglen),SeekOrigin.Begin);
						bs = new byte[this.m_poslen];
						fs.Read(bs,0,bs.Length);
						break;
					default:
						break;
				}
				fs.Close();
				if(bs != null)
				{
					rms = new MemoryStream(bs);
				}
			}
			return rms;
		}

		/// <summary>
		/// Sections are matched by substring, so one call can buffer several of them. Each buffer
		/// holds a whole section, read from the section's start regardless of the current stream
		/// position.
		/// </summary>
		public void GetMemoryStream(string stype)
		{
			byte[] bs = null;
			if(this.m_doctype == 0)
			{
				if(stype.IndexOf("txt") > -1)
				{
					bs = new byte[this.m_txtlen];
					this.m_txtfs.Seek(0,SeekOrigin.Begin);
					this.m_txtfs.Read(bs,0,bs.Length);
					this.m_tms = new MemoryStream(bs);
				}
				if(stype.IndexOf("img") > -1 && this.m_imglen > 0)
				{
					bs = new byte[this.m_imglen];
					this.m_imgfs.Seek(0,SeekOrigin.Begin);
					this.m_imgfs.Read(bs,0,bs.Length);
					this.m_ims = new MemoryStream(bs);
				}
				if(stype.IndexOf("pos") > -1)
				{
					bs = new byte[this.m_poslen];
					this.m_posfs.Seek(0,SeekOrigin.Begin);
					this.m_posfs.Read(bs,0,bs.Length);
					this.m_pms = new MemoryStream(bs);
				}
			}
			else
			{
				if(stype.IndexOf("txt") > -1)
				{
					bs = new byte[this.m_txtlen];
					this.m_fs.Seek((long)this.m_headlen,SeekOrigin.Begin);
					this.m_fs.Read(bs,0,bs.Length);
					this.m_tms = new MemoryStream(bs);
				}
				if(stype.IndexOf("img") > -1)
				{
					bs = new byte[this.m_imglen];
					this.m_fs.Seek((long)(this.m_headlen+this.m_txtlen),SeekOrigin.Begin);
					this.m_fs.Read(bs,0,bs.Length);
					this.m_ims = new MemoryStream(bs);
				}
				if(stype.IndexOf("pos") > -1)
				{
					bs = new byte[this.m_poslen];
					this.m_fs.Seek((long)(this.m_headlen+this.m_txtlen+this.m_imglen),SeekOrigin.Begin);
					this.m_fs.Read(bs,0,bs.Length);
					this.m_pms = new MemoryStream(bs);
				}
			}
		}

		/// <summary>
		/// For the combined file, offsets are made relative to the section start. With text length
		/// 100, image length 50 and type 2, the base is 12 + 100 + 50 = 162, so Seek(10, Begin, 2)
		/// moves to byte 172 and returns 10.
		/// </summary>
		public long Seek(long offset,SeekOrigin origin,int type)
		{
			long retval = -1;
			if(this.m_doctype == 0)
			{
				switch(type)
				{
					case 0:
						retval = this.m_txtfs.Seek(offset,origin);
						break;
					case 1:
						retval = this.m_imgfs.Seek(offset,origin);
						break;
					case 2:
						retval = this.m_posfs.Seek(offset,origin);
						break;
					default:
						break;
				}
			}
			else
			{
				int bl = 0;
				if(type == 0)
				{
					bl = this.m_headlen;
				}
				else if(type == 1)
				{
					bl = this.m_headlen+this.m_txtlen;
				}
				else if(type == 2)
				{
					bl = this.m_headlen+this.m_txtlen+this.m_imglen;
				}
				if(origin == SeekOrigin.Begin)
				{
					retval = (this.m_fs.Seek(offset+bl,origin)) - bl;
				}
				else if(origin == SeekOrigin.Current)
				{
					retval = (this.m_fs.Seek(offset,origin)) - bl;
				}
				else if(origin == SeekOrigin.End)
				{
					retval = this.m_fs.Seek(offset,origin);
				}
			}
			return retval;
		}
		/// <summary>
		/// In the combined layout type is ignored and reading continues from m_fs's current
		/// position. Call Seek with the same type first, and keep count within Length(type) to stay
		/// inside the section.
		/// </summary>
		public int Read(byte [] buf,int offset,int count,int type)
		{
			int retval = -1;
			if(this.m_doctype == 0)
			{
				switch(type)
				{
					case 0:
						retval = this.m_txtfs.Read(buf,offset,count);
						break;
					case 1:
						retval = this.m_imgfs.Read(buf,offset,count);
						break;
					case 2:
						retval = this.m_posfs.Read(buf,offset,count);
						break;
					default:
						break;
				}
			}
			else
			{
				retval = this.m_fs.Read(buf,offset,count);
			}
			return retval;
		}
		/// <summary>
		/// Returns lengths from the header or the file sizes. It returns -1 for any other type.
		/// </summary>
		public int Length(int type)
		{
			switch(type)
			{
				case 0:
					return this.m_txtlen;
				case 1:
					return this.m_imglen;
				case 2:
					return this.m_poslen;
				default:
					break;
			}
			return -1;
		}
		public void Close()
		{
			if(this.m_tms != null){ this.m_tms.Close(); }
			if(this.m_ims != null){ this.m_ims.Close(); }
			if(this.m_pms != null){ this.m_pms.Close(); }
			if(this.m_doctype == 0)
			{
				this.m_txtfs.Close();
				if(this.m_imgfs != null) { this.m_imgfs.Close(); }
				this.m_posfs.Close();
			}
			else
			{
				this.m_fs.Close();
			}
		}
		/// <summary>
		/// When the combined file is open it is returned for every type, so callers must apply the
		/// section offset themselves.
		/// </summary>
		public FileStream GetFileStream(int type)
		{
			if(this.m_fs != null) return this.m_fs;
			if(type == 0)
			{
				return this.m_txtfs;
			}
			else if(type == 1)
			{
				return this.m_imgfs;
			}
			else if(type == 2)
			{
				return this.m_posfs;
			}
			return null;
		}
	}

	/// <summary>
	/// Parses a base-36 string from digits 0-9 and A-Z, then Inc returns the next value. Digits
	/// outside that set, including lowercase letters, count as 0.
	/// </summary>
	public class NumNN
	{
		private long ival = 0;
		private char[] cc36 = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ".ToCharArray();
		private int len = -1;
		public string m_moji = "0";

		/// <summary>
		/// Digits are weighted from the right. For example, "1Z" is 1*36 + 35 = 71, and an empty
		/// string parses as 0.
		/// </summary>
		public NumNN(string sval,int slen)
		{
			if(sval == "")
			{
				sval = "0";
			}
			char[] cc = sval.ToCharArray();
			this.ival = 0;
			for(int i=0;i<cc.Length;i++)
			{
				int ii = GetDivs(cc[cc.Length-1-i]);
				ival += ii*kk_pow(36,i);
			}
			this.len = slen;
		}
		/// <summary>
		/// Plain repeated multiplication; y of 0 gives 1, and kk_pow(36, 2) is 1296.
		/// </summary>
		public long kk_pow(int x,int y)
		{
			long rval;
			if(y == 0)
			{
				rval = 1;
			}
			else
			{
				rval = x;
				for(int i=0;i<y-1;i++)
				{
					rval *= x;
				}
			}
			return rval;
		}
		public int GetDivs(char ss)
		{
			for(int i=0;i<cc36.Length;i++)
			{
				if(ss == cc36[i])
				{
					return i;
				}
			}
			return 0;
		}
		/// <summary>
		/// Builds digits from the lowest place up, then, when len is not -1, prepends m_moji until
		/// len characters exist. Longer values are never truncated. With len 4, 72 gives "20" and
		/// then pads to "0020". With len -1, 0 gives an empty string.
		/// </summary>
		public string GetNnValue(long val)
		{
			int i;
			string rval = "";
			int cnt = 0;
			bool flag = false;
			while(!flag)
			{
				if(val == 0)
				{
					if(this.len == -1)
					{
						flag = true;
					}
					else
					{
						if(cnt < this.len)
						{
							rval = this.m_moji+rval;
						}
						else
						{
							flag = true;
						}
					}
				}
				else
				{
					i = (int)(val%36);
					rval = cc36[i]+rval;
					val = val/36;
				}
				cnt++;
			}
			return rval;
		}
		/// <summary>
		/// Advances the stored value before formatting, so the string from the constructor itself
		/// is never returned. From "1Z" with length 4, the first call returns "0020".
		/// </summary>
		public string Inc()
		{
			this.ival++;
			string rval = this.GetNnValue(this.ival);
			return rval;
		}
	}
}
