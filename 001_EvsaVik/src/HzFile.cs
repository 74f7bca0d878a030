/*
 * Searches a per-CD index for a text string and produces a bitmap with one bit per matching
 * document. Open or BackOpen reads 8200 per-code entries from cd-N.jpl, each giving a block length
 * and, in the 65600-byte form, a decompression value. It turns the lengths into running offsets
 * and opens cd-N.jmp, which holds the blocks. KensakuMap turns the query into codes with PpCode,
 * fetches each code's block from m_loadpcode or the data file, and walks all blocks document by
 * document through KensakuCodeInfo cursors. KensakuCount and KensakuFiles summarise the bitmap,
 * and Close releases the data stream.
 */
using System ;
using System.IO ;
using System.Collections ;
using System.Text ;

namespace EvsaVik
{
	// -----
	// 圖形辞書
	// -----
	public class HzFile
	{
		public HzPos[]			m_hp ;		// ボジション情報
		/// <summary>
		/// Per-code value passed to DeCompress; 0 means the block is read as stored.
		/// </summary>
		public int[]			m_hc ;
		public FileStream		m_fs ;		// 入力ストリーム
		public ArrayList		m_fnamelst ;
		public ByteFunc			m_bf = new ByteFunc();
		/// <summary>
		/// CD number set by Open/BackOpen; GetLoadKey only returns buffers whose m_cdno matches it.
		/// </summary>
		public int				m_cdno = -1 ;
		/// <summary>
		/// Number of documents, and so the number of bits in KensakuMap's result; -1 when
		/// idcount.dat has no line for the CD.
		/// </summary>
		public int				m_count = -1 ;
		/// <summary>
		/// Preloaded LoadPcodeInfo buffers. KensakuMap uses them without calling DeCompress, so
		/// they must already be in the decoded form.
		/// </summary>
		public ArrayList		m_loadpcode ;

		public HzFile()
		{
		}

		// -----
		// 件数情報のロード
		// -----
		public int GetCountByCdNo(string dn ,int cdno)
		{
			// Each non-empty line is "cdno<TAB>count". Returns the count of the first line whose
			// first field equals cdno as text, or -1 when none does.
			string ftnme = dn + "\\idcount.dat" ;
			StreamReader sr = new StreamReader(ftnme);
			string scdno = cdno.ToString();
			string rs = "" ;
			rs = sr.ReadLine();
			while (rs != null)
			{
				if (rs != "")
				{
					string[] ss = rs.Split('\t');
					if (ss[0] == scdno)
					{
						sr.Close();
						return Convert.ToInt32(ss[1]);
					}
				}
				rs = sr.ReadLine();
			}
			sr.Close();
			return -1 ;
		}

		// -----
		// ファイルリストのロード
		// -----
		public ArrayList GetFileList(string dn ,int cdno)
		{
			// One Shift-JIS line per entry with empty lines skipped. KensakuFiles maps bit k to
			// entry k, so the line order must follow the document numbers.
			ArrayList al = new ArrayList();
            System.Text.Encoding ec = System.Text.Encoding.GetEncoding("SHIFT-JIS");
			string ftnme = dn + "\\fnames-" + cdno.ToString() + ".lst" ;
			StreamReader sr = new StreamReader(ftnme ,ec);
			string rs = "" ;
			rs = sr.ReadLine();
			while (rs != null)
			{
				if (rs != "")
				{
					al.Add(rs);
				}
				rs = sr.ReadLine();
			}
			sr.Close();
			return al ;
		}

		public ArrayList GetBackFileList(string dn ,int cdno)
		{
			ArrayList al = new ArrayList();
			System.Text.Encoding ec = System.Text.Encoding.GetEncoding("SHIFT-JIS") ;
			string ftnme = dn + "\\fnames-" + cdno.ToString() + ".lst" ;
			if (File.Exists(ftnme))
			{
				// The list is renamed to name$$$ before reading. File.Move throws IOException if
				// that name already exists, so a leftover $$$ file blocks this call.
				System.IO.File.Move(ftnme,ftnme + "$$$");
				StreamReader sr = new StreamReader(ftnme + "$$$" ,ec);
				string rs = "" ;
				rs = sr.ReadLine();
				while (rs != null)
				{
					if (rs != "")
					{
						al.Add(rs);
					}
					rs = sr.ReadLine();
				}
				sr.Close();
			}
			return al ;
		}

