/*
 * Keeps an in-memory index of key records in m_ar, each a byte array that starts with a two-byte
 * key length and the Shift-JIS key bytes, kept in ascending byte order of the key. GetHsKeyNo
 * finds a key or the slot where it belongs, and AddMTable, AddMTables and DeleteMTable use that
 * result to append, insert or rewrite a record in place. MTableRec parses a record into fields and
 * an entry list, and GetByte writes it back, so an edit means parsing, changing objs and replacing
 * the array in m_ar. The keytype field chooses between entries that are plain ints and MTableZKen
 * entries, which carry a position with a list of numbers.
 */
using System;
using System.Collections;
using System.Text;


namespace EvsaVik {
	public class MTable {
		/// <summary>
		/// Entry used when keytype is 1: a position plus a list of numbers, stored as a
		/// length-prefixed block after the position.
		/// </summary>
		public class MTableZKen {
			public int				mpos;
			public ArrayList		snos    = new ArrayList();
		}
		/// <summary>
		/// Parsed view of one m_ar record; objs holds boxed ints unless keytype is 1, in which case
		/// it holds MTableZKen entries.
		/// </summary>
		public class MTableRec {
			public string			key;
			public byte[]			bbuf;
			public int				keytype;
			public int				rlen;
			public ArrayList		objs    = new ArrayList();
			/// <summary>
			/// Stays -1 unless the creating constructor reads it from a record that has the
			/// rpos/rlen block.
			/// </summary>
			public int				rpos    = -1;
			public MTableRec() {
			}
			// システムファイルから読み込む形式
			public MTableRec(byte[] buf, int lkeytype) {
				keytype = lkeytype;
				int klen = ByteFunc.SubShort(buf, 0);
				key  = ByteFunc.SubString(buf, 2, klen);
				bbuf = ByteFunc.SubByte(buf, 2, klen);
				// Reads the layout without the rpos/rlen block, so the count sits right after the
				// key at 2+klen; for example, a 3-byte key puts the count at offset 5 and the
				// first entry at 9.
				int icnt = ByteFunc.SubInt(buf, 2+klen);

				if (keytype != 1) {
					for (int i = 0;i < icnt;i++) {
						int fpos = ByteFunc.SubInt(buf, (2+4+klen)+(i*4));
						objs.Add(fpos);
					}
				} else {
					int opos = 2+4+klen;
					for (int i = 0;i < icnt;i++) {
						MTableZKen z = new MTableZKen();

						// The number block after mpos is skipped using its length, so snos stays
						// empty in records parsed here; the other constructor with a nonzero rall
						// fills it.
						z.mpos = ByteFunc.SubInt(buf, opos);
						opos += 4;
						int lcnt = ByteFunc.SubInt(buf, opos);	
						opos += 4;
						opos += lcnt;
						objs.Add(z);
					}
				}
			}

			//　作成用
			public MTableRec(byte[] buf, int lkeytype, int rall, int upd, int minpos) {
				keytype = lkeytype;
				
				int pos = 0;

				int klen = ByteFunc.SubShort(buf, pos);
				pos+=2;
				key  = ByteFunc.SubString(buf, pos, klen);
				bbuf = ByteFunc.SubByte(buf, pos, klen);
				pos+=klen;
				// A nonzero upd means rpos and rlen follow the key, which shifts every later field
				// by 8 bytes.
				if (upd != 0) {				
					rpos = ByteFunc.SubInt(buf, pos);
					pos+=4;
					rlen = ByteFunc.SubInt(buf, pos);
					pos+=4;
				}
				int icnt = ByteFunc.SubInt(buf, pos);
				pos+=4;
				if (keytype != 1) {
					// With minpos -1 the count is a number of four-byte ints. Otherwise it is the
					// byte length of a packed block that GetIntArray expands using minpos, so the
					// number of entries can differ from icnt.
					if (minpos == -1) {
						for (int i = 0;i < icnt;i++) {
							int fpos = ByteFunc.SubInt(buf, pos);
							pos+=4;
							objs.Add(fpos);
						}
					} else {
						byte[] sdat = ByteFunc.SubByte(buf, pos, icnt);
						ArrayList ar = ByteFunc.GetIntArray(sdat,minpos);
						for (int i = 0;i < ar.Count;i++) {
							objs.Add((int)ar[i]);
						}
					}	
				} else {
					for (int i = 0;i < icnt;i++) {
						MTableZKen z = new MTableZKen();
						z.mpos = ByteFunc.SubInt(buf, pos);
						pos+=4;
						int lcnt = ByteFunc.SubInt(buf, pos);	
						pos+=4;
						// An rall of 0 only skips each number block; any other value decodes the
						// block into snos.
						if (rall == 0) {
							pos+=lcnt;
						} else {
							byte[] sdat = ByteFunc.SubByte(buf, pos, lcnt);
							pos += lcnt;
							z.snos = ByteFunc.GetIntArray(sdat);
						}
						objs.Add(z);
					}				
				}
			}

