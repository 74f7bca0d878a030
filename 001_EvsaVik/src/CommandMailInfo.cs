/*
 * Groups a login string, a gMail.RecMail value and a Hashtable into one record.
 */
using System.Collections ;

namespace EvsaVik
{
	public class CommandMailInfo
	{
		public string			login = "" ;
		public gMail.RecMail	rmail ;
		public Hashtable		ht ;
		
		public CommandMailInfo()
		{
		}
	}
}
