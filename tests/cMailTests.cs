using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using EvsaVik;
using Xunit;

/// <summary>
/// cMail as its window runs it (the forms example's host): the polling thread reports through
/// m_form.Invoke while the window's thread pumps messages. Uses MailServers of MailTests.cs.
/// </summary>
public class cMailTests
{
	static string Host(MailServers ms, string id, string passwd)
	{
		return "<Host><id>" + id + "</id><stat>0</stat><pop>127.0.0.1</pop><pport>" + ms.Pop + "</pport><login>cmd@localhost</login><passwd>"
			+ new StringUtil().Scramble(passwd) + "</passwd><smtp>127.0.0.1</smtp><sport>" + ms.Smtp
			+ "</sport><to>boss@localhost</to><delis><deli><addr>taro@</addr></deli></delis><recs/><lists/></Host>";
	}
	static void Settings(string dn, string xml)
	{
		File.WriteAllText(Path.Combine(dn, "mail.xml"), "<top><NextFID>0</NextFID>" + xml + "</top>");
	}
	static cMail Open(string dn, string xml)
	{
		Settings(dn, xml);
		cMail c = new cMail();
		Assert.Equal(0, c.Open(dn, "mail.xml"));
		c.m_form = new Form();
		Assert.NotEqual(IntPtr.Zero, c.m_form.Handle);
		c.m_listView1 = new ListView();
		c.m_mbox = new MsgBox();
		c.m_toolStripStatusLabel1 = new ToolStripStatusLabel();
		return c;
	}

	[Fact]
	public void PolledMailIsListedSavedAndForwardedByItsRule()
	{
		using (MailServers ms = new MailServers())
		{
			gMail g = new gMail();
			g.SendMail("127.0.0.1", ms.Smtp, "", "", "cmd@localhost", "taro@example.jp",
				g.MakeSendMailData("cmd@localhost", "taro@example.jp", "転送テスト", "", "", "本文", null, "", "SN", 0, "test"));
			g.SendMail("127.0.0.1", ms.Smtp, "", "", "cmd@localhost", "jiro@example.jp",
				g.MakeSendMailData("cmd@localhost", "jiro@example.jp", "その他", "", "", "本文", null, "", "SN", 0, "test"));
			// h2 has a wrong password: its failure shows in the modeless MsgBox. One round a minute.
			Settings(ms.Dir, "<Connect><Check>1</Check></Connect><Hosts>" + Host(ms, "h1", "secret") + Host(ms, "h2", "wrong") + "</Hosts>");
			cMail c = new cMail();
			Form f = FormsExample.Program.MailHost(c, ms.Dir, "mail.xml");
			f.Show();
			int n = 0;
			// until the round has ended: h2's message shown, then both mails kept under the lock
			for (int i = 0; i < 400 && n < 4; i++)
			{
				Application.DoEvents();
				Thread.Sleep(50);
				lock (c.m_doc)
				{
					n = c.m_mbox.Visible ? c.m_doc.SelectNodes("/top/Hosts/Host/lists/list | /top/Hosts/Host[id='h1']/recs/rec").Count : 0;
				}
			}
			f.Close();

			Assert.Equal(2, c.m_listView1.Items.Count);
			Assert.Equal("転送テスト", c.m_listView1.Items[0].SubItems[4].Text);
			Assert.True(c.m_mbox.Visible);
			Assert.StartsWith("127.0.0.1:ログインできません", c.m_mbox.label1.Text);
			string[] tag = ((string)c.m_listView1.Items[1].Tag).Split('\t');
			Assert.Equal("h1", tag[0]);
			Assert.Equal("その他", c.GetMailInfo(tag[0], tag[1]).subject);
			// The rule "taro@" forwards only taro's mail; both Message-IDs are kept in the file.
			string msg = "";
			gMail.RecMail[] rm = g.ReceiveMail("127.0.0.1", ms.Pop, "cmd@localhost", "secret", false, null, ref msg);
			Assert.Equal(3, rm.Length);
			Assert.Equal("転送テスト", rm[2].subject);
			Assert.Equal("boss@localhost", rm[2].to);
			cMail c2 = new cMail();
			c2.Open(ms.Dir, "mail.xml");
			Assert.Equal(2, c2.m_doc.SelectNodes("/top/Hosts/Host[id='h1']/recs/rec").Count);
		}
	}