			// システムファイルに保存するバイト列を返す
			public byte[] GetByte(Encoding enc , int flg) {
				byte[] kbuf = enc.GetBytes(key);
				byte[] fbuf = null;
				int pos = 0;
				if (keytype != 1) {
					// For example, a 3-byte key with two entries and flg 1 needs 2+4+3+8+8 = 25
					// bytes.
					fbuf = new byte[2+4+kbuf.Length+4*objs.Count+(flg*8)];
					ByteFunc.SetShort(kbuf.Length, fbuf, pos);
					pos+=2;
					ByteFunc.SetString(kbuf,fbuf,pos,kbuf.Length);
					pos+=kbuf.Length;
					if (flg == 1) {
						ByteFunc.SetInt(rpos, fbuf, pos);
						pos+=4;
						ByteFunc.SetInt(rlen, fbuf, pos);
						pos+=4;
					}
					ByteFunc.SetInt(objs.Count, fbuf, pos);
					pos+=4;
					for (int i = 0;i < objs.Count;i++) {
						ByteFunc.SetInt((int)objs[i], fbuf, pos);
						pos+=4;
					}
  				} else {
					// The first pass sizes each number block so the array can be allocated once.
					// Each entry takes 4 bytes for mpos, 4 for the block length and the block
					// itself, which the 4*objs.Count term and oslen add up to.
					int oslen = 0;
					for (int i = 0; i < objs.Count;i++) {
						MTableZKen z = (MTableZKen)objs[i];	
						byte[] sbuf = ByteFunc.GetIntByte(z.snos);
						oslen += 4+sbuf.Length;
					}

					fbuf = new byte[2+4+kbuf.Length+4*objs.Count+oslen+(flg*8)];
					ByteFunc.SetShort(kbuf.Length, fbuf, pos);
					pos+=2;
					ByteFunc.SetString(kbuf,fbuf,pos,kbuf.Length);
					pos+=kbuf.Length;
					if (flg == 1) {
						ByteFunc.SetInt(rpos, fbuf, pos);
						pos+=4;
						ByteFunc.SetInt(rlen, fbuf, pos);
						pos+=4;
					}
					ByteFunc.SetInt(objs.Count, fbuf, pos);
					pos+=4;
					for (int i = 0; i < objs.Count;i++) {
						MTableZKen z = (MTableZKen)objs[i];	
						ByteFunc.SetInt(z.mpos, fbuf, pos);
						pos+=4;
						byte[] sbuf = ByteFunc.GetIntByte(z.snos);
						ByteFunc.SetInt(sbuf.Length, fbuf, pos);
						pos+=4;
						ByteFunc.SetString(sbuf, fbuf, pos, sbuf.Length);
						pos += sbuf.Length;
					}
				}
				return fbuf;
			}

			/// <summary>
			/// Returns the index of the entry whose value (or whose mpos, for keytype 1) equals
			/// fpos, or -1; ArrayList.IndexOf matches boxed ints by value.
			/// </summary>
			public int IndexOf(int fpos) {
				int ret = -1;
				if (keytype != 1) {
					ret = objs.IndexOf(fpos);
				} else {
					for (int p = 0; p < objs.Count;p++) {
						MTableZKen z1 = (MTableZKen)objs[p];
						if (z1.mpos == fpos) {
							return p;
						}
					}
				}
				return ret;
			}
		}

