/*
 * Starts real POP3 and SMTP servers as child processes over one shared Maildir, then tests mail
 * sending, receiving, MIME decoding and message-id memory against them. The MailServers
 * constructor writes the folders and configuration, launches dovecot and an aiosmtpd script, and
 * polls both ports until they accept; Dispose kills both and deletes the folder. The two tests
 * that need servers each build their own MailServers in a using block, so each gets fresh ports
 * and an empty mailbox. MimeMailDecodes works on bytes in memory, and MessageIdsAreRemembered on a
 * temp folder.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EvsaVik;
using xdbrtlib;
using Xunit;

/// <summary>
/// Debian's dovecot (POP3) and aiosmtpd (SMTP) on free ports of 127.0.0.1, sharing one Maildir
/// in a temp folder: a mail sent by SMTP is served by POP3 to the user "cmd@localhost" (password
/// "secret"; SMTP takes the same by AUTH PLAIN, or no AUTH). Runs as root (dovecot serves the mail
/// as its own user "dovecot").
/// </summary>
public class MailServers : IDisposable
{
	/// <summary>
	/// A random folder per instance, so two MailServers never share a Maildir.
	/// </summary>
	public string Dir = Path.Combine(Path.GetTempPath(), "mail" + Path.GetRandomFileName());
	/// <summary>
	/// Field initializers run before the constructor body, so both ports are already set when the
	/// configuration and command lines are written.
	/// </summary>
	public int Pop = FreePort();
	public int Smtp = FreePort();
	Process m_pop, m_smtp;

	public MailServers()
	{
		// cur, new and tmp are the maildir layout; run holds dovecot's base and state directories.
		foreach (string d in new string[] { "Maildir/new", "Maildir/cur", "Maildir/tmp", "run" })
			Directory.CreateDirectory(Path.Combine(Dir, d));
		// Opened to every user because dovecot writes as its own user "dovecot" while the SMTP
		// script runs as the test's user; waiting makes the permissions land before either server
		// starts.
		Run("chmod", "-R 777 " + Dir + "/Maildir").WaitForExit();
		// The {PLAIN} scheme matches the passdb args below.
		File.WriteAllText(Dir + "/passwd", "cmd@localhost:{PLAIN}secret\n");
		// POP3 only, no SSL and plaintext auth allowed, so the login travels over a plain socket;
		// first_valid_uid = 1 lets the static uid of dovecot pass.
		File.WriteAllText(Dir + "/dovecot.conf",
			"base_dir = " + Dir + "/run\nstate_dir = " + Dir + "/run\nlog_path = " + Dir + "/dovecot.log\n"
			+ "protocols = pop3\nlisten = 127.0.0.1\nssl = no\ndisable_plaintext_auth = no\nfirst_valid_uid = 1\n"
			+ "passdb {\n driver = passwd-file\n args = scheme=PLAIN " + Dir + "/passwd\n}\n"
			+ "userdb {\n driver = static\n args = uid=dovecot gid=dovecot home=" + Dir + "/Maildir\n}\n"
			+ "mail_location = maildir:" + Dir + "/Maildir\n"
			+ "service pop3-login {\n inet_listener pop3 {\n  port = " + Pop + "\n }\n}\n");
		// -F keeps dovecot in the foreground, so m_pop is the process that Dispose kills.
		m_pop = Run("/usr/sbin/dovecot", "-F -c " + Dir + "/dovecot.conf");
		// The Mailbox handler stores each mail in the Maildir (argv[1]) on the port in argv[2];
		// the authenticator accepts only the one login and password pair, auth_require_tls=False
		// allows AUTH PLAIN without TLS, and the long sleep keeps the process alive.
		m_smtp = Run("/usr/bin/python3", "-c \"import sys,time;from aiosmtpd.controller import Controller;from aiosmtpd.handlers import Mailbox;"
			+ "from aiosmtpd.smtp import AuthResult;Controller(Mailbox(sys.argv[1]),hostname='127.0.0.1',port=int(sys.argv[2]),auth_require_tls=False,"
			+ "authenticator=lambda s,se,e,m,d:AuthResult(success=(d.login,d.password)==(b'cmd@localhost',b'secret'),handled=False)).start();"
			+ "time.sleep(1e9)\" " + Dir + "/Maildir " + Smtp);
		// The servers start asynchronously; their ports are polled before any test connects.
		Wait(Pop);
		Wait(Smtp);
	}
	static Process Run(string f, string a)
	{
		return Process.Start(new ProcessStartInfo(f, a) { UseShellExecute = false });
	}
	public static int FreePort()
	{
		// Port 0 makes the OS pick a free port, which is read and released.
		TcpListener l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		int p = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		return p;
	}
	public static void Wait(int port)
	{
		// Up to 100 tries at 100 ms, about ten seconds, before giving up with an exception.
		for (int i = 0; i < 100; i++)
		{
			try
			{
				new TcpClient("127.0.0.1", port).Close();
				return;
			}
			catch (SocketException)
			{
				Thread.Sleep(100);
			}
		}
		throw new Exception("mail server on " + port + " did not start");
	}
	public void Dispose()
	{
		foreach (Process p in new Process[] { m_pop, m_smtp })
		{
			// kill with no signal option sends SIGTERM; each process then gets up to five seconds
			// to exit before the folder is removed.
			Run("kill", p.Id.ToString()).WaitForExit();
			p.WaitForExit(5000);
		}
		Directory.Delete(Dir, true);
	}
}

public class MailTests
{
	static Encoding Jis = Encoding.GetEncoding("iso-2022-jp");

	[Fact]
	public void SentBySmtpIsReadByPop()
	{
		using (MailServers ms = new MailServers())
		{
			gMail g = new gMail();
			MailFile.TempFileRec tf = new MailFile.TempFileRec();
			tf.fname = "公報.pdf";
			tf.tdat = new byte[] { 0x25, 0x50, 0x44, 0x46, 0, 0xff };
			string data = g.MakeSendMailData("cmd@localhost", "送信者 <me@localhost>", "回答 (help)", "", "",
				"本文です\n.で始まる行", new ArrayList { tf }, "", "SN1", 0, "test");
			// two mails made at once differ in their Message-IDs
			Assert.NotEqual(g.MakeSendMailData("cmd@localhost", "me@localhost", "x", "", "", "x", null, "", "SN1", 0, "test"),
				g.MakeSendMailData("cmd@localhost", "me@localhost", "x", "", "", "x", null, "", "SN1", 0, "test"));
			Assert.Equal(0, g.SendMail("127.0.0.1", ms.Smtp, "", "", "cmd@localhost", "送信者 <me@localhost>", data));

			MailFile mf = new MailFile();
			Assert.Equal(0, mf.Open("127.0.0.1", ms.Pop, "cmd@localhost", "secret", MailFile.POP, 0));
			ArrayList al = mf.GetMailInfo();
			MailFile.MailInfo mi = (MailFile.MailInfo)Assert.Single(al);
			// 17 digits, a dot, a number, then the "SN1" passed to MakeSendMailData.
			Assert.Matches("^<\\d{17}\\.\\d+\\.SN1@.+>$", mi.m_messageid);
			// Only the header is read, which is why the body is empty below.
			gMail.RecMail top = new gMail.RecMail(mf.ReadTopMail(mi));
			Assert.True(mf.IsTopRead());
			Assert.Equal("回答 (help)", top.subject);
			Assert.Equal("", top.body);
			Assert.Equal(0, mf.ReadAllMail(mi));
			string s = mf.ConvertMailMessage(mi.m_buf);
			// Everything up to and including the first CRLF is dropped before parsing.
			gMail.RecMail rm = new gMail.RecMail(s.Substring(s.IndexOf("\r\n") + 2));
			mf.Close();
			Assert.Equal("me@localhost", new StringUtil().TrimFrom(rm.from));
			Assert.Equal("本文です\r\n.で始まる行", rm.body);
			MailFile.TempFileRec r = (MailFile.TempFileRec)Assert.Single(rm.tar);
			Assert.Equal("公報.pdf", r.fname);
			Assert.Equal(tf.tdat, r.tdat);

			// cMail's way: the whole box, less the mails already taken; a wrong password is told.
			string msg = "";
			Assert.Single(g.ReceiveMail("127.0.0.1", ms.Pop, "cmd@localhost", "secret", false, null, ref msg));
			Assert.Equal("", msg);
			Assert.Empty(g.ReceiveMail("127.0.0.1", ms.Pop, "cmd@localhost", "secret", false, new ArrayList { mi.m_messageid }, ref msg));
			Assert.Null(g.ReceiveMail("127.0.0.1", ms.Pop, "cmd@localhost", "wrong", false, null, ref msg));
			Assert.NotEqual("", msg);
			// a refused login leaves no connection open
			MailFile bad = new MailFile();
			Assert.Equal(-2, bad.Open("127.0.0.1", ms.Pop, "cmd@localhost", "wrong", MailFile.POP, 0));
			// The private m_tc field is read by reflection to show that the refused login closed
			// its connection.
			Assert.Null(typeof(MailFile).GetField("m_tc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(bad));
			// Nothing listens on a fresh free port: -1 when the connection fails, unlike -2 for a
			// refused login.
			Assert.Equal(-1, new MailFile().Open("127.0.0.1", MailServers.FreePort(), "a", "b", MailFile.POP, 0));
		}
	}

	[Fact]
	public void GoTestMailSendsWithTheServersSettings()
	{
		using (MailServers ms = new MailServers())
		using (XdbServerFixture fx = new XdbServerFixture())
		{
			XdbServer xs = new XdbServer();
			xs.Open("127.0.0.1", fx.m_port);
			xs.SaveServiceParam("param/sendmail/smtphost", "127.0.0.1", 0);
			xs.SaveServiceParam("param/sendmail/smtpport", ms.Smtp.ToString(), 0);
			xs.SaveServiceParam("param/sendmail/login", "cmd@localhost", 1);
			xs.SaveServiceParam("param/sendmail/passwd", "wrong", 1);
			xs.SaveServiceParam("param/sendmail/address", "cmd@localhost", 0);
			Assert.Equal(-1, xs.GoTestMail());
			xs.SaveServiceParam("param/sendmail/passwd", "secret", 1);
			Assert.Equal(0, xs.GoTestMail());
			Assert.Contains("<passwd>" + new StringUtil().Scramble("secret") + "</passwd>", File.ReadAllText(fx.m_dn + "/serviceenv.xml"));
			string msg = "";
			gMail.RecMail rm = Assert.Single(new gMail().ReceiveMail("127.0.0.1", ms.Pop, "cmd@localhost", "secret", false, null, ref msg));
			Assert.Equal("テストメール送信", rm.subject);
			Assert.Equal("cmd@localhost", rm.from);
		}
	}

	[Fact]
	public void MimeMailDecodes()
	{
		// Builds an RFC 2047 B encoded word from the ISO-2022-JP bytes of t.
		Func<string, string> b = t => "=?ISO-2022-JP?B?" + Convert.ToBase64String(Jis.GetBytes(t)) + "?=";
		// The Subject is folded over two lines with two encoded words, which decode joined with no
		// space; Received is five seconds after Date.
		string raw = "Received: from a by b; Tue, 2 Jul 2024 10:00:05 +0900\r\n"
			+ "From: " + b("山田 太郎") + " <taro@example.jp>\r\nTo: cmd@localhost\r\n"
			+ "Subject: " + b("特許") + "\r\n " + b("公報の送付") + "\r\n"
			+ "Date: Tue, 2 Jul 2024 10:00:00 +0900 (JST)\r\nMessage-ID: <abc@example.jp>\r\n"
			+ "MIME-Version: 1.0\r\nContent-Type: multipart/mixed;\r\n boundary=\"BND\"\r\n\r\n"
			+ "preamble\r\n--BND\r\nContent-Type: text/plain; charset=ISO-2022-JP\r\n\r\n"
			+ Encoding.GetEncoding(28591).GetString(Jis.GetBytes("cmd help\r\nよろしく")) + "\r\n"
			+ "--BND\r\nContent-Type: application/pdf; name=\"" + b("公報.pdf") + "\"\r\n"
			+ "Content-Transfer-Encoding: base64\r\n\r\nJVBERi0x\r\nLjQK\r\n--BND--\r\n";
		byte[] bytes = Encoding.GetEncoding(28591).GetBytes(raw);

		gMail.RecMail rm = new gMail.RecMail(new MailFile().ConvertMailMessage(bytes));
		Assert.Equal("特許公報の送付", rm.subject);
		Assert.Equal("山田 太郎 <taro@example.jp>", rm.from);
		Assert.Equal("<abc@example.jp>", rm.mid);
		// Expected in local time; for a +09:00 zone this is "2024/07/02 10:00:00".
		string d = new DateTimeOffset(2024, 7, 2, 10, 0, 0, TimeSpan.FromHours(9)).LocalDateTime.ToString("yyyy/MM/dd HH:mm:ss");
		Assert.Equal(d, rm.date);
		// The first 17 chars, "yyyy/MM/dd HH:mm:", plus the seconds of the Received line, so date1
		// comes from Received and date from Date.
		Assert.Equal(d.Substring(0, 17) + "05", rm.date1);
		Assert.Equal("cmd help\r\nよろしく", rm.body);
		MailFile.TempFileRec r = (MailFile.TempFileRec)Assert.Single(rm.tar);
		Assert.Equal("公報.pdf", r.fname);
		// The two base64 lines are joined before decoding.
		Assert.Equal("%PDF-1.4\n", Encoding.ASCII.GetString(r.tdat));
		Assert.Contains("Subject: 特許公報の送付", rm.m_header.ToArray());

		// Another mailer's file read as Shift_JIS: its raw ISO-2022-JP is decoded with type 1.
		gMail.RecMail rf = new gMail.RecMail(Encoding.GetEncoding("shift_jis").GetString(bytes), 1);
		Assert.Equal("cmd help\r\nよろしく", rf.body);
	}

	[Fact]
	public void MessageIdsAreRemembered()
	{
		string dn = Path.Combine(Path.GetTempPath(), "uid" + Path.GetRandomFileName());
		Directory.CreateDirectory(dn);
		// The saved ids go into dn, which a second instance reads back.
		HUserMailId h = new HUserMailId("127.0.0.1", null, dn);
		MailFile.MailInfo a = new MailFile.MailInfo();
		a.m_messageid = "<a@x>";
		MailFile.MailInfo c = new MailFile.MailInfo();
		c.m_messageid = "<c@x>";
		Assert.Equal(0, h.SetUserMailId(a));
		Assert.Equal(0, h.SetUserMailId(c));
		// ClassMail marks a mail it took; c stays unmarked and is not kept.
		a.m_error = 1;
		a.m_check = 1;
		h.SaveUserMailId();

		// Reads what SaveUserMailId wrote: a2 is already known (1), c2 is new (0).
		HUserMailId h2 = new HUserMailId("127.0.0.1", null, dn);
		MailFile.MailInfo a2 = new MailFile.MailInfo();
		a2.m_messageid = "<a@x>";
		MailFile.MailInfo c2 = new MailFile.MailInfo();
		c2.m_messageid = "<c@x>";
		Assert.Equal(1, h2.SetUserMailId(a2));
		Assert.Equal(0, h2.SetUserMailId(c2));
		Directory.Delete(dn, true);
	}
}