	[Fact]
	public void AMailGoneFromAHostWithoutRecsIsForgotten()
	{
		string dn = Path.Combine(Path.GetTempPath(), "recs" + Path.GetRandomFileName());
		Directory.CreateDirectory(dn);
		cMail c = Open(dn, "<Hosts><Host><id>h1</id><stat>0</stat></Host></Hosts>");
		c.InitDeliHosts();
		c.GetDeliHosts();
		DeliHostInfo dhi = c.DeliHostInfos(0);
		// seen in an earlier round (its file kept), not on the server in this one
		dhi.ht.HTableAddObject("<m1@x>", new RecMailInfo() { fid = "f1" });
		string fn = Path.Combine(dn, "h1", "Recive", "f1.dat");
		File.WriteAllText(fn, "");
		c.DeleteRecMail(dhi, 1);
		Assert.False(File.Exists(fn));
		Directory.Delete(dn, true);
	}

	[Fact]
	public void AMailFileIsShownDecoded()
	{
		// as the forms example opens it in MailView: a 7-bit ISO-2022-JP mail
		string fn = Path.GetTempFileName();
		File.WriteAllBytes(fn, Encoding.GetEncoding("iso-2022-jp").GetBytes("From: taro@example.jp\r\nTo: cmd@localhost\r\nSubject: 公報\r\n"
			+ "Content-Type: text/plain; charset=ISO-2022-JP\r\n\r\n公報を送ります\r\n"));
		MailView mv = FormsExample.Program.MailViewHost(fn);
		File.Delete(fn);
		Assert.Equal("公報", mv.Text);
		Assert.Equal("公報を送ります", mv.textBox1.Text.TrimEnd());
	}

	[Fact]
	public void AnImportedMailIsShownAndItsFilesSaved()
	{
		string dn = Path.Combine(Path.GetTempPath(), "shift" + Path.GetRandomFileName());
		Directory.CreateDirectory(Path.Combine(dn, "Inbox.box"));
		Directory.CreateDirectory(Path.Combine(dn, "out"));
		Encoding jis = Encoding.GetEncoding("iso-2022-jp");
		// another mailer's box: Entry.lst names m1.ALM, a raw mail (ISO-2022-JP) with two files
		File.WriteAllText(Path.Combine(dn, "Inbox.box", "Entry.lst"), "m1=1\r\n");
		File.WriteAllBytes(Path.Combine(dn, "Inbox.box", "m1.ALM"), jis.GetBytes("From: taro@example.jp\r\nTo: cmd@localhost\r\n"
			+ "Subject: 公報\r\nDate: Tue, 2 Jul 2024 10:00:00 +0900\r\nMessage-ID: <m1@x>\r\n"
			+ "Content-Type: multipart/mixed; boundary=\"B\"\r\n\r\n--B\r\nContent-Type: text/plain; charset=ISO-2022-JP\r\n\r\n"
			+ "公報を送ります\r\n--B\r\nContent-Type: application/pdf; name=\"a.pdf\"\r\nContent-Transfer-Encoding: base64\r\n\r\n"
			+ "JVBERi0x\r\n--B\r\nContent-Type: text/plain; name=\"b.txt\"\r\nContent-Transfer-Encoding: base64\r\n\r\nYmI=\r\n--B--\r\n"));
		cMail c = Open(dn, "<Hosts/>");
		c.AddShift();
		c.m_mtype = 0;
		c.m_dn = dn;
		c.ShiftMail();
		string[] tag = ((string)((ListViewItem)Assert.Single(c.m_listView1.Items)).Tag).Split('\t');
		Assert.Equal("Shift", tag[0]);

		// The window opens the listed mail; the status line names its files, a click saves them
		// where the picker says; a reply is confirmed, then written in MailSend.
		MailView mv = new MailView();
		mv.rmail = c.GetMailInfo(tag[0], tag[1]);
		Assert.Equal("公報を送ります", mv.rmail.body);
		mv.textBox1.Text = mv.rmail.body;
		mv.Show();
		ToolStripItem files = ((StatusStrip)mv.Controls[0]).Items[0];
		Assert.Equal("a.pdf b.txt", files.Text);
		EventHandler ok = (s, e) =>
		{
			foreach (string n in new string[] { "SelFiles", "MailSendConfirm" })
			{
				Form f = Application.OpenForms[n];
				if (f != null && f.Visible)
				{
					if (f is SelFiles)
						((SelFiles)f).textBox1.Text = Path.Combine(dn, "out");
					f.AcceptButton.PerformClick();
					return;
				}
			}
		};
		Application.Idle += ok;
		files.PerformClick();
		Assert.Equal("%PDF-1", File.ReadAllText(Path.Combine(dn, "out", "a.pdf")));
		Assert.Equal("bb", File.ReadAllText(Path.Combine(dn, "out", "b.txt")));
		((ToolStrip)mv.Controls[2]).Items[0].PerformClick();
		Application.Idle -= ok;
		Form ms = Application.OpenForms["MailSend"];
		Assert.NotNull(ms);
		ms.Close();
		mv.Close();
		Directory.Delete(dn, true);
	}
}
