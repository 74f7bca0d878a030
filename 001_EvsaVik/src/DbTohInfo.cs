using System;
using System.Collections;
using xdbrtlib;

namespace EvsaVik
{
	/// <summary>
	/// Copies the documents of a disc into the patent database m_co of an xdb server: Begin
	/// records the disc in its "cdinfo" table (3 name: cdtype + hdate, 4 kind, 5 ver, 6 hdate, 7 ban,
	/// 8 nban, 9 the disc folder, 10 pver) and
	/// starts its full-text index, each Toh saves one document of m_cdlst into "main" (the columns
	/// MainInfo reads: 1 the copy date, 3 bk, 4 wpn, 5 an, 6 title, 7 file, 8 ks, 9 to 11 si, ipc
	/// and pa as XML, 12 the disc number, 13 its date, 15 dockey, 16 first image) with its sections'
	/// text and its key data into "keys" (3 dockey, then one column a key code), and End commits
	/// the tables, which closes the index.
	/// </summary>
	public class DbTohInfo
	{
		public string m_cdn = "";
		public PatReki m_pr = null;
		public XdbServer m_xserver = null;
		public string m_co = "";
		public int m_dvdno = -1;

		public DbTohInfo(string cdn)
		{
			m_cdn = cdn;
		}
		public void SetXdb(XdbServer xserver,string co)
		{
			m_xserver = xserver;
			m_co = co;
		}
		public void DbCopyFromDvdBegin(PCdrom cdrom,int cnt)
		{
			RtObject rt = m_xserver.GetMyObject(m_co,"cdinfo");
			string[][] paths = rt.GetPathInfo(m_co,"cdinfo",null,0);
			string[] dat = NewRow(paths.Length);
			for (int i = 0; i < paths.Length; i++)
			{
				if (paths[i][0].EndsWith("name"))
				{
					dat[i] = cdrom.cdtype + cdrom.hdate;
				}
			}
			// the kind as the web's disc tree groups it: 未 (公開), 登 and 実 (登録)
			dat[4] = cdrom.cdtype == "B" ? "登" : cdrom.cdtype == "Y" ? "実" : "未";
			dat[5] = cdrom.ver;
			dat[6] = cdrom.hdate;
			dat[7] = cdrom.ban;
			dat[8] = cdrom.nban;
			dat[9] = cdrom.m_dn;
			dat[10] = cdrom.m_pver.ToString();
			m_dvdno = rt.SaveData(m_co,"cdinfo",paths,dat,null);
			m_xserver.GetMyObject(m_co,"main").BeginTohCd(m_co,"main",m_dvdno,cnt,m_cdn);
		}
		public void DbCopyFromDvdToh(PCdrom cdrom,int no,string syudate)
		{
			MainInfo mi = (MainInfo)cdrom.m_cdlst[no];
			RtObject rt = m_xserver.GetMyObject(m_co,"main");
			string[][] paths = rt.GetPathInfo(m_co,"main",null,0);
			string[] dat = NewRow(paths.Length);
			dat[1] = syudate;
			dat[3] = mi.bk;
			dat[4] = mi.wpn;
			dat[5] = mi.an;
			dat[6] = mi.title;
			dat[7] = mi.file;
			dat[8] = mi.ks;
			foreach (string s in mi.si)
			{
				dat[9] += "<si>" + s + "</si>";
			}
			foreach (string s in mi.ipc)
			{
				dat[10] += "<ipc>" + s + "</ipc>";
			}
			foreach (CdPaInfo pa in mi.pa)
			{
				dat[11] += "<pa><co>" + pa.co + "</co><name>" + pa.name + "</name><num>" + pa.num + "</num></pa>";
			}
			dat[12] = m_dvdno.ToString();
			dat[13] = cdrom.hdate;
			dat[15] = mi.ks + "@" + mi.file;
			dat[16] = cdrom.GetFirstImageNo(mi.ks,mi.file,-1).ToString();
			string[][] sdotxt = null;
			myuPatDoc md = new myuPatDoc();
			if (md.Open(m_pr,mi.GetPatPath(cdrom.m_dn,cdrom.m_pver)))
			{
				md.SetSgml(-1,null,null,null,null,-1);
				string[][] li = PatUtil.GetSdoList();
				sdotxt = new string[li.Length][];
				for (int i = 0; i < li.Length; i++)
				{
					sdotxt[i] = new string[] {li[i][0],md.GetSdoString(md.GetSdoPosRec(new string[] {li[i][0]}),li[i][0])};
				}
				md.Close();
			}
			rt.SaveData(m_co,"main",paths,dat,sdotxt);
			RtObject krt = m_xserver.GetMyObject(m_co,"keys");
			string[][] kpaths = krt.GetPathInfo(m_co,"keys",null,0);
			string[] kdat = NewRow(kpaths.Length);
			kdat[3] = dat[15];
			for (int i = 4; i < kpaths.Length; i++)
			{
				MainKeyInfo mki = mi.GetMainKeyInfo(kpaths[i][0]);
				if (mki != null)
				{
					kdat[i] = String.Join("\t",(string[])mki.datar.ToArray(typeof(string)));
				}
			}
			krt.SaveData(m_co,"keys",kpaths,kdat,null);
		}
		public void DbCopyFromDvdEnd()
		{
			m_xserver.GetMyObject(m_co,"cdinfo").Commit(m_co,"cdinfo");
			m_xserver.GetMyObject(m_co,"main").Commit(m_co,"main");
			m_xserver.GetMyObject(m_co,"keys").Commit(m_co,"keys");
		}
		private static string[] NewRow(int len)
		{
			string[] dat = new string[len];
			for (int i = 0; i < len; i++)
			{
				dat[i] = "";
			}
			return dat;
		}
	}
}
