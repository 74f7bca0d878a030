/*
 * Holds one mail account's settings and state: name, user, host, login/passwd and slogin/spasswd
 * pairs, addresses, a HUserMailId for seen message IDs, and option values, with maxchar defaulting
 * to 4000.
 */
using System.Collections ;

namespace EvsaVik
{
	public class RecMailUserInfo
	{
		public HUserMailId		humi ;
		public int			stat = 0 ;
		public string			name = "" ;
		public string			user = "" ;
		public string			host = "" ;
		public string			login = "" ;
		public string			passwd = "" ;
		public string			slogin = "" ;
		public string			spasswd = "" ;
		public string			maddress =  "" ;
		public string			taddress =  "" ;
		public string			cpasswd =  "" ;
		public int				tempfile = 0 ;
		public int				maxchar = 4000 ;
		public int				onlysubject = 0; 
		public ArrayList			tcaddrs = new ArrayList();
		public RecMailUserInfo()
		{
		}
	}
}