		public int				keytype;
		public ArrayList		m_ar = new ArrayList();
		/// <summary>
		/// Keys are turned into bytes with this encoding for storage and search, so the sort order
		/// is the order of the Shift-JIS bytes.
		/// </summary>
		private Encoding		m_enc = Encoding.GetEncoding("SHIFT-JIS");

		public MTable() {
		}

		/// <summary>
		/// Reads the two-byte length prefix and returns the key bytes after it, the part that every
		/// record layout shares.
		/// </summary>
		public byte[] GetKeyByte(byte[] buf) {
			int a= ByteFunc.SubShort(buf, 0);
			byte[] ret = ByteFunc.SubByte(buf, 2, a);
			return ret;
		}
		public string GetKeyString(byte[] buf)	{
			int a= ByteFunc.SubShort(buf, 0);
			string ret = ByteFunc.SubString(buf, 2, a);
			return ret;
		}
		/// <summary>
		/// Returns the index of an equal key and also puts it in no. It returns -2 with no set to
		/// the first larger key's index, where a new record is inserted. It returns -1 when m_ar is
		/// empty or every key is smaller, meaning append. This depends on m_ar being sorted.
		/// </summary>
		public int GetHsKeyNo(string dat, ref int no) {
			byte[] buf = m_enc.GetBytes(dat);
			int mste = 0;
			if (m_ar.Count == 0) {
				return -1;
			}

			int mend = m_ar.Count-1;
			int i = 0;
			while (i == 0) {
				// Halving stops once the range spans fewer than 20 indexes, and a linear scan
				// takes over. With 50 records, mstp is 24 and a positive compare sets mend to 24;
				// mstp is then 12 and a negative compare sets mste to 12, so indexes 12 to 24 are
				// scanned.
				if ((mend - mste) < 20) {
					i = 1;
				} else {
					int mstp = mste + (mend-mste)/2;
					byte[] k2 = GetKeyByte((byte[])m_ar[mstp]);
					int cmp2 = ByteFunc.Compare(k2,buf);
					if (cmp2 == 0) {
						mste = mstp;
						no = mstp;
						return mstp;
					} else if (cmp2 > 0) {
						// Bounds move to mstp rather than past it, so the probed record stays
						// inside the scanned range.
						mend = mstp;
					} else {
						mste = mstp;
					}
				}
			}

			// 検索範囲が20件以下になったら１件ごとに全数検索する
			for (int j = mste;j <= mend;j++) {
				byte[] k = GetKeyByte((byte[])m_ar[j]);
				int cmp1 = ByteFunc.Compare(k,buf);
				if (cmp1 == 0) {
					no = j;
					return j;
				} else if (cmp1 > 0) {
					no = j;
					return -2;
				}
			}
			return -1;
		}

		/// <summary>
		/// Parses with upd 1 and minpos 0, so the count is read as the byte length of a packed
		/// block. It then adds mpos only if absent and writes the record back through GetByte with
		/// four bytes per entry plus rpos and rlen. Returns null when mpos was already present.
		/// </summary>
		public byte[] AddDat(byte[] buf, int mpos) {
			MTableRec rec = new MTableRec(buf, keytype,1,1,0);
			if (rec.objs.IndexOf(mpos) == -1) {
				rec.objs.Add(mpos);
				byte[] bbuf = rec.GetByte(m_enc, 1);
				return bbuf;
			}
			return null;
		}
		/// <summary>
		/// Works on the layout without rpos/rlen: copies the record into a larger array, raises the
		/// count at 2+klen by one and appends mpos. For keytype 1 it also appends the count of objs
		/// and each obj as a two-byte short. No duplicate check is made.
		/// </summary>
		public byte[] AddDat(byte[] buf, int mpos, ArrayList objs) {
			byte[] fbuf = null;
			int pos = ByteFunc.SubShort(buf, 0);
			
			int cpos = ByteFunc.SubInt(buf, 2+pos);
			if (keytype != 1) {
				fbuf = new byte[buf.Length + 4];
				ByteFunc.SetString(buf, fbuf, 0, buf.Length);
				ByteFunc.SetInt(cpos + 1, fbuf, 2+pos);
				ByteFunc.SetInt(mpos, fbuf, buf.Length);
			} else {
				fbuf = new byte[buf.Length + 8 + (objs.Count * 2)];
				ByteFunc.SetString(buf, fbuf, 0, buf.Length);
				ByteFunc.SetInt(cpos + 1, fbuf, 2+pos);
				ByteFunc.SetInt(mpos, fbuf, buf.Length);
				ByteFunc.SetInt(objs.Count, fbuf, buf.Length + 4);
				for (int i = 0; i < objs.Count;i++) {
					ByteFunc.SetShort((int)objs[i], fbuf, buf.Length + 8 + (i*2));
				}
			}
			return fbuf;
		}