		// -----
		// 画像情報のオープン
		// -----
		public bool Open(string dn, int cdno)
		{
			// Passing -1 makes the other overload read the document count from idcount.dat.
			bool r = Open(dn, cdno ,-1);
			return r ;
		}
		
		public bool Open(string dn, int cdno , int count)
		{
			m_hp = new HzPos[8200];
			m_hc = new int[8200];
			
			m_cdno = cdno ; 
			if (count == -1)
			{
				m_count = GetCountByCdNo(dn ,cdno);
			}
			else
			{
				m_count = count ;
			}
					
			// データファイルのオープン
			string ftnme = dn + "\\cd-" + cdno.ToString() + ".jpl" ;
			FileStream fs = new FileStream(ftnme,FileMode.Open,FileAccess.Read,FileShare.Read);
			// The 4-byte form holds lengths only, and m_hc stays 0. Offsets are running sums:
			// lengths 10, 0, 25 give positions 0, 10, 10. Index sizes other than these two leave
			// every m_hp entry null.
			if (fs.Length == 32800)
			{
				byte[] rb = new byte[32800];
				fs.Read(rb , 0 , rb.Length);
				long pos = 0 ;
            	for (int i = 0;i < 8200;i++)
				{
					m_hp[i] = new HzPos() ;
					m_hp[i].m_len = ByteFunc.SubInt(rb,i * 4);
					m_hp[i].m_pos = pos ;
					pos += m_hp[i].m_len ;
					m_hc[i] = 0 ;
				}
			}
			else if (fs.Length == 65600)
			{
				byte[] rb = new byte[65600];
				fs.Read(rb , 0 , rb.Length);
				long pos = 0 ;
				for (int i = 0;i < 8200;i++)
				{
					m_hp[i] = new HzPos() ;
					m_hp[i].m_len = ByteFunc.SubInt(rb,i * 8);
					m_hp[i].m_pos = pos ;
					pos += m_hp[i].m_len ;
					m_hc[i] = ByteFunc.SubInt(rb,i * 8 + 4);
				}
			}
			fs.Close();
			
			ftnme = dn + "\\cd-" + cdno.ToString() + ".jmp" ;
			// The data stream stays open for the later block reads until Close is called. Open
			// does not set m_fnamelst, so KensakuFiles needs it assigned beforehand.
			m_fs = new FileStream(ftnme,FileMode.Open,FileAccess.Read,FileShare.Read);
			return true ;
		}

        // -----
        // 画像情報のオープン
        // -----
        public bool BackOpen(string dn , int cdno)
        {
            // Same parsing as Open, except that cd-N.jpl, cd-N.jmp and the name list are each
            // renamed to name$$$ and read from there. Returns true even when the files are absent,
            // leaving m_hp entries null and m_fs unset.
            m_hp = new HzPos[8200] ;
            m_hc = new int[8200];

            m_cdno = cdno;
            m_count = GetCountByCdNo(dn ,cdno);
            m_fnamelst = GetBackFileList(dn ,cdno);

            // データファイルのオープン
            string ftnme = dn + "\\cd-" + cdno.ToString() + ".jpl";
            if (File.Exists(ftnme))
            {
                System.IO.File.Move(ftnme, ftnme + "$$$");
                FileStream fs = new FileStream(ftnme + "$$$" ,FileMode.Open);
                if (fs.Length == 32800)
                {
                    byte[] rb = new byte[32800];
                    fs.Read(rb , 0 , rb.Length);
                    long pos = 0 ;
                    for (int i = 0;i < 8200;i++)
                    {
                        m_hp[i] = new HzPos() ;
                        m_hp[i].m_len = ByteFunc.SubInt(rb,i * 4);
                        m_hp[i].m_pos = pos ;
                        pos += m_hp[i].m_len ;
                    }
                }
                else if (fs.Length == 65600)
                {
                    byte[] rb = new byte[65600];
                    fs.Read(rb , 0 , rb.Length);
                    long pos = 0 ;
                    for (int i = 0;i < 8200;i++)
                    {
                        m_hp[i] = new HzPos() ;
                        m_hp[i].m_len = ByteFunc.SubInt(rb,i * 8);
                        m_hp[i].m_pos = pos ;
                        pos += m_hp[i].m_len ;
                        m_hc[i] = ByteFunc.SubInt(rb,i * 8 + 4);
                    }
                }
                fs.Close();
            }

            ftnme = dn + "\\cd-" + cdno.ToString() + ".jmp";
            if (File.Exists(ftnme))
            {
                System.IO.File.Move(ftnme,ftnme + "$$$");
                m_fs = new FileStream(ftnme + "$$$" ,FileMode.Open);
            }
            return true;
        }

