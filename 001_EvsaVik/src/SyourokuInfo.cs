using System;
using System.Collections;
using System.IO;
using System.Xml;

namespace EvsaVik
{
	/// <summary>
	/// An abstract layout (Extract\*.xml): m_div documents a page, each in a slot m_LayHeight
	/// high (boxed when m_drawbox), laid out by m_items. An item is text, an "Image" (the
	/// document's first figure) or "Images" (its drawings); a text item shows its fixed Text, a
	/// whole section (Sdo: BIJ, ABJ, CLJ, DEJ) or, with a Tag such as 【発明の名称】, the rest of the
	/// section line that starts with it; Ks limits an item to one kind. m_mis holds the documents
	/// laid out, each with its filled items. The constructor takes the file's path or XML text.
	/// </summary>
	public class SyourokuInfo
	{
		public int m_div = 1;
		public int m_LayHeight = 2800;
		public bool m_drawbox = false;
		public ArrayList m_items = new ArrayList();
		public ArrayList m_mis = new ArrayList();

		public class SyourokuItem
		{
			public int m_id = -1;
			public string type = "Text";
			public int x;
			public int y;
			public int w;
			public int h;
			public int fs = 10;
			public int gkan = 0;
			public int cols = 1;
			public int rows = 1;
			public bool multline = false;
			public bool expand = false;
			public bool wexpand = false;
			public int exby = -1;
			public string sdo = "";
			public string tag = "";
			public string ks = "";
			public int ID = -1;
			public int Pw = -1;
			public int Ph = -1;
			public string Text = "";

			public SyourokuItem Clone()
			{
				return (SyourokuItem)MemberwiseClone();
			}
		}
		public class SyourokuDoc
		{
			public int Id = -1;
			public int dvdno = -1;
			public string ks = "";
			public string file = "";
			public ArrayList m_items = new ArrayList();
		}

