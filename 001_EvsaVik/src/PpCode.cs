/*
 * Converts Shift_JIS text (code page 932) into integer character codes one character at a time,
 * turns such codes back into strings, and builds hash keys from short runs of codes. ToPCode walks
 * incode from pos and records each character's class in type. When consecutive characters share a
 * class, ToPCode builds a pair code in kmakecode from the previous code kept in mpcode, mpcode1 or
 * mpcode2. Option bits stored through SetPropaty then fold, remap or drop the decoded code in a
 * fixed order. FromPCode maps a code back to its string, and MakeJPCode combines up to seven codes
 * into a value reduced modulo zbase through makehash or makeinvhash.
 */
using System;

namespace EvsaVik
{
	public class PpCode
	{
		/// <summary>
		/// Input bytes that ToPCode reads starting at pos; when built from a string they are its
		/// code page 932 encoding.
		/// </summary>
		public Byte[] incode;
		/// <summary>
		/// Index of the next byte ToPCode will decode; -1 means nothing is left, both for empty
		/// input and after the last byte has been consumed.
		/// </summary>
		public int pos;
		/// <summary>
		/// Class of the last decoded character: -3 inside a 0x3C…0x3E span, -2 after a 0x0A byte,
		/// -1 for a skipped code, 0 single byte, 1 other two-byte, 2 for bytes 160-223, and 3 or 4
		/// for the two two-byte ranges that can pair.
		/// </summary>
		public int type = -1;
		/// <summary>
		/// Set to 1 or 2 when a 0xDE or 0xDF byte follows a byte in 160-223; that trailing byte is
		/// consumed with it, and CnvBaikaku adds this value to the mapped code.
		/// </summary>
		public int dakuten;
		/// <summary>
		/// Previous code in 471-557, kept so that the next code in that range forms a pair; -1
		/// breaks the chain.
		/// </summary>
		public int mpcode = -1;
		/// <summary>
		/// Previous code in 378-460, used for pairing the same way.
		/// </summary>
		public int mpcode1 = -1;
		/// <summary>
		/// Previous code accepted by IsEisuu, used for pairing the same way.
		/// </summary>
		public int mpcode2 = -1;
		/// <summary>
		/// Pair code built by the last ToPCode call, or -1 if none; the three pair kinds start at
		/// 8200, 13600 and 18800.
		/// </summary>
		public int kmakecode = -1;
		/// <summary>
		/// Nesting depth of 0x3C bytes not yet closed by a 0x3E byte.
		/// </summary>
		private int kknum = 0;
		/// <summary>
		/// Bit set of the option flags below, tested in ToPCode on every call.
		/// </summary>
		public int m_npropaty;

		public System.Text.Encoding enc = System.Text.Encoding.GetEncoding(932);

		/// <summary>
		/// Modulus applied to every makehash and makeinvhash result.
		/// </summary>
		int zbase = 22900;

		/// <summary>
		/// Option bits tested against m_npropaty; any combination can be set together.
		/// </summary>
		public int NAKAGURO = 0x01;
		public int YOUON = 0x02;
		public int CYOUON = 0x04;
		public int BAIKAKU = 0x08;
		public int OOMOJI = 0x10;

		public PpCode()
		{
			// With no input, pos -1 is the same end signal that ToPCode sets after the last byte.
			pos = -1;
		}

		public PpCode(Byte[] rb)
		{
			incode = rb;
			// Empty input starts at the end signal -1 instead of a readable index.
			pos = (incode.Length > 0) ? 0 : -1;
		}

		public PpCode(String msg)
		{
			incode = enc.GetBytes(msg);
			pos = (incode.Length > 0) ? 0 : -1;
		}

		////////////////////////////////////////////////////////////
		//検索オプションの設定（いろいろな検索形式）
		public void SetPropaty(int setflg)
		{
			// Replaces all option bits at once instead of adding to them.
			m_npropaty = setflg;
		}

		//比較入れ替えしないデータかどうか
		public bool IsEisuu(int scode)
		{
			// Six code ranges count as one class: 16-25, 33-58 and 65-90 come from single bytes
			// (byte minus 32), and the other three come from two-byte characters. GetSameCode with
			// flg 2 folds the two-byte ranges onto 16-25 and 33-58.
			if ((scode > 15) && (scode < 26)) return true;
			if ((scode > 32) && (scode < 59)) return true;
			if ((scode > 298) && (scode < 309)) return true;
			if ((scode > 64) && (scode < 91)) return true;
			if ((scode > 315) && (scode < 342)) return true;
			if ((scode > 347) && (scode < 374)) return true;
			return false;
		}