		// -----
		// あいまい検索手順２ 検索項目ｍａｐ(ｏ-->ｘ)
		// -----
		public byte[] NewByte(int max ,byte ff)
		{
			// Byte count rounds max bits up to whole bytes: max 20 gives 19/8+1 = 3 bytes, and max
			// 0 gives 1 byte because -1/8 is 0 in C#.
			byte[] mp = new byte[(max - 1) / 8 + 1];
			for (int i = 0; i < mp.Length; i++)
			{
				mp[i] = ff;
			}
			return mp ;
		}

		// -----
		// あいまい検索手順 ４
		// -----
		public int GetMinNo(int[] pposlst)
		{
			// Any value below -1 means a cursor ran out of positions for this document, so -2 ends
			// the match attempt.
			for (int i = 0 ; i < pposlst.Length ; i++)
			{
				if (pposlst[i] < -1)
				{
					return -2 ;
				}
			}	
			int k = -1;
			// If all entries are equal, the shifted positions line up and -1 signals a match. A
			// single-entry array always reaches this result.
			for (int i = 1 ; i < pposlst.Length ; i++)
			{
				if (pposlst[0] != pposlst[i])
				{
					k = 0 ;
					i = pposlst.Length ;
				}
			}
			if (k == -1)
			{
				return -1 ;
			}
			
			// Otherwise it returns the index of the smallest position, and KensakuMap advances
			// only that cursor next.
			int min = 999999999 ;
			k = -1 ;
			for (int i = 0 ; i < pposlst.Length ; i++)
			{
				if (min > pposlst[i])
				{
					min = pposlst[i];
					k = i ;
				}
			}
			return k ;
		}

		public byte[] GetPCodeMap(int pcode)
		{
			// Reads one code's block using the offsets built by Open, then decodes it when m_hc
			// for that code is nonzero.
			m_fs.Seek(m_hp[pcode].m_pos ,SeekOrigin.Begin);
			byte[] map = new byte[m_hp[pcode].m_len];
			m_fs.Read(map ,0 ,m_hp[pcode].m_len);
			if (m_hc[pcode] != 0)
			{
				map = m_bf.DeCompress(map ,m_hc[pcode]);	
			}
			return map ;
		}

		public byte[] GetLoadKey(int pcode)
		{
			if (m_loadpcode != null)
			{
				for (int i = 0 ; i < m_loadpcode.Count ; i++ )
				{
					LoadPcodeInfo li = (LoadPcodeInfo)(m_loadpcode[i]);
					if (li.m_cdno == m_cdno && li.m_pcode == pcode)
					{
						return li.m_buf ;
					}
				}
			}
			return null ;
		}
		
