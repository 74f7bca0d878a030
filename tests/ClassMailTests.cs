using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Threading;
using EvsaVik;
using Xunit;

/// <summary>
/// The xdb server and the web and mail start as WebServiceFixture starts them, with Mail settings
/// for the box cmd@localhost of MailServers, polled without a pause (Mail/Check 0), and a DvdList
/// of the sample disc as number 0.
/// </summary>
public class MailServiceFixture : WebServiceFixture
{
	public MailServers Ms = new MailServers();

	protected override void Settings(string xdn, string cdn)
	{
		Profile pf = new Profile(cdn, "myuPMain");
		pf.WriteProfileString("Mail", "Host", "127.0.0.1");
		pf.WriteProfileString("Mail", "Port", Ms.Pop.ToString());
		pf.WriteProfileString("Mail", "Login", "cmd@localhost");
		pf.WriteProfileString("Mail", "Passwd", new StringUtil().Scramble("secret"));
		pf.WriteProfileString("Mail", "SPort", Ms.Smtp.ToString());
		pf.WriteProfileString("Mail", "Check", "0");
		pf.SaveProfile();
		File.WriteAllText(Path.Combine(cdn, "DvdList.xml"), "<top><Dvds><Dvd><No>0</No><Dirctory>"
			+ Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../data")) + "</Dirctory><Dn>disc</Dn><Pver>0</Pver></Dvd></Dvds></top>");
	}
	public override void Dispose()
	{
		try
		{
			base.Dispose();
		}
		finally
		{
			Ms.Dispose();
		}
	}
}

[Collection("web service")]
public class ClassMailTests : IClassFixture<MailServiceFixture>
{
	MailServers m_ms;

	public ClassMailTests(MailServiceFixture fx)
	{
		m_ms = fx.Ms;
	}
	void Send(string from, string body)
	{
		Assert.Equal(0, new gMail().SendMail("127.0.0.1", m_ms.Smtp, "", "", "cmd@localhost", from, Mail(from, body)));
	}
	static string Mail(string from, string body)
	{
		return new gMail().MakeSendMailData("cmd@localhost", from, "コマンド", "", "", body, null, "", "SN", 0, "test");
	}
	/// <summary>
	/// Mails from from, put into the box together.
	/// </summary>
	void Deliver(string from, params string[] bodies)
	{
		string dn = Path.Combine(m_ms.Dir, "Maildir"), id = Guid.NewGuid().ToString("N");
		for (int i = 0; i < bodies.Length; i++)
			File.WriteAllText(Path.Combine(dn, "tmp", id + i), Mail(from, bodies[i]));
		for (int i = 0; i < bodies.Length; i++)
			File.Move(Path.Combine(dn, "tmp", id + i), Path.Combine(dn, "new", id + i));
	}
	ArrayList Box(string cmd)
	{
		ArrayList al = new ArrayList();
		string msg = "";
		foreach (gMail.RecMail rm in new gMail().ReceiveMail("127.0.0.1", m_ms.Pop, "cmd@localhost", "secret", false, null, ref msg))
		{
			if (rm.subject == "myuメールコマンド(" + cmd + ")回答")
				al.Add(rm);
		}
		return al;
	}
	/// <summary>
	/// The answers to cmd in the box, once the first has come and the service has polled on.
	/// </summary>
	ArrayList Answers(string cmd)
	{
		for (int i = 0; i < 300 && Box(cmd).Count == 0; i++)
			Thread.Sleep(100);
		Thread.Sleep(3000);
		return Box(cmd);
	}

	[Fact]
	public void HelpFromAUserIsAnsweredOnce()
	{
		Send("サンプル <Sample@localhost>", "cmd help");
		Send("other@localhost", "cmd help");
		gMail.RecMail a = (gMail.RecMail)Assert.Single(Answers("help"));
		Assert.Equal("sample@localhost", new StringUtil().TrimFrom(a.to));
		Assert.Contains("getsdilist", a.body);
	}

	[Fact]
	public void GetpdfIsAnsweredWithThePdf()
	{
		// two commands in one round: a disc number that is no number gets no answer, and the
		// next command is still answered
		Deliver("sample@localhost", "cmd getpdf x A 2005012345 1", "cmd getpdf 0 A 2005012345 1");
		gMail.RecMail a = (gMail.RecMail)Assert.Single(Answers("getpdf"));
		MailFile.TempFileRec r = (MailFile.TempFileRec)Assert.Single(a.tar);
		Assert.Equal("A-2005012345.pdf", r.fname);
		Assert.StartsWith("%PDF", Encoding.ASCII.GetString(r.tdat));
	}
}
