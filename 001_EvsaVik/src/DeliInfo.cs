namespace EvsaVik
{
	/// <summary>
	/// A forwarding rule of a mail host: itti 0 From equals addr, 3 From contains it.
	/// </summary>
	public class DeliInfo
	{
		public string		addr = "" ;
		public int			itti = 3 ;
		public DeliInfo()
		{
		}
	}
}