		/// <summary>
		/// Works on the SetIdxShortBuf layout, where the int at 2+4+4+klen is the byte length of
		/// the packed block. AddIntByte grows that block with mpos relative to minpos, and sl
		/// becomes the number of bytes added, which sizes the new array.
		/// </summary>
		public byte[] AddDat(byte[] buf, int mpos, int minpos, byte[] orb) {
			byte[] fbuf = null;
			int klen = ByteFunc.SubShort(buf, 0);
			
			int icnt = ByteFunc.SubInt(buf, 2+4+4+klen);
			byte[] idat = ByteFunc.SubByte(buf, 2+4+4+klen+4, icnt);
			int sl = idat.Length;
			idat = ByteFunc.AddIntByte(idat, mpos, minpos);
			sl = idat.Length - sl;
			if (keytype != 1) {
				fbuf = new byte[buf.Length + sl];
				ByteFunc.SetString(buf, fbuf, 0, buf.Length);
				ByteFunc.SetInt(idat.Length, fbuf, 2+4+4+klen);
				ByteFunc.SetByte(idat, fbuf, 2+4+4+klen+4, idat.Length);
			} else {
				// For keytype 1 the count is raised by one, and mpos plus the optional
				// length-prefixed orb are appended after the old record.
				int sltl = 0;
				if (orb != null) {
					sltl = buf.Length + 8 + orb.Length;
				} else {
					sltl = buf.Length + 4;
				}
				fbuf = new byte[sltl];
				ByteFunc.SetString(buf, fbuf, 0, buf.Length);
				ByteFunc.SetInt(icnt + 1, fbuf, 2+4+4+klen);
				ByteFunc.SetInt(mpos, fbuf, buf.Length);
				if (orb != null) {
					ByteFunc.SetInt(orb.Length, fbuf, buf.Length + 4);
					ByteFunc.SetString(orb, fbuf, buf.Length + 8, orb.Length);
				}
			}
			return fbuf;
		}

		/// <summary>
		/// Merges obj into an existing record, skipping values (or mpos, for keytype 1) that are
		/// already present. Returns the rewritten bytes, keeping rpos and rlen when upd is nonzero,
		/// or null when nothing was added so the caller keeps the old array.
		/// </summary>
		public byte[] AddDats(byte[] buf, ArrayList obj, int upd) {
			int cng = 0;
			MTableRec rec = new MTableRec(buf, keytype,1,upd,-1);
			for (int i = 0;i < obj.Count;i++) {
				if (keytype != 1) {
					if (rec.objs.IndexOf((int)obj[i]) == -1) {
						cng = 1;
						rec.objs.Add(obj[i]);
					}
				} else {
					MTableZKen z = (MTableZKen)obj[i];
					if (rec.IndexOf(z.mpos) == -1) {
						cng = 1;
						rec.objs.Add(z);
					}
				}
			}
			if (cng == 1) {
				byte[] bbuf = rec.GetByte(m_enc, upd != 0 ? 1 : 0);
				return bbuf;
			}
			return null;
		}


		public void AddMTable(string key, int mpos, int minpos) {
			AddMTable(key, mpos, minpos,null);
		}

