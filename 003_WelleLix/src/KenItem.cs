namespace WelleLix
{
	/// <summary>
	/// One step of a search: its kind (nao: 0 a condition, 3 a logic expression over earlier
	/// steps, others a line with no map of its own), the key, its name and table, the input text,
	/// the result bitmap and the step's number in expressions (rno, 1-based; -1 for none).
	/// </summary>
	public class KenItem
	{
		public int		m_nao = 0;
		public int		m_rno = -1;
		public string	m_key = "";
		public string	m_keyname = "";
		public string	m_keytable = "";
		public string	m_txt = "";
		public byte[]	m_map = null;
	}
}
