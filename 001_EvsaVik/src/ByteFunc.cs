using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace EvsaVik
{
	/// <summary>
	/// Packing of numbers and strings into byte arrays, position lists and bitmaps.
	/// Numbers are big-endian (short 2, int 4, long 8 bytes); strings default to Shift-JIS.
	/// A bitmap holds one bit per record: record n is byte n/8, mask 1 &lt;&lt; (n%8), lowest bit first as TohCdInfo, SubObject and GXdb.7 set them.
	/// A position list (DocBlock types 2 and 3) is a run of varints, one per position, each the
	/// zigzag-coded difference from the previous position (the first from the base: minpos, or 0
	/// without one), 7 bits a byte, low bits first, high bit set on every byte but the last.
	/// Compress is raw Deflate; ToString62 writes two bytes as three base-62 digits.
	/// </summary>
	public class ByteFunc
	{
		private static Encoding m_enc = Encoding.GetEncoding("SHIFT-JIS");
		private const string DIGIT62 = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

		public ByteFunc()
		{
		}

		///////////////////////////////////////　数値・文字列
		public static void SetInt(int v, byte[] buf, int pos)
		{
			buf[pos] = (byte)(v >> 24);
			buf[pos + 1] = (byte)(v >> 16);
			buf[pos + 2] = (byte)(v >> 8);
			buf[pos + 3] = (byte)v;
		}
		public static int SubInt(byte[] buf, int pos)
		{
			return (buf[pos] << 24) | (buf[pos + 1] << 16) | (buf[pos + 2] << 8) | buf[pos + 3];
		}
		public static void SetShort(int v, byte[] buf, int pos)
		{
			buf[pos] = (byte)(v >> 8);
			buf[pos + 1] = (byte)v;
		}
		public static int SubShort(byte[] buf, int pos)
		{
			return (buf[pos] << 8) | buf[pos + 1];
		}
		public static void SetLong(long v, byte[] buf, int pos)
		{
			SetInt((int)(v >> 32), buf, pos);
			SetInt((int)v, buf, pos + 4);
		}
		public static long SubLong(byte[] buf, int pos)
		{
			return ((long)SubInt(buf, pos) << 32) | (uint)SubInt(buf, pos + 4);
		}
		public static void SetByte(byte b, byte[] buf, int pos)
		{
			buf[pos] = b;
		}
		public static void SetByte(byte[] src, byte[] buf, int pos, int len)
		{
			Array.Copy(src, 0, buf, pos, len);
		}
		public static void SetByte(byte[] src, int spos, byte[] buf, int pos, int len)
		{
			Array.Copy(src, spos, buf, pos, len);
		}
		public static int SubByte(byte[] buf, int pos)
		{
			return buf[pos];
		}
		public static byte[] SubByte(byte[] buf, int pos, int len)
		{
			byte[] ret = new byte[len];
			Array.Copy(buf, pos, ret, 0, len);
			return ret;
		}
		/// <summary>
		/// Copies len bytes of src from spos into the start of dst.
		/// </summary>
		public static void SubByte(byte[] dst, byte[] src, int spos, int len)
		{
			Array.Copy(src, spos, dst, 0, len);
		}
		public static void SubByte(byte[] dst, int dpos, byte[] src, int spos, int len)
		{
			Array.Copy(src, spos, dst, dpos, len);
		}
		/// <summary>
		/// Writes at most len bytes of the string; bytes past its end are left as they are.
		/// </summary>
		public static void SetString(string s, byte[] buf, int pos, int len)
		{
			SetString(m_enc.GetBytes(s), buf, pos, len);
		}
		public static void SetString(string s, byte[] buf, int pos, int len, Encoding enc)
		{
			SetString(enc.GetBytes(s), buf, pos, len);
		}
		/// <summary>
		/// Fills the field with pad first, so a short string is padded out to len.
		/// </summary>
		public static void SetString(string s, byte[] buf, int pos, int len, byte pad, Encoding enc)
		{
			for (int i = 0; i < len; i++)
			{
				buf[pos + i] = pad;
			}
			SetString(enc.GetBytes(s), buf, pos, len);
		}
		public static void SetString(byte[] src, byte[] buf, int pos, int len)
		{
			Array.Copy(src, 0, buf, pos, Math.Min(len, src.Length));
		}
		public static string SubString(byte[] buf, int pos, int len)
		{
			return m_enc.GetString(buf, pos, len);
		}
		public static string SubString(byte[] buf, int pos, int len, Encoding enc)
		{
			return enc.GetString(buf, pos, len);
		}

		///////////////////////////////////////　比較
		/// <summary>
		/// Unsigned byte order; a key that is a prefix of the other sorts first. Returns -1, 0 or 1.
		/// </summary>
		public static int Compare(byte[] a, byte[] b)
		{
			return Compare(a, b, 0, b.Length);
		}
		/// <summary>
		/// Compares a with the len bytes of buf from off.
		/// </summary>
		public static int Compare(byte[] a, byte[] buf, int off, int len)
		{
			int n = Math.Min(a.Length, len);
			for (int i = 0; i < n; i++)
			{
				if (a[i] != buf[off + i])
				{
					return a[i] < buf[off + i] ? -1 : 1;
				}
			}
			return a.Length == len ? 0 : (a.Length < len ? -1 : 1);
		}
		/// <summary>
		/// Like Compare, but only the first a.Length bytes of b count, so 0 means b starts with a.
		/// </summary>
		public static int CompareL(byte[] a, byte[] b)
		{
			return Compare(a, b, 0, Math.Min(a.Length, b.Length));
		}
		public static int CompareInt(byte[] a, byte[] b)
		{
			return CompareInt(a, b, 0);
		}
		public static int CompareInt(byte[] a, byte[] buf, int off)
		{
			return SubInt(a, 0).CompareTo(SubInt(buf, off));
		}

		///////////////////////////////////////　位置リスト
		private static void WriteVar(MemoryStream ms, int v)
		{
			uint z = (uint)((v << 1) ^ (v >> 31));
			while (z > 0x7f)
			{
				ms.WriteByte((byte)(z | 0x80));
				z >>= 7;
			}
			ms.WriteByte((byte)z);
		}
		private static byte[] MakeList(IList ar, int minpos)
		{
			MemoryStream ms = new MemoryStream();
			int prev = minpos;
			for (int i = 0; i < ar.Count; i++)
			{
				int v = (int)ar[i];
				WriteVar(ms, v - prev);
				prev = v;
			}
			return ms.ToArray();
		}
		private static ArrayList IntsOf(byte[] ib)
		{
			ArrayList ar = new ArrayList();
			for (int i = 0; i + 3 < ib.Length; i += 4)
			{
				ar.Add(SubInt(ib, i));
			}
			return ar;
		}
		public static ArrayList GetIntArray(byte[] buf, int minpos)
		{
			ArrayList ar = new ArrayList();
			int prev = minpos;
			int i = 0;
			while (i < buf.Length)
			{
				uint z = 0;
				int sh = 0;
				byte b;
				do
				{
					b = buf[i++];
					z |= (uint)(b & 0x7f) << sh;
					sh += 7;
				} while ((b & 0x80) != 0 && i < buf.Length);
				prev += (int)(z >> 1) ^ -(int)(z & 1);
				ar.Add(prev);
			}
			return ar;
		}
		public static ArrayList GetIntArray(byte[] buf)
		{
			return GetIntArray(buf, 0);
		}
		/// <summary>
		/// The list without any entry equal to mpos.
		/// </summary>
		public static ArrayList GetIntArrayEx(byte[] buf, int minpos, int mpos)
		{
			ArrayList ar = GetIntArray(buf, minpos);
			while (ar.Contains(mpos))
			{
				ar.Remove(mpos);
			}
			return ar;
		}
		public static byte[] GetIntByte(ArrayList ar, int minpos)
		{
			return MakeList(ar, minpos);
		}
		public static byte[] GetIntByte(ArrayList ar)
		{
			return MakeList(ar, 0);
		}
		/// <summary>
		/// ib holds 4-byte ints, as a type 1 record does.
		/// </summary>
		public static byte[] GetIntByte(byte[] ib, int minpos)
		{
			return MakeList(IntsOf(ib), minpos);
		}
		public static byte[] GetIntByte(int mpos, int minpos)
		{
			return MakeList(new int[] { mpos }, minpos);
		}
		/// <summary>
		/// A bitmap stream of maplen bytes with the listed positions set.
		/// </summary>
		public static MemoryStream GetIntByte(int maplen, byte[] buf, int minpos)
		{
			MemoryStream ms = new MemoryStream();
			ms.SetLength(maplen);
			ByteFunc bf = new ByteFunc();
			ArrayList ar = GetIntArray(buf, minpos);
			for (int i = 0; i < ar.Count; i++)
			{
				bf.bm_set(ms, (int)ar[i]);
			}
			return ms;
		}
		public static MemoryStream GetIntByte(int maplen, byte[] buf)
		{
			return GetIntByte(maplen, buf, 0);
		}
		/// <summary>
		/// 4-byte ints to a list with base 0 (type 3).
		/// </summary>
		public static byte[] GetIntByteByte(byte[] ib)
		{
			return MakeList(IntsOf(ib), 0);
		}
		/// <summary>
		/// The 4-byte ints of ib followed by mpos, as a list with base minpos (type 2).
		/// </summary>
		public static byte[] MakeIntByte(byte[] ib, int mpos, int minpos)
		{
			ArrayList ar = IntsOf(ib);
			ar.Add(mpos);
			return MakeList(ar, minpos);
		}
		/// <summary>
		/// Appends mpos to a list; the result is the old bytes plus mpos's varint.
		/// </summary>
		public static byte[] AddIntByte(byte[] buf, int mpos, int minpos)
		{
			ArrayList ar = GetIntArray(buf, minpos);
			int last = ar.Count > 0 ? (int)ar[ar.Count - 1] : minpos;
			MemoryStream ms = new MemoryStream();
			ms.Write(buf, 0, buf.Length);
			WriteVar(ms, mpos - last);
			return ms.ToArray();
		}
		public static byte[] AddIntByte(byte[] buf, int mpos)
		{
			return AddIntByte(buf, mpos, 0);
		}
		public static void SetIntByByte(BmFunc bmf, byte[] buf, int minpos)
		{
			foreach (int v in GetIntArray(buf, minpos))
			{
				bmf.Set(v);
			}
		}
		public static void SetIntByByte(BmFunc bmf, byte[] buf)
		{
			SetIntByByte(bmf, buf, 0);
		}
		public static void SetIntByByte(ArrayList ar, byte[] buf, int minpos)
		{
			ar.AddRange(GetIntArray(buf, minpos));
		}
		public static void SetIntByByte(ArrayList ar, byte[] buf)
		{
			SetIntByByte(ar, buf, 0);
		}
		/// <summary>
		/// A type 2 record held in memory (type, key length, key, byte count, list) gets minpos
		/// inserted after its key, which is the form written to disc.
		/// </summary>
		public static byte[] SetMinPos(byte[] rec, int minpos)
		{
			int kend = 3 + SubShort(rec, 1);
			byte[] ret = new byte[rec.Length + 4];
			SetByte(rec, ret, 0, kend);
			SetInt(minpos, ret, kend);
			SetByte(rec, kend, ret, kend + 4, rec.Length - kend);
			return ret;
		}
		/// <summary>
		/// A count followed by the 4-byte ints.
		/// </summary>
		public static byte[] GetByteArray(ArrayList ar)
		{
			byte[] ret = new byte[4 + ar.Count * 4];
			SetInt(ar.Count, ret, 0);
			for (int i = 0; i < ar.Count; i++)
			{
				SetInt((int)ar[i], ret, 4 + i * 4);
			}
			return ret;
		}

		///////////////////////////////////////　ビットマップ
		public void bm_set(byte[] map, int no)
		{
			bm_set(map, 0, no);
		}
		/// <summary>
		/// off is the byte offset of the map inside buf.
		/// </summary>
		public void bm_set(byte[] buf, int off, int no)
		{
			buf[off + no / 8] |= (byte)(1 << (no % 8));
		}
		public void bm_unset(byte[] map, int no)
		{
			map[no / 8] &= (byte)~(1 << (no % 8));
		}
		public int bm_qus(byte[] map, int no)
		{
			return bm_qus(map, 0, no);
		}
		/// <summary>
		/// 1 when the bit is set, 0 otherwise, also for a bit past the end of the map.
		/// </summary>
		public int bm_qus(byte[] buf, int off, int no)
		{
			int p = off + no / 8;
			if (no < 0 || p >= buf.Length)
			{
				return 0;
			}
			return (buf[p] & (1 << (no % 8))) != 0 ? 1 : 0;
		}
		public void bm_set(MemoryStream ms, int no)
		{
			ms.Position = no / 8;
			int b = ms.ReadByte();
			ms.Position = no / 8;
			ms.WriteByte((byte)((b < 0 ? 0 : b) | (1 << (no % 8))));
		}
		public void bm_unset(MemoryStream ms, int no)
		{
			ms.Position = no / 8;
			int b = ms.ReadByte();
			if (b > 0)
			{
				ms.Position = no / 8;
				ms.WriteByte((byte)(b & ~(1 << (no % 8))));
			}
		}
		public int bm_qus(MemoryStream ms, int no)
		{
			ms.Position = no / 8;
			int b = ms.ReadByte();
			return b > 0 && (b & (1 << (no % 8))) != 0 ? 1 : 0;
		}
		/// <summary>
		/// map &amp;= map2 from byte off on; bytes of map past the end of map2 are cleared.
		/// </summary>
		public void bm_and(byte[] map, byte[] map2, int off)
		{
			for (int i = off; i < map.Length; i++)
			{
				map[i] &= i < map2.Length ? map2[i] : (byte)0;
			}
		}
		public void bm_or(byte[] map, byte[] map2, int off)
		{
			for (int i = off; i < map.Length && i < map2.Length; i++)
			{
				map[i] |= map2[i];
			}
		}
		public void bm_or(byte[] map, byte[] map2)
		{
			bm_or(map, map2, 0);
		}
		public void bm_and(MemoryStream ms, MemoryStream ms2, int off)
		{
			byte[] map = ms.ToArray();
			bm_and(map, ms2.ToArray(), off);
			ms.Position = 0;
			ms.Write(map, 0, map.Length);
		}
		public void bm_or(MemoryStream ms, MemoryStream ms2, int off)
		{
			byte[] map = ms.ToArray();
			bm_or(map, ms2.ToArray(), off);
			ms.Position = 0;
			ms.Write(map, 0, map.Length);
		}
		/// <summary>
		/// Set bits from byte off to the end.
		/// </summary>
		public int bm_count(byte[] map, int off)
		{
			int cnt = 0;
			for (int i = off; i < map.Length; i++)
			{
				for (int b = map[i]; b != 0; b &= b - 1)
				{
					cnt++;
				}
			}
			return cnt;
		}
		public byte[] bm_copy(byte[] map)
		{
			return (byte[])map.Clone();
		}
		/// <summary>
		/// The first set bit below count, or -1.
		/// </summary>
		public int bm_first(byte[] map, int count)
		{
			for (int i = 0; i < count; i++)
			{
				if (bm_qus(map, i) == 1)
				{
					return i;
				}
			}
			return -1;
		}
		public int bm_first(MemoryStream ms, int count)
		{
			return bm_first(ms.ToArray(), count);
		}
		public void bm_zero(byte[] map)
		{
			Array.Clear(map, 0, map.Length);
		}
		public byte[] ReadMap(MemoryStream ms)
		{
			return ms.ToArray();
		}
		/// <summary>
		/// Copies the stream into map, as far as both reach.
		/// </summary>
		public void ReadMap(MemoryStream ms, byte[] map)
		{
			byte[] b = ms.ToArray();
			Array.Copy(b, map, Math.Min(b.Length, map.Length));
		}
		/// <summary>
		/// One bitmap per disc; the disc maps are combined pairwise.
		/// </summary>
		public void Cdrom_bm_and(byte[][] maps, byte[][] maps2, int off)
		{
			for (int i = 0; i < maps.Length && i < maps2.Length; i++)
			{
				bm_and(maps[i], maps2[i], off);
			}
		}
		public void Cdrom_bm_or(byte[][] maps, byte[][] maps2, int off)
		{
			for (int i = 0; i < maps.Length && i < maps2.Length; i++)
			{
				bm_or(maps[i], maps2[i], off);
			}
		}
		public byte[][] Cdrom_bm_copy(byte[][] maps, int off)
		{
			byte[][] ret = new byte[maps.Length][];
			for (int i = 0; i < maps.Length; i++)
			{
				ret[i] = bm_copy(maps[i]);
			}
			return ret;
		}
		public int Cdrom_bm_count(byte[][] maps, int off)
		{
			int cnt = 0;
			for (int i = 0; i < maps.Length; i++)
			{
				cnt += bm_count(maps[i], off);
			}
			return cnt;
		}

		///////////////////////////////////////　圧縮・62進
		public byte[] Compress(byte[] buf)
		{
			MemoryStream ms = new MemoryStream();
			DeflateStream ds = new DeflateStream(ms, CompressionMode.Compress);
			ds.Write(buf, 0, buf.Length);
			ds.Close();
			return ms.ToArray();
		}
		/// <summary>
		/// len is the length of the original data.
		/// </summary>
		public byte[] DeCompress(byte[] buf, int len)
		{
			byte[] ret = new byte[len];
			DeflateStream ds = new DeflateStream(new MemoryStream(buf), CompressionMode.Decompress);
			int n = 0;
			int r = 1;
			while (n < len && r > 0)
			{
				r = ds.Read(ret, n, len - n);
				n += r;
			}
			ds.Close();
			return ret;
		}
		/// <summary>
		/// Each two bytes (big-endian) become three digits 0-9A-Za-z; a last odd byte becomes two.
		/// </summary>
		public static string ToString62(byte[] buf)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < buf.Length; i += 2)
			{
				int n = 3;
				int v = buf[i] << 8;
				if (i + 1 < buf.Length)
				{
					v |= buf[i + 1];
				}
				else
				{
					n = 2;
					v = buf[i];
				}
				char[] c = new char[n];
				for (int j = n - 1; j >= 0; j--)
				{
					c[j] = DIGIT62[v % 62];
					v /= 62;
				}
				sb.Append(c);
			}
			return sb.ToString();
		}
		public static byte[] ToByte62(string s)
		{
			byte[] ret = new byte[s.Length / 3 * 2 + (s.Length % 3 == 2 ? 1 : 0)];
			int p = 0;
			for (int i = 0; i < s.Length; i += 3)
			{
				int n = Math.Min(3, s.Length - i);
				int v = 0;
				for (int j = 0; j < n; j++)
				{
					v = v * 62 + DIGIT62.IndexOf(s[i + j]);
				}
				if (n == 3)
				{
					ret[p++] = (byte)(v >> 8);
				}
				ret[p++] = (byte)v;
			}
			return ret;
		}
	}
}
