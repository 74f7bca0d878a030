namespace EvsaVik
{
	/// <summary>
	/// A mail seen on a host: its file id and whether it was still there this round (cmail 1).
	/// </summary>
	public class RecMailInfo
	{
		public string		fid = "" ;
		public int			cmail = 0 ;
		public RecMailInfo()
		{
		}
	}
}