		public byte[] KensakuMap(string moji ,int appcnt)
		{
			ArrayList al = new ArrayList();

			// Only codes with pcode and type above -1 are kept. m_pno numbers them 0, 1, 2… among
			// the kept codes, and that number is the shift that lines them up.
			PpCode ppcode = new PpCode(moji);
			ppcode.SetPropaty(ppcode.NAKAGURO | ppcode.YOUON | ppcode.OOMOJI | ppcode.BAIKAKU);
			int pcode = -1 ;
			int kensakucuont = 0 ;
			while (ppcode.pos != -1)
			{
				pcode = ppcode.ToPCode();
				if (pcode > -1 && ppcode.type > -1)
				{
					KensakuCodeInfo kc = new KensakuCodeInfo();
					kc.m_jbuf = GetLoadKey(pcode);
					if (kc.m_jbuf == null)
					{
						m_fs.Seek(m_hp[pcode].m_pos ,SeekOrigin.Begin);
						kc.m_jbuf = new byte[m_hp[pcode].m_len];
						m_fs.Read(kc.m_jbuf ,0 ,m_hp[pcode].m_len);
						if (m_hc[pcode] != 0)
						{
							kc.m_jbuf = m_bf.DeCompress(kc.m_jbuf ,m_hc[pcode]);	
						}
					}
					kc.m_pno = kensakucuont ;
					al.Add(kc);
					kensakucuont++;
				}
			}
			// Bit j stands for document j. Every code's block holds one sub-block per document in
			// order, and each pass of the loop consumes exactly one sub-block from each.
			byte[] mp = new byte[(m_count - 1)/8 + 1] ;
			for (int j = 0 ; j < m_count ; j++)
			{
				if (appcnt > 0)
				{
					// With appcnt above 0, each cursor decodes all positions for document j. Every
					// shifted map is built at the shared max size and merged into andmap with
					// bm_and, and document j is set when bm_count finds any bit left.
					int max = 0 ;
					int k ;
					for ( k = 0 ; k < al.Count ; k++)
					{
						KensakuCodeInfo kc = (KensakuCodeInfo)(al[k]);
						kc.GetNextPoss(ref max);
					}
					byte[] andmap = null ;
					for (k = 0 ; k < al.Count ; k++)
					{
						KensakuCodeInfo kc = (KensakuCodeInfo)(al[k]);
						if (andmap == null)
						{
							andmap = kc.GetNextMap(m_bf ,max);
						}
						else
						{
							byte[] bm = kc.GetNextMap(m_bf ,max);
							m_bf.bm_and(andmap ,bm ,0);
						}
					}
					if (andmap != null && m_bf.bm_count(andmap ,0) > 0)
					{
						m_bf.bm_set(mp ,j);
					}
				}
				else
				{
					// With appcnt 0, a cursor reporting m_len 0 leaves document j unmatched.
					// Otherwise the positions are merged stepwise: first read every cursor, then
					// repeatedly re-read the one GetMinNo picks until all agree (match) or one
					// runs out. With no kept codes, GetMinNo returns -1 and every document is set.
					int eof = 0 ;
					int k ;
					for ( k = 0 ; k < al.Count ; k++)
					{
						KensakuCodeInfo kc = (KensakuCodeInfo)(al[k]);
						kc.GetNextDoc();
						if (kc.m_len == 0)
						{
							eof = 1 ;
						}
					}
					if (eof == 0)
					{
						int loop = 0 ;
						int[] postbl = new int[al.Count]  ;
						for ( k = 0 ; k < postbl.Length ; k++)
						{
							postbl[k] = -1 ;
						}
						int apos = -1 ;
						while (loop == 0)
						{
						
							for ( k = 0 ; k < al.Count ; k++)
							{
								if (postbl[k] == -1 || apos == k)
								{
									KensakuCodeInfo kc = (KensakuCodeInfo)(al[k]);
									int pos = kc.GetNextPos();
									postbl[k] = pos ;
								}
							}
							apos = GetMinNo(postbl);
							if (apos == -1)
							{
								loop = 1 ;
								m_bf.bm_set(mp ,j);
							}
							else if (apos == -2)
							{
								loop = 1 ;
							}
						}
					}
				
					// EndDoc moves each cursor past its unread bytes, so the next iteration starts
					// at document j+1.
					for ( k = 0 ; k < al.Count ; k++)
					{
						KensakuCodeInfo kc = (KensakuCodeInfo)(al[k]);
						kc.EndDoc();
					}
				}
			}

			return mp ;
		}

		public int KensakuCount(string moji)
		{
			// KensakuMap never returns null, so the result is the match count; c stays -1 only if
			// that changes.
			int c = -1 ;
			byte[] mp = KensakuMap(moji ,0);
			if (mp != null)
			{
				c = m_bf.bm_count(mp ,0);
			}
			return c ;
		}

		/// <summary>
		/// Returns null when nothing matches. Otherwise it returns m_fnamelst entries whose index
		/// has a set bit, in document order.
		/// </summary>
		public string[] KensakuFiles(string moji)
		{
			string[] filenames = null ;

			byte[] mp = KensakuMap(moji ,0);
			if (mp != null)
			{
				int c = m_bf.bm_count(mp ,0);
				if (c > 0)
				{
					filenames = new string[c];
					int k ;
					int j = 0 ;
					for (k=0;k<m_count;k++)
					{
						if (m_bf.bm_qus(mp ,k) == 1)
						{
							filenames[j] = (string)(m_fnamelst[k]) ;
							j++;
						}
					}
				}
			}

			return filenames ;
		}

		// -----
		// ファイルを閉じる
		// -----
		public void Close()
		{
			m_fs.Close();
		}

		// -----
		// 検索処理中ワークデータ
		// -----
		public class KensakuCodeInfo
		{
			/// <summary>
			/// Decoded block for one code: for each document a byte length, then that many bytes of
			/// delta-coded positions.
			/// </summary>
			public byte[]	m_jbuf ;
			public int		m_pos ;
			public int		m_pno ;
					
