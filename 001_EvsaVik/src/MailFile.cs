using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace EvsaVik
{
	/// <summary>
	/// A POP3 mailbox (Open, GetMailInfo, ReadTopMail, ReadAllMail, Close) and SMTP sending
	/// (MakeSendMailData, SendMail). Mail text is read and written through ISO-2022-JP, and the
	/// MIME helpers (DecodeHeader, DecodePart) are shared with gMail.RecMail.
	/// </summary>
	public class MailFile
	{
		public const int POP = 0;

		public class MailInfo
		{
			/// <summary>Number of the mail on the server (0 for one read back from a .uid file).</summary>
			public int			m_rdat = 0 ;
			public string		m_rdate = "" ;
			public string		m_messageid = "" ;
			public int			m_error = 0 ;
			public int			m_check = 0 ;
			/// <summary>The RETR answer of ReadAllMail: its "+OK" line, then the mail.</summary>
			public byte[]		m_buf = null ;
		}

		public class TempFileRec
		{
			public string		fname = "" ;
			public byte[]		tdat = null ;
		}

		private static Encoding m_jis = Encoding.GetEncoding("iso-2022-jp");
		private static Encoding m_latin = Encoding.GetEncoding(28591);
		private static int m_mailno = 0;
		private TcpClient	m_tc = null ;
		private Stream		m_st = null ;
		private bool		m_top = false ;
		/// <summary>The last answer line of the server.</summary>
		protected string	m_res = "" ;

		public MailFile()
		{
		}

		private void Connect(string host,int port,int ssl)
		{
			m_tc = new TcpClient(host,port);
			Stream s = m_tc.GetStream();
			if (ssl != 0)
			{
				SslStream ss = new SslStream(s);
				ss.AuthenticateAsClient(host);
				s = ss;
			}
			m_st = new BufferedStream(s);
		}
		private string ReadLine()
		{
			MemoryStream ms = new MemoryStream();
			int c = m_st.ReadByte();
			while (c > -1 && c != '\n')
			{
				ms.WriteByte((byte)c);
				c = m_st.ReadByte();
			}
			if (c < 0 && ms.Length == 0)
			{
				throw new IOException("closed");
			}
			m_res = m_latin.GetString(ms.ToArray()).TrimEnd('\r');
			return m_res;
		}
		private void Send(string cmd)
		{
			byte[] b = m_jis.GetBytes(cmd + "\r\n");
			m_st.Write(b,0,b.Length);
			m_st.Flush();
		}
		private string Cmd(string cmd)
		{
			Send(cmd);
			return ReadLine();
		}
		/// <summary>
		/// The answer of a POP command with a data part: the "+OK" line, then the lines up to the
		/// closing "." with their leading dots taken off. Null on "-ERR".
		/// </summary>
		private byte[] Multi(string cmd)
		{
			if (!Cmd(cmd).StartsWith("+OK"))
			{
				return null;
			}
			MemoryStream ms = new MemoryStream();
			string line = m_res;
			while (line != ".")
			{
				byte[] b = m_latin.GetBytes((line.StartsWith(".") ? line.Substring(1) : line) + "\r\n");
				ms.Write(b,0,b.Length);
				line = ReadLine();
			}
			return ms.ToArray();
		}

		/// <summary>
		/// mode is MailFile.POP; ssl 1 speaks TLS from the start. 0 when logged in, -1 when the
		/// server is not reached, -2 when it refuses the login; on a failure the connection is
		/// closed here, as callers close only after a good login.
		/// </summary>
		public int Open(string host,int port,string login,string pass,int mode,int ssl)
		{
			int ret = 0;
			try
			{
				Connect(host,port,ssl);
				if (!ReadLine().StartsWith("+OK"))
				{
					ret = -1;
				}
				else if (!Cmd("USER " + login).StartsWith("+OK") || !Cmd("PASS " + pass).StartsWith("+OK"))
				{
					ret = -2;
				}
			}
			catch
			{
				ret = -1;
			}
			if (ret != 0)
			{
				Close();
			}
			return ret;
		}
		/// <summary>
		/// One MailInfo for each mail in the box, with its Message-ID and Date from the header.
		/// Null when the box cannot be listed.
		/// </summary>
		public ArrayList GetMailInfo()
		{
			if (!Cmd("STAT").StartsWith("+OK"))
			{
				return null;
			}
			int n = Convert.ToInt32(m_res.Split(' ')[1]);
			ArrayList al = new ArrayList();
			for (int i = 1; i <= n; i++)
			{
				MailInfo mi = new MailInfo();
				mi.m_rdat = i;
				string s = ReadTopMail(mi);
				if (s == null)
				{
					return null;
				}
				mi.m_messageid = Regex.Match(s,@"(?im)^Message-ID:\s*(.*?)\s*$").Groups[1].Value;
				mi.m_rdate = Regex.Match(s,@"(?im)^Date:\s*(.*?)\s*$").Groups[1].Value;
				al.Add(mi);
			}
			return al;
		}
		/// <summary>
		/// The header of the mail (TOP); a server without TOP gives the whole mail, and IsTopRead
		/// is false then.
		/// </summary>
		public string ReadTopMail(MailInfo mi)
		{
			m_top = true;
			byte[] b = Multi("TOP " + mi.m_rdat + " 0");
			if (b == null)
			{
				m_top = false;
				b = Multi("RETR " + mi.m_rdat);
			}
			if (b == null)
			{
				return null;
			}
			string s = ConvertMailMessage(b);
			return s.Substring(s.IndexOf("\r\n") + 2);
		}
		/// <summary>
		/// Whether the last ReadTopMail read the header only.
		/// </summary>
		public bool IsTopRead()
		{
			return m_top;
		}
		/// <summary>
		/// Reads the whole mail into mi.m_buf; 0 on success, -1 on "-ERR".
		/// </summary>
		public int ReadAllMail(MailInfo mi)
		{
			mi.m_buf = Multi("RETR " + mi.m_rdat);
			return mi.m_buf == null ? -1 : 0;
		}
		/// <summary>
		/// Mail bytes as text: ISO-2022-JP sequences become their characters.
		/// </summary>
		public string ConvertMailMessage(byte[] buf)
		{
			return m_jis.GetString(buf);
		}
		/// <summary>
		/// Ends the session (QUIT) and the connection; nothing when there is none.
		/// </summary>
		public void Close()
		{
			if (m_tc != null)
			{
				try
				{
					Cmd("QUIT");
				}
				catch
				{
				}
				m_tc.Close();
				m_tc = null;
			}
		}

		/// <summary>
		/// The code of an SMTP answer, read to its last line.
		/// </summary>
		private int Reply()
		{
			string s = ReadLine();
			while (s.Length > 3 && s[3] == '-')
			{
				s = ReadLine();
			}
			return StringUtil.ConvertToInt32(s.Length > 2 ? s.Substring(0,3) : "",-1);
		}
		private int Smtp(string cmd)
		{
			Send(cmd);
			return Reply();
		}
		/// <summary>
		/// Sends data, a mail made by MakeSendMailData, from one address to one address. An empty
		/// login sends without AUTH. 0 when the server takes it, -1 otherwise.
		/// </summary>
		public int SendMail(string host,int port,string login,string pass,int ssl,string to,string from,string data)
		{
			StringUtil su = new StringUtil();
			int stat = -1;
			try
			{
				Connect(host,port,ssl);
				data = Regex.Replace(data.EndsWith("\r\n") ? data : data + "\r\n","^\\.","..",RegexOptions.Multiline);
				if (Reply() == 220 && Smtp("EHLO " + Dns.GetHostName()) == 250
					&& (login == "" || Smtp("AUTH PLAIN " + Convert.ToBase64String(m_jis.GetBytes("\0" + login + "\0" + pass))) == 235)
					&& Smtp("MAIL FROM:<" + su.TrimFrom(from) + ">") == 250
					&& Smtp("RCPT TO:<" + su.TrimFrom(to) + ">") == 250
					&& Smtp("DATA") == 354 && Smtp(data + ".") == 250)
				{
					stat = 0;
				}
			}
			catch
			{
			}
			Close();
			return stat;
		}
		/// <summary>
		/// A mail to send: ISO-2022-JP text, with the files of tfiles (TempFileRec, or null) as
		/// base64 parts. sn and a count of the mails made go into the Message-ID, so two mails of one
		/// millisecond differ; mailer goes into X-Mailer; cc, bcc and reply are given empty by the
		/// callers and not written; type 0 is plain text, the only kind.
		/// </summary>
		public string MakeSendMailData(string to,string from,string subject,string cc,string bcc,string body,
			ArrayList tfiles,string reply,string sn,int type,string mailer)
		{
			DateTime dt = DateTime.Now;
			string bnd = "----=_" + dt.Ticks.ToString("x");
			StringBuilder sb = new StringBuilder();
			sb.Append("From: " + EncodeHeader(from) + "\r\nTo: " + EncodeHeader(to) + "\r\nSubject: " + EncodeHeader(subject) + "\r\n");
			sb.Append("Date: " + dt.ToString("ddd, d MMM yyyy HH:mm:ss ",CultureInfo.InvariantCulture) + dt.ToString("zzz").Replace(":","") + "\r\n");
			sb.Append("Message-ID: <" + dt.ToString("yyyyMMddHHmmssfff") + "." + System.Threading.Interlocked.Increment(ref m_mailno) + "." + sn + "@" + Dns.GetHostName() + ">\r\n");
			sb.Append("MIME-Version: 1.0\r\nX-Mailer: " + mailer + "\r\n");
			string text = "Content-Type: text/plain; charset=ISO-2022-JP\r\nContent-Transfer-Encoding: 7bit\r\n\r\n"
				+ m_latin.GetString(m_jis.GetBytes(body.Replace("\r\n","\n").Replace("\n","\r\n"))) + "\r\n";
			if (tfiles == null)
			{
				sb.Append(text);
				return sb.ToString();
			}
			sb.Append("Content-Type: multipart/mixed; boundary=\"" + bnd + "\"\r\n\r\n--" + bnd + "\r\n" + text);
			for (int i = 0; i < tfiles.Count; i++)
			{
				TempFileRec r = (TempFileRec)tfiles[i];
				string fn = EncodeHeader(r.fname);
				sb.Append("--" + bnd + "\r\nContent-Type: application/octet-stream; name=\"" + fn
					+ "\"\r\nContent-Disposition: attachment; filename=\"" + fn + "\"\r\nContent-Transfer-Encoding: base64\r\n\r\n"
					+ Convert.ToBase64String(r.tdat,Base64FormattingOptions.InsertLineBreaks) + "\r\n");
			}
			sb.Append("--" + bnd + "--\r\n");
			return sb.ToString();
		}

		// ---- MIME
		/// <summary>
		/// Each word holding other than ASCII as an encoded word (=?ISO-2022-JP?B?...?=).
		/// </summary>
		private static string EncodeHeader(string s)
		{
			return Regex.Replace(s,@"[^\s<>]*[^\x00-\x7f][^\s<>]*",
				m => "=?ISO-2022-JP?B?" + Convert.ToBase64String(m_jis.GetBytes(m.Value)) + "?=");
		}
		/// <summary>
		/// The encoded words (=?charset?B|Q?...?=) of a header as their text.
		/// </summary>
		protected static string DecodeHeader(string s)
		{
			s = Regex.Replace(s,@"(\?=)\s+(=\?)","$1$2");
			return Regex.Replace(s,@"=\?([^?]+)\?([BbQq])\?([^?]*)\?=",m =>
			{
				try
				{
					byte[] b = m.Groups[2].Value.ToUpper() == "B" ? Convert.FromBase64String(m.Groups[3].Value)
						: DecodeQ(m.Groups[3].Value.Replace('_',' '));
					return Enc(m.Groups[1].Value).GetString(b);
				}
				catch
				{
					return m.Value;
				}
			});
		}
		private static byte[] DecodeQ(string s)
		{
			MemoryStream ms = new MemoryStream();
			s = s.Replace("=\r\n","");
			for (int i = 0; i < s.Length; i++)
			{
				if (s[i] == '=' && i + 2 < s.Length && Uri.IsHexDigit(s[i + 1]) && Uri.IsHexDigit(s[i + 2]))
				{
					ms.WriteByte(Convert.ToByte(s.Substring(i + 1,2),16));
					i += 2;
				}
				else
				{
					ms.WriteByte((byte)s[i]);
				}
			}
			return ms.ToArray();
		}
		/// <summary>
		/// The encoding of a charset name; ISO-2022-JP for one unknown or not given.
		/// </summary>
		protected static Encoding Enc(string cs)
		{
			try
			{
				return Encoding.GetEncoding(cs);
			}
			catch
			{
				return m_jis;
			}
		}
		/// <summary>
		/// The bytes of a part body by its Content-Transfer-Encoding; null for 7bit and 8bit, whose
		/// text is already read.
		/// </summary>
		protected static byte[] DecodePart(string cte,string body)
		{
			cte = cte.Trim().ToLower();
			if (cte == "base64")
			{
				return Convert.FromBase64String(Regex.Replace(body,@"[^A-Za-z0-9+/=]",""));
			}
			if (cte == "quoted-printable")
			{
				return DecodeQ(body);
			}
			return null;
		}
		/// <summary>
		/// Text of a mail file in which ISO-2022-JP sequences are still raw (a file read as
		/// Shift_JIS), with those sequences decoded.
		/// </summary>
		protected static string DecodeJis(string s)
		{
			return Regex.Replace(s,"\x1b\\$[@B][^\x1b]*(\x1b\\([BJ])?",m => m_jis.GetString(m_latin.GetBytes(m.Value)));
		}
	}
}
