/*
 * Gives client code one access point to a set of RtObject servers, either TCP remoting proxies
 * built by Open or in-process objects built by LocalOpen from a local directory. Both ways fill
 * remotear and portar as parallel lists, with the primary server at index 0. Administrative and
 * configuration calls go to that primary, while lookups such as ExistsCo, IsTable, GetCos,
 * GetCoNames and GetTables scan every server. GetMyObject finds the server, or a cached sub-server
 * proxy, that holds a given co and table. NetObject ties one co and table to that server and its
 * path info, and for zindex keys it merges bitmaps from several hosts before fetching rows. Open
 * or LocalOpen must run first, because many methods index remotear directly.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Xml.XPath;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using EvsaVik;


namespace xdbrtlib
{
	////////////////////////////////////////////////////////////////////
	public class XdbServer
	{
		/// <summary>
		/// One co found by Open: key and name come from a "key,name" string returned by GetCoNames,
		/// and tables holds the TableInfo entries parsed from that co's table info XML.
		/// </summary>
		public class CoInfo
		{
			public string key = "";
			public string name = "";
			public ArrayList tables = new ArrayList();
		}
		/// <summary>
		/// One table of a co: key is the fname child text, and name is the title child text, or the
		/// key when title is empty.
		/// </summary>
		public class TableInfo
		{
			public string key = "";
			public string name = "";
		}
		/// <summary>
		/// Cache entry in m_subar, looked up by co and table; GetSubRemote fills only remote, co
		/// and table.
		/// </summary>
		public class SubRemoteInfo
		{
			public RtObject remote;
			public string co = "";
			public string table = "";
			public string name = "";
			public string host = "";
			public int port = -1;
		}
		/// <summary>
		/// One result row of GetTables: the table name, the port text of the server that reported
		/// it, and that server's index in remotear as pno.
		/// </summary>
		public class XdbTableInfo
		{
			public string table = "";
			public string port = "";
			public int pno = -1;
		}

		/// <summary>
		/// remotear and portar are kept parallel: portar[i] is "i:port" for remotear[i], and
		/// GetTables and NetObject.GetPortRemote depend on that pairing. Index 0 is the primary
		/// server.
		/// </summary>
		public ArrayList remotear = new ArrayList();
		public ArrayList portar = new ArrayList();
		/// <summary>
		/// Filled only by the remote branch of Open, and cleared when Open fails.
		/// </summary>
		public ArrayList m_cotables = new ArrayList();
		/// <summary>
		/// Port list reported by the first server, whether opened remotely or locally.
		/// </summary>
		public string [] m_ports;

		public string m_host = "";
		public string m_port = "";
		public string m_co = "";
		public string m_userco = "";
		public string m_login = "";
		public string m_table = "";
		/// <summary>
		/// 0 means remote mode and 1 means LocalOpen has run; Open picks its branch by it, and
		/// Close releases objects only when it is 1. m_localdn is the directory Open hands to
		/// LocalOpen in local mode.
		/// </summary>
		public int m_local = 0;
		public string m_localdn = "";

		/// <summary>
		/// Sub-server proxies created by GetSubRemote, reused for later calls with the same co and
		/// table.
		/// </summary>
		public ArrayList m_subar = new ArrayList();


		///////////////////////////////////////////////////////////////////////////
		public XdbServer()
		{
		}
		///////////////////////////////////////////////////////////////////////////
		public bool Open( string host, string port )
		{
			RtObject remote;
			int i,j,r;
			RtObject rto;
			string [] cos;
			string [] nas;

			// Host and port are stored before any check, so they change even when the connection
			// is already open or fails.
			m_host = host;
			m_port = port;

			if ( m_local == 0 ) {

				try {
					// When servers are already listed, Open returns true without reconnecting, so
					// a second Open to another host keeps the old servers.
					if ( remotear.Count == 0 ) {
						// Activator.GetObject only builds a proxy, and the first real call,
						// GetPorts, is what fails when the server is unreachable, ending in the
						// catch below.
						remote = (RtObject)Activator.GetObject(typeof(RtObject), "tcp://" + host + ":" + port + "/RtObject");
						if ( remote != null ) {
							m_ports = remote.GetPorts();
							remotear.Add( remote );
							portar.Add( "0:" + port );
							if ( m_ports != null ) {
								// r numbers the extra servers from 1, and the primary port is
								// skipped so it is not added twice. Example: port "8085" with
								// GetPorts giving {"8085","8086"} yields portar
								// {"0:8085","1:8086"}.
								r = 1;
								for ( i = 0; i < m_ports.Length; i++ ) {
									if ( m_ports[i] != port ) {
										rto = (RtObject)Activator.GetObject(typeof(RtObject), "tcp://" + host + ":" + m_ports[i] + "/RtObject");
										remotear.Add( rto );
										portar.Add( r + ":" + m_ports[i] );
										r++;
									}
								}
							}

							// Each co name string must hold a comma, because nas[1] is read
							// directly; a missing comma throws and the whole Open fails.
							for ( i = 0; i < remotear.Count; i++ ) {
								remote = (RtObject)remotear[i];
								cos = remote.GetCoNames();
								if ( cos != null ) {
									for ( r = 0; r < cos.Length; r++ ) {
										string s = cos[r];
										nas = s.Split(new char [] { ',' } );
										CoInfo cai = new CoInfo();
										cai.key = nas[0];
										cai.name = nas[1];
										// A co with empty table info never reaches m_cotables, and
										// a co reported by two servers is added once per server.
										string info = remote.GetTableInfo( cai.key );
										if ( info != "" ) {
											XmlDocument doc = new XmlDocument();
											doc.XmlResolver = null;
											// The info string is a bare fragment, so an XML
											// declaration is prepended before parsing. It must
											// contain /top/tables, or top is null and the loop
											// throws into the catch.
											doc.LoadXml( "<?xml version=\"1.0\" encoding=\"Shift_JIS\"?>" + info );
											XmlNode top = doc.SelectSingleNode("/top/tables");
											// Each child element of tables is one table entry.
											for ( j = 0; j < top.ChildNodes.Count; j++ ) {
												TableInfo tafo = new TableInfo();
												tafo.key = XmlUtil.GetInnerText( top.ChildNodes[j], "fname", "" );
												tafo.name = XmlUtil.GetInnerText( top.ChildNodes[j], "title", "" );
												if ( tafo.name == "" )
													tafo.name = tafo.key;
												cai.tables.Add( tafo );
											}
											m_cotables.Add( cai );
										}
									}
								}
							}
							return true;
						}
					}
					else {
						return true;
					}
				}
				catch {
					remotear.Clear();
					portar.Clear();
					m_cotables.Clear();
				}
			}
			else {
				// Local mode reuses the directory held in m_localdn, with an empty second
				// directory.
				return LocalOpen( m_localdn, "" );
			}

			return false;
		}
		///////////////////////////////////////////////////////////////////////////
		public bool Open( string host, string port, string co )
		{
			// The same co is also used as the user co that Login reads from.
			m_co = co;
			m_userco = co;
			return Open( host, port );
		}
		///////////////////////////////////////////////////////////////////////////
		public bool Open( string host, string port, string co, string userco )
		{
			m_co = co;
			m_userco = userco;
			return Open( host, port );
		}
		///////////////////////////////////////////////////////////////////////////
		public bool LocalOpen( string xdn, string sdn, string co )
		{
			m_co = co;
			m_userco = co;
			return LocalOpen( xdn, sdn );
		}
		///////////////////////////////////////////////////////////////////////////
		public bool LocalOpen( string xdn, string sdn, string co, string userco )
		{
			m_co = co;
			m_userco = userco;
			return LocalOpen( xdn, sdn );
		}
		///////////////////////////////////////////////////////////////////////////
		public bool LocalOpen( string xdn, string sdn )
		{
			// The mode switches to local before anything is checked, so it stays local even if
			// this call returns false.
			m_local = 1;
			if ( remotear.Count == 0 ) {
				// A default serviceenv.xml with a single channel entry is written when none
				// exists, so a fresh directory still opens.
				string path = xdn + "\\serviceenv.xml";
				if ( File.Exists( path ) == false ) {
					XmlDocument doc = new XmlDocument();
					doc.LoadXml( "<?xml version=\"1.0\" encoding=\"Shift_JIS\"?>" +
							    "<serviceenv><db/><data/>" +
							    "<channels><channel>" + 
							      "<dat>23110</dat>" + 
							    "</channel></channels>" +
								"<cos/></serviceenv>" );
					doc.Save( path );
				}
				// Checked again because the Save above may not have produced the file.
				if ( File.Exists( path ) == true ) {
					XmlDocument doc = new XmlDocument();
					doc.XmlResolver = null;
					doc.Load( path );
					XmlNode sv = doc.SelectSingleNode("/serviceenv");
					if ( sv != null ) {
						// One in-process RtObject is made for each channels/channel/dat node. Its
						// index i goes to InitXdb and is the portar prefix, and the dat text
						// serves as its port, so GetPortRemote can match it.
						XmlNodeList nli = sv.SelectNodes("channels/channel/dat");
						for ( int i = 0; i < nli.Count; i++ ) {
							RtObject remote = new RtObject();
							remote.InitDir( xdn, sdn );
							remote.InitXdb( i, 0 );
							remotear.Add( remote );
							portar.Add( i + ":" + nli[i].InnerText );
							if ( i == 0 )
								m_ports = remote.GetPorts();
						}
					}
					// Returns true once the file loads, even when /serviceenv is missing and no
					// objects were created.
					return true;
				}
			}
			else {
				return true;
			}
			return false;
		}
		///////////////////////////////////////////////////////////////////////////
		public void Close()
		{
			// Only local objects are released. In remote mode the lists stay filled, so a later
			// Open returns true at once, and m_subar is never cleared here.
			if ( m_local == 1 ) {
				for ( int i = 0; i < remotear.Count; i++ ) {
					RtObject remote = (RtObject)remotear[i];
					remote.UnInitXdb();
				}
				remotear.Clear();
			}
		}
		///////////////////////////////////////////////////////////////////////////
		public void WriteLog( string app, string msg )
		{
			WriteLog( app, msg, 0 );
		}
		///////////////////////////////////////////////////////////////////////////
		public void WriteLog( string app, string msg, int no )
		{
			// no picks the server by its remotear index; calling before Open or with an index out
			// of range throws ArgumentOutOfRangeException.
			RtObject remote = (RtObject)remotear[no];
			remote.WriteLog( app, msg );
		}
		///////////////////////////////////////////////////////////////////////////
		public string ReadLog( string app, int month )
		{
			return ReadLog( app, month, 0 );
		}
		///////////////////////////////////////////////////////////////////////////
		public string ReadLog( string app, int month, int no )
		{
			RtObject remote = (RtObject)remotear[no];
			return remote.ReadLog( app, month );
		}
		///////////////////////////////////////////////////////////////////////////
		public void ClearLog( string app, int month )
		{
			ClearLog( app, month, 0 );
		}
		///////////////////////////////////////////////////////////////////////////
		public void ClearLog( string app, int month, int no )
		{
			RtObject remote = (RtObject)remotear[no];
			remote.ClearLog( app, month );
		}
		///////////////////////////////////////////////////////////////////////////
		public string GetServiceParam( string path, string def, int flg )
		{
			// Returns an empty string when no server is open.
			string dat = "";
			if ( remotear.Count > 0 ) {
				RtObject remote = (RtObject)remotear[0];
				dat = remote.GetServiceParam( path, def, flg );
			}
			return dat;
		}
		///////////////////////////////////////////////////////////////////////////
		public void SaveServiceParam( string path, string dat, int flg )
		{
			if ( remotear.Count > 0 ) {
				RtObject remote = (RtObject)remotear[0];
				remote.SaveServiceParam( path, dat, flg );
			}
		}
		///////////////////////////////////////////////////////////////////////////
		public int GoTestMail()
		{
			int rt = -1;
			if ( remotear.Count > 0 ) {
				RtObject remote = (RtObject)remotear[0];
				rt = remote.GoTestMail();
			}
			return rt;
		}
		///////////////////////////////////////////////////////////////////////////
		public string GetDbDataPath( int flg )
		{
			string filename = "";
			if ( remotear.Count > 0 ) {
				RtObject remote = (RtObject)remotear[0];
				filename = remote.GetDbDataPath( flg );
			}
			return filename;
		}
		///////////////////////////////////////////////////////////////////////////
		public int SetDbDataPath( int flg, string sdn )
		{
			int rt = -1;
			if ( remotear.Count > 0 ) {
				RtObject remote = (RtObject)remotear[0];
				rt = remote.SetDbDataPath( flg, sdn );
			}
			return rt;
		}
		///////////////////////////////////////////////////////////////////////////
		public bool ExistsCo( string co )
		{
			// True as soon as any server reports the co; false when none does or when no server is
			// open.
			bool rt = false;
			if ( remotear.Count > 0 ) {
				for ( int i = 0; i < remotear.Count; i++ ) {
					RtObject remote = (RtObject)remotear[i];
					rt = remote.ExistsCo( co );
					if ( rt == true )
						return rt;
				}
			}
			return rt;
		}
		///////////////////////////////////////////////////////////////////////////
		public bool IsTable( string co, string table )
		{
			bool rt = false;
			if ( remotear.Count > 0 ) {
				for ( int i = 0; i < remotear.Count; i++ ) {
					RtObject remote = (RtObject)remotear[i];
					rt = remote.IsTable( co, table );
					if ( rt == true )
						return rt;
				}
			}
			return rt;
		}
		///////////////////////////////////////////////////////////////////////////
		public ArrayList GetCos()
		{
			// Union of every server's co list in server order, with duplicates dropped by exact
			// string match.
			ArrayList ar = new ArrayList();

			for ( int i = 0; i < remotear.Count; i++ ) {
				RtObject remote = (RtObject)remotear[i];
				string [] cos = remote.GetCos();
				if ( cos != null ) {
					for ( int j = 0; j < cos.Length; j++ ) {
						if ( ar.IndexOf( cos[j] ) == -1 ) 
							ar.Add( cos[j] );
					}
				}
			}
			return ar;
		}
		///////////////////////////////////////////////////////////////////////////
		public string [] GetPorts()
		{
			// Asks the primary each time rather than returning the cached m_ports.
			string [] ps = null;
			if ( remotear.Count > 0 ) {
				RtObject remote = (RtObject)remotear[0];
				ps = remote.GetPorts();
			}
			return ps;
		}
		///////////////////////////////////////////////////////////////////////////
		public string [] GetSubServers()
		{
			string [] ss = null;
			if ( remotear.Count > 0 ) {
				RtObject remote = (RtObject)remotear[0];
				ss = remote.GetSubServer();
			}
			return ss;
		}
		public void SetSubServer( string [] ssv )
		{
			if ( remotear.Count > 0 ) {
				RtObject remote = (RtObject)remotear[0];
				remote.SetSubServer( ssv );
			}
		}
		///////////////////////////////////////////////////////////////////////////
		public ArrayList GetCoNames()
		{
			// Duplicates are dropped on the whole "key,name" string, so one key under two names
			// appears twice.
			ArrayList ar = new ArrayList();

			for ( int i = 0; i < remotear.Count; i++ ) {
				RtObject remote = (RtObject)remotear[i];
				string [] cos = remote.GetCoNames();
				if ( cos != null ) {
					for ( int j = 0; j < cos.Length; j++ ) {
						if ( ar.IndexOf( cos[j] ) == -1 ) 
							ar.Add( cos[j] );
					}
				}
			}
			return ar;
		}
		///////////////////////////////////////////////////////////////////////////
		public double GetDriveFree()
		{
			// Returns 0.0 when no server is open.
			double free = 0.0;
			if ( remotear.Count > 0 ) {
				RtObject remote = (RtObject)remotear[0];
				if ( remote != null ) 
					free = remote.GetDriveFree();
			}
			return free;
		}
		///////////////////////////////////////////////////////////////////////////
		public int CreatePatDB( string co, string name, int binary )
		{
			// AddCo returns 0 whenever a primary exists, whatever the server did. The four tables
			// are then added from StringUtil definitions with fixed key specs. AddTable results
			// are ignored, so rt is 0 unless an exception occurs. An exception yields -1, and
			// nothing created before it is removed here.
			int rt = -1;
			if ( AddCo( co, name, binary ) == 0 ) {
				try {
					StringUtil sutl = new StringUtil();
					string [] nai;
					nai = sutl.CreateTable( "PatDB", "cdinfo" );
					AddTable( co, "cdinfo", "cdinfo", nai, "", 0 );
					nai = sutl.CreateTable( "PatDB", "main" );
					AddTable( co, "main", "main", nai, "f:2,j,k,l,m", 0 );
					nai = sutl.CreateTable( "PatDB", "keys" );
					AddTable( co, "keys", "key", nai, 
						"b::,c::,d::,e::,f::,g::,h::,j::,k::,l::,m::,n::,o::,p::,q::,r::,t::,y::,z::,aa::,ae::,ag::,an::", 0 );
					nai = sutl.CreateTable( "PatDB", "LinkDoc" );
					AddTable( co, "LinkDoc", "LinkDoc", nai, "a,b,c", 0 );
					rt = 0;
				}
				catch {
				}
			}
			return rt;
		}
		///////////////////////////////////////////////////////////////////////////
		public int InitPatDB( string co )
		{
			// Results of InitTable are ignored, so this always returns 0.
			InitTable( co, "cdinfo" );
			InitTable( co, "main" );
			InitTable( co, "keys" );
			InitTable( co, "LinkDoc" );
			return 0;
		}
		///////////////////////////////////////////////////////////////////////////
		public int DeleteCo( string co )
		{
			// Returns -1 when no server is open, otherwise the primary's own result.
			int rt = -1;
			if ( remotear.Count > 0 ) {
				RtObject remote = (RtObject)remotear[0];
				if ( remote != null ) {
					rt = remote.DeleteCo( co );
				}
			}
			return rt;
		}
		///////////////////////////////////////////////////////////////////////////
		public int AddCo( string nco, string nname, int binary )
		{
			// Returns 0 once the call is made, not a value from the server.
			int rt = -1;
			if ( remotear.Count > 0 ) {
				RtObject remote = (RtObject)remotear[0];
				if ( remote != null ) {
					remote.AddCo( nco, nname, binary );
					rt = 0;
				}
			}
			return rt;
		}
		///////////////////////////////////////////////////////////////////////////
		public int AddTable( string co, string table, string node, string [] nai, string mkey, int no )
		{
			int rt = -1;
			if ( remotear.Count > 0 ) {
				RtObject remote = (RtObject)remotear[0];
				if ( remote != null ) {
					rt = remote.AddTable( co, table, node, nai, mkey, no );
				}
			}
			return rt;
		}
		///////////////////////////////////////////////////////////////////////////
		public int UpdTable( string co, string table, string node, string [] nai, string mkey, int no )
		{
			int rt = -1;
			if ( remotear.Count > 0 ) {
				RtObject remote = (RtObject)remotear[0];
				if ( remote != null ) {
					rt = remote.UpdTable( co, table, node, nai, mkey, no );
				}
			}
			return rt;
		}
		///////////////////////////////////////////////////////////////////////////
		public int InitTable( string co, string table )
		{
			int rt = -1;
			if ( remotear.Count > 0 ) {
				RtObject remote = (RtObject)remotear[0];
				if ( remote != null ) {
					rt = remote.InitTable( co, table );
				}
			}
			return rt;
		}
		///////////////////////////////////////////////////////////////////////////
		public int UpdCoName( string co, string nname )
		{
			// Like AddCo, 0 only means the call reached a primary.
			int rt = -1;
			if ( remotear.Count > 0 ) {
				RtObject remote = (RtObject)remotear[0];
				if ( remote != null ) {
					remote.UpdCoName( co, nname );
					rt = 0;
				}
			}
			return rt;
		}
		///////////////////////////////////////////////////////////////////////////
		public ArrayList GetTableInfos( string co )
		{
			// One entry per server in remotear order, empty strings included, so index i matches
			// remotear[i].
			ArrayList ar = new ArrayList();

			for ( int i = 0; i < remotear.Count; i++ ) {
				RtObject remote = (RtObject)remotear[i];
				string info = remote.GetTableInfo( co );
				ar.Add( info );
			}
			return ar;
		}
		///////////////////////////////////////////////////////////////////////////
		public ArrayList GetTables( string co )
		{
			// Each table is tagged with the port of the server that reported it. Example:
			// portar[1] = "1:8086" and table "main" give table "main", port "8086", pno 1. The
			// index check holds while portar stays parallel to remotear; otherwise the table is
			// skipped.
			ArrayList ar = new ArrayList();

			for ( int i = 0; i < remotear.Count; i++ ) {
				RtObject remote = (RtObject)remotear[i];
				string [] tables = remote.GetTables( co );
				if ( tables != null ) {
					for ( int j = 0; j < tables.Length; j++ ) {
						XdbTableInfo info = new XdbTableInfo();
						info.table = tables[j];
						string portdat = (string)portar[i];
						string [] port = portdat.Split( new char [] {':'} );
						if ( Convert.ToInt32( port[0] ) == i ) {
							info.port = port[1];
							info.pno = Convert.ToInt32( port[0] );
							ar.Add( info );
						}
					}
				}
			}
			return ar;
		}
		///////////////////////////////////////////////////////////////////////////
		public string GetFileString( string fname )
		{
			string dat = null;
			if ( remotear.Count > 0 ) {
				RtObject remote = (RtObject)remotear[0];
				dat = remote.GetFileString( fname );
			}
			return dat;
		}
		///////////////////////////////////////////////////////////////////////////
		public string IsAttrInfos( string [] tags, string tag )
		{
			if ( tags != null ) {
				for ( int i = 0; i < tags.Length; i++ ) {
					string [] tgs = tags[i].Split( new char [] { '\t' } );
					if ( tgs[0] == tag ) {
						return tgs[1];
					}
				}
			}
			return null;
		}
		///////////////////////////////////////////////////////////////////////////
		public RtObject GetSubRemote( string ssv, string co, string table )
		{
			// Cache hits are found by co and table alone, so ssv is ignored once an entry exists.
			SubRemoteInfo sri = null;
			for ( int i = 0; i < m_subar.Count; i++ ) {
				sri = (SubRemoteInfo)m_subar[i];
				if ( sri.co == co && sri.table == table ) {
					return sri.remote;
				}
			}

			// On a miss the primary resolves ssv; fields 1 and 2 of its answer are used as host
			// and port. A null answer is not cached, so the next call asks again.
			RtObject remote = (RtObject)remotear[0];
			string [] ssvs = remote.GetSubServer( ssv );
			if ( ssvs != null ) {
				sri = new SubRemoteInfo();
				sri.co = co;
				sri.table = table;
				sri.remote = (RtObject)Activator.GetObject(typeof(RtObject), "tcp://" + ssvs[1] + ":" + ssvs[2] + "/RtObject");
				m_subar.Add( sri );
				return sri.remote;
			}
			return null;
		}
		///////////////////////////////////////////////////////////////////////////
		public NetObject GetNetObject( string co, string table )
		{
			// Throws NullReferenceException when no server holds the table, because GetMyObject
			// then returns null. paths is read once here and reused by every NetObject call.
			NetObject no = new NetObject();
			no.remote = GetMyObject( co, table );
			no.paths = no.remote.GetPathInfo( co, table, null, 0 );
			no.parent = this;
			no.co = co;
			no.table = table;
			return no;
		}
		///////////////////////////////////////////////////////////////////////////
		public RtObject GetMyObject( string co, string table )
		{
			// Sets m_co and m_table as a side effect, then takes the first server, in order, whose
			// table infos list the table. An empty value means that server holds it; a non-empty
			// value names a sub-server. Example: "main<TAB>" returns that server, while
			// "main<TAB>sv1" returns GetSubRemote("sv1", co, "main").
			m_co = co;
			m_table = table;
			for ( int i = 0; i < remotear.Count; i++ ) {
				RtObject remote = (RtObject)remotear[i];
				string [] tableinfo = remote.GetTableInfos( co );
				if ( tableinfo != null ) {
					string ipaddr = IsAttrInfos( tableinfo, table );
					if ( ipaddr != null ) {
						if ( ipaddr != "" ) {
							RtObject r = GetSubRemote( ipaddr, co, table );
							return r;
						}
						else {
							return remote;
						}
					}
				}
			}
			return null;
		}
		///////////////////////////////////////////////////////////////////////////
		public RtObject GetMyObject( string co )
		{
			// Table-less lookup always uses the primary and clears m_table.
			m_co = co;
			m_table = "";

			if ( remotear.Count > 0 ) {
				RtObject remote = (RtObject)remotear[0];
				return remote;
			}
			return null;
		}
		///////////////////////////////////////////////////////////////////////////
		public string Login( string login, string passwd )
		{
			string [] dat;

			// m_login is set even if the login fails. The row is looked up in the "user" table of
			// m_userco by its "code" field, and the password is compared as an exact string; the
			// @id value is returned on a match, otherwise null.
			m_login = login;
			RtObject remote = this.GetMyObject( "user" );
			if ( remote != null ) {
				dat = remote.GetData( m_userco, "user", "@id,passwd".Split(new char [] {','}), "code", login );
				if ( dat != null && dat[1] == passwd ) 
					return dat[0];
			}

			return null;
		}
		///////////////////////////////////////////////////////////////////////////
		public string GetServiceEnvNode( string node )
		{
			string nai = "";
			// Returns an empty string when no server is open.
			if ( remotear.Count > 0 ) {
				RtObject remote = (RtObject)remotear[0];
				return remote.GetServiceEnvNode( node );
			}
			return nai;
		}
		///////////////////////////////////////////////////////////////////////////
		public void SetServiceEnvNode( string node, string nai )
		{
			if ( remotear.Count > 0 ) {
				RtObject remote = (RtObject)remotear[0];
				remote.SetServiceEnvNode( node, nai );
			}
		}
		///////////////////////////////////////////////////////////////////////////
		public string [] GetHostIds( string co, string table, string skey )
		{
			// Throws when no server holds the table, since the lookup result is used unchecked;
			// the same applies to SetHostIds.
			RtObject remote = GetMyObject( co, table );
			return remote.GetHostIds( co, table, skey );
		}
		///////////////////////////////////////////////////////////////////////////
		public void SetHostIds( string co, string table, string skey, string [] hosts )
		{
			RtObject remote = GetMyObject( co, table );
			remote.SetHostIds( co, table, skey, hosts );
		}
		///////////////////////////////////////////////////////////////////////////
		public string GetXmlNode( string fname, string path )
		{
			// Returns null when no server is open.
			string nai = null;
			if ( remotear.Count > 0 ) {
				RtObject remote = (RtObject)remotear[0];
				return remote.GetXmlNode( fname, path );
			}
			return nai;
		}
		///////////////////////////////////////////////////////////////////////////
		public int SetXmlNode( string fname, string path, string nai )
		{
			int rt = -1;
			if ( remotear.Count > 0 ) {
				RtObject remote = (RtObject)remotear[0];
				return remote.SetXmlNode( fname, path, nai );
			}
			return rt;
		}
		///////////////////////////////////////////////////////////////////////////
		public string LoadXmlDoc( string fname )
		{
			string doc = "";
			if ( remotear.Count > 0 ) {
				RtObject remote = (RtObject)remotear[0];
				return remote.LoadXmlDoc( fname );
			}
			return doc;
		}
		///////////////////////////////////////////////////////////////////////////
		public int SaveXmlDoc( string fname, string nai )
		{
			// -3 is returned when no server is open; otherwise the server's own code is returned.
			int rt = -3;
			if ( remotear.Count > 0 ) {
				RtObject remote = (RtObject)remotear[0];
				return remote.SaveXmlDoc( fname, nai );
			}
			return rt;
		}
		///////////////////////////////////////////////////////////////////////////
		public string [] GetTohDvdList( string dvddn, string workdn )
		{
			string [] list = null;
			if ( remotear.Count > 0 ) {
				RtObject remote = (RtObject)remotear[0];
				return remote.GetTohDvdList( dvddn, workdn );
			}
			return list;
		}
	}
	////////////////////////////////////////////////////////////////////
	public class NetObject
	{
		/// <summary>
		/// One map segment, read from fields 0, 3 and 4 of a zmap info line.
		/// </summary>
		public class ZMapId
		{
			public int Id = -1;
			public int Start = -1;
			public int Count = -1;
		}
		/// <summary>
		/// Segments grouped by host and port; remote stays null until SetRemote binds it.
		/// </summary>
		public class ZMapRec
		{
			public RtObject remote;
			public string m_host = "";
			public string m_port = "";
			public int result = -1;
			public ArrayList m_zidar = new ArrayList();
		}
		public class ZMapInfo
		{
			public ArrayList zmar = new ArrayList();

			///////////////////////////////////////////////////////////////////////////
			public ZMapInfo( string [] zminfo )
			{
				// Each line is "id,host,port,start,count", and Convert.ToInt32 throws on
				// non-numeric fields. Example: "3,localhost,8086,0,100" adds Id 3, Start 0, Count
				// 100 to the record for localhost and 8086, creating that record if needed.
				for ( int i = 0; i < zminfo.Length; i++ ) {
					string [] zmi = zminfo[i].Split( new char [] { ',' } );
					ZMapId zmid = new ZMapId();
					zmid.Id = Convert.ToInt32( zmi[0] );
					zmid.Start = Convert.ToInt32( zmi[3] );
					zmid.Count = Convert.ToInt32( zmi[4] );

					ZMapRec rmar = GetZMapRec( zmi[1], zmi[2] );
					if ( rmar != null ) {
						rmar.m_zidar.Add( zmid );
					}
					else {
						rmar = new ZMapRec();
						rmar.m_host = zmi[1];
						rmar.m_port = zmi[2];
						rmar.m_zidar.Add( zmid );
						zmar.Add( rmar );
					}
				}
			}
			///////////////////////////////////////////////////////////////////////////
			public ZMapRec GetZMapRec( string host, string port )
			{
				// Linear search with exact, case-sensitive matching of host and port.
				for ( int i = 0; i < zmar.Count; i++ ) {
					ZMapRec zmr = (ZMapRec)zmar[i];
					if ( zmr.m_host == host && zmr.m_port == port ) 
						return zmr;
				}
				return null;
			}
		}

		/// <summary>
		/// Set by XdbServer.GetNetObject; parent supplies the server lists for port lookups.
		/// </summary>
		public XdbServer parent;
		public RtObject remote;
		public string [][] paths;
		public string co = "";
		public string table = "";

		///////////////////////////////////////////////////////////////////////////
		public int GetKeyType( string key )
		{
			// paths[i][0] is the key name and paths[i][4] its type spec, cut before '|' and then
			// before '-'. Example: "Integer-10|x" gives 1. Unknown types give 0, and when a key
			// appears more than once the last match wins.
			int ktype = 0;

			if ( paths != null ) {
				for ( int i = 0; i < paths.Length; i++ ) {
					if ( paths[i][0] == key ) {
						string [] typ = paths[i][4].Split(new char [] { '|' });
						string [] typs = typ[0].Split(new char [] { '-' } );
						if ( typs[0] == "String" ) {
							ktype = 0;
						}
						else if ( typs[0] == "Integer" ) {
							ktype = 1;
						}
						else if ( typs[0] == "node" ) {
							ktype = 2;
						}
						else if ( typs[0] == "zindex" ) {
							ktype = 5;
						}
					}
				}
			}
			return ktype;
		}
		///////////////////////////////////////////////////////////////////////////
		public int [] SaveDatas( string [][] dat )
		{
			// Returns null without a server call when dat is null.
			int [] rt = null;
			if ( dat != null ) {
				rt = remote.SaveDatas( co, table, paths, dat );
			}
			return rt;
		}
		///////////////////////////////////////////////////////////////////////////
		public int GetId( string key, string dat )
		{
			int rt = remote.GetId( co, table, key, dat );
			return rt;
		}
		///////////////////////////////////////////////////////////////////////////
		public RtObject GetPortRemote( XdbServer xdbs, string port )
		{
			// Returns the server whose portar port matches, otherwise the primary, or null when no
			// servers exist.
			for ( int i = 0; i < xdbs.portar.Count; i++ ) {
				string [] pp = ((string)xdbs.portar[i]).Split( new char [] {':'} );
				if ( pp[1] == port ) {
					return (RtObject)xdbs.remotear[i];
				}
			}
			if ( xdbs.remotear.Count > 0 ) {
				return (RtObject)xdbs.remotear[0];
			}
			return null;
		}
		///////////////////////////////////////////////////////////////////////////
		public void SetRemote( ZMapInfo zmi )
		{
			// With no parent host (local mode) or a "localhost" record, an existing object with
			// that port is reused; any other host gets a new TCP proxy.
			if ( zmi != null ) {
				for ( int i = 0; i < zmi.zmar.Count; i++ ) {
					ZMapRec zmr = (ZMapRec)zmi.zmar[i];
					if ( parent.m_host == "" ) {
						zmr.remote = GetPortRemote( parent, zmr.m_port );
					}
					else if ( zmr.m_host == "localhost" ) {
						zmr.remote = GetPortRemote( parent, zmr.m_port );
					}
					else {
						zmr.remote = (RtObject)Activator.GetObject(typeof(RtObject), "tcp://" + zmr.m_host + ":" + zmr.m_port + "/RtObject");
					}
				}
			}
		}
		///////////////////////////////////////////////////////////////////////////
		public byte [] GetMap( ZMapInfo zmi, string key, string dat )
		{
			// Every record must be bound by SetRemote first. The first non-null map becomes rt,
			// and each later non-null map is passed with rt to bm_or; rt is what is returned, or
			// null when every server returned null.
			byte[] rt = null;
			for ( int i = 0; i < zmi.zmar.Count; i++ ) {
				ZMapRec zmr = (ZMapRec)zmi.zmar[i];
				byte[] map = zmr.remote.GetMap( co, table, key, dat );
				if ( rt == null ) rt = map;
				else if ( map != null ) new ByteFunc().bm_or( rt, map );
			}
			return rt;
		}
		///////////////////////////////////////////////////////////////////////////
		public string [][] GetDatas( string key, string dat )
		{
			// For zindex keys the table's server supplies the zmap layout, every listed server
			// contributes a bitmap, and the rows for the merged map are fetched from this object's
			// remote; a null map gives null. Other key types are queried directly.
			string [][] rt = null;
			int ktype = GetKeyType( key );
			if ( ktype == 5 ) {
				string [] zminfo = remote.ZMapInfo();
				ZMapInfo zmi = new ZMapInfo( zminfo );
				SetRemote( zmi );
				byte [] map = GetMap( zmi, key, dat );
				if ( map != null ) {
					rt = remote.GetDatasByMap( co, table, paths, map );
				}
			}
			else {
				rt = remote.GetDatas( co, table, paths, key, dat );
			}
			return rt;
		}
		///////////////////////////////////////////////////////////////////////////
		public void Commit()
		{
			// Commits pending changes for this co and table on the bound server only; sub-servers
			// used by GetMap are not called.
			remote.Commit( co, table );
		}
	}
}
