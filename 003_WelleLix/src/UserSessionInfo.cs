/*
 * Plain data holder for a session hashtable, session id, login and auth value.
 */
using System.Web;
using System.Collections;


namespace WelleLix
{
	public class UserSessionInfo
	{
		public Hashtable Session;
		public string	m_sessionid="";
		public string	Login="";
		public int		Auth = -1;

		public UserSessionInfo()
		{

		}
	}
}
