using System.Collections;

namespace EvsaVik
{
	/// <summary>
	/// One mail host of cMail (a Host of its settings file): POP3 and SMTP settings, the
	/// forwarding rules (DeliInfo), the Message-IDs seen (ht: RecMailInfo by Message-ID) and the
	/// mails new in this round (nMail).
	/// </summary>
	public class DeliHostInfo
	{
		public string		id = "" ;
		public int			stat = -1 ;
		public int			dflg = 0 ;
		public string		pop = "" ;
		public int			pport = 110 ;
		public string		login = "" ;
		public string		passwd = "" ;
		public string		smtp = "" ;
		public int			sport = 25 ;
		public int			sauth = 0 ;
		public string		to = "" ;
		public ArrayList	delis = new ArrayList();
		public HTable		ht = new HTable();
		public ArrayList	nMail = new ArrayList();
		public DeliHostInfo()
		{
		}
	}
}
