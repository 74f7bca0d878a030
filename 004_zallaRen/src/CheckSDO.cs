using System;

namespace zallaRen
{
	/// <summary>
	/// A section (Sdo, e.g. "CLJ") in a checked list, shown by its name.
	/// </summary>
	public class CheckSDO
	{
		public string Sdo = "";
		public string Name = "";
		public CheckSDO(string sdo,string name)
		{
			Sdo = sdo;
			Name = name;
		}
		public override string ToString()
		{
			return Name;
		}
	}
}
