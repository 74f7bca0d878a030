using System;

namespace EvsaVik
{
	public partial class GXdb
	{
		// NGramクラス
		public partial class NGram
		{
			// 文字変換
			public char ChangeChar(char cc)
			{
				char ret = cc;
				// Unlisted characters are returned unchanged.
				switch(cc)
				{
					case '*':
						ret = '＊';
						break;
					case '0':
						ret = '０';
						break;
					case '1':
						ret = '１';
						break;
					case '2':
						ret = '２';
						break;
					case '3':
						ret = '３';
						break;
					case '4':
						ret = '４';
						break;
					case '5':
						ret = '５';
						break;
					case '6':
						ret = '６';
						break;
					case '7':
						ret = '７';
						break;
					case '8':
						ret = '８';
						break;
					case '9':
						ret = '９';
						break;
					case '―':
						ret = 'ー';
						break;
					case '－':
						ret = 'ー';
						break;
					case 'ａ':
						ret = 'Ａ';
						break;
					case 'ｂ':
						ret = 'Ｂ';
						break;
					case 'ｃ':
						ret = 'Ｃ';
						break;
					case 'ｄ':
						ret = 'Ｄ';
						break;
					case 'ｅ':
						ret = 'Ｅ';
						break;
					case 'ｆ':
						ret = 'Ｆ';
						break;
					case 'ｇ':
						ret = 'Ｇ';
						break;
					case 'ｈ':
						ret = 'Ｈ';
						break;
					case 'ｉ':
						ret = 'Ｉ';
						break;
					case 'ｊ':
						ret = 'Ｊ';
						break;
					case 'ｋ':
						ret = 'Ｋ';
						break;
					case 'ｌ':
						ret = 'Ｌ';
						break;
					case 'ｍ':
						ret = 'Ｍ';
						break;
					case 'ｎ':
						ret = 'Ｎ';
						break;
					case 'ｏ':
						ret = 'Ｏ';
						break;
					case 'ｐ':
						ret = 'Ｐ';
						break;
					case 'ｑ':
						ret = 'Ｑ';
						break;
					case 'ｒ':
						ret = 'Ｒ';
						break;
					case 'ｓ':
						ret = 'Ｓ';
						break;
					case 'ｔ':
						ret = 'Ｔ';
						break;
					case 'ｕ':
						ret = 'Ｕ';
						break;
					case 'ｖ':
						ret = 'Ｖ';
						break;
					case 'ｗ':
						ret = 'Ｗ';
						break;
					case 'ｘ':
						ret = 'Ｘ';
						break;
					case 'ｙ':
						ret = 'Ｙ';
						break;
					case 'ｚ':
						ret = 'Ｚ';
						break;
					case 'A':
					case 'a':
						ret = 'Ａ';
						break;
					case 'B':
					case 'b':
						ret = 'Ｂ';
						break;
					case 'C':
					case 'c':
						ret = 'Ｃ';
						break;
					case 'D':
					case 'd':
						ret = 'Ｄ';
						break;
					case 'E':
					case 'e':
						ret = 'Ｅ';
						break;
					case 'F':
					case 'f':
						ret = 'Ｆ';
						break;
					case 'G':
					case 'g':
						ret = 'Ｇ';
						break;
					case 'H':
					case 'h':
						ret = 'Ｈ';
						break;
					case 'I':
					case 'i':
						ret = 'Ｉ';
						break;
					case 'J':
					case 'j':
						ret = 'Ｊ';
						break;
					case 'K':
					case 'k':
						ret = 'Ｋ';
						break;
					case 'L':
					case 'l':
						ret = 'Ｌ';
						break;
					case 'M':
					case 'm':
						ret = 'Ｍ';
						break;
					case 'N':
					case 'n':
						ret = 'Ｎ';
						break;
					case 'O':
					case 'o':
						ret = 'Ｏ';
						break;
					case 'P':
					case 'p':
						ret = 'Ｐ';
						break;
					case 'Q':
					case 'q':
						ret = 'Ｑ';
						break;
					case 'R':
					case 'r':
						ret = 'Ｒ';
						break;
					case 'S':
					case 's':
						ret = 'Ｓ';
						break;
					case 'T':
					case 't':
						ret = 'Ｔ';
						break;
					case 'U':
					case 'u':
						ret = 'Ｕ';
						break;
					case 'V':
					case 'v':
						ret = 'Ｖ';
						break;
					case 'W':
					case 'w':
						ret = 'Ｗ';
						break;
					case 'X':
					case 'x':
						ret = 'Ｘ';
						break;
					case 'Y':
					case 'y':
						ret = 'Ｙ';
						break;
					case 'Z':
					case 'z':
						ret = 'Ｚ';
						break;
					default:
						break;
				}
			
				return ret;
			}

