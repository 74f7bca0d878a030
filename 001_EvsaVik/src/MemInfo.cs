/*
 * Holds an integer id, an integer upd and a text, starting as -1, 0 and empty.
 */
using System.Windows.Forms;
using System.ServiceProcess;

namespace EvsaVik
{
	public class MemInfo {
		public int id;
		public int upd;
		public string txt;
		public MemInfo() {
			id = -1;
			upd = 0;
			txt = "";
		}
	}
}
