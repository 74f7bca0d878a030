/*
 * Polls a POP mailbox for command mails that known users send to the configured sender address,
 * runs the commands in their bodies and mails the answers back over SMTP. Work creates the m_cdn
 * directory and the HUserMailId tracker, then loops forever: GetCheckUser loads users from the
 * XdbServer, RecMailFunc collects and answers mails, and the thread sleeps for the profile's
 * Mail/Check minutes. In RecMailFunc each mail passes CheckUserMail, then IsReStart, then
 * MailCommandFunc, and MakeTempFile turns a PDF result into an attachment. GetSdoXml and
 * GetPdfData find a DVD record through GetDvdListRec and open its document. RecMailFunc needs
 * m_humi, which Work sets.
 */
using System;
using System.IO;
using System.Collections;
using System.Threading;
using System.Net.Sockets;

using xdbrtlib;

using EvsaVik;
using SyriRel;
using RecMail = EvsaVik.gMail.RecMail;
using WelleLix;


namespace zallaRen
{
	/// <summary>
	/// Mailチェッククラス。
	/// </summary>
	public class ClassMail
	{
		/// <summary>
		/// Read by GetCheckUser, so it must be set before Work starts.
		/// </summary>
		public XdbServer	m_xserver;
		///<summary>辞書リストクラス</summary>
		public DvdListInfo	m_dvdlst = null;
		///<summary>プロファイルクラス</summary>
		public Profile m_pfile;

		/// <summary>
		/// Passed to MakeSendMailData with every reply.
		/// </summary>
		public string m_version = "myuPMain ver1.0";
		public string		m_sn = "2000MP-001";
		public string		m_cdn = "";
		public string		m_sdn = "";
		/// <summary>
		/// POP settings used by RecMailFunc; m_port is parsed with Convert.ToInt32 on each pass.
		/// </summary>
		public string		m_host = "";
		public string		m_port = "";
		public string		m_login = "";
		public string		m_passwd = "";
		/// <summary>
		/// SMTP settings used only for sending replies.
		/// </summary>
		public string		m_shost = "";
		public string		m_sport = "";
		public string		m_slogin = "";
		public string		m_spasswd = "";
		/// <summary>
		/// A mail is handled only when its trimmed To equals this value exactly; it is also the
		/// From of every reply.
		/// </summary>
		public string		m_sender = "";
		public int			m_popssl = 0;
		public int			m_smtpssl = 0;
		public int			m_stype = 0;
		public HUserMailId	m_humi = null;
		public StringUtil	m_su = new StringUtil();
		/// <summary>
		/// Minutes; when above 0, IsReStart skips older mails and RecMailFunc treats bstart 0 as 1.
		/// </summary>
		public int			m_restartcheck = 0;

		///<summary>コマンド処理の戻り値</summary>
		public class MCFReturn
		{
			/// <summary>
			/// When non-null, MakeTempFile attaches these bytes under the name in title.
			/// </summary>
			public byte []	buf;
			public string	msg = "";
			public string	title = "";
		}

