using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace EvsaVik
{
	/// <summary>
	/// Per-user settings kept in dn\app.xml as
	/// &lt;top&gt;&lt;Application&gt;&lt;Section&gt;&lt;Key&gt;value&lt;/Key&gt;&lt;/Section&gt;&lt;/Application&gt;&lt;/top&gt;,
	/// the layout cMail keeps its settings in. Writes change the loaded document only;
	/// SaveProfile writes the file. Window, splitter and column records go under a section
	/// named by the caller.
	/// </summary>
	public class Profile
	{
		private string m_dn;
		private string m_fname;
		private string m_app;
		private XmlDocument m_doc = new XmlDocument();

		public Profile(string dn,string app)
		{
			m_dn = dn;
			m_app = app;
			m_fname = dn + "\\" + app + ".xml";
			if (File.Exists(m_fname))
			{
				m_doc.Load(m_fname);
			}
			else
			{
				m_doc.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><top><Application/></top>");
			}
		}
		private XmlNode App
		{
			get { return XmlUtil.CreatePath(m_doc.DocumentElement,"Application"); }
		}
		public string GetProfileString(string sec,string key,string def)
		{
			return XmlUtil.GetInnerText(App,sec + "/" + key,def);
		}
		/// <summary>
		/// The value split at sp, or null when it is empty.
		/// </summary>
		public string[] GetProfileStrings(string sec,string key,string def,char sp)
		{
			string s = GetProfileString(sec,key,def);
			if (s == null || s == "")
			{
				return null;
			}
			return s.Split(sp);
		}
		public int GetProfileInt(string sec,string key,int def)
		{
			return XmlUtil.GetInnerInt(App,sec + "/" + key,def);
		}
		public bool GetProfileBool(string sec,string key,bool def)
		{
			return XmlUtil.GetInnerBool(App,sec + "/" + key,def);
		}
		/// <summary>
		/// A null value removes the key.
		/// </summary>
		public void WriteProfileString(string sec,string key,string val)
		{
			if (val == null)
			{
				XmlNode n = App.SelectSingleNode(sec + "/" + key);
				if (n != null)
				{
					n.ParentNode.RemoveChild(n);
				}
			}
			else
			{
				XmlUtil.SetInnerText(App,sec + "/" + key,val);
			}
		}
		public void SaveProfile()
		{
			Directory.CreateDirectory(m_dn);
			m_doc.Save(m_fname);
		}
		/// <summary>
		/// Restores the bounds and maximized state that SaveWindowRec stored under name.
		/// </summary>
		public void OpenWindowRec(Form f,string name)
		{
			int w = GetProfileInt(name,"Width",-1);
			int h = GetProfileInt(name,"Height",-1);
			if (w > 0 && h > 0)
			{
				f.StartPosition = FormStartPosition.Manual;
				f.SetBounds(GetProfileInt(name,"Left",f.Left),GetProfileInt(name,"Top",f.Top),w,h);
			}
			if (GetProfileString(name,"State","") == "Maximized")
			{
				f.WindowState = FormWindowState.Maximized;
			}
		}
		public void SaveWindowRec(Form f,string name)
		{
			System.Drawing.Rectangle r = f.WindowState == FormWindowState.Normal ? f.Bounds : f.RestoreBounds;
			WriteProfileString(name,"Left",r.Left.ToString());
			WriteProfileString(name,"Top",r.Top.ToString());
			WriteProfileString(name,"Width",r.Width.ToString());
			WriteProfileString(name,"Height",r.Height.ToString());
			WriteProfileString(name,"State",f.WindowState == FormWindowState.Maximized ? "Maximized" : "Normal");
		}
		/// <summary>
		/// A stored distance that does not fit the container is left unused.
		/// </summary>
		public void OpenSplitContainer(SplitContainer sc,string name)
		{
			int d = GetProfileInt(name,"Splitter",-1);
			int size = sc.Orientation == Orientation.Vertical ? sc.Width : sc.Height;
			if (d > sc.Panel1MinSize && d < size - sc.Panel2MinSize - sc.SplitterWidth)
			{
				sc.SplitterDistance = d;
			}
		}
		public void SaveSplitContainer(SplitContainer sc,string name)
		{
			WriteProfileString(name,"Splitter",sc.SplitterDistance.ToString());
		}
		/// <summary>
		/// Column widths are kept comma-separated under name, key "Columns".
		/// </summary>
		public void OpenListViewColumn(ListView lv,string name)
		{
			string[] ws = GetProfileStrings(name,"Columns","",',');
			for (int i = 0; ws != null && i < ws.Length && i < lv.Columns.Count; i++)
			{
				int w;
				if (int.TryParse(ws[i],out w))
				{
					lv.Columns[i].Width = w;
				}
			}
		}
		public void SaveListViewColumn(ListView lv,string name)
		{
			string s = "";
			for (int i = 0; i < lv.Columns.Count; i++)
			{
				s += (i > 0 ? "," : "") + lv.Columns[i].Width.ToString();
			}
			WriteProfileString(name,"Columns",s);
		}
		/// <summary>
		/// Titles the form with the application name the profile was opened for.
		/// </summary>
		public void SetWindowTitle(Form f)
		{
			f.Text = m_app;
		}
	}
}
