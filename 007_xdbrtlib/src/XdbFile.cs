using System;
using System.IO;
using System.Xml;
using EvsaVik;
using System.Collections;
using System.Runtime.Remoting;

namespace xdbrtlib
{
	public class XdbFile{
		public string m_host="";
		public string m_port="";
		public string m_cur="";
		public string m_sdn="";
		public string m_co="";
		public string m_xslpath="G:\\PatXsl";
		public string m_xmlpath="G:\\PatXml";
		public string m_envpath="G:\\PatEnv";
		public string m_htmlpath="G:\\PatHtml";
		public string m_webpath="";
		public string m_xdbpath="c:\\XdbMain";
		/// <summary>
		/// Candidate objects in search order. Index 0 is the default for GetMyRtObject() and
		/// GetZMapInfo.
		/// </summary>
		public ArrayList remotear;
		/// <summary>
		/// Port strings that only Open(hostport) adds, in step with remotear, so portar[j] names
		/// the port of remotear[j] only after that call.
		/// </summary>
		public ArrayList portar;
		/// <summary>
		/// Cache of objects found for an explicitly named machine by the four-part table lookup.
		/// </summary>
		public ArrayList dbobjar;
		/// <summary>
		/// Set to 1 by the settings file to use in-process objects instead of remote proxies. Close
		/// also checks it.
		/// </summary>
		public int localflg;