		//同字コード返還
		//0:漢字ディレクトリ検索モード
		//1:文書検索モード
		//2:文字検索モード
		public int GetSameCode(int scode, int flg)
		{
			// Codes not covered by the chosen mode come back unchanged; flg 1 in particular
			// returns scode as is.
			int pcode = scode;
			// flg 0 maps codes onto a denser set starting at 472 for the pair formula in ToPCode,
			// and several neighbours share one value; for example, 474 and 475 both give 473, and
			// 500 gives 495.
			if (flg == 0)
			{
				// Anything below 474, including codes under 471, becomes 472.
				if (scode < 474) pcode = 472;
				else if (scode < 476) pcode = 473;
				else if (scode < 478) pcode = 474;
				else if (scode < 480) pcode = 475;
				else if (scode < 482) pcode = 476;
				else if (scode < 506) pcode = scode - 5;
				else if (scode < 508) pcode = 501;
				else if (scode < 538) pcode = scode - 6;
				else if (scode < 540) pcode = 532;
				else if (scode < 542) pcode = 533;
				else if (scode < 544) pcode = 534;
				else if (scode < 549) pcode = scode - 9;
				else if (scode < 551) pcode = 540;
				else if (scode < 552) pcode = 473;
				else if (scode < 553) pcode = 475;
				else if (scode < 556) pcode = scode - 12;
				else if (scode < 557) pcode = 477;
				else if (scode < 558) pcode = 483;
			}
			else if (flg == 2)
			{
				// Shifts the two-byte ranges onto single-byte ones, for example 300 - 283 = 17.
				// The range 65-90 drops by 32 onto 33-58, so those codes and 33-58 end up equal.
				if ((scode > 298) && (scode < 309))
				{
					pcode -= 283;
				}
				else if ((scode > 64) && (scode < 91))
				{
					pcode -= 32;
				}
				else if ((scode > 315) && (scode < 342))
				{
					pcode -= 283;
				}
				else if ((scode > 347) && (scode < 374))
				{
					pcode -= 315;
				}
			}
			return pcode;
		}

		public int CnvBaikaku(int pcode)
		{
			// Inverse of the flg 2 fold: adds 283, so 16-25 becomes 299-308, 33-58 becomes 316-341
			// and 65-90 becomes 348-373; every other code passes through.
			int pcdd = pcode;
			if ((pcode > 15) && (pcode < 26))
			{
				pcdd = pcode + 283;
			}
			else if ((pcode > 32) && (pcode < 59))
			{
				pcdd = pcode + 283;
			}
			else if ((pcode > 64) && (pcode < 91))
			{
				pcdd = pcode + 283;
			}
			return pcdd;
		}

