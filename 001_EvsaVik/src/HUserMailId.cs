/*
 * Tracks which message IDs have already been seen for one host, and optionally one user, using a
 * tab-separated .uid file in directory dn. The constructor loads every line as a MailFile.MailInfo
 * with m_check set to 0. SetUserMailId then looks up each incoming mail and sets m_check to 1 on
 * entries that were already stored. SaveUserMailId rewrites the file with only the entries flagged
 * that way. Calls are expected in that order: construct, pass each mail, then save.
 */
using System;
using System.IO ;
using System.Collections ;

namespace EvsaVik
{
	// -----
	// 受信ユーザとMessage-ID管理メソッド
	// -----
	public class HUserMailId
	{
		public class JMailAddress
		{
			public int				type = 0 ;
			public string			maddress = "" ;
			public JMailAddress()
			{
			}
		}

		private ArrayList		m_uids = new ArrayList();
		private string		m_fname = "" ;
		public int			m_result = -1 ;
		// -----
		// コンストラクタ
		// -----
		public HUserMailId(string hname , string user , string dn)
		{
			// A null user gives dn\hname.uid; otherwise the user is added, so hname "pop" with
			// user "u1" gives dn\pop-u1.uid.
			if (user == null)
			{
				m_fname = dn + "\\" + hname + ".uid" ;
			}
			else
			{
				m_fname = dn + "\\" + hname + "-" + user + ".uid" ;
			}
			if (File.Exists(m_fname))
			{
				FileStream fs = new FileStream(m_fname ,System.IO.FileMode.Open ,System.IO.FileAccess.Read);
				StreamReader sr = new StreamReader(fs);
				string rs = "";
				rs = sr.ReadLine();
				while (rs != null)
				{
					// Each line needs at least three tab-separated fields: message ID, date, and
					// error number. Fewer fields throw IndexOutOfRangeException, and a non-numeric
					// third field throws FormatException.
					string[] ss = rs.Split('\t');
					MailFile.MailInfo mi = new MailFile.MailInfo();
					mi.m_rdat = 0 ;
					mi.m_error = Convert.ToInt32(ss[2]);
					mi.m_rdate = ss[1];
					mi.m_messageid = ss[0];
					mi.m_check = 0 ;
					m_uids.Add(mi);
					rs = sr.ReadLine();
				}
				sr.Close();
				fs.Close();
			}
		}

		/// <summary>
		/// Linear scan comparing m_messageid only; returns the first stored entry with that ID, or
		/// null.
		/// </summary>
		public MailFile.MailInfo FindMailInfo(MailFile.MailInfo mi)
		{
			for (int i = 0 ; i < m_uids.Count ; i++)
			{
				MailFile.MailInfo ami = (MailFile.MailInfo)m_uids[i];
				if (ami.m_messageid == mi.m_messageid)
				{
					return ami ;
				}
			}
			return null ;
		}

		/// <summary>
		/// Returns 0 for an unknown ID, which is appended with m_check and m_error 0, and also for
		/// a known ID whose stored m_error is 0. Returns 1 for a known ID with a nonzero error;
		/// known IDs are flagged m_check 1 so the save keeps them.
		/// </summary>
		public int SetUserMailId(MailFile.MailInfo mi)
		{
			int stat = 1 ;
			MailFile.MailInfo ami = FindMailInfo(mi);
			if (ami == null)
			{
				m_uids.Add(mi);
				mi.m_check = 0 ;
				mi.m_error = 0 ;
				stat = 0 ;
			}
			else
			{
				ami.m_check = 1 ;
				if (ami.m_error == 0)
				{
					stat = 0 ;
				}
			}
			return stat ;
		}

		public void SaveUserMailId()
		{
			// FileMode.Create truncates the file, so any entry whose m_check is not 1 is dropped
			// from it.
			FileStream fs = new FileStream(m_fname ,System.IO.FileMode.Create ,System.IO.FileAccess.ReadWrite);
			StreamWriter sw = new StreamWriter(fs);
			for (int i = 0 ; i < m_uids.Count ; i++)
			{
				MailFile.MailInfo mi = (MailFile.MailInfo)m_uids[i];
				if (mi.m_check == 1)
				{
					sw.WriteLine(mi.m_messageid + "\t" + mi.m_rdate + "\t" + mi.m_error.ToString());
				}
			}
			sw.Close();
			fs.Close();
		}
	}
}
