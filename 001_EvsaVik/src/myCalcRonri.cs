/*
 * Evaluates a logical formula over numbered operands by raising events. Numbers in the formula are
 * 1-based references to objects stored with SetObject (token "1" is ht[0]); "*" or "&" means AND,
 * "+" means OR, and parentheses group. For each pair of operands, GoCalc raises CalcAnd or CalcOr
 * with the running left operand and the next one. The value returned is that left operand object,
 * so handlers must fold the right operand into the left one in place. Intermediate results are
 * stored in ht under keys above maxno.
 */
using System;
using System.Collections;


namespace EvsaVik
{
    public class myCalcRonri
    {
        public delegate void myCalcRonriCalcAnd(object obj1,object obj2);
        public delegate void myCalcRonriCalcOr(object obj1,object obj2);
        private myCalcRonriCalcAnd calcAndHandlers;
        private myCalcRonriCalcAnd calcOrHandlers;
        public 	event myCalcRonriCalcAnd 	CalcAnd
        {
            add{this.calcAndHandlers 		+= value;}
            remove{this.calcAndHandlers		 	-= value;}
        }
        public 	event myCalcRonriCalcAnd 	CalcOr
        {
            add{this.calcOrHandlers 		+= value;}
            remove{this.calcOrHandlers		 	-= value;}
        }
        /// <summary>
        /// Raises CalcAnd only when a handler is attached; with none, the operands stay unchanged.
        /// </summary>
        private void myCalcRonri_CalcAnd(object obj1,object obj2)
        {
            if (calcAndHandlers != null)
            {
                calcAndHandlers(obj1, obj2);
            }
        }
        private void myCalcRonri_CalcOr(object obj1,object obj2)
        {
            if (calcOrHandlers != null)
            {
                calcOrHandlers(obj1, obj2);
            }
        }

        /// <summary>
        /// 대상이 되는 랜덤식
        /// </summary>
        public	string		Ronri	= "";
        /// <summary>
        /// 논리식의 실제 값이 들어 있는 해시테이블
        /// </summary>
        public	Hashtable		ht		= new Hashtable();
        /// <summary>
        /// 논리합을 하기 위한 키 목록
        /// </summary>
        public	ArrayList		Sikis	= new ArrayList();
        /// <summary>
        /// 대상 키 항목 중 가장 큰 키 번호 
        /// </summary>
        public	int			maxno	=-1;
        public myCalcRonri()
        {
        }
        public myCalcRonri(string ronri)
        {
            Ronri	= ronri;
        }
        /// <summary>
        /// Resets the operand table and maxno along with the formula, so operands must be set again
        /// afterwards.
        /// </summary>
        public void SetRonri(string ronri)
        {
            Ronri	= ronri;
            ht		= new Hashtable();
            Sikis.Clear();
            maxno	=-1;

        }
        /// <summary>
        /// Formula tokens are 1-based, so "3" reads pp[2]; a non-numeric token makes
        /// Convert.ToInt32 throw.
        /// </summary>
        private object  GetPPKenItem(string msg,Hashtable pp)
        {
            int no	= Convert.ToInt32(msg)-1;
            return pp[no];
        }
        /// <summary>
        /// Evaluates, from left to right, a flat run of number tokens joined by one operator: "*"
        /// when flg is 0 and "+" when flg is 1. The first operand becomes r1, each later operand is
        /// passed with r1 to the matching event, and r1 is returned. If the first operand is
        /// missing, no event is raised and null is returned; missing later operands are skipped.
        /// </summary>
        private object CalcKenItemSub(string ronri,Hashtable pp,int np,int flg)
        {
            object r1		=null;
            object r2		=null;
            string msg		="";
            int cp, ep;
            string s		="*";
            if (flg==1)
            {
                s		="+";
            }
            int opno		=-1;
            cp			=0;
            while(cp!=-1)
            {
                ep	= ronri.IndexOfAny(s.ToCharArray(),cp);
                if (ep>-1)
                {
                    // Empty text between operators, or a leading operator, is skipped.
                    if (ep>cp)
                    {
                        msg	= ronri.Substring(cp,ep-cp);
                        if (opno==-1)
                        {
                            r1	= GetPPKenItem(msg,pp);
                        }
                        else
                        {
                            r2	= GetPPKenItem(msg,pp);
                        }
                        if (r2!=null)
                        {
                            if (opno==1)
                            {
                                if (r1!=null)
                                {
                                    myCalcRonri_CalcAnd(r1,r2);
                                }
                            }
                            else
                                if (opno==2)
                            {
                                if (r1!=null)
                                {
                                    myCalcRonri_CalcOr(r1,r2);
                                }
                            }
                        }
                        // The operator read here applies to the next operand, so opno is set after
                        // the current operand has been combined.
                        msg	= ronri.Substring(ep,1);
                        if (msg=="*")
                        {
                            opno	=1;
                        }
                        else
                            if (msg=="+")
                        {
                            opno	=2;
                        }
                    }
                    cp	= ep+1;
                }
                else
                {
                    if (cp<ronri.Length)
                    {
                        msg	= ronri.Substring(cp);
                        if (opno==-1)
                        {
                            r1	= GetPPKenItem(msg,pp);
                        }
                        else
                        {
                            r2	= GetPPKenItem(msg,pp);
                        }
                        if (r2!=null)
                        {
                            if (opno==1)
                            {
                                if (r1!=null)
                                {
                                    myCalcRonri_CalcAnd(r1,r2);
                                }
                            }
                            else
                                if (opno==2)
                            {
                                if (r1!=null)
                                {
                                    myCalcRonri_CalcOr(r1,r2);
                                }
                            }
                        }
                    }
                    cp	=-1;
                }
            }
            return r1;
        }
        /// <summary>
        /// Evaluates a full formula in three steps. Each parenthesised group is evaluated
        /// recursively, stored at pp[np] and replaced by the token np+1. The rest is split on "+"
        /// into AND terms, each evaluated into a new slot, and those slots are then ORed. Example
        /// with maxno 2 and "1*(2+3)": the group raises CalcOr(ht[1],ht[2]), yields ht[1] and
        /// becomes token "4"; then "1*4" raises CalcAnd(ht[0],ht[1]) and ht[0] is returned.
        /// </summary>
        private object CalcKenItem(string ronri,Hashtable pp,int np)
        {
            string s		="";
            string msg;

