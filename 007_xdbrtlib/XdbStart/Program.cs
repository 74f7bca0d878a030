using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using System.Xml;
using EvsaVik;

namespace xdbrtlib
{
	/// <summary>
	/// The xdb server: XdbStart xdbdir [sdn]. For each channels/channel of xdbdir\serviceenv.xml
	/// a TCP channel on port dat (bound to host when given) serves RtObject, and SubObject as
	/// well where the settings name subhosts; clients reach tcp://host:port/RtObject.
	/// </summary>
	public class Program
	{
		public static void Main(string[] args)
		{
			// full paths: under MONO_IOMAP a relative "dir\file" is not found
			string dn = Path.GetFullPath(args[0]);
			Start(dn, Path.GetFullPath(args.Length > 1 ? args[1] : args[0]));
			// a folder that the data holds relative (cdinfo's disc folder "..\disc") is taken from the server's folder
			Directory.SetCurrentDirectory(dn);
			Console.WriteLine("xdb server started");
			Thread.Sleep(Timeout.Infinite);
		}

		public static void Start(string dn, string sdn)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(dn + "\\serviceenv.xml");
			XmlNodeList chs = doc.SelectNodes("/serviceenv/channels/channel");
			for (int i = 0; i < chs.Count; i++)
			{
				Hashtable props = new Hashtable();
				props["name"] = "xdb" + i;
				props["port"] = XmlUtil.GetInnerInt(chs[i], "dat", 0);
				if (XmlUtil.GetInnerText(chs[i], "host", "") != "")
				{
					props["bindTo"] = XmlUtil.GetInnerText(chs[i], "host", "");
				}
				ChannelServices.RegisterChannel(new TcpChannel(props, null, null), false);
			}
			RemotingConfiguration.RegisterWellKnownServiceType(typeof(RtObject), "RtObject", WellKnownObjectMode.Singleton);
			if (doc.SelectSingleNode("/serviceenv/subhosts") != null)
			{
				new SubObject().Init(dn);
				RemotingConfiguration.RegisterWellKnownServiceType(typeof(SubObject), "SubObject", WellKnownObjectMode.Singleton);
			}
			for (int i = 0; i < chs.Count; i++)
			{
				RtObject rto = new RtObject();
				rto.InitDir(dn, sdn);
				rto.InitXdb(i, XmlUtil.GetInnerInt(chs[i], "dat", 0));
			}
		}
	}
}