		public int CnvBaikaku(int pcode, int dakuten)
		{
			// Maps codes 946-1001 (bytes 166-221 plus 780) onto codes in 472-554, except 956,
			// which maps to 123; unlisted codes pass through unchanged.
			int pcdd = pcode;
			int pcod1 = pcode;
			switch (pcod1)
			{
				case 946:
					pcdd = 553;
					break;
				case 947:
					pcdd = 472;
					break;
				case 948:
					pcdd = 474;
					break;
				case 949:
					pcdd = 476;
					break;
				case 950:
					pcdd = 478;
					break;
				case 951:
					pcdd = 480;
					break;
				case 957:
					pcdd = 473;
					break;
				case 958:
					pcdd = 475;
					break;
				case 959:
					pcdd = 477;
					break;
				case 960:
					pcdd = 479;
					break;
				case 961:
					pcdd = 481;
					break;
				case 952:
					pcdd = 538;
					break;
				case 953:
					pcdd = 540;
					break;
				case 954:
					pcdd = 542;
					break;
				case 955:
					pcdd = 506;
					break;
				case 956:
					pcdd = 123;
					break;
				case 962:
					pcdd = 482;
					break;
				case 963:
					pcdd = 484;
					break;
				case 964:
					pcdd = 486;
					break;
				case 965:
					pcdd = 488;
					break;
				case 966:
					pcdd = 490;
					break;
				case 967:
					pcdd = 492;
					break;
				case 968:
					pcdd = 494;
					break;
				case 969:
					pcdd = 496;
					break;
				case 970:
					pcdd = 498;
					break;
				case 971:
					pcdd = 500;
					break;
				case 972:
					pcdd = 502;
					break;
				case 973:
					pcdd = 504;
					break;
				case 974:
					pcdd = 507;
					break;
				case 975:
					pcdd = 509;
					break;
				case 976:
					pcdd = 511;
					break;
				case 977:
					pcdd = 513;
					break;
				case 978:
					pcdd = 514;
					break;
				case 979:
					pcdd = 515;
					break;
				case 980:
					pcdd = 516;
					break;
				case 981:
					pcdd = 517;
					break;
				case 982:
					pcdd = 518;
					break;
				case 983:
					pcdd = 521;
					break;
				case 984:
					pcdd = 524;
					break;
				case 985:
					pcdd = 527;
					break;
				case 986:
					pcdd = 530;
					break;
				case 987:
					pcdd = 533;
					break;
				case 988:
					pcdd = 534;
					break;
				case 989:
					pcdd = 535;
					break;
				case 990:
					pcdd = 536;
					break;
				case 991:
					pcdd = 537;
					break;
				case 992:
					pcdd = 539;
					break;
				case 993:
					pcdd = 541;
					break;
				case 994:
					pcdd = 543;
					break;
				case 995:
					pcdd = 544;
					break;
				case 996:
					pcdd = 545;
					break;
				case 997:
					pcdd = 546;
					break;
				case 998:
					pcdd = 547;
					break;
				case 999:
					pcdd = 548;
					break;
				case 1000:
					pcdd = 550;
					break;
				case 1001:
					pcdd = 554;
					break;
				default:
					break;
			}
			// dakuten is added even to unlisted codes; for example, 947 with dakuten 1 gives 473.
			if (dakuten == 1)
			{
				pcdd += 1;
			}
			else if (dakuten == 2)
			{
				pcdd += 2;
			}
			return pcdd;
		}