		//宛先チェック(差出人、宛先アドレスから該当ユーザ検索）
		public Hashtable CheckUserMail(RecMail rmail, ArrayList musers,ref string luser)
		{
			// Stays null unless the mail was sent to m_sender and a user matches. User addresses
			// are lowercased, the sender is not, and luser ends up as the last matching user.
			Hashtable ht = null;

			string to = m_su.TrimFrom(rmail.to);

			if( to == m_sender )
			{
				string from = m_su.TrimFrom(rmail.from);

				for( int i = 0; i < musers.Count; i++ )
				{
					RecMailUserInfo rmu = (RecMailUserInfo)musers[i];
					if( rmu.maddress.ToLower() == from ||
						rmu.taddress.ToLower() == from )
					{
						if( ht == null )
						{
							ht = new Hashtable();
						}
						luser = rmu.user;
						ht[rmu.user] = rmu;
					}
				}
			}
			return ht;
		}
		//再起動チェック
		public bool IsReStart(string date)
		{
			// Compares date strings by ordinal text, so both must share GetDateString's format.
			// Example: with 10 minutes and now 12:30, a mail dated 12:15 sorts before the 12:20
			// cutoff and returns false.
			if( m_restartcheck > 0 )
			{
				DateTime dt = System.DateTime.Now;
				dt = dt.AddMinutes(-1*m_restartcheck);

				string ds = m_su.GetDateString(dt,0);
				if( date.CompareTo(ds) < 0 )
					return false;
			}
			return true;
		}
		//リストの内容取得
		public DvdListRec GetDvdListRec(int dvdno)
		{
			// Linear search; the first record whose No matches wins.
			if( m_dvdlst != null )
			{
				for( int i = 0; i < m_dvdlst.Dvds.Count; i++ )
				{
					DvdListRec dl = (DvdListRec)m_dvdlst.Dvds[i];
					if( dl.No == dvdno )
						return dl;
				}
			}
			return null;
		}
		//公報の取得
		public string GetSdoXml(int dvdno,string ks,string file,string [] sdo)
		{
			string ret = "";
			DvdListRec dl = GetDvdListRec(dvdno);
			if( dl != null )
			{
				MainInfo mi = new MainInfo();
				mi.file = file;
				mi.ks = ks;
				// The path comes from the record's directory, its Dn and its Pver.
				string path = mi.GetPatPath(dl.Dirctory + "\\" + dl.Dn,dl.Pver);
				myuPatDoc pd = new myuPatDoc();
				if( pd.Open(null,path) )
				{
					pd.SetSgml(-1,null,null,null,null,-1);
					// Texts of every item in every record are joined without separators; the
					// result is empty if the record, the open or the info is missing.
					myuPatDoc.DocSdoInfo dis = pd.GetDocSdoInfo(sdo);
					if( dis != null )
					{
						for( int i = 0; i < dis.Sdos.Count; i++ )
						{
							myuPatDoc.DocSdoRec dos = (myuPatDoc.DocSdoRec)dis.Sdos[i];
							for( int j = 0; j < dos.Items.Count; j++ )
							{
								myuPatDoc.DocSdoItem ds = (myuPatDoc.DocSdoItem)dos.Items[j];
								ret += ds.Text;
							}
						}
					}
					pd.Close();
				}
			}
			return ret;
		}
		//公報PDF取得
		public byte []	GetPdfData(int dvdno,string ks,string file, string [] sdo,int pages)
		{
			byte [] buf = null;
			DvdListRec dl = GetDvdListRec(dvdno);
			if( dl != null )
			{
				MainInfo mi = new MainInfo();
				mi.file = file;
				mi.ks = ks;
				string path = mi.GetPatPath(dl.Dirctory + "\\" + dl.Dn,dl.Pver);
				// Null is returned when the DVD record or path is missing or the document fails to
				// open.
				if( path != null )
				{
		
					myuPatDoc pd = new myuPatDoc();
					if( pd.Open(null,path ) )
					{
						pd.SetSgml(mi.kstype,null,null,null,null,-1);
						string tt = "";
						buf = pd.GetPdf(sdo,"",-1,-1,pages,"",dl.Pver,ref tt);
						pd.Close();
					}
				}
			}
			return buf;
		}
		/// <summary>
		/// コマンド処理
		/// </summary>
		public MCFReturn MailCommandFunc(CommandMailInfo cmi, string sn,
													ref string cmd, ref string name)
		{
			// Reads the body line by line and splits each line on single spaces. getsdilist
			// returns at once; the other commands overwrite msg, so a later command line replaces
			// an earlier result, while help appends.
			MCFReturn mcfr = new MCFReturn();

			StringReader sr = new StringReader(cmi.rmail.body);
			string line = "";
			string[] cs = null;

			line = sr.ReadLine();
			while( line != null)
			{
				if( line != "")
				{
					cs = line.Split(' ');

					if( cs[0].ToLower() == "cmd" )
					{
						if( cs.Length > 1 )
						{
							cmd = cs[1].ToLower();
							if( cmd.ToLower() == "getsdilist" )
							{
								//一覧取得
								mcfr.msg = "【Sdi一覧】\r\n";
								SdiClass sc = new SdiClass();
								sc.m_sdn = m_sdn;
								string [] sr1 = sc.GetSdiList(cmi.login);
								if( sr1 != null )
								{
									for( int i = 0; i < sr1.Length; i++ )
									{
										// Each entry is tab-separated as date, key, title and
										// count; the part of the key after its first dash is shown
										// as Key.
										string [] ss1 = sr1[i].Split('\t');
										string [] ss2 = ss1[1].Split('-');
										mcfr.msg += "タイトル：" + ss1[2] + " 件数(" + ss1[3] + ") Date："
											+ ss1[0] + " Key：" + ss2[1] + "\r\n";
									}
								}
								return mcfr;
							}
							else if( cmd.ToLower() == "getsdi" )
							{
								//公報一覧取得
								if( cs.Length > 2 )
								{
									mcfr.msg = "【Sdi公報一覧】\r\n";
									SdiClass sc = new SdiClass();
									sc.m_sdn = m_sdn;
									// The list is looked up under the login joined to the given
									// key by a dash.
									mcfr.msg += sc.GetDocList(cmi.login + "-" + cs[2]);
								}
							}
							else if( cmd.ToLower() == "getdoc" )
							{
								//公報取得
								if( cs.Length > 4 )
								{
									mcfr.msg = "【Sdiテキスト表示】\r\n";
									// Expects "cmd getdoc dvd ks file"; the BIJ, ABJ and CLJ
									// sections are returned as text.
									int dvd = Convert.ToInt32(cs[2]);
									mcfr.msg += GetSdoXml(dvd,cs[3],cs[4],"BIJ,ABJ,CLJ".Split(','));
								}
							}
							else if( cmd.ToLower() == "getpdf" )
							{
								if( cs.Length > 4 )
								{
									mcfr.msg = "【SdiPdf取得】\r\n";
									// An unparsable sixth token keeps the default. Example: "cmd
									// getpdf 0 A 02123001 10" gives 10 pages and the title
									// "A-02123001.pdf".
									int pages = 5;
									if( cs.Length > 5 )
									{
										try
										{
											pages = Convert.ToInt32(cs[5]);
										}
										catch{}
									}
									int dvd = Convert.ToInt32(cs[2]);
									mcfr.buf = GetPdfData(dvd,cs[3],cs[4],null,pages);
									mcfr.title = cs[3] + "-" + cs[4] + ".pdf";
								}
							}
						}
					}
					// && binds before ||, so help is shown for a line starting "help" or for "cmd
					// help".
					if( cs[0].ToLower() == "help" || cs[0].ToLower() == "cmd" && cmd == "help" )
					{
						mcfr.msg += "【コマンド一覧】\r\n";
						mcfr.msg += "getsdilist\r\n";
						mcfr.msg += "    配信済みSDI一覧の取得\r\n";
						mcfr.msg += "getsdi key\r\n";
						mcfr.msg += "    SDI公報の一覧取得。keyはSDI一覧で取得したKeyの値\r\n";
						mcfr.msg += "    例：cmd getsdi 20110809230153\r\n";
						mcfr.msg += "getdoc key\r\n";
						mcfr.msg += "    公報のテキスト取得。keyはSDI公報の一覧で取得したKeyの値\r\n";
						mcfr.msg += "    例：cmd getdoc 0 A 02123001\r\n";
						mcfr.msg += "getpdf key [n]\r\n";
						mcfr.msg += "    公報のPDFファイル取得。keyはSDI公報の一覧で取得したKeyの値\r\n";
						mcfr.msg += "    n は出力PDFの最大ページ（デフォルト5頁)\r\n";
						mcfr.msg += "    例：cmd getdoc 0 A 02123001 10\r\n";
					}

				}
				line = sr.ReadLine();
			}
			return mcfr;
		}
		//一時ファイルの作成
		public ArrayList MakeTempFile(MCFReturn mcfr)
		{
			// Stays null when there is no PDF, so the reply has no attachment.
			ArrayList alR = null;
			if( mcfr.buf != null )
			{
				alR = new ArrayList();
				MailFile.TempFileRec tfr = new MailFile.TempFileRec();
				tfr.fname = mcfr.title;
				tfr.tdat = mcfr.buf;
				alR.Add(tfr);
			}

			return alR;
		}
		/// <summary>
		/// メールの受信
		/// </summary>
		public int  RecMailFunc(int bstart, ArrayList musers,string sn)
		{
			
			MailFile mf = new MailFile();
			// The Open result is stored and returned; a nonzero value skips all further work.
			m_humi.m_result = mf.Open(m_host, Convert.ToInt32(m_port), m_login, m_passwd,MailFile.POP, m_popssl);

			ArrayList al = new ArrayList();

			if( m_humi.m_result == 0)
			{
				try
				{
					ArrayList alMail = mf.GetMailInfo();
					if( alMail != null )
					{
						//有効なメールを一時リストにいれる（消さない）
						for( int i = 0; i < alMail.Count; i++ )
						{
							MailFile.MailInfo mi = (MailFile.MailInfo)alMail[i];
							// Only mails for which SetUserMailId returns 0 are read.
							if( m_humi.SetUserMailId(mi) == 0)
							{

								string s = mf.ReadTopMail(mi);
								if( s != null )
								{
									RecMail rmail = new RecMail(s);
									if( rmail!= null )
									{
										string user = "";
										Hashtable ht = CheckUserMail(rmail, musers,ref user);
										if( ht != null )
										{
											//コマンドメールの場合、全体を取得
											if( mf.IsTopRead() )
											{
												int res = mf.ReadAllMail(mi);
												if( res == 0 )
												{
													s = mf.ConvertMailMessage(mi.m_buf);
													rmail = new RecMail(s.Substring(s.IndexOf("\r\n")+2));
												}
											}

											if( rmail != null )
											{
												CommandMailInfo cmi = new CommandMailInfo();
												cmi.rmail = rmail;
												cmi.ht = ht;
												cmi.login=user;
												al.Add(cmi);
											}
										}
										// Both flags are set on every parsed mail, matched or not,
										// before SaveUserMailId runs.
										mi.m_error = 1;
										mi.m_check = 1;
									}
								}
							}
						}
						m_humi.SaveUserMailId();
					}
				}
				catch
				{}

				// The POP session closes before any reply is built or sent.
				mf.Close();

				// Only bstart 1 sends replies; Work always passes 1.
				if( bstart == 0  && m_restartcheck > 0 )
					bstart = 1;
				if( bstart == 1)
				{
					for( int i = 0; i < al.Count; i++ )
					{
						// Each mail has its own try, so one failing command does not stop the
						// replies to the others.
						try
						{
							CommandMailInfo cmi = (CommandMailInfo)al[i];
							if( IsReStart(cmi.rmail.date) )
							{
								string cmdname = "";
								string username = "";
								MCFReturn mcfr = MailCommandFunc(cmi,sn,ref cmdname,ref username);
								// No reply is sent when msg stays empty, for example for an
								// unknown command.
								if( mcfr.msg != "" )
								{
									MailFile mff = new MailFile();
									ArrayList alattach = MakeTempFile(mcfr);
									string mdata = mff.MakeSendMailData(cmi.rmail.from,m_sender,"myuメールコマンド(" + cmdname + ")回答","","",
										mcfr.msg,alattach,"",sn,0,m_version);
									mff.SendMail(m_shost,Convert.ToInt32(m_sport), m_slogin, m_spasswd,
										m_smtpssl, cmi.rmail.from, m_sender, mdata);
									mff.Close();
								}
							}
						}
						catch
						{}
					}
				}
			}
			return m_humi.m_result;
		}