			// 抽出
			public int Read()
			{
				int ret = -1;

				word = null;
				if (pos < m_ss.Length)
				{
					// タグを読み飛ばす
					int st = 0;
					// Skips any run of back-to-back tags by moving pos itself, so the fragment
					// starts on visible text; st becomes 2 when only tags remain, leaving word
					// null.
					while(st == 0)
					{
						if(m_ss[pos] == '<')
							pos = NextTxt(pos);
						if(pos < m_ss.Length)
						{
							if(m_ss[pos] != '<')
								st = 1;
						}
						else
						{
							st = 2;
						}
					}

					if(st == 1)
					{
						// f is the total width of tags skipped inside this fragment, so the
						// fragment holds up to NUM visible characters even when tags split it.
						int f=0;
						for(int n=0; n<NUM; n++)
						{
							if(pos+n+f < m_ss.Length)
							{
								// タグを読み飛ばす
								st = 0;
								while(st == 0)
								{
									if(m_ss[pos+n+f] == '<')
									{
										int next = NextTxt(pos+n+f);
										// Sets f so that pos+n+f lands on next. For example,
										// pos=10, n=2 and NextTxt returning 17 give f=5, so the
										// next character read is at 17.
										f = next - pos - n;
									}
									if(pos+n+f < m_ss.Length)
									{
										if(m_ss[pos+n+f] != '<')
											st = 1;
									}
									else
									{
										st = 2;
									}
								}

								if(st == 1)
								{
									char cc = m_ss[pos+n+f];
									int kind = IsNGramWord(cc);
									if(kind==-1)
									{
										cc = ChangeChar(cc);
										if(word == null)
											word = String.Concat("", cc);
										else
											word = String.Concat(word, cc);
									}
									else
									{
										// Setting n to NUM ends the loop, so the fragment stops at
										// the first character IsNGramWord does not return -1 for
										// and may be shorter than NUM; kind 1 also adds to stno.
										n = NUM;
										if(kind==1)
											stno++;
									}
								}
							}
						}
					}

					// 検索位置
					pos++;
					// pos moves by one character per call, so successive fragments overlap. The
					// result is -1 only when pos was already at the end; word may still be null on
					// other calls.
					ret = pos;
				}

				return ret;
			}
			
			// 終了
			public void Close()
			{
			}
		}

		// RANK計算結果クラス
		public class CalcResult
		{
			public int		type;	// 0:p0,
			public bool		b;		// HITして終了
			public byte[]	map;
			
			// コンストラクタ
			public CalcResult()
			{
			}
		}

		// RANKデータクラス
		public class RunkDat
		{
			public double val;
			public string xdat = "";
			
			// コンストラクタ
			public RunkDat()
			{
			}
		}

		// 追加するデータクラス
		public class AddDataRec
		{
			public MemInfo mi;
			public string xdat;
			
			// コンストラクタ
			public AddDataRec()
			{
			}
		}

		// コンソール出力情報
		public class OutDllInfo
		{
			public string m_stdout = "";
			public byte[] m_rb;

			// コンストラクタ
			public OutDllInfo()
			{
			}
		}
	}
}
