using System;
using System.Collections;

namespace EvsaVik
{
	/// <summary>
	/// One document kind of a disc: its ABSTRACT line (name, ename, ks, range, count), its
	/// documents (contentsar, with posht from CONTENTS offset to index) and its key lists (keyar,
	/// with the KEYINDEX layout: block size buflen and the block counts b1, b2, ba of its three
	/// areas).
	/// </summary>
	public class CdKsInfo
	{
		public string name = "";
		public string ename = "";
		public string ks = "";
		public int ksno = -1;
		public int kstype = -1;
		public int kshts = -1;
		public string brange = "";
		public string fpn = "";
		public string epn = "";
		public int Count = 0;
		public ArrayList bar = new ArrayList();
		public ArrayList contentsar = new ArrayList();
		public Hashtable posht = new Hashtable();
		public ArrayList keyar = new ArrayList();
		public int buflen = 2048;
		public int b1 = 0;
		public int b2 = 0;
		public int ba = 0;

		public CdKsInfo()
		{
		}
		/// <summary>
		/// The key lists are copied; the documents are shared.
		/// </summary>
		public CdKsInfo Clone()
		{
			CdKsInfo ret = (CdKsInfo)MemberwiseClone();
			ret.bar = new ArrayList(bar);
			ret.contentsar = new ArrayList(contentsar);
			ret.posht = new Hashtable(posht);
			ret.keyar = new ArrayList();
			foreach (CdKeyListInfo ckli in keyar)
			{
				ret.keyar.Add(ckli.Clone());
			}
			return ret;
		}
	}
}