			public ArrayList m_par ;
			/// <summary>
			/// Byte length of the current document's position bytes, escape bytes included; m_i
			/// counts how many of them were consumed.
			/// </summary>
			public int		 m_len ;
			public int		 m_ppos;
			public int		 m_i ;

			public KensakuCodeInfo()
			{
			}

			// -----
			// あいまい検索の最初の処理場所をみつける
			// -----
			public void GetNextPoss(ref int max)
			{
				m_par = new ArrayList();
				while (m_pos < m_jbuf.Length)
				{
					int len = 0 ;
					int loop = 0 ;
					while (loop == 0)
					{					
						// Numbers are variable length: 0xff, 0xfe and 0xfd add 25300, 2530 and 253
						// and continue, and any other byte adds its value and ends the number. For
						// example, fe 05 gives 2535.
						int v = ByteFunc.SubByte(m_jbuf ,m_pos);
						if (v == 0xff)
						{
							len += 25300 ;
						}
						else if (v == 0xfe)
						{
							len += 2530 ;
						}
						else if (v == 0xfd)
						{
							len += 253 ;
						}
						else
						{
							len += v ;
							loop = 1 ;
						}
						m_pos++ ;
					}
					int i ;
					int ppos = 0 ;
					// Positions are cumulative: bytes 02 fd 01 (length 3) give positions 2 and
					// 256, and max is raised to the largest one. The outer loop always returns
					// after one document.
					for (i = 0 ; i < len ; i++)
					{					
						int v = ByteFunc.SubByte(m_jbuf ,m_pos);
						if (v == 0xff)
						{
							ppos += 25300 ;
						}
						else if (v == 0xfe)
						{
							ppos += 2530 ;
						}
						else if (v == 0xfd)
						{
							ppos += 253 ;
						}
						else
						{
							ppos += v ;
							if (ppos > max)
							{
								max = ppos ;
							}
							m_par.Add(ppos);
						}
						m_pos++ ;
					}
					return ;
				}
			}

			public void GetNextDoc()
			{
				m_par = new ArrayList();
				while (m_pos < m_jbuf.Length)
				{
					m_len = 0 ;
					int loop = 0 ;
					while (loop == 0)
					{					
						int v = ByteFunc.SubByte(m_jbuf ,m_pos);
						if (v == 0xff)
						{
							m_len += 25300 ;
						}
						else if (v == 0xfe)
						{
							m_len += 2530 ;
						}
						else if (v == 0xfd)
						{
							m_len += 253 ;
						}
						else
						{
							m_len += v ;
							loop = 1 ;
						}
						m_pos++ ;
					}
					m_ppos = 0 ;
					m_i = 0 ;
					return ;
				}
			}

			public void EndDoc()
			{
				// Skips the bytes GetNextPos has not read, using m_len minus the m_i already
				// consumed.
				m_pos += m_len - m_i ;
			}		

			public int GetNextPos()
			{
				// Returns the next position minus m_pno. It returns -1 when that shift is
				// negative, so GetMinNo's caller re-reads that cursor. It returns -2 when the
				// document's bytes are used up, and -3 when the buffer is exhausted.
				if (m_pos < m_jbuf.Length)
				{
					while (m_i < m_len)
					{	
						int v = ByteFunc.SubByte(m_jbuf ,m_pos);
						m_pos++ ;
						if (v == 0xff)
						{
							m_ppos += 25300 ;
						}
						else if (v == 0xfe)
						{
							m_ppos += 2530 ;
						}
						else if (v == 0xfd)
						{
							m_ppos += 253 ;
						}
						else
						{
							m_ppos += v ;
							m_i++ ;
							if (m_ppos - m_pno < 0)
							{
								return -1 ;
							}
							return m_ppos - m_pno ;
						}
						m_i++ ;
					}
					return -2 ;
				}

				return -3 ;
			}
		
			public byte[] GetNextMap(ByteFunc bf ,int max)
			{
				// Sized from max so that all maps for one document match in length: max 256 gives
				// 33 bytes. Positions below m_pno are left out because they cannot start an
				// aligned run.
				byte[] mp = new byte[max/8 + 1] ;
				for (int k = 0 ; k < m_par.Count ; k++)
				{
					int v = (int)m_par[k];
					if (v - m_pno > -1)
					{
						bf.bm_set(mp ,v - m_pno);
					}
				}	
				return mp ;
			}
		}
	}
}
