/*
 * Evaluates arithmetic expressions held as strings. mCalc evaluates each parenthesised part
 * recursively and splices the result back into the text. It then splits the rest on + and - and
 * passes each term to mCalcSub, which applies *, / and % strictly left to right. Results pass
 * between the two as strings from double.ToString.
 */
using System;

namespace EvsaVik
{
	public class CalcUtil
	{
		/// <summary>
		/// kk4 holds the operator seen before the current operand (0 none, 1 multiply, 2 divide, 3
		/// divide then floor). For example, "7%2*3" gives 3.5, floored to 3, then 9.
		/// </summary>
		public string mCalcSub(string siki)
		{
			string s;
			int i, i1, kk;
			double d4 = 0.0;
			int kk4 = 0;
			i = 0;
			kk = 0;
			while (kk==0) {
				i1 = siki.IndexOfAny("*/%".ToCharArray(),i);
				if (i1 == -1) {
					s = siki.Substring(i);
					kk = 1;
				} else {
					s = siki.Substring(i, i1-i);
					i = i1 + 1;
				}
				if (kk4 == 0) {
					d4 = System.Convert.ToDouble(s);
				} else if (kk4 == 1) {
					d4 *= System.Convert.ToDouble(s);
				} else if (kk4 == 2) {
					d4 /= System.Convert.ToDouble(s);
				} else if (kk4 == 3) {
					d4 /= System.Convert.ToDouble(s);
					d4 = Math.Floor(d4);
				}
				if (i1 != -1) {
					if (siki[i1] ==  '*') {
						kk4 = 1;
					} else if (siki[i1] ==  '/') {
						kk4 = 2;
					} else if (siki[i1] ==  '%') {
						kk4 = 3;
					}
				}
			}
			return d4.ToString();
		}

		public string mCalc(string siki)
		{
			string s = "";
			int i, i1, kk;
			string rs = "";
			kk = 0;
			while (kk==0) {
				i = siki.IndexOf("(",0);
				if (i > -1) {
					i1 = StringUtil.GetTojiKakko(siki,i+1);
					s = siki.Substring(i+1,i1-i-1);
					rs = mCalc(s);
					siki = siki.Replace("("+s+")",rs);
				} else {
					kk = 1;
				}
			}
			double d4 = 0.0;
			int kk4 = 0;
			i = 0;
			kk = 0;
			while (kk==0) {
				i1 = siki.IndexOfAny("+-".ToCharArray(),i);
				if (i1 > -1) {
					s = siki.Substring(i, i1-i);
					if (s == "") {
						rs = "";
					} else {
						rs = mCalcSub(s);
					}
					i = i1 + 1;
				} else {
					s = siki.Substring(i);
					if (s == "") {
						rs = "";
					} else {
						rs = mCalcSub(s);
					}
					kk = 1;
				}
				if (rs != "") {
					if (kk4 == 0) {
						d4 = System.Convert.ToDouble(rs);
					} else if (kk4 == 1) {
						d4 += System.Convert.ToDouble(rs);
					} else if (kk4 == 2) {
						d4 -= System.Convert.ToDouble(rs);
					}
					kk4 = -1;
				}
				// After a term is applied, kk4 is -1. A '-' turns a pending minus into plus, so
				// "3--2" splits into "3", "", "2" and gives 5. A leading '-' subtracts from 0.
				if (i1 != -1) {
					if (siki[i1] == '+') {
						if (kk4 != 2) {
							kk4 = 1;
						}
					} else if (kk4 == 2) {
						kk4 = 1;
					} else {
						kk4 = 2;
					}
				}
			}
			return d4.ToString();
		}

		public class DivCount {
			public int inc;
			public int dv = 1;
			public int dno = -1;
			/// <summary>
			/// Halves inc, rounding up, and doubles dv until inc is below twice max. For example,
			/// count 1000 and max 300 give inc 500 and dv 2.
			/// </summary>
			public DivCount(int count, int max) {
				inc = count;
				int kk = 0;
				while (kk == 0) {
					if (inc >= max * 2) {
						inc = (inc+1)/ 2;
						dv *= 2;
					} else {
						kk = 1;
					}
				}
			}
		}
	}
}
