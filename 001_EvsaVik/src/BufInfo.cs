/*
 * Parses one index record: a type byte, a 2-byte key length, the key, then a payload whose layout
 * depends on type. flg sets how far parsing goes: -1 reads the type only, 0 adds the length, 1
 * adds the key, and 2 or more adds the payload.
 */
namespace EvsaVik {
public class BufInfo {
	public int type = -1;
	public int len;
	public int mpos = -1;
	public int minpos = -1;
	public byte [] dat;
	public byte[] mb;
	public BufInfo (byte[] buf, int flg) {
		int m_p = 0;
		type = ByteFunc.SubByte (buf, m_p);
		m_p ++;
		if (flg > -1) {
			len = ByteFunc.SubShort (buf, m_p);
			m_p += 2;
		}
		if (flg > 0) {
			dat = ByteFunc.SubByte (buf, m_p, len);
			m_p += len;
		}
		if (flg > 1) {
			if (type == 0) {
				mpos = ByteFunc.SubInt (buf, m_p);
				m_p += 4;
			} else if (type == 1) {
				int buflen = ByteFunc.SubInt (buf, m_p);
				m_p += 4;
				// Type 1 stores a count of 4-byte ints, so its payload is the count times four
				// bytes.
				mb = ByteFunc.SubByte (buf, m_p, buflen * 4);
				m_p += buflen * 4;
			} else if (type == 2) {
				minpos = ByteFunc.SubInt (buf, m_p);
				m_p += 4;
				int buflen = ByteFunc.SubInt (buf, m_p);
				m_p += 4;
				mb = ByteFunc.SubByte (buf, m_p, buflen);
				m_p += buflen;
			} else if (type == 3) {
				int buflen =  ByteFunc.SubInt (buf, m_p);
				m_p += 4;
				mb = ByteFunc.SubByte (buf, m_p, buflen);
				m_p += buflen;
			}
		}
	}
}
}
