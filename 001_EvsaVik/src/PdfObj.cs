namespace EvsaVik
{
	/// <summary>
	/// One numbered object of a PdfFile (PdfFile.m_obj): its body, written between
	/// "m_no 0 obj" and "endobj".
	/// </summary>
	public class PdfObj
	{
		public int m_no;
		public byte[] m_data;

		public PdfObj(int no,byte[] data)
		{
			m_no = no;
			m_data = data;
		}
	}
}
