using System;
using System.IO;
using System.Threading;
using EvsaVik;
using xdbrtlib;

namespace zallaRen
{
	/// <summary>
	/// The web and mail service: WebStart cdn [sdn]. Settings in sdn\myuPMain.xml (Profile):
	/// Xdb/Host, Xdb/Port of the xdb server, Web/Port (not 80), Web/Data for session files and
	/// Web/DvdList (a disc's Dirctory relative to sdn); where Mail/Host is given, ClassMail runs
	/// as well on Mail/Port, Login, Passwd (StringUtil.Scramble), SHost, SPort, SLogin, SPasswd,
	/// Sender.
	/// </summary>
	public class Program
	{
		public static void Main(string[] args)
		{
			// full paths: under MONO_IOMAP a relative "dir\file" is not found
			string cdn = Path.GetFullPath(args[0]);
			string sdn = Path.GetFullPath(args.Length > 1 ? args[1] : args[0]);
			Profile pf = new Profile(sdn, "myuPMain");
			string host = pf.GetProfileString("Xdb", "Host", "127.0.0.1");
			string port = pf.GetProfileString("Xdb", "Port", "23110");
			XdbServer xs = new XdbServer();
			xs.Open(host, port);
			DvdListInfo dl = new DvdListInfo();
			dl.LoadList(sdn + "\\" + pf.GetProfileString("Web", "DvdList", "DvdList.xml"));
			foreach (DvdListRec r in dl.Dvds)
			{
				r.Dirctory = Path.GetFullPath(Path.Combine(sdn, r.Dirctory));
			}

			ClassWeb cw = new ClassWeb();
			cw.m_cdn = cdn;
			cw.m_sdn = sdn;
			cw.m_data = Path.Combine(sdn, pf.GetProfileString("Web", "Data", "Data"));
			Directory.CreateDirectory(cw.m_data);
			cw.port = pf.GetProfileInt("Web", "Port", 8080);
			cw.m_xserver = xs;
			cw.m_xfile.Open(host + ":" + port);
			cw.m_xfile.m_xmlpath = cdn + "\\XmlXsl\\Xml";
			cw.m_xfile.m_xslpath = cdn + "\\XmlXsl\\Xsl";
			cw.m_xfile.m_envpath = cdn + "\\XmlXsl\\Env";
			cw.m_pfile = pf;
			cw.m_dvdlst = dl;
			cw.m_pr = new PatReki(sdn + "\\PatDocReki.xml");
			new Thread(new ThreadStart(cw.Work)).Start();

			if (pf.GetProfileString("Mail", "Host", "") != "")
			{
				StringUtil su = new StringUtil();
				ClassMail cm = new ClassMail();
				cm.m_xserver = xs;
				cm.m_dvdlst = dl;
				cm.m_pfile = pf;
				cm.m_cdn = cdn;
				cm.m_sdn = sdn;
				cm.m_host = pf.GetProfileString("Mail", "Host", "");
				cm.m_port = pf.GetProfileString("Mail", "Port", "110");
				cm.m_login = pf.GetProfileString("Mail", "Login", "");
				cm.m_passwd = su.DeScramble(pf.GetProfileString("Mail", "Passwd", ""));
				cm.m_shost = pf.GetProfileString("Mail", "SHost", cm.m_host);
				cm.m_sport = pf.GetProfileString("Mail", "SPort", "25");
				cm.m_slogin = pf.GetProfileString("Mail", "SLogin", "");
				cm.m_spasswd = su.DeScramble(pf.GetProfileString("Mail", "SPasswd", ""));
				cm.m_sender = pf.GetProfileString("Mail", "Sender", cm.m_login);
				new Thread(new ThreadStart(cm.Work)).Start();
			}
			Console.WriteLine("web service started on port " + cw.port);
		}
	}
}
