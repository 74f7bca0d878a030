/*
 * Reads a string value from the Windows registry, either under a hive chosen by number or always
 * under the local machine hive.
 */
using System.Windows.Forms;
using Microsoft.Win32;

namespace EvsaVik
{
	public class RegUtil
	{
		public static int LocalMachine = 0;
		public static int CurrentUser = 1;
		public static int ClassesRoot = 2;

		public static string GetRegValue(int hkey, string svname, string param)
		{
			////////////////////////////////////////////////////
			// hkey = 0:HKEY_LOCAL_MACHINE
			//        1:HKEY_CURRENT_USER
			//        2:HKEY_CLASSES_ROOT
			// svname : キー名
			// param
			string val = "";
			RegistryKey rk = null;
			// Any hkey other than 0, 1 or 2 leaves rk null, so the empty string is returned.
			if (hkey == 0)
			{
				rk = Registry.LocalMachine.OpenSubKey(svname);
			}
			else if (hkey == 1)
			{
				rk = Registry.CurrentUser.OpenSubKey(svname);
			}
			else if (hkey == 2)
			{
				rk = Registry.ClassesRoot.OpenSubKey(svname);
			}

			if (rk != null)
			{
				// A missing value name yields GetValue's null rather than the empty default, and a
				// non-string value makes this cast throw.
				val = (string)rk.GetValue(param);
				rk.Close();
			}
			return val;
		}

		public static string GetRegValue(string svname, string param)
		{
			string val = "";
			string keyname = svname;

			RegistryKey rk = Registry.LocalMachine.OpenSubKey(keyname);
			if (rk != null)
			{
				val = (string)rk.GetValue(param);
				rk.Close();
			}
			return val;
		}
	}

}
