namespace EvsaVik
{
	/// <summary>
	/// A run of record numbers from m_no to m_to.
	/// </summary>
	public class BmRec
	{
		public int m_no;
		public int m_to;

		public BmRec(int no)
		{
			m_no = no;
			m_to = no;
		}
	}
}
