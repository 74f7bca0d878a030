/*
 * Holds a stream position and a length, with no behaviour.
 */
namespace EvsaVik
{
	public class HzPos
	{
		public long m_pos;
		public int m_len;

		public HzPos()
		{
		}
	}
}