		//検索用P-Codeを返す
		public int ToPCode()
		{
			// Snapshot of the pair state. Later branches that drop the character restore it, so a
			// skipped code does not break a pair chain.
			int pcode = this.mpcode;
			int pcode1 = this.mpcode1;
			int pcode2 = this.mpcode2;
			int pcdd = -1;
			// Cleared on every call, so dakuten and kmakecode describe only the character decoded
			// now.
			dakuten = 0;
			kmakecode = -1;
			// Control bytes: 0x0A returns -2, and other bytes return -1 because pcdd stays -1;
			// inside a -3 span, type is left alone.
			if (incode[pos] < 32)
			{
				if (incode[pos] == 0x0a)
				{
					pcdd = -2;
					if (type != -3) type = -2;
				}
				else
				{
					if (type != -3) type = -1;
				}
				pos += 1;
			}
			else if (incode[pos] < 128)
			{
				// A single byte's code is the byte minus 32, so 0x41 gives 33.
				pcdd = incode[pos] - 32;
				// 0x3C starts a span in which type stays -3 and no pairs form; nesting is counted,
				// so only the matching 0x3E ends the span. Both bytes still return their own code.
				if (incode[pos] == 0x3c)
				{
					if (kknum == 0)
						type = -3;
					kknum++;
				}
				else if (incode[pos] == 0x3e)
				{
					if (kknum > 0)
					{
						kknum--;
						if (kknum == 0)
							type = -1;
					}
				}
				else
				{
					if (type != -3)
					{
						// Consecutive IsEisuu codes pair as (a-1)*64+(b-1)+18800 after GetSameCode
						// folding; for example, 33 then 34 gives 32*64+33+18800 = 20881. Any other
						// single byte clears all three chains.
						if (IsEisuu(pcdd))
						{
							type = 0;
							if (mpcode2 != -1)
							{
								kmakecode = (GetSameCode(mpcode2, 2) - 1) * 64 + (GetSameCode(pcdd, 2) - 1) + 18800;
							}
							mpcode2 = pcdd;
						}
						else
						{
							type = 0;
							mpcode = -1;
							mpcode1 = -1;
							mpcode2 = -1;
						}
					}
				}
				pos += 1;
			}
			else if (incode[pos] < 133)
			{
				// Lead bytes 128-132 give (lead-0x81)*188 + trail - 64 + 96. Trails of 127 and up
				// subtract 65 instead, so trails 126 and 128 get adjacent codes; for example, 0x82
				// 0x60 gives 188+96-64+96 = 316.
				if ((Byte)incode[pos + 1] < 127)
				{
					pcdd = ((Byte)incode[pos] - 0x81) * 188 + (Byte)incode[pos + 1] - 64 + 96;
				}
				else
				{
					pcdd = ((Byte)incode[pos] - 0x81) * 188 + (Byte)incode[pos + 1] - 65 + 96;
				}
				if (type != -3)
				{
					// A code of one pairing class leaves the other two chains untouched; only an
					// unclassified code clears all three.
					if (IsEisuu(pcdd))
					{
						type = 1;
						if (mpcode2 != -1)
						{
							kmakecode = (GetSameCode(mpcode2, 2) - 1) * 64 + (GetSameCode(pcdd, 2) - 1) + 18800;
						}
						mpcode2 = pcdd;
					}
					else if ((pcdd > 470) && (pcdd < 558))
					{
						// Codes 471-557 chain through mpcode, and the pair is
						// (GetSameCode(a,0)-472)*73 + (GetSameCode(b,0)-472) + 8200.
						type = 3;
						if (mpcode != -1)
						{
							kmakecode = (GetSameCode(mpcode, 0) - 472) * 73 + (GetSameCode(pcdd, 0) - 472) + 8200;
						}
						mpcode = pcdd;
					}
					else if ((pcdd > 377) && (pcdd < 461))
					{
						// Codes 378-460 chain through mpcode1, and the pair is
						// (a-378)*72+(b-378)+13600 because flg 1 leaves codes unchanged; for
						// example, 378 then 380 gives 13602.
						type = 4;
						if (mpcode1 != -1)
						{
							kmakecode = (GetSameCode(mpcode1, 1) - 378) * 72 + (GetSameCode(pcdd, 1) - 378) + 13600;
						}
						mpcode1 = pcdd;
					}
					else
					{
						type = 1;
						mpcode = -1;
						mpcode1 = -1;
						mpcode2 = -1;
					}
				}
				pos += 2;
			}
			else if (incode[pos] < 136)
			{
				// Lead bytes 133-135 use base 0x83 with the +96 offset; they never pair and clear
				// all chains.
				if ((Byte)incode[pos + 1] < 127)
				{
					pcdd = ((Byte)incode[pos] - 0x83) * 188 + (Byte)incode[pos + 1] - 64 + 96;
				}
				else
				{
					pcdd = ((Byte)incode[pos] - 0x83) * 188 + (Byte)incode[pos + 1] - 65 + 96;
				}
				if (type != -3)
				{
					type = 1;
					mpcode = -1;
					mpcode1 = -1;
					mpcode2 = -1;
				}
				pos += 2;
			}
			else if (incode[pos] < 152)
			{
				// Lead bytes 136-151 use base 0x83 without the +96; for example, 0x88 0x9F gives
				// 5*188+159-65 = 1034.
				if ((Byte)incode[pos + 1] < 127)
				{
					pcdd = ((Byte)incode[pos] - 0x83) * 188 + (Byte)incode[pos + 1] - 64;
				}
				else
				{
					pcdd = ((Byte)incode[pos] - 0x83) * 188 + (Byte)incode[pos + 1] - 65;
				}
				if (type != -3)
				{
					type = 1;
					mpcode = -1;
					mpcode1 = -1;
					mpcode2 = -1;
				}
				pos += 2;
			}
			else if (incode[pos] < 153)
			{
				// Lead 152 has a third trail band, in which trails of 159 and up subtract a
				// further 32.
				if ((Byte)incode[pos + 1] < 127)
				{
					pcdd = ((Byte)incode[pos] - 0x83) * 188 + (Byte)incode[pos + 1] - 64;
				}
				else if ((Byte)incode[pos + 1] < 159)
				{
					pcdd = ((Byte)incode[pos] - 0x83) * 188 + (Byte)incode[pos + 1] - 65;
				}
				else
				{
					pcdd = ((Byte)incode[pos] - 0x83) * 188 + (Byte)incode[pos + 1] - 65 - 32;
				}
				if (type != -3)
				{
					type = 1;
					mpcode = -1;
					mpcode1 = -1;
					mpcode2 = -1;
				}
				pos += 2;
			}
			else if (incode[pos] < 160)
			{
				// Lead bytes 153-159 subtract 32 for every trail.
				if ((Byte)incode[pos + 1] < 127)
				{
					pcdd = ((Byte)incode[pos] - 0x83) * 188 + (Byte)incode[pos + 1] - 64 - 32;
				}
				else
				{
					pcdd = ((Byte)incode[pos] - 0x83) * 188 + (Byte)incode[pos + 1] - 65 - 32;
				}
				if (type != -3)
				{
					type = 1;
					mpcode = -1;
					mpcode1 = -1;
					mpcode2 = -1;
				}
				pos += 2;
			}
			else if (incode[pos] < 224)
			{
				// Bytes 160-223 are one-byte characters with code byte + 780, so 0xA1 gives 941. A
				// following 0xDE or 0xDF byte is absorbed into dakuten and produces no code of its
				// own.
				pcdd = (Byte)incode[pos] + 780;
				if (type != -3)
				{
					type = 2;
					mpcode = -1;
					mpcode1 = -1;
					mpcode2 = -1;
				}
				// This check keeps the look-ahead inside incode when the character is the last
				// byte.
				if (pos + 1 < incode.Length)
				{
					if (incode[pos + 1] == 0xde)
					{
						dakuten = 1;
						pos += 1;
					}
					else if (incode[pos + 1] == 0xdf)
					{
						dakuten = 2;
						pos += 1;
					}
				}
				pos += 1;
			}
			else if (incode[pos] < 235)
			{
				// Lead bytes 224-234 use base 0xC3 and subtract 32.
				if ((Byte)incode[pos + 1] < 127)
				{
					pcdd = ((Byte)incode[pos] - 0xc3) * 188 + (Byte)incode[pos + 1] - 64 - 32;
				}
				else
				{
					pcdd = ((Byte)incode[pos] - 0xc3) * 188 + (Byte)incode[pos + 1] - 65 - 32;
				}
				if (type != -3)
				{
					type = 1;
					mpcode = -1;
					mpcode1 = -1;
					mpcode2 = -1;
				}
				pos += 2;
			}
			else if (incode[pos] < 0xef)
			{
				// Lead bytes 235-238 use base 0xC5 and subtract 120.
				if ((Byte)incode[pos + 1] < 127)
				{
					pcdd = ((Byte)incode[pos] - 0xc5) * 188 + (Byte)incode[pos + 1] - 64 - 120;
				}
				else
				{
					pcdd = ((Byte)incode[pos] - 0xc5) * 188 + (Byte)incode[pos + 1] - 65 - 120;
				}
				if (type != -3)
				{
					type = 1;
					mpcode = -1;
					mpcode1 = -1;
					mpcode2 = -1;
				}
				pos += 2;
			}
			else
			{
				// Lead bytes 239 and above use base 0xD0 and subtract 120.
				if ((Byte)incode[pos + 1] < 127)
				{
					pcdd = ((Byte)incode[pos] - 0xd0) * 188 + (Byte)incode[pos + 1] - 64 - 120;
				}
				else
				{
					pcdd = ((Byte)incode[pos] - 0xd0) * 188 + (Byte)incode[pos + 1] - 65 - 120;
				}
				if (type != -3)
				{
					type = 1;
					mpcode = -1;
					mpcode1 = -1;
					mpcode2 = -1;
				}
				pos += 2;
			}
			// Consuming the last byte sets pos to the end signal -1 rather than leaving it equal
			// to Length.
			if ((pos == incode.Length))
			{
				pos = -1;
			}
			// Codes 0 and 96 are dropped: -1 is returned with type -1, and the chains are restored
			// from the snapshot so the neighbouring characters can still pair.
			if ((pcdd == 0) || (pcdd == 96))
			{
				if (type != -3)
				{
					type = -1;
					mpcode = pcode;
					mpcode1 = pcode1;
					mpcode2 = pcode2;
					pcdd = -1;
				}
			}

			//なかぐろ無検索
			if ((m_npropaty & NAKAGURO) == NAKAGURO)
			{
				// At this point 940, 945 and 101 are only marked type -1 and still returned; 101
				// is dropped in the second pass at the end.
				switch (pcdd)
				{
					case 940:
					case 945:
					case 101:
						type = -1;
						break;
				}
			}
			//大文字小文字
			if ((m_npropaty & OOMOJI) == OOMOJI)
			{
				if ((pcdd > 64) && (pcdd < 91))//a-z
				{
					pcdd -= 32;
				}
				else if ((pcdd > 347) && (pcdd < 374))//ａ-ｚ
				{
					pcdd -= 32;
				}
				else if ((pcdd == 123) || (pcdd == 124) || (pcdd == 125) || (pcdd == 156))
				{
					// These four codes become 13 with type 0; CYOUON, which is applied later,
					// drops 13 together with them.
					pcdd = 13;
					type = 0;
				}
			}
			//倍角検索
			if ((m_npropaty & BAIKAKU) == BAIKAKU)
			{
				// Runs after the case fold, so a folded code in 33-58 becomes 316-341 here. Type 2
				// codes go through the table with dakuten and are relabelled type 4, and the
				// result also overwrites mpcode.
				if (type == 2)//カタカナ
				{
					mpcode = pcdd = CnvBaikaku(pcdd, dakuten);
					type = 4;
				}
				else if (type == 0)
				{
					mpcode = pcdd = CnvBaikaku(pcdd);
				}
			}
			//拗音検索
			if ((m_npropaty & YOUON) == YOUON)
			{
				// Each listed code is replaced by a fixed partner, for example 472 becomes 473.
				// Because BAIKAKU runs first, table results such as 947 → 472 are remapped as
				// well.
				int pcd1 = pcdd;
				switch (pcd1)
				{
					case 472:
						mpcode = pcdd = 473;
						break;
					case 474:
						mpcode = pcdd = 475;
						break;
					case 476:
						mpcode = pcdd = 477;
						break;
					case 478:
						mpcode = pcdd = 479;
						break;
					case 480:
						mpcode = pcdd = 481;
						break;
					case 506:
						mpcode = pcdd = 507;
						break;
					case 538:
						mpcode = pcdd = 539;
						break;
					case 540:
						mpcode = pcdd = 541;
						break;
					case 542:
						mpcode = pcdd = 543;
						break;
					case 549:
						mpcode = pcdd = 550;
						break;
					case 556:
						mpcode = pcdd = 482;
						break;
					case 557:
						mpcode = pcdd = 488;
						break;
					default:
						break;
				}
			}
			//長音検索
			if ((m_npropaty & CYOUON) == CYOUON)
			{
				// Drops these codes the same way as the 0/96 step: -1 is returned and the chains
				// are restored.
				switch (pcdd)
				{
					case 13:
					case 123:
					case 124:
					case 125:
					case 156:
						type = -1;
						mpcode = pcode;
						mpcode1 = pcode1;
						mpcode2 = pcode2;
						pcdd = -1;
						break;
					default:
						break;
				}
			}
			// Second pass that drops 101 after all the mappings; 940 and 945 keep their codes and
			// only the type -1 set earlier.
			if ((m_npropaty & NAKAGURO) == NAKAGURO)
			{
				if (pcdd == 101)
				{
					type = -1;
					mpcode = pcode;
					mpcode1 = pcode1;
					mpcode2 = pcode2;
					pcdd = -1;
				}
			}
			return pcdd;
		}

