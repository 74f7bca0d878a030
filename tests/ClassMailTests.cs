using System;
using System.Collections;
using System.IO;
using EvsaVik;
using Xunit;
using zallaRen;

// Pending: compiles once ClassMail.cs is in the build (it waits for RtObject, MainInfo,
// myuPatDoc, EvsaVik.cs). Rename to tests/ClassMailTests.cs then. Uses MailServers of MailTests.cs.
public class ClassMailTests
{
	static void Send(MailServers ms, string from, string body)
	{
		gMail g = new gMail();
		Assert.Equal(0, g.SendMail("127.0.0.1", ms.Smtp, "", "", "cmd@localhost", from,
			g.MakeSendMailData("cmd@localhost", from, "コマンド", "", "", body, null, "", "SN", 0, "test")));
	}
	static ArrayList Answers(MailServers ms)
	{
		ArrayList al = new ArrayList();
		string msg = "";
		foreach (gMail.RecMail rm in new gMail().ReceiveMail("127.0.0.1", ms.Pop, "cmd@localhost", "secret", false, null, ref msg))
		{
			if (rm.subject.StartsWith("myuメールコマンド"))
				al.Add(rm);
		}
		return al;
	}

	[Fact]
	public void HelpFromAUserIsAnsweredOnce()
	{
		using (MailServers ms = new MailServers())
		{
			ClassMail cm = new ClassMail();
			cm.m_host = cm.m_shost = "127.0.0.1";
			cm.m_port = ms.Pop.ToString();
			cm.m_sport = ms.Smtp.ToString();
			cm.m_login = "cmd@localhost";
			cm.m_passwd = "secret";
			cm.m_sender = "cmd@localhost";
			cm.m_cdn = ms.Dir;
			cm.m_humi = new HUserMailId(cm.m_host, null, cm.m_cdn);
			RecMailUserInfo u = new RecMailUserInfo();
			u.user = "u1";
			u.maddress = "taro@example.jp";
			ArrayList users = new ArrayList { u };

			Send(ms, "山田 <Taro@example.jp>", "help");
			Send(ms, "other@example.jp", "help");
			Assert.Equal(0, cm.RecMailFunc(1, users, cm.m_sn));
			gMail.RecMail a = (gMail.RecMail)Assert.Single(Answers(ms));
			Assert.Equal("taro@example.jp", new StringUtil().TrimFrom(a.to));
			Assert.Contains("getsdilist", a.body);

			// The same mails again: their Message-IDs are remembered, so no second answer.
			cm.m_humi = new HUserMailId(cm.m_host, null, cm.m_cdn);
			Assert.Equal(0, cm.RecMailFunc(1, users, cm.m_sn));
			Assert.Single(Answers(ms));
		}
	}
}
