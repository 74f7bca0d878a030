/*
 * Holds one preloaded buffer keyed by cd number, level and pcode.
 */
namespace EvsaVik
{
	public class LoadPcodeInfo
	{
		public byte[] m_buf;
		public int m_blen;
		public int m_cdno=-1;
		public int m_lvl=-1;
		public int m_pcode=-1;
	}
}