		/// <summary>
		/// Size of the SetIdxShortBuf layout: 2 for the key length, the key, 8 for rpos and rlen,
		/// then 4 for the block length and the block, plus 4 and orb when orb is given.
		/// </summary>
		public int GetIdxShortBufLength(byte[] dd, byte[] mpp, byte[] orb) {
			int ret = -1;
			if (orb != null) {
				ret = dd.Length+2+4+mpp.Length+4+orb.Length+8;
			} else {
				ret = dd.Length+2+4+mpp.Length+8;
			}
			return ret;
		}
		/// <summary>
		/// A new key gets a fresh record with rpos -1 and rlen 0, appended or inserted at the slot
		/// from GetHsKeyNo so that m_ar stays sorted. For an existing key, the four-argument AddDat
		/// merges mpos into its packed block.
		/// </summary>
		public void AddMTable(string key, int mpos, int minpos, ArrayList objs) {
			byte[] orb = null;
			if (objs != null) {
				orb = ByteFunc.GetIntByte(objs);
			}
			int no = -1;
			int n = GetHsKeyNo(key,ref no);
			if (n == -1) {
				byte[] buf = m_enc.GetBytes(key);
				byte[] mpp = ByteFunc.GetIntByte(mpos, minpos);

				int siz = GetIdxShortBufLength(buf, mpp, orb);
				byte[] dat = new byte[siz];
				SetIdxShortBuf(dat, buf, -1, 0, mpp, orb);
				m_ar.Add(dat);
			} else if(n == -2) {
				byte[] buf = m_enc.GetBytes(key);
				byte[] mpp = ByteFunc.GetIntByte(mpos, minpos);
				
				int siz = GetIdxShortBufLength(buf, mpp, orb);
				byte[] dat = new byte[siz];
				SetIdxShortBuf(dat, buf, -1, 0, mpp, orb);
				m_ar.Insert(no,dat);
			} else {
				if (n > -1) {
					byte[] nd = AddDat((byte[])m_ar[n], mpos, minpos, orb);
					if (nd != null) {
						m_ar[n] = nd;
					}
				}
			}
		}

		public int GetIdxBufLen(string key, ArrayList obj, int keytype, int upd) {
			byte[] buf = m_enc.GetBytes(key);
			int ret = GetIdxBufLen(buf, obj, keytype, upd);
			return ret;
		}
		/// <summary>
		/// Must match what SetIdxBuf writes: each entry costs 8 bytes plus its number block for
		/// keytype 1, otherwise 4, and a nonzero upd adds 8 for rpos and rlen.
		/// </summary>
		public int GetIdxBufLen(byte[] dd, ArrayList obj, int keytype, int upd) {
			int ret = 0;
			if (keytype != 1) {
				if(upd == 0) {
					ret = dd.Length+2+4+4*obj.Count;
				} else {
					ret = dd.Length+2+4+4*obj.Count+8;
				}
			} else {
				if(upd == 0) {
					ret = dd.Length+2+4+8*obj.Count;
				} else {
					ret = dd.Length+2+4+8*obj.Count+8;
				}
				int sl = 0;
				for (int i = 0; i < obj.Count;i++) {
					MTableZKen z = (MTableZKen)obj[i];	
					byte[] p = ByteFunc.GetIntByte(z.snos);
					sl += p.Length;
				}
				ret += sl;
			}
			return ret;
		}

		public void SetIdxShortBuf(byte[] buf, byte[] dd, int rpos, int rlen, byte[] mpp, byte[] orb) {
			int p = 0;
			ByteFunc.SetShort(dd.Length, buf, p);
			p+=2;
			ByteFunc.SetString(dd, buf, p, dd.Length);
			p+=dd.Length;
			ByteFunc.SetInt(rpos, buf, p);
			p+=4;
			ByteFunc.SetInt(rlen, buf, p);
			p+=4;
			ByteFunc.SetInt(mpp.Length, buf, p);
			p+=4;
			ByteFunc.SetByte(mpp, buf, p, mpp.Length);
			p += mpp.Length;

			if (orb != null) {
				ByteFunc.SetInt(orb.Length, buf, p);
				p += 4;
				ByteFunc.SetString(orb, buf, p, orb.Length);
				p += orb.Length;
			}
		}