		public SyourokuInfo()
		{
		}
		public SyourokuInfo(string src)
		{
			XmlDocument doc = new XmlDocument();
			if (src.TrimStart().StartsWith("<"))
			{
				doc.LoadXml(src);
			}
			else if (File.Exists(src))
			{
				doc.Load(src);
			}
			else
			{
				return;
			}
			XmlNode top = doc.SelectSingleNode("/top");
			m_div = XmlUtil.GetInnerInt(top,"Div",1);
			m_LayHeight = XmlUtil.GetInnerInt(top,"LayHeight",2800);
			m_drawbox = XmlUtil.GetInnerBool(top,"DrawBox",false);
			m_items = ReadItems(top);
			foreach (XmlNode dnode in top.SelectNodes("Docs/Doc"))
			{
				SyourokuDoc sd = new SyourokuDoc();
				sd.Id = XmlUtil.GetInnerInt(dnode,"Id",-1);
				sd.dvdno = XmlUtil.GetInnerInt(dnode,"DvdNo",-1);
				sd.ks = XmlUtil.GetInnerText(dnode,"Ks","");
				sd.file = XmlUtil.GetInnerText(dnode,"File","");
				sd.m_items = ReadItems(dnode);
				m_mis.Add(sd);
			}
		}
		public void SetMi(MainInfo mi)
		{
			SyourokuDoc sd = new SyourokuDoc();
			sd.Id = mi.Id;
			sd.dvdno = mi.dvdno;
			sd.ks = mi.ks;
			sd.file = mi.file;
			m_mis.Add(sd);
		}
		/// <summary>
		/// The items for documents of kind ks.
		/// </summary>
		public ArrayList GetKsItems(string ks)
		{
			ArrayList ret = new ArrayList();
			foreach (SyourokuItem it in m_items)
			{
				if (it.ks == "" || it.ks == ks)
				{
					ret.Add(it);
				}
			}
			return ret;
		}
		/// <summary>
		/// Fills the items from one document: the sections' text, and for an Image item the image
		/// imageno with its pixel size (-1 when the document has no such image). flg 1 fills items
		/// itself, 0 copies of them; the filled items are returned.
		/// </summary>
		public ArrayList GetLayoutData(myuPatDoc md,ArrayList items,string bij,string abj,string clj,string dej,int flg,int imageno)
		{
			ArrayList ret = new ArrayList();
			string[] sdos = {"BIJ","ABJ","CLJ","DEJ"};
			string[] texts = {bij,abj,clj,dej};
			foreach (SyourokuItem it0 in items)
			{
				SyourokuItem it = flg == 1 ? it0 : it0.Clone();
				if (it.type == "Image")
				{
					it.ID = imageno;
					TiffItem ti = md.GetTiffItem(imageno);
					it.Pw = ti == null ? -1 : ti.GetValue(TiffItem.Pw);
					it.Ph = ti == null ? -1 : ti.GetValue(TiffItem.Ph);
				}
				else if (it.sdo != "" && Array.IndexOf(sdos,it.sdo) > -1)
				{
					it.Text = GetTagText(texts[Array.IndexOf(sdos,it.sdo)],it.tag);
				}
				ret.Add(it);
			}
			return ret;
		}
		/// <summary>
		/// The rest of the line of text that starts with tag, or the whole text without a tag; ""
		/// when the tag is not there.
		/// </summary>
		public static string GetTagText(string text,string tag)
		{
			if (tag == "")
			{
				return text;
			}
			int i = text.IndexOf(tag);
			if (i < 0)
			{
				return "";
			}
			string s = text.Substring(i + tag.Length);
			int e = s.IndexOfAny(new char[] {'\r','\n'});
			return (e < 0 ? s : s.Substring(0,e)).Trim();
		}
		/// <summary>
		/// The items of the XML text that MakeItemsString writes.
		/// </summary>
		public ArrayList GetItemsString(string nai)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(nai);
			return ReadItems(doc.SelectSingleNode("/top"));
		}
		public string MakeItemsString(ArrayList items)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><top/>");
			WriteItems(doc.DocumentElement,items);
			return doc.OuterXml;
		}
		public override string ToString()
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><top><Docs/></top>");
			XmlNode top = doc.DocumentElement;
			XmlUtil.SetInnerInt(top,"Div",m_div);
			XmlUtil.SetInnerInt(top,"LayHeight",m_LayHeight);
			XmlUtil.SetInnerBool(top,"DrawBox",m_drawbox);
			WriteItems(top,m_items);
			foreach (SyourokuDoc sd in m_mis)
			{
				XmlNode dnode = top.SelectSingleNode("Docs").AppendChild(doc.CreateElement("Doc"));
				XmlUtil.SetInnerInt(dnode,"Id",sd.Id);
				XmlUtil.SetInnerInt(dnode,"DvdNo",sd.dvdno);
				XmlUtil.SetInnerText(dnode,"Ks",sd.ks);
				XmlUtil.SetInnerText(dnode,"File",sd.file);
				WriteItems(dnode,sd.m_items);
			}
			return doc.OuterXml;
		}
		private static ArrayList ReadItems(XmlNode pnode)
		{
			ArrayList ret = new ArrayList();
			foreach (XmlNode n in pnode.SelectNodes("Items/Item"))
			{
				SyourokuItem it = new SyourokuItem();
				it.m_id = XmlUtil.GetInnerInt(n,"Id",-1);
				it.type = XmlUtil.GetInnerText(n,"Type","Text");
				it.x = XmlUtil.GetInnerInt(n,"X",0);
				it.y = XmlUtil.GetInnerInt(n,"Y",0);
				it.w = XmlUtil.GetInnerInt(n,"W",0);
				it.h = XmlUtil.GetInnerInt(n,"H",0);
				it.fs = XmlUtil.GetInnerInt(n,"Fs",10);
				it.gkan = XmlUtil.GetInnerInt(n,"Gkan",0);
				it.cols = XmlUtil.GetInnerInt(n,"Cols",1);
				it.rows = XmlUtil.GetInnerInt(n,"Rows",1);
				it.multline = XmlUtil.GetInnerBool(n,"MultLine",false);
				it.expand = XmlUtil.GetInnerBool(n,"Expand",false);
				it.wexpand = XmlUtil.GetInnerBool(n,"WExpand",false);
				it.exby = XmlUtil.GetInnerInt(n,"ExBy",-1);
				it.sdo = XmlUtil.GetInnerText(n,"Sdo","");
				it.tag = XmlUtil.GetInnerText(n,"Tag","");
				it.ks = XmlUtil.GetInnerText(n,"Ks","");
				it.ID = XmlUtil.GetInnerInt(n,"ID",-1);
				it.Pw = XmlUtil.GetInnerInt(n,"Pw",-1);
				it.Ph = XmlUtil.GetInnerInt(n,"Ph",-1);
				it.Text = XmlUtil.GetInnerText(n,"Text","");
				ret.Add(it);
			}
			return ret;
		}
		private static void WriteItems(XmlNode pnode,ArrayList items)
		{
			XmlNode inodes = XmlUtil.CreatePath(pnode,"Items");
			foreach (SyourokuItem it in items)
			{
				XmlNode n = inodes.AppendChild(pnode.OwnerDocument.CreateElement("Item"));
				XmlUtil.SetInnerInt(n,"Id",it.m_id);
				XmlUtil.SetInnerText(n,"Type",it.type);
				XmlUtil.SetInnerInt(n,"X",it.x);
				XmlUtil.SetInnerInt(n,"Y",it.y);
				XmlUtil.SetInnerInt(n,"W",it.w);
				XmlUtil.SetInnerInt(n,"H",it.h);
				XmlUtil.SetInnerInt(n,"Fs",it.fs);
				XmlUtil.SetInnerInt(n,"Gkan",it.gkan);
				XmlUtil.SetInnerInt(n,"Cols",it.cols);
				XmlUtil.SetInnerInt(n,"Rows",it.rows);
				XmlUtil.SetInnerBool(n,"MultLine",it.multline);
				XmlUtil.SetInnerBool(n,"Expand",it.expand);
				XmlUtil.SetInnerBool(n,"WExpand",it.wexpand);
				XmlUtil.SetInnerInt(n,"ExBy",it.exby);
				XmlUtil.SetInnerText(n,"Sdo",it.sdo);
				XmlUtil.SetInnerText(n,"Tag",it.tag);
				XmlUtil.SetInnerText(n,"Ks",it.ks);
				XmlUtil.SetInnerInt(n,"ID",it.ID);
				XmlUtil.SetInnerInt(n,"Pw",it.Pw);
				XmlUtil.SetInnerInt(n,"Ph",it.Ph);
				XmlUtil.SetInnerText(n,"Text",it.Text);
			}
		}
	}
}