		//ＰコードからＪＩＳコードに変換
		public string FromPCode(int pcode)
		{
			string v = "";
			Byte[] rb = null;
			// Reverses ToPCode band by band; for example, 316 gives a = 1 and b = 32, which yields
			// bytes 0x82 0x60. Codes of 8200 and above, including pair codes, match no branch and
			// give an empty string.
			if (pcode < 96)
			{
				rb = new Byte[1];
				rb[0] = (Byte)(pcode + 32);
			}
			else
			{
				if (pcode < 848)
				{
					rb = new Byte[2];
					int a = (pcode - 96) / 188;
					int b = (pcode - 96) % 188;
					rb[0] = (Byte)(0x81 + a);
					// A b of 63 or more skips trail 127, which undoes the -65 used in ToPCode.
					if (b < 63) rb[1] = (Byte)(64 + b);
					else		rb[1] = (Byte)(65 + b);
				}
				else if (pcode < 940)
				{
					rb = new Byte[2];
					int a = (pcode - 96) / 188;
					int b = (pcode - 96) % 188;
					rb[0] = (Byte)(0x83 + a);
					if (b < 63) rb[1] = (Byte)(64 + b);
					else		rb[1] = (Byte)(65 + b);
				}
				else if (pcode < 1004)
				{
					// Codes 940-1003 are single bytes equal to code - 780.
					rb = new Byte[1];
					rb[0] = (Byte)(pcode - 780);
				}
				else if (pcode < 4010)
				{
					rb = new Byte[2];
					// This band has no +96 offset, matching lead bytes 136-151 in ToPCode.
					int a = (pcode) / 188;
					int b = (pcode) % 188;
					rb[0] = (Byte)(0x83 + a);
					if (b < 63) rb[1] = (Byte)(64 + b);
					else		rb[1] = (Byte)(65 + b);
				}
				else if (pcode < 5420)
				{
					rb = new Byte[2];
					// Adding 32 undoes the -32 that ToPCode applies for these leads.
					int a = (pcode + 32) / 188;
					int b = (pcode + 32) % 188;
					rb[0] = (Byte)(0x83 + a);
					if (b < 63) rb[1] = (Byte)(64 + b);
					else		rb[1] = (Byte)(65 + b);
				}
				else if (pcode < 7400)
				{
					rb = new Byte[2];
					// Same +32 adjustment, but with base 0xC3.
					int a = (pcode + 32) / 188;
					int b = (pcode + 32) % 188;
					rb[0] = (Byte)(0xc3 + a);
					if (b < 63) rb[1] = (Byte)(64 + b);
					else		rb[1] = (Byte)(65 + b);
				}
				else if (pcode < 7762)
				{
					rb = new Byte[2];
					// Adding 120 undoes the -120 of the last two ToPCode bands.
					int a = (pcode + 120) / 188;
					int b = (pcode + 120) % 188;
					rb[0] = (Byte)(0xc5 + a);
					if (b < 63) rb[1] = (Byte)(64 + b);
					else		rb[1] = (Byte)(65 + b);
				}
				else if (pcode < 8200)
				{
					rb = new Byte[2];
					int a = (pcode + 120) / 188;
					int b = (pcode + 120) % 188;
					rb[0] = (Byte)(0xd0 + a);
					if (b < 63) rb[1] = (Byte)(64 + b);
					else		rb[1] = (Byte)(65 + b);
				}
			}
			if (rb != null) v = enc.GetString(rb);
			return v;
		}

