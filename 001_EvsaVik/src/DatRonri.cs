/*
 * Splits a search string into its terms and a logic formula over them. The constructor reduces
 * runs of spaces to one space and turns the separators into tab (or) and newline (and). It then
 * scans the characters, and AddKenDat replaces each finished term with its number. For example, "a
 * and (b or c)" gives rpar [a,b,c] and ronri "1*(2+3)".
 */
using System;
using System.Collections;
namespace EvsaVik
{
	public class DatRonri
	{
        public int kno=1;
		public string ronri="";
		string kss="";
		public ArrayList rpar=new ArrayList();
		public int m_error;

		/// <summary>
		/// Flushes any pending term into rpar as its next number, then appends the operator or
		/// parenthesis for ss; other characters add nothing.
		/// </summary>
		public void AddKenDat(char ss)
		{
			if(kss != ""){
				rpar.Add(kss);
				ronri+=(kno++).ToString();
				kss="";
			}
			if(ss=='\t'){
				ronri+="+";
			}else if(ss=='\n'){
				ronri+="*";
			}else if(ss=='('){
				ronri+="(";
			}else if(ss==')'){
				ronri+=")";
			}
		}
        public string  RemoteDubleBrank(string dat)
        {
            int cmpl=0;
            while(cmpl==0){
                if(dat.IndexOf("  ")>-1){
                    dat=dat.Replace("  "," ");
                }else {
                    cmpl=1;
                }
            }
            return dat;
        }
              
		public DatRonri(string dat)
		{
            dat=RemoteDubleBrank(dat);
			// Explicit and/or keywords keep the remaining single spaces inside terms; otherwise
			// every space acts as or.
			if(dat.IndexOf(" and ")>-1||dat.IndexOf(" or ")>-1){
				dat=dat.Replace(" and ","\n");
				dat=dat.Replace(" or ","\t");
			}else{
				dat=dat.Replace(" ","\t");
			}
			char[] da=dat.ToCharArray();
			ronri="";
			kss="";
            kno=1;
			for(int i=0;i<da.Length;i++){
				if(da[i]=='\t'){
					AddKenDat(da[i]);
				}else if(da[i]=='\n'){
					AddKenDat(da[i]);
				}else if(da[i]=='('){
					AddKenDat(da[i]);
				}else if(da[i]==')'){
					AddKenDat(da[i]);
				}else {
					kss+=da[i];
				}
			}
			// The '\0' matches no branch, so this only flushes the last term.
			AddKenDat('\0');
		}
	}
}