		//ユーザー情報のリストを取得する
		public ArrayList GetCheckUser()
		{
			ArrayList al = new ArrayList();
			// Columns 3, 4 and 7 of each row become user, name and mail address; taddress is left
			// unset.
			RtObject myobj = m_xserver.GetMyObject("Organize","user");
			if( myobj != null )
			{
				string [][] purge = myobj.GetPathInfo("Organize","user",null,0);
				string [][] ud = myobj.GetDatas("Organize","user",purge,"App","Pat");
				if( ud != null )
				{
					for( int i = 0; i < ud.Length; i++ )
					{
						RecMailUserInfo rmu = new RecMailUserInfo();
						rmu.user = ud[i][3];
						rmu.name = ud[i][4];
						rmu.maddress = ud[i][7];
						al.Add(rmu);
					}
				}
			}
			return al;
		}

		public void Work()
		{
			if( !Directory.Exists(m_cdn) )
				Directory.CreateDirectory(m_cdn);

			// The tracker is created once and kept across all polling passes.
			m_humi = new HUserMailId(m_host,null,m_cdn);
			while( true )
			{
				ArrayList musers = GetCheckUser();
				RecMailFunc(1,musers,m_sn);
				// Read again on every pass and converted from minutes to milliseconds: the default
				// 5 gives 300000.
				int n = m_pfile.GetProfileInt("Mail","Check",5);
				Thread.Sleep(n*60000);
			}
		}
	}
}
