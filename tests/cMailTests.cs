using System;
using System.IO;
using EvsaVik;
using Xunit;

// Pending: compiles once cMail.cs is in the build (it waits for EvsaVik.cs, which waits for
// PatReki and PatUtil). Rename to tests/cMailTests.cs then. Uses MailServers of MailTests.cs.
public class cMailTests
{
	[Fact]
	public void MailFromARuleIsForwarded()
	{
		using (MailServers ms = new MailServers())
		{
			File.WriteAllText(ms.Dir + "/mail.xml", "<top><NextFID>0</NextFID><Hosts><Host><id>h1</id><stat>0</stat>"
				+ "<pop>127.0.0.1</pop><pport>" + ms.Pop + "</pport><login>cmd@localhost</login><passwd>"
				+ new StringUtil().Scramble("secret") + "</passwd><smtp>127.0.0.1</smtp><sport>" + ms.Smtp
				+ "</sport><to>boss@localhost</to><delis><deli><addr>taro@</addr></deli></delis><recs/><lists/></Host></Hosts></top>");
			cMail c = new cMail();
			Assert.Equal(0, c.Open(ms.Dir, "mail.xml"));
			c.InitDeliHosts();
			c.GetDeliHosts();
			DeliHostInfo dhi = c.DeliHostInfos(0);
			gMail g = new gMail();
			g.SendMail("127.0.0.1", ms.Smtp, "", "", "cmd@localhost", "taro@example.jp",
				g.MakeSendMailData("cmd@localhost", "taro@example.jp", "転送テスト", "", "", "本文", null, "", "SN", 0, "test"));
			g.SendMail("127.0.0.1", ms.Smtp, "", "", "cmd@localhost", "jiro@example.jp",
				g.MakeSendMailData("cmd@localhost", "jiro@example.jp", "その他", "", "", "本文", null, "", "SN", 0, "test"));

			string msg = "";
			gMail.RecMail[] rm = g.ReceiveMail(dhi.pop, dhi.pport, dhi.login, dhi.passwd, false, null, ref msg);
			Assert.Equal(2, rm.Length);
			Assert.True(c.ExeDeliCheck(dhi, rm[0]));
			Assert.False(c.ExeDeliCheck(dhi, rm[1]));
			Assert.Equal(0, c.DeliveryMail(dhi, rm[0]));
			rm = g.ReceiveMail(dhi.pop, dhi.pport, dhi.login, dhi.passwd, false, null, ref msg);
			Assert.Equal(3, rm.Length);
			Assert.Equal("転送テスト", rm[2].subject);
			Assert.Equal("boss@localhost", rm[2].to);
		}
	}
}