            int cp, ep;

            int flg	=0;
            while(flg==0)
            {
                cp	  = ronri.IndexOf("(",0);
                if (cp>-1)
                {
                    // GetTojiKakko gets the position after "(" and its result is used as the index
                    // of the matching ")".
                    ep		= StringUtil.GetTojiKakko(ronri,cp+1);
                    s		= ronri.Substring(cp+1,ep-cp-1);
                    pp[np]	= CalcKenItem(s,pp,np);
                    // Replace swaps every occurrence of the same group text, so identical groups
                    // share one evaluated slot.
                    ronri	= ronri.Replace("("+s+")",(np+1).ToString());
                    np	   ++;
                }
                else
                {
                    flg	=1;
                }
            }
            s		="";
            cp	=0;
            while(cp!=-1)
            {
                ep	  = ronri.IndexOfAny("+".ToCharArray(),cp);
                if (ep>-1)
                {
                    if (ep>cp)
                    {
                        msg		= ronri.Substring(cp,ep-cp);
                        pp[np]	= CalcKenItemSub(msg,pp,np,0);
                        s	   += (np+1).ToString();
                        s	   += ronri.Substring(ep,1);
                        np	   ++;
                    }
                    cp = ep+1;
                }
                else
                {
                    if (cp<ronri.Length)
                    {
                        msg		= ronri.Substring(cp);
                        pp[np]	= CalcKenItemSub(msg,pp,np,0);
                        s	   += (np+1).ToString();
                        np	   ++;
                    }
                    cp	=-1;
                }
            }
            // The final pass ORs the AND-term slots; a single term just passes through.
            pp[np]	= CalcKenItemSub(s,pp,np,1);
            return pp[np];
        }
        /// <summary>
        /// 논리식에 대한 실제 값을 세팅한다.
        /// </summary>
        public void SetObject(int no, object obj)
        {
            // maxno tracks the highest operand index so that intermediate slots start above it.
            if (no>maxno)
            {
                maxno	= no;
            }

            ht[no]	= obj;
        }
        /// <summary>
        /// 논리연산을 실행한다.
        /// </summary>
        public object GoCalc()
        {
            // The formula is rewritten in place, so Ronri holds "*" instead of "&" after the call.
            Ronri	= Ronri.Replace("&","*");
            object obj	= CalcKenItem(Ronri,ht,maxno+1);
            return obj;
        }
    }
}
