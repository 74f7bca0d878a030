/*
 * Loads JCode.xml from an XdbServer object or, without a server, from a folder. SetJCodeKeyClass
 * then turns its SetJCodes list into the shared kis array and its SelectJCodes list into m_gtable.
 * It also builds one JCodeKeyClass per disc, which maps each defined code's values to document
 * keys read from a per-disc XML file. GetKeyInfos, GetKeyInfo and GetKeyData read what
 * SetJCodeKeyClass stored, so they need it to have run first.
 */
using System;
using System.Collections;
using System.Xml;
using System.Windows.Forms;
using System.IO;
using xdbrtlib;
using EvsaVik;

namespace zallaRen
{
    public class JCodeClass
    {
        /// <summary>
        /// When this is non-null, GetLoadDocument asks the server for JCode.xml and ignores m_cdn.
        /// </summary>
        public XdbServer
            m_xserver;
        public String
            m_cdn = "";

        public JCodeClass(XdbServer xserver, String cdn)
        {
            m_xserver = xserver;
            m_cdn = cdn;
        }
        //JCodeのロード
        public XmlDocument GetLoadDocument()
        {
            // Stays null when the server returns "" or the file is absent, and SetJCodeKeyClass
            // then loads nothing.
            XmlDocument xmlDoc = null;
            if (m_xserver != null)
            {
                RtObject patdb = m_xserver.GetMyObject("PatDB");
                String sw = patdb.GetXmlFile("JCode.xml");
                if (sw != "")
                {
                    xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(sw);
                }
            }
            else
            {
                // For example, m_cdn "C:\data" gives "C:\data\JCode.xml".
                String sw = m_cdn + "\\JCode.xml";
                if (File.Exists(sw))
                {
                    xmlDoc = new XmlDocument();
                    xmlDoc.Load(sw);
                }
            }
            return xmlDoc;
        }

        /// <summary>
        /// Filled by SetJCodeKeyClass, with one entry per SetJCodes child in document order. It
        /// stays null until then, and every JCodeKeyClass uses it as its list of defined codes.
        /// </summary>
        public SikiInfo.KeyInfo[]
            kis;

        /// <summary>
        /// Holds one JCodeKeyClass per disc in the order of the cdrom array, and the pno argument
        /// of GetKeyData indexes it.
        /// </summary>
        public ArrayList m_kclass = new ArrayList();
        /// <summary>
        /// Maps Code to JCodeGaidClass. If a Code repeats, the later entry replaces the earlier
        /// one.
        /// </summary>
        public Hashtable m_gtable = new Hashtable();

        public class JCodeGaidClass
        {
            public JCodeGaidClass()
            {
            }

            public String Code = "";
            /// <summary>
            /// Inner text of each Datas child, kept in document order.
            /// </summary>
            public ArrayList datas = new ArrayList();
        }

        public class JCodeKeyData
        {
            public JCodeKeyData()
            {
            }
            public String Key = "";
            /// <summary>
            /// Maps each value in a code's Data field to the dockey of every document that lists
            /// it.
            /// </summary>
            public HTable m_ht = new HTable();
        }

        public class JCodeKeyClass
        {
            public Hashtable m_keys = new Hashtable();

