using System;
using System.IO;
using System.Windows.Forms;

namespace PDvdMaker
{
    static class Program
    {
        /// <summary>
        /// The common folder (Project.xml, KeyList.xml, PatDocReki.xml, Siki\User, AppInfo.xml)
        /// is the first argument, by default data/common.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            MainForm mform = new MainForm();
            mform.m_cdn = Path.GetFullPath(args.Length > 0 ? args[0] : "data/common");
            Application.Run(mform);
        }
    }
}