		public XdbFile(){
			remotear=new ArrayList();
			portar=new ArrayList();
			dbobjar=new ArrayList();
		}
		///		<summary>
		///			Set path.
		///		</summary>
		////////////////////////////////////
		public string SetPath(string dn,string pp){
			string np=pp;
			// A colon as second character marks pp as absolute, so "D:\Xsl" is kept as is, while
			// "Xsl" with dn "C:\App" becomes "C:\App\Xsl". pp needs at least two characters or
			// Substring throws.
			if(pp.Substring(1,1)!=":")
				np=dn+"\\"+pp;
			return np;
		}
		///		<summary>
		///			Open file.
		///		</summary>
		////////////////////////////////////
		public bool Open(string hostport){
			bool rtn=true;
			// Runs outside the try, so input without a colon throws at hpp[1] instead of returning
			// false.
			string[] hpp=hostport.Split(':');
			m_host=hpp[0];
			m_port=hpp[1];
			try{
				// Connects only once. Later calls leave the lists unchanged and return true.
				if(remotear.Count==0){
					RtObject theRemoteObj = (RtObject)Activator.GetObject(typeof(RtObject),"tcp://"+hostport+"/RtObject");
					if(theRemoteObj!=null) {
						remotear.Add(theRemoteObj);
						portar.Add(hpp[1]);
						// GetPorts is the first real remote call. If it fails, the catch returns
						// false, but the proxy already added stays in both lists.
						string[] ports=theRemoteObj.GetPorts();
						int orno=-1;
						if(ports!=null){
							int j;
							// search order dir..
							for(j=0;j<ports.Length;j++){
								if(ports[j]==hpp[1])
									orno=j;
							}
							for(j=0;j<ports.Length;j++){
								if(j!=orno){
									theRemoteObj = (RtObject)Activator.GetObject(typeof(RtObject),"tcp://"+hpp[0]+":"+ports[j]+"/RtObject");
									remotear.Add(theRemoteObj);
									portar.Add(ports[j]);
								}
							}
						}
					}
				}
			}catch{rtn=false;}
			return rtn;
		}
		///		<summary>
		///			Open File path.
		///		</summary>
		////////////////////////////////////
		public bool Open(string dn,string sdn,string sxml){
			// dn is the folder and sxml the file name inside it.
			if(File.Exists(dn+"\\"+sxml)){
				XmlDocument xdoc=new XmlDocument();
				xdoc.Load(dn+"\\"+sxml);
				XmlNode lnode=xdoc.SelectSingleNode("/top/local/flg");
				if(lnode!=null&&lnode.InnerText=="1")
					localflg=1;

				XmlNode tnode=xdoc.SelectSingleNode("/top/Co");
				if(tnode!=null){
					m_co=tnode.InnerText;
				}
				if(localflg==0){
					XmlNode hsnode=xdoc.SelectSingleNode("/top/Hosts");
					string port="";
					string host="";
					XmlNode hnode,pnode,onode;
					// A host entry lacking addr or port reuses the previous entry's value. portar
					// is not filled here, so GetZMapRemote cannot match ports afterwards.
					for(int j=0;j<hsnode.ChildNodes.Count;j++){
						hnode=hsnode.ChildNodes[j];
						onode=hnode.SelectSingleNode("addr");
						if(onode!=null)
							host=onode.InnerText;
						onode=hnode.SelectSingleNode("port");
						if(onode!=null)
							port=onode.InnerText;
						RtObject theRemoteObj = (RtObject)Activator.GetObject(typeof(RtObject),"tcp://"+host+":"+port+"/RtObject");
						remotear.Add(theRemoteObj);
					}
				}
				else{
					// Local settings are siblings of the flg node, and a local co overrides
					// /top/Co.
					XmlNode mtnode=lnode.SelectSingleNode("../cur");
					if(mtnode!=null)
						m_cur=mtnode.InnerText;
					mtnode=lnode.SelectSingleNode("../sdn");
					if(mtnode!=null)
						m_sdn=mtnode.InnerText;
					mtnode=lnode.SelectSingleNode("../co");
					if(mtnode!=null)
						m_co=mtnode.InnerText;
					// first(default) setting m_cur,m_sdn
					if(m_cur!=""&&m_co!=""){
						RtObject theRemoteObj=new RtObject();
						theRemoteObj.InitDir(m_cur,m_sdn);
						// init VIEW
						theRemoteObj.InitXdb(0,0);
						remotear.Add(theRemoteObj);
					}
				}
				//パス（相対・絶対）を解釈させる
				XmlNode xnode=xdoc.SelectSingleNode("/top/XslPath");
				if(xnode!=null){
					m_xslpath=SetPath(dn,xnode.InnerText);
				}
				xnode=xdoc.SelectSingleNode("/top/XmlPath");
				if(xnode!=null){
					m_xmlpath=SetPath(dn,xnode.InnerText);
				}
				xnode=xdoc.SelectSingleNode("/top/EnvPath");
				if(xnode!=null){
					m_envpath=SetPath(dn,xnode.InnerText);
				}
				xnode=xdoc.SelectSingleNode("/top/XdbPath");
				if(xnode!=null){
					m_xdbpath=SetPath(dn,xnode.InnerText);
				}
				xnode=xdoc.SelectSingleNode("/top/HtmlPath");
				if(xnode!=null){
					m_htmlpath=SetPath(dn,xnode.InnerText);
				}
				return true;
			}
			else
				return false;
		}
		///		<summary>
		///			Load setting file.
		///		</summary>
		////////////////////////////////////
		public bool Load(string sxml){
			// Only the two paths are read, and they are taken verbatim without SetPath.
			if(File.Exists(sxml)){
				XmlDocument xdoc=new XmlDocument();
				xdoc.Load(sxml);
				XmlNode xnode=xdoc.SelectSingleNode("/top/XslPath");
				if(xnode!=null){
					m_xslpath=xnode.InnerText;
				}
				xnode=xdoc.SelectSingleNode("/top/XmlPath");
				if(xnode!=null){
					m_xmlpath=xnode.InnerText;
				}
				return true;
			}
			else
				return false;
		}
		///		<summary>
		///			Get Remote Object from table name.
		///		</summary>
		////////////////////////////////////
		public RtObject GetMyRtObject(string co,string table){
			// The first object in remotear order that lists table under co wins. Null if none
			// does.
			for(int j=0;j<remotear.Count;j++){
				RtObject theRemoteObj=(RtObject)remotear[j];
				string[] tableary=theRemoteObj.GetTables(co);
				if(StringUtil.IsAttrs(tableary,table))
					return theRemoteObj;
			}
			return null;
		}
		///		<summary>
		///			Get Remote Object.
		///		</summary>
		////////////////////////////////////
		public RtObject GetMyRtObject(){
			if(remotear.Count>0){
				RtObject theRemoteObj=(RtObject)remotear[0];
				return theRemoteObj;
			}
			return null;
		}
		///		<summary>
		///			Get Remote Object from table name created from GetZMapTName().
		///		</summary>
		////////////////////////////////////
		public RtObject GetMyRtObject(string table){
			// Accepts "TABLE" (company m_co), "CO^TABLE", or "CO^TABLE^MACH^PORT". Any other part
			// count returns null.
			string[] idx=table.Split('^');
			if(idx.Length==1){
				for(int j=0;j<remotear.Count;j++){
					RtObject theRemoteObj=(RtObject)remotear[j];
					string[] tableary=theRemoteObj.GetTables(m_co);
					if(StringUtil.IsAttrs(tableary,table))
						return theRemoteObj;
				}
			}
			else if(idx.Length==2){	//  CO^TABLE
				for(int j=0;j<remotear.Count;j++){
					RtObject theRemoteObj=(RtObject)remotear[j];
					string[] tableary=theRemoteObj.GetTables(idx[0]);
					if(StringUtil.IsAttrs(tableary,idx[1]))
						return theRemoteObj;
				}
			}
			else if(idx.Length==4){				// 0 : object
				if(idx[2]==""){		// 2 : mach
					for(int j=0;j<remotear.Count;j++){
						RtObject theRemoteObj=(RtObject)remotear[j];
						string[] tableary=theRemoteObj.GetTables(idx[0]);
						if(StringUtil.IsAttrs(tableary,idx[1]))
							return theRemoteObj;
					}
				}
				else{	// spcified MACH
					// Cached objects are tried first, whichever machine they came from.
					for(int j=0;j<dbobjar.Count;j++){
						RtObject theRemoteObj=(RtObject)dbobjar[j];
						string[] tableary=theRemoteObj.GetTables(idx[0]);
						if(StringUtil.IsAttrs(tableary,idx[1]))
							return theRemoteObj;
					}
					// The new object is cached only when it holds the table, so a miss creates a
					// fresh one on every call.
					RtObject tex=null;
					if(localflg==0)
						tex = (RtObject)Activator.GetObject(typeof(RtObject),"tcp://"+idx[2]+":"+idx[3]+"/RtObject");
					else{
						tex=new RtObject();
						tex.InitDir(m_cur,m_sdn);
						tex.InitXdb(0,0);
					}
					if(tex!=null){
						string[] tableary=tex.GetTables(idx[0]);
						if(StringUtil.IsAttrs(tableary,idx[1])){
							dbobjar.Add(tex);
							return tex;
						}
					}
				}
			}
			return null;
		}
		///		<summary>
		///			Get Array[] from ZMAP[id] of the first remote object.
		///		</summary>
		////////////////////////////////////
		public string[] GetZMapInfo(int id){
			if(remotear.Count>0){
				RtObject theRemoteObj=(RtObject)remotear[0];
				string[] idx=theRemoteObj.GetZMapInfo(id);
				return idx;
			}
			return null;
		}
		///		<summary>
		///			Get XDB accessed remote from ZMAP.
		///			index 2 : addr		"localhost" only
		///			index 3 : port
		///		</summary>
		////////////////////////////////////
		public RtObject GetZMapRemote(string[] zindex){
			// Only "localhost" entries resolve. In remote mode the port's index in portar selects
			// the entry of remotear, which relies on the parallel lists that Open(hostport)
			// builds.
			if(zindex[2]=="localhost"){
				if(localflg==0){
					for(int j=0;j<portar.Count;j++){
						if(zindex[3]==(string)portar[j])
							return (RtObject)remotear[j];
					}
				}
				else{
					if(remotear.Count>0){
						return (RtObject)remotear[0];
					}
				}
			}
			return null;
		}
		///		<summary>
		///			Close.
		///		</summary>
		////////////////////////////////////
		public void Close(){
			// Remote proxies are left alone, and neither list is cleared.
			if(localflg==1){
				for(int j=0;j<remotear.Count;j++){
					RtObject theRemoteObj=(RtObject)remotear[j];
					theRemoteObj.UnInitXdb();
				}
			}
		}
	}
}
