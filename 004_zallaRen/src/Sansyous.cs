using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using EvsaVik;

namespace zallaRen
{
	/// <summary>
	/// A document's reference file m_link (found in its section m_sdo) from its disc: a table
	/// (.app) as text, a sequence list (.xml) as its images, a PDF opened by the system.
	/// LayoutForm keeps one as the MDI child named "Sansyous".
	/// </summary>
	public class Sansyous : System.Windows.Forms.Form
	{
		public Profile m_pfile;
		public string m_cdn = "";
		public string[] m_idx;
		public PCdrom[] m_cdroms;
		public MainInfo m_mi;
		public string m_link = "";
		public string m_sdo = "";
		public SyriRel.myLayout myLayout1;

		public Sansyous()
		{
			this.myLayout1 = new SyriRel.myLayout();
			this.myLayout1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.myLayout1.m_Sample = true;
			this.ClientSize = new System.Drawing.Size(480, 400);
			this.Controls.Add(this.myLayout1);
			this.Name = "Sansyous";
			this.Text = "参照";
		}
		public void SetLayout()
		{
			PCdrom pc = m_cdroms[m_mi.Id];
			this.Text = "参照：" + m_link + " (" + m_sdo + ")";
			myLayout1.ClearData();
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(pc.GetSansyouData(m_mi.ks,m_mi.file,m_link,0));
			XmlNode top = doc.SelectSingleNode("/top");
			string type = XmlUtil.GetInnerText(top,"Type","");
			if (type == "App"){
				myLayout1.DrawText(XmlUtil.GetInnerText(top,"Nai",""),100,100,1900,2700,32,50,0,18,null,null,-1,false,-1,m_sdo);
			}
			else if (type == "Xml"){
				int y = 100;
				foreach (XmlNode n in top.SelectNodes("Files/File")){
					byte[] b = pc.GetSansyouImage(m_mi.ks,m_mi.file,m_link,XmlUtil.GetInnerText(n,"Name",""),0);
					if (b != null){
						Image im = Image.FromStream(new MemoryStream(b));
						int h = 1900 * im.Height / im.Width;
						myLayout1.DrawImage(new MemoryStream(b),im.Width,im.Height,100,y,1900,h,-1);
						y += h + 50;
					}
				}
			}
			else if (type == "Pdf"){
				string fn = Path.Combine(Path.GetTempPath(),m_link);
				File.WriteAllBytes(fn,pc.GetSansyouPdf(m_mi.ks,m_mi.file,m_link));
				Process.Start(fn);
			}
			myLayout1.Refresh();
		}
	}
}