		//ハッシュコードを作る関数（基本）
		public int makehash(int pcode, int pcode1, int pcode2, int pcode3, int pcode4, int pcode5, int pcode6, int hssu, int hcnt)
		{
			// Horner-style fold of the first hcnt codes, most significant first; for example, hssu
			// 7 with codes 10 and 3 gives 10*7+3 = 73. Any used code below 0 gives -1, and codes
			// beyond hcnt are ignored.
			int v = 0;
			int[] k = new int[7];
			k[0] = pcode;
			k[1] = pcode1;
			k[2] = pcode2;
			k[3] = pcode3;
			k[4] = pcode4;
			k[5] = pcode5;
			k[6] = pcode6;
			for (int i = 0; i < hcnt; i++)
			{
				if (k[i] > -1)
				{
					v = v * hssu + k[i];
				}
				else
				{
					return -1;
				}
			}
			// The result is reduced modulo zbase, 22900.
			return v % zbase;
		}

		//ハッシュコードを作る関数（逆順）
		public int makeinvhash(int pcode, int pcode1, int pcode2, int pcode3, int pcode4, int pcode5, int pcode6, int hssu, int hcnt)
		{
			// Same fold with the order reversed: the array is filled back to front so that pcode
			// ends up least significant; with hcnt 2 the result is pcode1*hssu + pcode.
			int v = 0;
			int[] k = new int[hcnt];
			if (hcnt == 2)
			{
				k[1] = pcode;
				k[0] = pcode1;
			}
			else if (hcnt == 3)
			{
				k[2] = pcode;
				k[1] = pcode1;
				k[0] = pcode2;
			}
			else if (hcnt == 4)
			{
				k[3] = pcode;
				k[2] = pcode1;
				k[1] = pcode2;
				k[0] = pcode3;
			}
			else if (hcnt == 5)
			{
				k[4] = pcode;
				k[3] = pcode1;
				k[2] = pcode2;
				k[1] = pcode3;
				k[0] = pcode4;
			}
			else if (hcnt == 6)
			{
				k[5] = pcode;
				k[4] = pcode1;
				k[3] = pcode2;
				k[2] = pcode3;
				k[1] = pcode4;
				k[0] = pcode5;
			}
			else if (hcnt == 7)
			{
				k[6] = pcode;
				k[5] = pcode1;
				k[4] = pcode2;
				k[3] = pcode3;
				k[2] = pcode4;
				k[1] = pcode5;
				k[0] = pcode6;
			}
			for (int i = 0; i < hcnt; i++)
			{
				if (k[i] > -1)
				{
					v = v * hssu + k[i];
				}
				else
				{
					return -1;
				}
			}
			return v % zbase;
		}