		/// <summary>
		/// Writes the layout that the MTableRec constructor reads with minpos -1; buf must be sized
		/// by GetIdxBufLen with the same obj, keytype and upd.
		/// </summary>
		public void SetIdxBuf(byte[] buf, byte[] dd, int rpos, int rlen, ArrayList obj, int keytype, int upd) {
			int p = 0;
			ByteFunc.SetShort(dd.Length, buf, p);
			p+=2;
			ByteFunc.SetString(dd, buf, p, dd.Length);
			p+=dd.Length;

			if (upd != 0) {
				ByteFunc.SetInt(rpos, buf, p);
				p+=4;
				ByteFunc.SetInt(rlen, buf, p);
				p+=4;
			}
			ByteFunc.SetInt(obj.Count, buf, p);
			p+=4;
			for (int i = 0; i < obj.Count;i++) {
				if (keytype != 1) {
					ByteFunc.SetInt((int)obj[i], buf, p);
					p+=4;
				} else {
					MTableZKen z1 = (MTableZKen)obj[i];
					ByteFunc.SetInt(z1.mpos, buf, p);
					p+=4;
					byte[] p2 = ByteFunc.GetIntByte(z1.snos);
					ByteFunc.SetInt(p2.Length, buf, p);
					p+=4;
					ByteFunc.SetString(p2, buf, p, p2.Length);
					p+=p2.Length;
				}
			}
		}

		/// <summary>
		/// The keytype parameter shapes a new record, but merging into an existing record goes
		/// through AddDats, which uses the keytype field, so the two must match for a key's records
		/// to keep one layout.
		/// </summary>
		public void AddMTables(string key, ArrayList obj, int keytype, int rpos, int rlen, int upd) {
			int no = -1;
			int n = GetHsKeyNo(key,ref no);
			if (n == -1) {
				byte[] buf = m_enc.GetBytes(key);
				int siz = GetIdxBufLen(buf, obj, keytype, upd);
				byte[] dat = new byte[siz];
				SetIdxBuf(dat, buf, rpos, rlen, obj, keytype, upd);
				m_ar.Add(dat);
			} else if(n == -2) {
				byte[] buf = m_enc.GetBytes(key);
				int siz = GetIdxBufLen(buf, obj, keytype, upd);
				byte[] dat = new byte[siz];
				SetIdxBuf(dat, buf, rpos, rlen, obj, keytype, upd);
				m_ar.Insert(no,dat);
			} else {
				if (n > -1) {
					byte[] nd = AddDats((byte[])m_ar[n], obj, upd);
					if (nd != null) {
						m_ar[n] = nd;
					}
				}
			}
		}

		/// <summary>
		/// Removes mpos from the key's record and drops the whole record when mpos was its last
		/// entry. The record is parsed without an rpos/rlen block and written back with one (flg
		/// 1). Nothing changes when the key or mpos is not found.
		/// </summary>
		public void DeleteMTable(string key, int mpos) {
			int no = -2;
			int n =  GetHsKeyNo(key, ref no);
			if (n > -1) {
				MTableRec rec = new MTableRec((byte[])m_ar[n], keytype);
				int v = rec.IndexOf(mpos);
				if (v > -1) {
					if (rec.objs.Count == 1) {
						m_ar.RemoveAt(n);
					} else {
						rec.objs.RemoveAt(v);
						byte[] newmt = rec.GetByte(m_enc, 1);
						m_ar[n] = newmt;
					}
				}
			}
		}

		/// <summary>
		/// The last record holds the largest key because m_ar is sorted; an empty m_ar makes the
		/// ArrayList indexer throw. Either constructor yields the same key, since every layout
		/// begins with it.
		/// </summary>
		public string GetMaxValue() {
			MTableRec rec = new MTableRec((byte[])m_ar[(m_ar.Count -1)], keytype);
			return rec.key;
		}
		public byte[] GetMaxBuf() {
			MTableRec rec = new MTableRec((byte[])m_ar[(m_ar.Count -1)], keytype,1,1,0);
			return rec.bbuf;
		}
		public void Close() {
			m_ar.Clear();
		}
	}
}
