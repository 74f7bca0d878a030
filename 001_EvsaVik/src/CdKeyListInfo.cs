using System;

namespace EvsaVik
{
	/// <summary>
	/// One search key of a document kind, as CONTROL lists it: key code, name, keydoc (0 a value
	/// may name many documents, 1 one), keylen (65535 variable), keynum values, and where its
	/// blocks are in KEYINDEX. ht holds its values (each with a DocPtr[]) once read, else null.
	/// </summary>
	public class CdKeyListInfo
	{
		public string key = "";
		public string name = "";
		public string ename = "";
		public string lkey = "";
		public string kid = "";
		public int keydoc = 0;
		public int keylen = 65535;
		public int keynum = 0;
		public int sblk1 = 0;
		public int nblk1 = 0;
		public int sblk2 = 0;
		public int nblk2 = 0;
		public HTable ht = null;

		public CdKeyListInfo()
		{
		}
		/// <summary>
		/// The values read are shared.
		/// </summary>
		public CdKeyListInfo Clone()
		{
			return (CdKeyListInfo)MemberwiseClone();
		}
	}
}
