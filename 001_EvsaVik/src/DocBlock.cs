/*
 * Keeps one block of a key index whose records share BufInfo's layout (type byte, 2-byte key
 * length, key, position payload) and whose file is key{skey}\dat-{no}.dat under dn. In memory,
 * m_dar holds records in key order: GetHsKeyNo locates a key, while AddBufRec and SaveTmp append,
 * insert or merge through AddDat so that order is kept. SaveTmp loads the block file, merges the
 * pending m_addar records and rewrites everything as tmp chunk files, noting each chunk's last key
 * in maxbuf. The read methods parse the file record by record, and DeleteKeyBlockData strips one
 * position by writing a copy and swapping it in.
 */
using System;
using System.Collections;
using System.Text;
using System.IO;

namespace EvsaVik {
public class DocBlock {
	/// <summary>
	/// Stored as the only entry of maxbuf when SaveTmp finds nothing pending.
	/// </summary>
	public byte[] buf;
	public int saved;
	/// <summary>
	/// Filled by SaveTmp: entry n is the key of the last record written to tmp chunk n.
	/// </summary>
	public byte[][] maxbuf;
	/// <summary>
	/// Selects Compare's mode: 0 compares key bytes, 1 compares ints; any other value makes Compare
	/// return 0, so every record counts as equal.
	/// </summary>
	public int m_type;
	/// <summary>
	/// Block number used in every file name; starts at -1.
	/// </summary>
	public int no = -1;
	/// <summary>
	/// Records in ascending key order, which GetHsKeyNo's search depends on.
	/// </summary>
	public MyArray m_dar = new MyArray ();
	/// <summary>
	/// Pending records that SaveTmp merges into the block file.
	/// </summary>
	public ArrayList m_addar = new ArrayList ();
	public ArrayList m_delar = new ArrayList ();
	public DocBlock (int type) {
		m_type = type;
	}
	/// <summary>
	/// Comparison starts at offset 3 of the record, just past the type byte and 2-byte length;
	/// GetHsKeyNo treats a negative result as datdat sorting before the record.
	/// </summary>
	public int Compare (byte[] datdat, byte[] buf, int len) {
		int com = 0;
		if (m_type == 0) {
			com = ByteFunc.Compare (datdat, buf, 3, len);
		} else if (m_type == 1) {
			com = ByteFunc.CompareInt (datdat, buf, 3);
		}
		return com;
	}
	/// <summary>
	/// Returns the index of an equal record; -2 with no set to the first record that sorts after
	/// datdat (the insert point); or -1 when m_dar is empty or datdat sorts after every scanned
	/// record, meaning append. If obno is not -1 it is the starting index, and records before it
	/// are never examined.
	/// </summary>
	public int GetHsKeyNo (byte[] datdat, int obno, ref int no) {
		byte[] sbuf = null;
		if (m_dar.Count == 0) {
			return -1;
		}
		int s, e, i, c;
		int jun = 2;
		e = m_dar.Count - 1;
		if (obno == -1) {
			s = 0;
		} else {
			s = obno;
			jun = 20;
		}
		int q = 0;
		while (q == 0) {
			// Narrows [s,e] by probing until fewer than 20 records remain, then scans those
			// linearly.
			if (e - s < 20) {
				q = 1;
			} else {
				// jun=2 probes the midpoint; with a start hint jun=20 probes close to s, e.g.
				// s=100, e=1100 gives i=150. A probe that sorts lower resets jun to 2, while
				// moving s keeps the short step.
				i = s + ((e - s) / jun);
				sbuf = (byte [])(m_dar.Get (i));
				int len = ByteFunc.SubShort (sbuf, 1);
				c = Compare (datdat, sbuf, len);
				if (c == 0) {
					no = i;
					return i;
				} else if (c < 0) {
					e = i;
					jun = 2;
				} else {
					s = i;
				}
			}
		}
		// The first record sorting after datdat ends the scan, and its index becomes the insertion
		// point.
		for (i = s; i < e + 1; i++) {
			sbuf = (byte [])(m_dar.Get (i));
			int len = ByteFunc.SubShort (sbuf, 1);
			c = Compare (datdat, sbuf, len);
			if (c == 0) {
				no = i;
				return i;
			} else if (c < 0) {
				no = i;
				return -2;
			}
		}
		return -1;
	}
	/// <summary>
	/// Merges the positions of existing record hbuf and new record abuf into one rebuilt record
	/// under hbuf's key.
	/// </summary>
	public byte[] AddDat (byte[] hbuf, byte[] abuf, int minpos, int maincount) {
		byte []buf = null;
		if (hbuf != null) {
			ArFunc af = new ArFunc ();
			KeyDoc.ReadBufData rbd1 = new KeyDoc.ReadBufData (hbuf, 1);
			// ReadBufData and SetAr collect both records' positions into af; GetIntBytes then
			// yields them as 4-byte ints.
			rbd1.SetAr (af, minpos);
			KeyDoc.ReadBufData rbd2 = new KeyDoc.ReadBufData (abuf, 0);
			rbd2.SetAr (af, minpos);
			byte[] bc = af.GetIntBytes ();
			int count  = bc.Length / 4;
			// Few positions relative to maincount keep a plain int list (type 1); otherwise the
			// list is re-encoded with GetIntByteByte as type 3. With maincount 1000, 99 positions
			// stay type 1 and 100 switch to type 3.
			if (count < maincount / 10) {
				// Size is 1 type byte + 2 length bytes + key + 4-byte count + data; the header
				// copy takes the length short and key from hbuf, with rbd1.len used as the key
				// length.
				buf = new byte[3 + rbd1.len + 4 + bc.Length];
				int n_p = 0;
				ByteFunc.SetByte ((byte)1, buf, n_p);
				n_p ++;
				ByteFunc.SetByte (hbuf, 1, buf, n_p, rbd1.len + 2);
				n_p += rbd1.len + 2;
				ByteFunc.SetInt (count, buf, n_p);
				n_p += 4;
				ByteFunc.SetByte (bc, buf, n_p, bc.Length);
			} else {
				byte[] bbc = ByteFunc.GetIntByteByte (bc);
				buf = new byte[3 + rbd1.len + 4 + bbc.Length];
				int n_p = 0;
				ByteFunc.SetByte ((byte)3, buf, n_p);
				n_p ++;
				ByteFunc.SetByte (hbuf, 1, buf, n_p, rbd1.len + 2);
				n_p += rbd1.len + 2;
				// Type 3 stores the encoded byte length, not the number of positions.
				ByteFunc.SetInt (bbc.Length, buf, n_p);
				n_p += 4;
				ByteFunc.SetByte (bbc, buf, n_p, bbc.Length);
			}
		} else {
			// With no existing record, abuf's payload is re-encoded by GetIntByte relative to
			// minpos and written after a 4-byte length.
			BufInfo bi = new BufInfo (abuf, 2);
			byte[] bis = ByteFunc.GetIntByte (bi.mb, minpos);
			buf = new byte[bi.len + 2 + 4 + bis.Length];
			int n_p = 0;
			ByteFunc.SetByte (abuf, buf, n_p, 2 + bi.len);
			n_p += 2 + bi.len;
			ByteFunc.SetInt (bis.Length, buf, n_p);
			n_p += 4;
			ByteFunc.SetByte (bis, buf, n_p, bis.Length);
		} 
		return buf;
	}
	/// <summary>
	/// Places hbuf in m_dar by key: appended, inserted at the insertion point, or merged into the
	/// equal record. Returns the resulting index, which a caller can pass back as obno when the
	/// next key sorts later.
	/// </summary>
	public int AddBufRec (byte[] dat, byte[] hbuf, int minpos, int obno, int maincount) {
		int no = -1;
		int pos = GetHsKeyNo (dat, obno, ref no);
		if (pos == -1) {
			// Type 2 records have their minpos field replaced by SetMinPos before being stored;
			// merged records go through AddDat instead.
			if (hbuf[0] == 2) {
				hbuf = ByteFunc.SetMinPos (hbuf, minpos);
			}
			pos = this.m_dar.Add (hbuf);
		} else if (pos == -2) {
			if (hbuf[0] == 2) {
				hbuf = ByteFunc.SetMinPos (hbuf, minpos);
			}
			this.m_dar.Insert (no, hbuf);
			pos = no;
		} else if (pos > -1) {
			byte[] newbuf = AddDat ((byte[])(this.m_dar.Get (pos)), hbuf, minpos, maincount);
			// A null result leaves the existing record in place.
			if (newbuf != null) {
				this.m_dar.Set (pos, newbuf);
			}
		}
		return pos;
	}
	/// <summary>
	/// Removes position mpos from records whose key matches datdat by copying the block file record
	/// by record into fn$$ and then replacing the original. Records that do not match are copied
	/// byte for byte from nstart, the start of the current record.
	/// </summary>
	public void DeleteKeyBlockData (string dn, string skey, byte[] datdat, int mpos, Encoding enc) {
		string fn = dn + "\\key" + skey + "\\dat-" + no.ToString () + ".dat";
		FileStream fs = new FileStream (fn, FileMode.Open, FileAccess.Read);
		byte[] readbuf = new byte[fs.Length];
		fs.Read (readbuf, 0, (int)fs.Length);
		fs.Close ();
		FileStream wfs = new FileStream (fn + "$$", FileMode.Create, FileAccess.ReadWrite);
		int pos = 0;
		int nstart = 0;
		pos = 0;
		while (pos < readbuf.Length) {
			BufData bf = new BufData ();
			bf.type = ByteFunc.SubByte (readbuf, pos);
			pos ++;
			int len = ByteFunc.SubShort (readbuf, pos);
			pos += 2;
			bf.key = ByteFunc.SubByte (readbuf, pos, len);
			pos += len;
			// Compare receives the record's header and key (3 + len bytes from nstart), the same
			// shape as records held in m_dar.
			int com = Compare (datdat, ByteFunc.SubByte (readbuf, nstart, 3 + len), len);
			if (bf.type == 0) {
				bf.cnt = ByteFunc.SubInt (readbuf, pos);
				pos += 4;
				// A type 0 record holds one position and is dropped entirely only when both key
				// and position match.
				if (com != 0 || bf.cnt != mpos) {
					wfs.Write (readbuf, nstart, 7 + len);
				}
			} else if (bf.type == 1) {
				bf.cnt = ByteFunc.SubInt (readbuf, pos);
				pos += 4;
				bf.mbuf = ByteFunc.SubByte (readbuf, pos, bf.cnt * 4);
				pos += bf.cnt * 4;
				if (com != 0) {
					wfs.Write (readbuf, nstart, 7 + len + bf.cnt * 4);
				} else {
					// Every occurrence of mpos is removed; the record is rewritten even if no
					// positions remain, with a count of zero.
					int ncnt = 0;
					byte[] nmbuf = new byte[bf.cnt * 4];
					for (int i = 0; i < bf.cnt; i ++) {
						int p = ByteFunc.SubInt (bf.mbuf, i * 4);
						if (p != mpos) {
							ByteFunc.SetInt (p, nmbuf, ncnt * 4);
							ncnt ++;
						}
					}
					byte[] nbuf = new byte[7 + len + ncnt * 4];
					ByteFunc.SetByte ((byte)bf.type, nbuf, 0);
					ByteFunc.SetShort (len, nbuf, 1);
					ByteFunc.SetByte (bf.key, nbuf, 3, len);
					ByteFunc.SetInt (ncnt, nbuf, 3 + len);
					ByteFunc.SetByte (nmbuf, nbuf, 7 + len, ncnt * 4);
					wfs.Write (nbuf, 0, nbuf.Length);
				}
			} else if (bf.type == 2) {
				bf.minpos = ByteFunc.SubInt (readbuf, pos);
				pos += 4;
				bf.cnt = ByteFunc.SubInt (readbuf, pos);
				pos += 4;
				bf.mbuf = ByteFunc.SubByte (readbuf, pos, bf.cnt);
				pos += bf.cnt;
				if (com != 0) {
					wfs.Write (readbuf, nstart, 11 + len + bf.cnt);
				} else {
					// The list GetIntArrayEx returns from the payload, minpos and mpos is
					// re-encoded, and the record is rebuilt with an 11-byte fixed part (type,
					// length, minpos, count) plus key and data.
					ArrayList al = ByteFunc.GetIntArrayEx (bf.mbuf, bf.minpos, mpos);
					bf.mbuf = ByteFunc.GetIntByte (al, bf.minpos);
					bf.cnt = bf.mbuf.Length;
					byte[] nbuf = new byte[11 + len + bf.cnt];
					ByteFunc.SetByte ((byte)bf.type, nbuf, 0);
					ByteFunc.SetShort (len, nbuf, 1);
					ByteFunc.SetByte (bf.key, nbuf, 3, len);
					ByteFunc.SetInt (bf.minpos, nbuf, 3 + len);
					ByteFunc.SetInt (bf.cnt, nbuf, 7 + len);
					ByteFunc.SetByte (bf.mbuf, nbuf, 11 + len, bf.cnt);
					wfs.Write (nbuf, 0, nbuf.Length);
				}
			} else if (bf.type == 3) {
				bf.cnt = ByteFunc.SubInt (readbuf, pos);
				pos += 4;
				bf.mbuf = ByteFunc.SubByte (readbuf, pos, bf.cnt);
				pos += bf.cnt;
				if (com != 0) {
					wfs.Write (readbuf, nstart, 7 + len + bf.cnt);
				} else {
					// Same rebuild as type 2 without the minpos field, so the fixed part is 7
					// bytes.
					ArrayList al = ByteFunc.GetIntArrayEx (bf.mbuf, 0, mpos);
					bf.mbuf = ByteFunc.GetIntByte (al);
					bf.cnt = bf.mbuf.Length;
					byte[] nbuf = new byte[7 + len + bf.cnt];
					ByteFunc.SetByte ((byte)bf.type, nbuf, 0);
					ByteFunc.SetShort (len, nbuf, 1);
					ByteFunc.SetByte (bf.key, nbuf, 3, len);
					ByteFunc.SetInt (bf.cnt, nbuf, 3 + len);
					ByteFunc.SetByte (bf.mbuf, nbuf, 7 + len, bf.cnt);
					wfs.Write (nbuf, 0, nbuf.Length);
				}
			}
			// Moves nstart to the next record so untouched records can be copied from it.
			nstart = pos;
		}
		wfs.Close ();
		// The original is deleted only after the copy is closed; the copy then takes its name.
		File.Delete (fn);
		File.Move (fn + "$$", fn);
	}
	/// <summary>
	/// Parses every record of the block file into a BufData and collects them in the BlockData's
	/// kar list. For type 0, cnt holds the single position itself rather than a count.
	/// </summary>
	public BlockData ReadKeyBlockData (string dn, string skey, Encoding enc) {
		string fn = dn + "\\key" + skey + "\\dat-" + no.ToString () + ".dat";
		FileStream fs = new FileStream (fn, FileMode.Open, FileAccess.Read);
		byte[] readbuf = new byte[fs.Length];
		fs.Read (readbuf, 0, (int)fs.Length);
		fs.Close ();
		BlockData bd = new BlockData (m_type);
		int pos = 0;
		pos = 0;
		while (pos < readbuf.Length) {
			BufData bf = new BufData ();
			bf.type = ByteFunc.SubByte (readbuf, pos);
			pos ++;
			int len = ByteFunc.SubShort (readbuf, pos);
			pos += 2;
			bf.key = ByteFunc.SubByte (readbuf, pos, len);
			pos += len;
			if (bf.type == 0) {
				bf.cnt = ByteFunc.SubInt (readbuf, pos);
				pos += 4;
			} else if (bf.type == 1) {
				bf.cnt = ByteFunc.SubInt (readbuf, pos);
				pos += 4;
				bf.mbuf = ByteFunc.SubByte (readbuf, pos, bf.cnt * 4);
				pos += bf.cnt * 4;
			} else if (bf.type == 2) {
				bf.minpos = ByteFunc.SubInt (readbuf, pos);
				pos += 4;
				bf.cnt = ByteFunc.SubInt (readbuf, pos);
				pos += 4;
				bf.mbuf = ByteFunc.SubByte (readbuf, pos, bf.cnt);
				pos += bf.cnt;
			} else if (bf.type == 3) {
				bf.cnt = ByteFunc.SubInt (readbuf, pos);
				pos += 4;
				bf.mbuf = ByteFunc.SubByte (readbuf, pos, bf.cnt);
				pos += bf.cnt;
			}
			bd.kar.Add (bf);
		}
		return bd;
	}
	/// <summary>
	/// Sets a bit in map for each position of every record whose key matches: flg 0 matches all
	/// keys, 1 a key string equal to dat (decoded with enc), 2 a miRegcmp result of 0. Any other
	/// flg matches nothing. Bits already set, as bm_qus reports, are left alone.
	/// </summary>
	public void ReadKeyMPos (string dn, string skey, ByteFunc bf, MemoryStream map, int flg, string dat, Encoding enc, Regcmp reg) {
		string fn = dn + "\\key" + skey + "\\dat-" + no.ToString () + ".dat";
		FileStream fs = new FileStream (fn, FileMode.Open, FileAccess.Read);
		byte[] readbuf = new byte[fs.Length];
		fs.Read (readbuf, 0, (int)fs.Length);
		fs.Close ();
		int pos = 0;
		pos = 0;
		while (pos < readbuf.Length) {
			int type = ByteFunc.SubByte (readbuf, pos);
			pos ++;
			int len = ByteFunc.SubShort (readbuf, pos);
			pos += 2;
			int com = 0;
			if (flg == 0) {
				pos += len;
				com = 1;
			} else if (flg == 1) {
				string str = ByteFunc.SubString (readbuf, pos, len, enc);
				pos += len;
				if (str == dat) {
					com = 1;
				}
			} else if (flg == 2) {
				string str = ByteFunc.SubString (readbuf, pos, len, enc);
				pos += len;
				// A positive miRegcmp result ends the whole scan, so later records are never
				// tested.
				int rc = reg.miRegcmp (dat, str);
				if (rc == 0) {
					com = 1;
				} else if (rc > 0) {
					return;
				}
			}
			if (type == 0) {
				if (com == 1) {
					int mpos = ByteFunc.SubInt (readbuf, pos);
					pos += 4;
					if (bf.bm_qus (map, mpos) == 0) {
						bf.bm_set (map, mpos);
					}
				} else {
					// Unmatched records still have their payload skipped by size so pos lands on
					// the next record.
					pos += 4;
				}
			} else if (type == 1) {
				int cnt =  ByteFunc.SubInt (readbuf, pos);
				pos += 4;
				if (com == 1) {
					for (int i = 0; i < cnt; i ++) {
						int mpos;
						mpos = ByteFunc.SubInt (readbuf, pos);
						pos += 4;
						if (bf.bm_qus (map, mpos) == 0) {
							bf.bm_set (map, mpos);
						}
					}
				} else {
					pos += 4 * cnt;
				}
			} else if (type == 2) {
				int minpos = ByteFunc.SubInt (readbuf, pos);
				pos += 4;
				int cnt = ByteFunc.SubInt (readbuf, pos);
				pos += 4;
				if (com == 1) {
					byte[] buf;
					buf = ByteFunc.SubByte (readbuf, pos, cnt);
					pos += cnt;
					ArrayList ar;
					// Type 2 payloads decode relative to minpos; type 3 payloads below decode
					// without it.
					ar = ByteFunc.GetIntArray (buf, minpos);
					for (int i = 0; i < ar.Count; i ++) {
						int mpos;
						mpos = (int)ar[i];
						if (bf.bm_qus (map, mpos) == 0) {
							bf.bm_set (map, mpos);
						}
					}
				} else {
					pos += cnt;
				}
			} else if (type == 3) {
				int cnt =  ByteFunc.SubInt (readbuf, pos);
				pos += 4;
				if (com == 1) {
					byte[] buf;
					buf = ByteFunc.SubByte (readbuf, pos, cnt);
					pos += cnt;
					ArrayList ar;
					ar = ByteFunc.GetIntArray (buf);
					for (int i = 0; i < ar.Count; i ++) {
						int mpos;
						mpos = (int)ar[i];
						if (bf.bm_qus (map, mpos) == 0) {
							bf.bm_set (map, mpos);
						}
					}
				} else {
					pos += cnt;
				}
			}
			// An exact-string match stops after the first matching record.
			if (com == 1 && flg == 1) {
				return;
			}
		}	
	}
	/// <summary>
	/// Walks the block file with the same layout and matching rules as ReadKeyMPos, decoding the
	/// positions of matching records into locals.
	/// </summary>
	public void ReadKeyList (string dn, string skey, ByteFunc bf, int flg, string dat, Encoding enc, Regcmp reg) {
		string fn = dn + "\\key" + skey + "\\dat-" + no.ToString () + ".dat";
		FileStream fs = new FileStream (fn, FileMode.Open, FileAccess.Read);
		byte[] readbuf = new byte[fs.Length];
		fs.Read (readbuf, 0, (int)fs.Length);
		fs.Close ();
		int pos = 0;
		pos = 0;
		while (pos < readbuf.Length) {
			int type = ByteFunc.SubByte (readbuf, pos);
			pos ++;
			int len = ByteFunc.SubShort (readbuf, pos);
			pos += 2;
			int com = 0;
			if (flg == 0) {
				pos += len;
				com = 1;
			} else if (flg == 1) {
				string str = ByteFunc.SubString (readbuf, pos, len, enc);
				pos += len;
				if (str == dat) {
					com = 1;
				}
			} else if (flg == 2) {
				string str = ByteFunc.SubString (readbuf, pos, len, enc);
				pos += len;
				int rc = reg.miRegcmp (dat, str);
				if (rc == 0) {
					com = 1;
				} else if (rc > 0) {
					return;
				}
			}
			if (type == 0) {
				if (com == 1) {
					int mpos = ByteFunc.SubInt (readbuf, pos);
					pos += 4;
				} else {
					pos += 4;
				}
			} else if (type == 1) {
				int cnt =  ByteFunc.SubInt (readbuf, pos);
				pos += 4;
				if (com == 1) {
					for (int i = 0; i < cnt; i ++) {
						int mpos;
						mpos = ByteFunc.SubInt (readbuf, pos);
						pos += 4;
					}
				} else {
					pos += 4 * cnt;
				}
			} else if (type == 2) {
				int minpos = ByteFunc.SubInt (readbuf, pos);
				pos += 4;
				int cnt = ByteFunc.SubInt (readbuf, pos);
				pos += 4;
				if (com == 1) {
					byte[] buf;
					buf = ByteFunc.SubByte (readbuf, pos, cnt);
					pos += cnt;
					ArrayList ar;
					ar = ByteFunc.GetIntArray (buf, minpos);
					for (int i = 0; i < ar.Count; i ++) {
						int mpos;
						mpos = (int)ar[i];
					}
				} else {
					pos += cnt;
				}
			} else if (type == 3) {
				int cnt =  ByteFunc.SubInt (readbuf, pos);
				pos += 4;
				if (com == 1) {
					byte[] buf;
					buf = ByteFunc.SubByte (readbuf, pos, cnt);
					pos += cnt;
					ArrayList ar;
					ar = ByteFunc.GetIntArray (buf);
					for (int i = 0; i < ar.Count; i ++) {
						int mpos;
						mpos = (int)ar[i];
					}
				} else {
					pos += cnt;
				}
			}
			if (com == 1 && flg == 1) {
				return;
			}
		}	
	}
	/// <summary>
	/// Merges pending records into the block and splits the result into tmp chunk files. If nothing
	/// is pending, the block file is renamed to chunk 0 and maxbuf gets buf as its one entry. When
	/// records are pending but the block file does not exist, nothing changes and m_addar is kept.
	/// </summary>
	public void SaveTmp (string dn, string skey, int m_minpos, int m_maincount) {
		string fn;
		FileStream fs;
		if (m_addar.Count > 0) {
			fn = dn + "\\key" + skey + "\\dat-" + no.ToString () + ".dat";
			if (File.Exists (fn)) {
				fs = new FileStream (fn, FileMode.Open, FileAccess.Read);
				byte[] readbuf = new byte[fs.Length];
				fs.Read (readbuf, 0, (int)fs.Length);
				fs.Close ();
				int pos = 0;
				// Splits the file into whole records by computing each record's size from its
				// type, appending them to m_dar in file order.
				while (pos < readbuf.Length) {
					int s_pos = pos;
					int typ = ByteFunc.SubByte (readbuf, pos);
					pos ++;
					int len = ByteFunc.SubShort (readbuf, pos);
					pos += 2;
					pos += len;
					if (typ == 0) {
						pos += 4;
					} else if (typ == 1) {
						int mlen = ByteFunc.SubInt (readbuf, pos);
						pos += 4;
						pos += mlen * 4;
					} else if (typ == 2) {
						int mpos = ByteFunc.SubInt (readbuf, pos);
						pos += 4;
						int mlen = ByteFunc.SubInt (readbuf, pos);
						pos += 4;
						pos += mlen;
					} else if (typ == 3) {
						int mlen = ByteFunc.SubInt (readbuf, pos);
						pos += 4;
						pos += mlen;
					}
					byte[] buf = ByteFunc.SubByte (readbuf, s_pos, pos - s_pos);
					m_dar.Add (buf);
				}
				int nn = -1;
				int now = 0;
				// Each search starts at now, the previous hit, so records before it are never
				// examined; pending records land in order only when m_addar is itself in ascending
				// key order.
				for (int i = 0; i < m_addar.Count; i ++) {
					byte[] abf = (byte[])m_addar[i];
					int len = ByteFunc.SubShort (abf, 1);
					byte[] rkey = ByteFunc.SubByte (abf, 3, len);
					int pnt = GetHsKeyNo (rkey, now, ref nn);
					if (pnt == -1) {
						if (abf[0] == 2) {
							abf = ByteFunc.SetMinPos (abf, m_minpos);
						}
						now = m_dar.Add (abf);
					} else if (pnt == -2) {
						if (abf[0] == 2) {
							abf = ByteFunc.SetMinPos (abf, m_minpos);
						}
						m_dar.Insert (nn, abf);
						now = nn;
					} else if (pnt > -1) {
						byte[] newbuf = AddDat ((byte[])(m_dar.Get (pnt)), abf, m_minpos, m_maincount);
						if (newbuf != null) {
							m_dar.Set (pnt, newbuf);
						}
						now = pnt;
					}
				}
				// dv is the number of chunk files and maxbuf entries and inc the records per
				// chunk; the loop writes inc records per file and advances i by inc.
				CalcUtil.DivCount dc = new CalcUtil.DivCount (m_dar.Count, 3000);
				maxbuf = new byte [dc.dv][];
				int cnt = 0;
				byte[] lstbuf = null;
				for (int i = 0; i < m_dar.Count; ) {
					string fn1;
					fn1 = dn + "\\key" + skey + "\\tmp-" + no.ToString () + "-" + cnt.ToString () + ".dat";
					fs = new FileStream (fn1, FileMode.Create, FileAccess.ReadWrite);
					int j;
					for (j = 0; j < dc.inc; j ++) {
						// The last chunk may hold fewer than inc records; lstbuf then stays at the
						// final record written.
						if (i + j < m_dar.Count) {
							lstbuf = (byte[])m_dar.Get (i + j);
							fs.Write (lstbuf, 0, lstbuf.Length);
						}
					}
					int lstlen = ByteFunc.SubShort (lstbuf, 1);
					byte[] lstkey = ByteFunc.SubByte (lstbuf, 3, lstlen);
					// maxbuf[cnt] keeps the key of the chunk's last record, read from offset 3
					// using its 2-byte length.
					maxbuf[cnt] = lstkey;
					fs.Close ();
					cnt ++;
					i += dc.inc;
				}
				// Memory is cleared and the block file deleted, so the block's records now exist
				// only in the tmp chunks.
				m_addar.Clear ();
				m_dar.Clear ();
				File.Delete (fn);
			}
		} else {
			string fn1;
			fn1 = dn + "\\key" + skey + "\\dat-" + no.ToString () + ".dat";
			string fn2;
			fn2 = dn + "\\key" + skey + "\\tmp-" + no.ToString () + "-0" + ".dat";
			File.Move (fn1, fn2);
			maxbuf = new byte[1][];
			maxbuf[0] = buf;
		}
	}
}

/// <summary>
/// Holds one parsed record. cnt is the single position for type 0, the number of 4-byte ints for
/// type 1, and the payload byte length for types 2 and 3; minpos is set only for type 2.
/// </summary>
public class BufData {
	public int type = -1;
	public int minpos = -1;
	public int cnt = -1;
	public byte[] key;
	public byte[] mbuf;
	public BufData () {
	}
}
}
