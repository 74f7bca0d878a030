/*
 * Serves HTTP from one TCP listener. Work prepares the directories, starts listening and then
 * parks its thread, while DoAcceptSocketCallback reads each request, parses it through
 * GetRequestInfo and GetFilePath, and writes back a header and a body. Sessions are kept in
 * m_UserSession and keyed by a random id carried in the myuID cookie. GetUserSession finds or
 * creates the session, and ReadFile uses it for Basic authentication against the Organize/user
 * data before serving a disk file or a page built by MakeAspx. The latest request and session
 * change are copied into m_drInfo, and the next connection is accepted only after the current one
 * is answered.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;//ManualResetEvent, Thread
using System.Collections;
using xdbrtlib;
using EvsaVik;
using WelleLix;


namespace zallaRen
{
	public class ClassWeb
	{
		/// <summary>
		/// Content root: request paths are resolved beneath it, and index.htm, XmlXsl and
		/// myuHtml\NotFound.htm are read from it. Work creates it if it is missing.
		/// </summary>
		public string m_cdn = "";
		/// <summary>
		/// Base directory; Work makes sure it has a Profile subfolder.
		/// </summary>
		public string m_sdn = "";
		/// <summary>
		/// Passed unchanged to MakeAspx.
		/// </summary>
		public string m_data = "";//データファイル格納先
		public int port=80;
		public XdbServer m_xserver ;
		public StringUtil m_su = new StringUtil();
		/// <summary>
		/// Shift-JIS decodes incoming request bytes and Basic credentials, and encodes the headers
		/// and the 401 page.
		/// </summary>
		public System.Text.Encoding m_enc = System.Text.Encoding.GetEncoding("SHIFT-JIS");
		public XdbFile 	m_xfile = new XdbFile();
		public Profile m_pfile ;
		public DvdListInfo m_dvdlst;
		public PatReki m_pr;
		/// <summary>
		/// Set to 1 as soon as Work starts.
		/// </summary>
		public int DoStat=0;
		/// <summary>
		/// Holds UserSessionInfo entries, searched linearly by session id and shared by every
		/// connection.
		/// </summary>
		public ArrayList m_UserSession = new ArrayList();


		/// <summary>
		/// Snapshot of the last event: type 0 is a recorded request, 1 a newly created session and
		/// 2 a removed session. The value is -1 until the first event.
		/// </summary>
		public class DispRequestInfo
		{
			public UserSessionInfo usInfo;
			public int type=-1;
			public string msg="";
			public string filename="";
			public string action="";
			public string referer="";
			public string param="";
		}
		public ClassWeb.DispRequestInfo m_drInfo = new DispRequestInfo();

		public ManualResetEvent clientConnected = new ManualResetEvent(false);
		public void DispRequest()
		{
		}


		public void Work()
		{
			DoStat = 1;

			// On the default port the W3SVC service is stopped, and the code waits for it to stop
			// before binding, so this listener does not compete with it for port 80.
			if(port == 80)
			{
				ProcUtil pu = new ProcUtil();
				System.ServiceProcess.ServiceController sc = pu.GetService("W3SVC"); //IIS
				if(sc != null)
				{
					if(sc.Status == System.ServiceProcess.ServiceControllerStatus.Running)
					{
						sc.Stop();
						sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped);
					}
				}
			}
			if( !Directory.Exists(m_cdn))
				Directory.CreateDirectory(m_cdn);

			if( !Directory.Exists(m_sdn+@"\Profile"))
				Directory.CreateDirectory(m_sdn+@"\Profile");

			TcpListener tcpListenerStd = new TcpListener(IPAddress.Any ,port );

			tcpListenerStd.Start();
			// Only one accept is outstanding at a time; each callback re-arms it when it finishes
			// with its connection.
			tcpListenerStd.BeginAcceptSocket(new AsyncCallback(DoAcceptSocketCallback), tcpListenerStd);

			// The lock object is local and never pulsed, so Work does not return. The calling
			// thread stays parked while the accept callbacks serve requests.
			object objLock = new object();
			lock(objLock)
			{
				System.Threading.Monitor.Wait(objLock);
			}
		}

		/// <summary>
		/// Builds a RequestInfo from the raw request text line by line. The request line gives the
		/// path and query, and selected headers fill referer, session id, credentials and host. A
		/// line after a blank line becomes param and replaces any query string, so 'POST
		/// /PatDB/a.myu?x=1' followed by the body 'y=2' leaves param 'y=2'.
		/// </summary>
		public RequestInfo GetRequestInfo(String resMsg)
		{
			RequestInfo ri = new RequestInfo();
			ri.m_cdn = m_cdn;
			ri.m_sdn = m_sdn;

			ri.m_pfile = m_pfile;
			ri.m_dvdlst = m_dvdlst;

			ri.Root = m_cdn;
			ri.m_xfile = m_xfile;
			ri.msg = resMsg;
			StringReader msgread = new StringReader(resMsg);

			int flPostParam=0;
			string line = msgread.ReadLine();
			while(line != null)
			{
				if(line.StartsWith("GET "))//GET method
				{

					// req[1] is the target between the method and the version; a '?' splits it
					// into path and query.
					string[] req = line.Split(' ');
					string[] req1 = req[1].Split('?');
					ri.orgfilename = req1[0];

					if(req1.Length>1)
					{
						ri.param = req1[1];
					}

					GetFilePath(ri,req1[0]);
					ri.action = "get";
				}
				else if(line.StartsWith("POST "))//POST method
				{
					string[] req1 = line.Split(' ');
					string[] req2 = req1[1].Split('?');
					ri.orgfilename = req2[0];

					if(req2.Length>1)
					{
						ri.param = req2[1];
					}
					GetFilePath(ri,req2[0]);
					ri.action = "post";
				}
				else if(line.StartsWith("Referer: "))
				{
					ri.referer="";
					ri.referer = line.Substring(9);
				}
				else if(line.StartsWith("Cookie: "))
				{
					// Only the myuID cookie is taken, and a later myuID overrides an earlier one.
					String cookie = line.Substring(8);
					string[] cooki= cookie.Split(';');
					char[] trim1 = " ".ToCharArray();
					for(int i=0;i<cooki.Length;i++)
					{
						cooki[i]= cooki[i].Trim(trim1);
						if(cooki[i].StartsWith("myuID="))
						{
							ri.sessionid = cooki[i].Substring(6);
						}
					}
				}
				else if(line.StartsWith("Authorization: "))
				{
					// Kept with its scheme prefix; GetAutoValue strips 'Basic ' later.
					ri.Authorization = line.Substring(15);
				}
				else if(line.StartsWith("Host: "))
				{
					ri.host = line.Substring(6);
				}
				else if(line == "")
				{
					flPostParam=1;
				}
				else if(flPostParam==1)
				{
					ri.param = line;
					flPostParam = 0;
				}
				line = msgread.ReadLine();

			}

			return ri;
		}

		/// <summary>
		/// Maps the URL path onto m_cdn and sets the type code that GetHeaderBytes reads. Empty and
		/// '..' segments are dropped, so '/a/../b.gif' becomes m_cdn\a\b.gif with type 1.
		/// </summary>
		public void GetFilePath(RequestInfo ri,string filename)
		{
			ri.filename =  m_cdn;
			if(filename != "/")
			{
				string[] file =  filename.Split('/');
				for(int i=0;i<file.Length;i++)
				{
					if(file[i] != "" && file[i] != "..")
						ri.filename +=  "\\"+file[i];
				}
			}
			FileInfo fi = new FileInfo(ri.filename);
			// A path without an extension is served its index.htm, so '/PatDB' becomes
			// m_cdn\PatDB\index.htm with type 0.
			if(fi.Extension == "")
			{
				ri.title = "index.htm";
				ri.filename +=  "\\index.htm";
				ri.type = 0;
			}
			else
			{
				if(fi.Extension.ToLower() == ".htm" || fi.Extension.ToLower() == ".html" ||  fi.Extension.ToLower() == ".js" )
					ri.type = 0;
				else if(fi.Extension.ToLower()== ".gif" )
					ri.type = 1;
				else if(fi.Extension.ToLower()== ".jpg" || fi.Extension.ToLower()== ".jpeg" )
					ri.type = 2;
				else if(fi.Extension.ToLower()== ".pdf" )
					ri.type = 3;
				else if(fi.Extension.ToLower()== ".pne" )
					ri.type = 4;
				else if(fi.Extension.ToLower()== ".aspx" )
					ri.type = 1000;
				else if(fi.Extension.ToLower()== ".myu" )
				{
					// A .myu page is generated. flow is its parent folder name and xmlform is the
					// file name minus its four-character extension, so '/PatDB/list/search.myu'
					// gives flow 'list' and xmlform 'search'.
					ri.type = 1000;
					ri.flow = fi.Directory.Name;
					ri.xmlform = fi.Name.Substring(0,fi.Name.Length-4);
				}
				else
					ri.type = 10;


				// title is the bare file name; for type 10 (any unlisted extension) it becomes the
				// download name in Content-Disposition.
				ri.title = fi.Name;
			}
		}
		/// <summary>
		/// Returns 32 uppercase hex characters built from 16 cryptographically random bytes, after
		/// removing the dashes that BitConverter inserts.
		/// </summary>
		public string CreateNewSesseionId()
		{
			byte[] buf = new byte[16];
			using(System.Security.Cryptography.RNGCryptoServiceProvider rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
			{
				rng.GetBytes(buf);
			}
			string id = BitConverter.ToString(buf).Replace("-","");
			return id;
		}

		/// <summary>
		/// With a cookie, returns the matching session, or creates one with a fresh id if none
		/// matches. Without a cookie, only type 1000 requests get a new session and all others get
		/// null. A new id is written back into ri.sessionid so the response header sets it as the
		/// cookie.
		/// </summary>
		public UserSessionInfo GetUserSession(ref RequestInfo ri)
		{
			
			if(ri.sessionid != "")
			{
				UserSessionInfo usInfo = null;
				for(int i=0;i<m_UserSession.Count;i++)
				{
					usInfo = (UserSessionInfo) m_UserSession[i];
					if(usInfo.m_sessionid == ri.sessionid)
					{
						return usInfo;
					}
				}
				usInfo = new UserSessionInfo();
				usInfo.m_sessionid = CreateNewSesseionId();

				usInfo.Session = new Hashtable(); 
				m_UserSession.Add(usInfo);
				m_drInfo.usInfo = usInfo;
				m_drInfo.type = 1;
				ri.sessionid = usInfo.m_sessionid;

				return usInfo;
			}
			else
			{
				if(ri.type == 1000)
				{
					UserSessionInfo usInfo = new UserSessionInfo();
					usInfo.m_sessionid = CreateNewSesseionId();

					usInfo.Session = new Hashtable(); 
					m_UserSession.Add(usInfo);
					m_drInfo.usInfo = usInfo;
					m_drInfo.type = 1;
					ri.sessionid = usInfo.m_sessionid;
					// Clearing the credentials makes ReadFile reset Auth to -1 and ask for a login
					// on this new session.
					ri.Authorization = "";
					return usInfo;
				}
			}
			return null;
		}
		/// <summary>
		/// Removes the session whose id matches ri.sessionid and records it in m_drInfo as type 2.
		/// </summary>
		public void ClearUserSession(RequestInfo ri)
		{
			UserSessionInfo usInfo = null;
			for(int i=0;i<m_UserSession.Count;i++)
			{
				usInfo = (UserSessionInfo) m_UserSession[i];
				if(usInfo.m_sessionid == ri.sessionid)
				{
					m_drInfo.usInfo = usInfo;
					m_drInfo.type = 2;
					m_UserSession.Remove(usInfo);
				}
			}
		}
		/// <summary>
		/// Only type 0 has an effect: it stores dat as the session's login name.
		/// </summary>
		public void UpdUserSession(RequestInfo ri,int type,string dat)
		{
			UserSessionInfo usInfo = null;
			for(int i=0;i<m_UserSession.Count;i++)
			{
				usInfo = (UserSessionInfo) m_UserSession[i];
				if(usInfo.m_sessionid == ri.sessionid )
				{
					
					if(type == 0)
						usInfo.Login = dat;
				}
			}
		}
		/// <summary>
		/// Shift-JIS bytes of the 401 body, chosen by ReadFile when credentials are missing or
		/// rejected.
		/// </summary>
		public byte[] AuthRequstPage()
		{
			string page="";
			page =		"<!DOCTYPE HTML PUBLIC \"-//IETF//DTD HTML 2.0//EN\">\r\n";
			page +=		"<html><head>\r\n";
			page +=		"<title>401 Authorization Required</title>\r\n";
			page +=		"</head><body>\r\n";
			page +=		"<h1>Authorization Required</h1>\r\n";
			page +=		"<p>This server could not verify that you\r\n";
			page +=		"are authorized to access the document requested.\r\n";

			byte[] apage = m_enc.GetBytes(page);
			return apage;
		}
		/// <summary>
		/// Returns the Base64-decoded text after a 'Basic ' prefix, which the Basic scheme defines
		/// as 'name:password'. Any other scheme yields an empty string.
		/// </summary>
		public string GetAutoValue(string Authorization)
		{
			string autoval="";
			if(Authorization.StartsWith("Basic "))
			{
				byte[] value = Convert.FromBase64String(Authorization.Substring(6));
				autoval = m_enc.GetString(value);
			}
			return autoval;
		}
		/// <summary>
		/// Returns the response body and advances the session's login state along the way. A
		/// request without an Authorization header resets Auth to -1, so Auth stays 0 only while
		/// every request carries the header.
		/// </summary>
		public byte[] ReadFile(RequestInfo ri,UserSessionInfo usInfo,System.Web.HttpRequest Request)
		{
			byte[] b= null;
			if(usInfo != null)
			{
				if(ri.Authorization == "")//グローバル的な認証
					usInfo.Auth = -1;

				if(usInfo.Auth ==-1)
				{
					if(ri.Authorization == "")
						b = AuthRequstPage();
					else
					{

						string ut;
						ut = GetAutoValue(ri.Authorization);
						string[] auto = ut.Split(':');
						// If the credentials do not split into exactly two parts, no body is
						// chosen here. The page is still read below, but Auth stays -1, so
						// GetHeaderBytes sends it with a 401 status.
						if(auto.Length==2 )
						{
							RtObject b1 = m_xserver.GetMyObject("Organize","user");
							if(b1 != null)
							{
								// Finds the user row whose 'code' column equals the name; field 12
								// of that row is then compared with the password text.
								string[][] pt = b1.GetPathInfo("Organize","user",null,0);
								string[] data = 	b1.GetData("Organize","user",pt,"code",auto[0]);
								if(data != null)
								{
									if(data[12] == auto[1] )
									{
										// On a match, Auth becomes 0 and the name is stored as
										// Login, and the requested page is served below.
										usInfo.Auth = 0;
										UpdUserSession(ri,0,auto[0]);
									}
									else
										b = AuthRequstPage();
								}
								else
									b = AuthRequstPage();
							}
							else
								b = AuthRequstPage();
						}
					}
				}
				else
				{
					// Already authenticated: the stored login is appended to the parameters, so
					// 'a=1' becomes 'a=1&login=u01' and an empty param becomes 'login=u01'.
					string ut;
					ut = GetAutoValue(ri.Authorization);
					string[] auto = ut.Split(':');
					if(auto.Length==2 )
					{
						if(ri.param != "")
							ri.param += "&";
						ri.param +="login="+usInfo.Login;								
					}
				}
			}
			// b is still null unless the 401 page was chosen. Type 1000 pages come from MakeAspx,
			// all others are read from disk, and a null result falls back to NotFound.htm.
			if(b == null)
			{
				if(ri.type == 1000)
				{

					b = ri.MakeAspx(m_xserver,m_enc,m_pr,m_cdn+@"\XmlXsl",usInfo,Request,m_data);
				}
				else
				{
					b = m_su.ReadFileByte(ri.filename);
				}

				if(b == null)
					b = m_su.ReadFileByte(m_cdn+@"\myuHtml\NotFound.htm");
			}
			return b;
		}

		/// <summary>
		/// Builds the status line and headers for a body of len bytes. A session still at Auth -1
		/// gets a 401 with a Basic challenge and its cookie. Otherwise the response is a 200 with a
		/// Content-Type chosen by type code (types 4 and 1000 add none), plus the myuID cookie
		/// whenever ri carries a session id.
		/// </summary>
		public byte[] GetHeaderBytes(RequestInfo ri,UserSessionInfo usInfo,int len)
		{
			DateTime dt = DateTime.Now;
			string  Hdat = "";
			if(IsRequestAuth(usInfo))
			{
				Hdat = "HTTP/1.1 401 Authorization Required\r\n";
				Hdat += "Date: "+dt.ToString("r")+"\r\n";
				Hdat +=  "Server: GpW3C/1.0 by obvalio\r\n";
				Hdat +=  "WWW-Authenticate: Basic realm=\"特許DBログイン\"\r\n";
				Hdat +=  "Content-Length: "+len.ToString()+"\r\n";
				Hdat +=  "Connection: close\r\n";
				Hdat +=  "Content-Type: text/html; charset=iso-8859-1\r\n";

				if(usInfo.m_sessionid != "" )
				{
					Hdat += "Set-Cookie: myuID="+usInfo.m_sessionid+";path=/\r\n";
				}
				Hdat +=  "\r\n";
			}
			else 
			{
				Hdat = "HTTP/1.1 200 OK\r\n";
				Hdat += "Date: "+dt.ToString("r")+"\r\n";
				Hdat +=  "Server: GpW3C/1.0 by obvalio\r\n";
				Hdat +=  "Cache-Control: private\r\n";

				if(ri.type == 0)
					Hdat +=  "Content-Type: text/html; charset=\r\n";
				else if(ri.type == 1)
					Hdat +=  "Content-Type: image/gif\r\n";
				else if(ri.type == 2)
					Hdat +=  "Content-Type: image/jpeg\r\n";
				else if(ri.type == 3)
					Hdat +=  "Content-Type: application/pdf\r\n";
				else if(ri.type == 10)
				{
					Hdat +=  "Content-Type: application/x-download;\r\n";
					Hdat +=  "Content-Disposition: attachment; filename=\""+ri.title+"\";\r\n";
				}

				if(ri.sessionid != "" )
				{
					Hdat += "Set-Cookie: myuID="+ri.sessionid+";path=/\r\n";
				}
				Hdat +=  "Content-Length: "+len.ToString()+"\r\n";
				Hdat +=  "\r\n";
			}
			byte[] b = m_enc.GetBytes(Hdat);
			return b;
		}

		/// <summary>
		/// Redirects to /PatDB on the requesting host. If a session id is known, it also sets the
		/// myuID cookie with an expiry in the past so the browser discards it.
		/// </summary>
		public byte[] GetClearSessionHeader(RequestInfo ri,string url,int len)
		{
			DateTime dt = DateTime.Now;
			string  Hdat = "";
			{
				Hdat = "HTTP/1.1 301 Moved Permanently\r\n";
				Hdat += "Date: "+dt.ToString("r")+"\r\n";
				Hdat +=  "Server: GpW3C/1.0 by obvalio\r\n";
				Hdat +=  "Location: http://"+ri.host+"/PatDB\r\n";
				Hdat +=  "Connection: close\r\n";

				if(ri.sessionid != "" )
				{
					Hdat += "Set-Cookie: myuID="+ri.sessionid+"; expires=Thu, 1-Jan-1970 00:00:00 GMT;\r\n";
				}
				if(ri.type == 0)
					Hdat +=  "Content-Type: text/html; charset=\r\n";

				Hdat +=  "Content-Length: "+len.ToString()+"\r\n";
				Hdat +=  "\r\n";

			}
			byte[] b = m_enc.GetBytes(Hdat);
			return b;
		}


		/// <summary>
		/// True only for an existing session whose Auth is -1.
		/// </summary>
		public bool IsRequestAuth(UserSessionInfo usInfo)
		{
			if(usInfo != null)
			{
				if(usInfo.Auth == -1)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Handles one connection and then re-arms the accept, so connections are answered one
		/// after another.
		/// </summary>
		public void DoAcceptSocketCallback(IAsyncResult ar)
		{
			TcpListener listener = (TcpListener) ar.AsyncState;
			TcpClient client = null;
			try
			{
				// A failed accept leaves client null, and the code goes straight to re-arming the
				// accept.
				client = listener.EndAcceptTcpClient(ar);
			}
			catch
			{}

			if(client != null)
			{
				NetworkStream stm = client.GetStream();

				byte[] b1 = new byte[256];//リクエスト受取用

				MemoryStream ms = new MemoryStream();
				int res;
				// Reads 256-byte chunks while more bytes are waiting. A zero-byte read means the
				// peer closed, so the client is dropped and the accept is re-armed early.
				do
				{
					res = stm.Read(b1, 0, b1.Length);
					if(res == 0)
					{
						client.Close();
						listener.BeginAcceptSocket(new AsyncCallback(DoAcceptSocketCallback), listener);
						return;
					}
					ms.Write(b1, 0, res);
				}
				while (stm.DataAvailable);
				string resMsg1 = m_enc.GetString(ms.ToArray());
				ms.Close();

				RequestInfo ri = GetRequestInfo(resMsg1);

				// Type 1 (GIF) requests are not copied into m_drInfo.
				if(ri.type != 1)
				{
					lock(m_drInfo)
					{
						//ブラウザの読み込みだけチェックスキップ
						m_drInfo.type = 0;
						m_drInfo.msg = ri.msg;
						m_drInfo.action = ri.action;
						m_drInfo.filename = ri.orgfilename;
						m_drInfo.referer = ri.referer;
						m_drInfo.param = ri.param;
					}
				}

				// The HttpRequest only parses ri.param as a query string so named parameters can
				// be looked up.
				System.Web.HttpRequest ht_http = new System.Web.HttpRequest(m_cdn+@"\index.htm","http://localhost",ri.param);
				// A ClearSession parameter with any value logs the session out. index.htm is
				// served with the redirect header, and ReadFile gets no session, so no login is
				// asked for.
				string orgFile = ht_http.Params["ClearSession"];
				if(orgFile != null)
				{
					ClearUserSession(ri);
					ri.type=0;
					ri.filename = m_cdn+@"\index.htm";
					byte[] b30 = ReadFile(ri,null,ht_http);
					if(b30 != null)
					{
						byte[] hb = GetClearSessionHeader(ri,orgFile,b30.Length);
						try
						{
							stm.Write(hb, 0, hb.Length);
							stm.Write(b30, 0, b30.Length);
						}
						catch
						{}
					}
				}
				else
				{

					// Normal path: find or create the session, produce the body, then build the
					// headers from the final body length.
					UserSessionInfo usInfo = GetUserSession(ref ri);

					//htmlファイル取得処理
					byte[] b3 =  ReadFile(ri,usInfo,ht_http);

					if(b3 != null)
					{
						byte[] hb = GetHeaderBytes(ri,usInfo,b3.Length);
						// Write failures are swallowed so the stream and client are still closed
						// and the accept is re-armed.
						try
						{
							stm.Write(hb, 0, hb.Length);
							stm.Write(b3, 0, b3.Length);
						}
						catch
						{}

					}
				}
				stm.Close();
				client.Close();
			}
			//次のクライアントからの接続を待つ
			listener.BeginAcceptSocket(new AsyncCallback(DoAcceptSocketCallback), listener);
		}
	}
}