		//ハッシュコードを作る。
		public int MakeJPCode(int pcode, int pcode1, int pcode2, int pcode3, int pcode4, int pcode5, int pcode6, int flg)
		{
			// flg picks the base, the number of codes and the direction. Cases 16 and 17 use only
			// pcode, pcode2, pcode4 and pcode6, and case 17 gives pcode2*17 + pcode. An unknown
			// flg returns -1.
			int pcdd = -1;
			switch (flg)
			{
				case 0:
					pcdd = makehash(pcode, pcode1, pcode2, pcode3, pcode4, pcode5, pcode6, 7, 2);
					break;
				case 1:
					pcdd = makehash(pcode, pcode1, pcode2, pcode3, pcode4, pcode5, pcode6, 11, 2);
					break;
				case 2:
					pcdd = makeinvhash(pcode, pcode1, pcode2, pcode3, pcode4, pcode5, pcode6, 17, 2);
					break;
				case 3:
					pcdd = makeinvhash(pcode, pcode1, pcode2, pcode3, pcode4, pcode5, pcode6, 7, 3);
					break;
				case 4:
					pcdd = makeinvhash(pcode, pcode1, pcode2, pcode3, pcode4, pcode5, pcode6, 13, 3);
					break;
				case 5:
					pcdd = makeinvhash(pcode, pcode1, pcode2, pcode3, pcode4, pcode5, pcode6, 5, 3);
					break;
				case 6:
					pcdd = makehash(pcode, pcode1, pcode2, pcode3, pcode4, pcode5, pcode6, 3, 2);
					break;
				case 7:
					pcdd = makehash(pcode, pcode1, pcode2, pcode3, pcode4, pcode5, pcode6, 17, 5);
					break;
				case 8:
					pcdd = makeinvhash(pcode, pcode1, pcode2, pcode3, pcode4, pcode5, pcode6, 7, 5);
					break;
				case 9:
					pcdd = makeinvhash(pcode, pcode1, pcode2, pcode3, pcode4, pcode5, pcode6, 17, 5);
					break;
				case 10:
					pcdd = makehash(pcode, pcode1, pcode2, pcode3, pcode4, pcode5, pcode6, 7, 3);
					break;
				case 11:
					pcdd = makehash(pcode, pcode1, pcode2, pcode3, pcode4, pcode5, pcode6, 7, 5);
					break;
				case 12:
					pcdd = makehash(pcode, pcode1, pcode2, pcode3, pcode4, pcode5, pcode6, 37, 2);
					break;
				case 13:
					pcdd = makehash(pcode, pcode1, pcode2, pcode3, pcode4, pcode5, pcode6, 13, 4);
					break;
				case 14:
					pcdd = makeinvhash(pcode, pcode1, pcode2, pcode3, pcode4, pcode5, pcode6, 13, 2);
					break;
				case 15:
					pcdd = makeinvhash(pcode, pcode1, pcode2, pcode3, pcode4, pcode5, pcode6, 11, 3);
					break;
				case 16:
					pcdd = makehash(pcode, pcode2, pcode4, pcode6, -1, -1, -1, 17, 4);
					break;
				case 17:
					pcdd = makeinvhash(pcode, pcode2, pcode4, pcode6, -1, -1, -1, 17, 2);
					break;
				default:
					break;
			}
			return pcdd;
		}

	}

}