            /// <summary>
            /// Builds the index for one disc from jdn\JCode\&lt;cdtype&gt;&lt;hdate&gt;.xml. Every
            /// defined code gets an entry, even if empty, so that lookups can tell a defined code
            /// from an unknown one.
            /// </summary>
            public JCodeKeyClass(
                SikiInfo.KeyInfo[] kis,
                    EvsaVik.PCdrom cdrom,
                    String jdn
                    )
            {
                int i, x;
                JCodeKeyData ckc = null;
                for (i = 0; i < kis.Length; i++)
                {
                    ckc = new JCodeKeyData();
                    ckc.Key = kis[i].Key;
                    // If two KeyInfo entries share a Key, the later one replaces the earlier.
                    m_keys[kis[i].Key] = ckc;
                }
                // With cdtype "A" and hdate "20000105" the path is jdn\JCode\A20000105.xml. A
                // missing file leaves every code with an empty index.
                String sw = jdn + "\\JCode\\" + cdrom.cdtype + cdrom.hdate + ".xml";
                if (File.Exists(sw))
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(sw);
                    XmlNode nodes = xmlDoc.SelectSingleNode("/top/Docs");
                    // Each child of /top/Docs is one document, with a dockey and an optional
                    // JCodes list.
                    for (i = 0; i < nodes.ChildNodes.Count; i++)
                    {
                        // A missing dockey gives "", and values are then filed under an empty
                        // document key.
                        String dockey = XmlUtil.GetInnerText(nodes.ChildNodes[i], "dockey", "");
                        XmlNode codes = nodes.ChildNodes[i].SelectSingleNode("JCodes");
                        if (codes != null)
                        {
                            for (x = 0; x < codes.ChildNodes.Count; x++)
                            {
                                String code = XmlUtil.GetInnerText(codes.ChildNodes[x], "Code", "");
                                ckc = (JCodeKeyData)m_keys[code];
                                // Codes missing from kis return null from m_keys and are skipped.
                                if (ckc != null)
                                {
                                    String Data = XmlUtil.GetInnerText(codes.ChildNodes[x], "Data", "");
                                    if (Data != "")
                                    {
                                        // Data holds tab-separated values, so "X\tY" adds X and Y,
                                        // each linked to this dockey. A trailing tab adds an empty
                                        // value as well.
                                        String[] ssw = Data.Split('\t');
                                        for (int k = 0; k < ssw.Length; k++)
                                        {
                                            ckc.m_ht.HTableAddObject(ssw[k], dockey);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        //パテント・マップ定義データのロード
        public void SetJCodeKeyClass(EvsaVik.PCdrom[] cdrom, String jdn)
        {
            XmlDocument Doc = GetLoadDocument();
            if (Doc != null)
            {
                XmlNode xmlnode = Doc.SelectSingleNode("/top/SetJCodes");
                if (xmlnode != null)
                {
                    // The array size equals the child count.
                    kis =
                        new SikiInfo.KeyInfo[xmlnode.ChildNodes.Count];
                    for (int i = 0; i < xmlnode.ChildNodes.Count; i++)
                    {
                        kis[i] = new SikiInfo.KeyInfo();
                        kis[i].Key = XmlUtil.GetInnerText(xmlnode.ChildNodes[i], "Code", "");
                        kis[i].Title = XmlUtil.GetInnerText(xmlnode.ChildNodes[i], "Title", "");
                        // A missing Type element gives 0.
                        kis[i].Type = XmlUtil.GetInnerInt(xmlnode.ChildNodes[i], "Type", 0);
                        kis[i].GaidCodeType = 1;//配列定義 
                        kis[i].Sys = 2;
                    }
                }
                // Read independently of SetJCodes, so either section may be absent.
                xmlnode = Doc.SelectSingleNode("/top/SelectJCodes");
                if (xmlnode != null)
                {
                    for (int i = 0; i < xmlnode.ChildNodes.Count; i++)
                    {
                        JCodeGaidClass kc = new JCodeGaidClass();
                        kc.Code = XmlUtil.GetInnerText(xmlnode.ChildNodes[i], "Code", "");
                        XmlNode datas = xmlnode.ChildNodes[i].SelectSingleNode("Datas");
                        if (datas != null)
                        {
                            for (int x = 0; x < datas.ChildNodes.Count; x++)
                            {
                                kc.datas.Add(datas.ChildNodes[x].InnerText);
                            }
                        }
                        m_gtable[kc.Code] = kc;
                    }
                }
                // Each call appends to m_kclass and does not clear it, so a second call adds
                // entries after those from the first.
                for (int i = 0; i < cdrom.Length; i++)
                {
                    JCodeKeyClass ckc = new JCodeKeyClass(kis, cdrom[i], jdn);
                    m_kclass.Add(ckc);
                }
            }
        }
        public SikiInfo.KeyInfo[] GetKeyInfos()
        {
            return kis;
        }
        public SikiInfo.KeyInfo GetKeyInfo(String key)
        {
            // A linear scan that returns the first entry with an equal Key, or null if none
            // matches.
            for (int i = 0; i < kis.Length; i++)
            {
                if (kis[i].Key == key)
                {
                    return kis[i];
                }
            }
            return null;
        }
        public String[] ArrayToList(ArrayList ar)
        {
            String[] sw = new String[ar.Count];
            for (int i = 0; i < ar.Count; i++)
            {
                // Each element is cast to String, so an element of any other type throws
                // InvalidCastException.
                sw[i] = (String)ar[i];
            }
            return sw;
        }
        public String[] GetKeyData(int pno, String key, String moji)
        {
            String[] sw = null;

            // pno must be a valid index into m_kclass, or the ArrayList indexer throws
            // ArgumentOutOfRangeException.
            JCodeKeyClass jc = (JCodeKeyClass)m_kclass[pno];
            JCodeKeyData ck = (JCodeKeyData)jc.m_keys[key];
            // Returns null for a code not defined for this disc. A defined code with no matching
            // values gives an empty array.
            if (ck != null)
            {
                ArrayList ar = new ArrayList();
                // Walks hsidx in stored order. An empty moji keeps every value, and otherwise a
                // value is kept only when RegCmp returns 0.
                for (int i = 0; i < ck.m_ht.hsidx.Count; i++)
                {
                    HTable.HTableObj ht = (HTable.HTableObj)ck.m_ht.hsidx[i];
                    if (moji == "")
                    {
                        ar.Add(ht.key);
                    }
                    else if (ck.m_ht.RegCmp(moji, ht.key) == 0)
                    {
                        ar.Add(ht.key);
                    }
                }
                sw = ArrayToList(ar);
            }
            return sw;
        }
    }

}
