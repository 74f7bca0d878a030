using System;
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;

namespace EvsaVik
{
	/// <summary>
	/// Receiving a whole mailbox as RecMail and sending through MailFile. gMail.TempFileRec is
	/// MailFile.TempFileRec.
	/// </summary>
	public class gMail : MailFile
	{
		/// <summary>
		/// One mail parsed: the header fields (decoded), the first text part as body and the
		/// files as TempFileRec in tar. org keeps the text as given.
		/// </summary>
		public class RecMail
		{
			public string		org = "" ;
			public string		to = "" ;
			public string		from = "" ;
			/// <summary>From as written in the mail, encoded words and all.</summary>
			public string		orgfrom = "" ;
			/// <summary>Date, "yyyy/MM/dd HH:mm:ss" (the raw text when it does not read).</summary>
			public string		date = "" ;
			/// <summary>The date of the topmost Received line, as date; date without one.</summary>
			public string		date1 = "" ;
			public string		subject = "" ;
			public string		mid = "" ;
			public string		body = "" ;
			public string		fid = "" ;
			public ArrayList	tar = new ArrayList();
			/// <summary>The header lines, unfolded and decoded.</summary>
			public ArrayList	m_header = new ArrayList();

			public RecMail(string dat) : this(dat,0)
			{
			}
			/// <summary>
			/// type 1: the text of another mailer's mail file read as Shift_JIS, whose
			/// ISO-2022-JP sequences are still raw.
			/// </summary>
			public RecMail(string dat,int type)
			{
				if (type == 1)
				{
					dat = DecodeJis(dat);
				}
				org = dat;
				Hashtable h = Part(dat.Replace("\r\n","\n").Replace("\n","\r\n"),m_header);
				to = DecodeHeader(Head(h,"to"));
				orgfrom = Head(h,"from");
				from = DecodeHeader(orgfrom);
				subject = DecodeHeader(Head(h,"subject"));
				mid = Head(h,"message-id").Trim();
				date = MailDate(Head(h,"date"));
				string rcv = Head(h,"received");
				date1 = rcv.IndexOf(';') > -1 ? MailDate(rcv.Substring(rcv.LastIndexOf(';') + 1)) : date;
			}
			private static string Head(Hashtable h,string name)
			{
				return h[name] == null ? "" : (string)h[name];
			}
			private static string Param(string head,string name)
			{
				return Regex.Match(head,"(?i)(^|[;\\s])" + name + "=\"?([^\";]*)").Groups[2].Value.Trim();
			}
			private static string MailDate(string s)
			{
				string t = Regex.Replace(s,@"^\s*[A-Za-z]{3},|\(.*\)","");
				t = Regex.Replace(t.Trim(),@"([+-]\d\d)(\d\d)$","$1:$2");
				DateTime dt;
				if (DateTime.TryParse(t,CultureInfo.InvariantCulture,DateTimeStyles.None,out dt))
				{
					return new StringUtil().GetDateString(dt,0);
				}
				return s.Trim();
			}
			/// <summary>
			/// Reads one part (the mail itself first): its header into a table (the first of each
			/// name) and, when lines is given, the decoded lines; then its body, the parts of a
			/// multipart one in turn.
			/// </summary>
			private Hashtable Part(string text,ArrayList lines)
			{
				Hashtable h = new Hashtable();
				int p = text.StartsWith("\r\n") ? 0 : text.IndexOf("\r\n\r\n");
				string head = p < 0 ? text : text.Substring(0,p);
				string bd = p < 0 ? "" : text.Substring(p + (p == 0 ? 2 : 4));
				foreach (string ln in Regex.Replace(head,@"\r\n(?=[ \t])","").Split(new string[] {"\r\n"},StringSplitOptions.RemoveEmptyEntries))
				{
					int c = ln.IndexOf(':');
					if (c > 0)
					{
						string key = ln.Substring(0,c).Trim().ToLower();
						if (h[key] == null)
						{
							h[key] = ln.Substring(c + 1).Trim();
						}
						if (lines != null)
						{
							lines.Add(ln.Substring(0,c) + ": " + DecodeHeader(ln.Substring(c + 1).Trim()));
						}
					}
				}
				string ct = h["content-type"] == null ? "text/plain" : (string)h["content-type"];
				string bnd = Param(ct,"boundary");
				if (ct.ToLower().StartsWith("multipart/") && bnd != "")
				{
					string[] ps = bd.Split(new string[] {"--" + bnd},StringSplitOptions.None);
					for (int i = 1; i < ps.Length && !ps[i].StartsWith("--"); i++)
					{
						string pt = ps[i].Substring(ps[i].IndexOf('\n') + 1);
						Part(pt.EndsWith("\r\n") ? pt.Substring(0,pt.Length - 2) : pt,null);
					}
					return h;
				}
				string cs = Param(ct,"charset");
				byte[] b = DecodePart(Head(h,"content-transfer-encoding"),bd);
				string fn = DecodeHeader(Param(Head(h,"content-disposition"),"filename"));
				if (fn == "")
				{
					fn = DecodeHeader(Param(ct,"name"));
				}
				if (fn != "")
				{
					TempFileRec r = new TempFileRec();
					r.fname = fn;
					r.tdat = b != null ? b : Enc(cs).GetBytes(bd);
					tar.Add(r);
				}
				else if (body == "" && ct.ToLower().StartsWith("text/"))
				{
					body = b != null ? Enc(cs).GetString(b) : bd;
				}
				return h;
			}
		}

		/// <summary>
		/// Every mail of the POP3 box, left on the server; those whose Message-ID is in mids are
		/// not read (null reads all). msg is "" on success, else what went wrong.
		/// </summary>
		public RecMail[] ReceiveMail(string host,int port,string login,string passwd,bool ssl,ArrayList mids,ref string msg)
		{
			ArrayList al = new ArrayList();
			int stat = Open(host,port,login,passwd,POP,ssl ? 1 : 0);
			if (stat != 0)
			{
				msg = host + ":" + (stat == -2 ? "ログインできません " : "接続できません ") + m_res;
				Close();
				return null;
			}
			try
			{
				ArrayList mis = GetMailInfo();
				if (mis == null)
				{
					msg = host + ":" + m_res;
				}
				for (int i = 0; mis != null && i < mis.Count; i++)
				{
					MailInfo mi = (MailInfo)mis[i];
					if ((mids == null || !mids.Contains(mi.m_messageid)) && ReadAllMail(mi) == 0)
					{
						string s = ConvertMailMessage(mi.m_buf);
						al.Add(new RecMail(s.Substring(s.IndexOf("\r\n") + 2)));
					}
				}
			}
			catch (Exception e)
			{
				msg = host + ":" + e.Message;
			}
			Close();
			return (RecMail[])al.ToArray(typeof(RecMail));
		}
		/// <summary>
		/// MailFile.SendMail without TLS.
		/// </summary>
		public int SendMail(string host,int port,string login,string passwd,string to,string from,string data)
		{
			return SendMail(host,port,login,passwd,0,to,from,data);
		}
	}
}
