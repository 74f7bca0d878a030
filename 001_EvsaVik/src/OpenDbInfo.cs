/*   Util Library Functions*/

using System.Windows.Forms;

namespace EvsaVik
{
    /// <summary>
    /// Holds the state of one opened database as public fields.
    /// </summary>
    public class OpenDbInfo
    {
        public string m_co, m_table, m_name, m_rtable, m_cdtable;
        public int zdb;
        public GXdb m_xdb;
        public gProDB m_gdb;
        /// <summary>
        /// Starts zdb at -1, gives each string field an empty value rather than null, and leaves
        /// both database references null.
        /// </summary>
        public OpenDbInfo()
        {
            zdb = -1;
            m_co = "";
            m_table = "";
            m_rtable = "";
            m_cdtable = "";
            m_name = "";
            m_xdb = null;
            m_gdb = null;
        }
    }
}
