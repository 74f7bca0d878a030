/*
 * Decodes a fixed-layout binary record. A 4-byte command name at offset 0 sets the type code, a
 * 6-byte sub-command sits at 4, and ByteFunc.SubInt reads integers from 0x0A in 4-byte steps.
 * curscmd carries the latest SDO sub-command so that later TXF records inherit it.
 */
using System.Xml;
using System.Text;

namespace EvsaVik
{
	public class PosRec
	{
		public string mcmd;
		public string scmd;
		public int    type;
		public int    rd;
		public int    rd1;
		public int    rd2;
		public int    rd3;
		public int    rd4;
		public int    rd5;
		public XmlNode m_sNode;
		public int    page = -1;

		public PosRec()
		{
			type = 0x00;
			rd = 0x00;
			rd1 = 0x00;
			rd2 = 0x00;
		}

		/// <summary>
		/// page is not copied, so the clone starts at -1, and m_sNode refers to the same node.
		/// </summary>
		public PosRec Clone()
		{
			PosRec pos = new PosRec();
			pos.mcmd = mcmd;
			pos.scmd = scmd;
			pos.type = type;
			pos.rd = rd;
			pos.rd1 = rd1;
			pos.rd2 = rd2;
			pos.rd3 = rd3;
			pos.rd4 = rd4;
			pos.rd5 = rd5;
			pos.m_sNode = m_sNode;
			return pos;
		}

		public PosRec(byte[] buf, ref string curscmd)
		{
			char[] trimch = " ".ToCharArray();
			mcmd = Encoding.Default.GetString(buf,0x00,4);
			mcmd = mcmd.TrimEnd(trimch);
			if (mcmd == "SDO") {
				type = 0x1;
			} else if (mcmd == "DP") {
				type = 0x2;
			} else if (mcmd == "TXF") {
				type = 0x3;
			} else if (mcmd == "IMG") {
				type = 0x4;
			} else if (mcmd == "RTI") {
				type = 0x5;
			} else {
				type = 0;
			}
			scmd = Encoding.Default.GetString(buf,0x04,6);
			scmd = scmd.TrimEnd(trimch);
			if (type == 0x1) {
				curscmd = scmd;
			} else if (type == 0x3) {
				scmd = curscmd;
			}
			// A 14-byte record holds only rd. Any other length is read as six values ending at
			// offset 0x22.
			if (buf.Length == 14) {
				rd = ByteFunc.SubInt(buf,0x0A);
			}
			if (buf.Length != 14) {
				rd = ByteFunc.SubInt(buf,0x0A);
				rd1 = ByteFunc.SubInt(buf,0x0E);
				rd2 = ByteFunc.SubInt(buf,0x12);
				rd3 = ByteFunc.SubInt(buf,0x16);
				rd4 = ByteFunc.SubInt(buf,0x1A);
				rd5 = ByteFunc.SubInt(buf,0x1E);
			}
		}
	}
}
