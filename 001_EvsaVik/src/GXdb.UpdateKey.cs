/*
 * Keeps the key indexes of a GXdb table in step with its records, and can also build an index from
 * scratch. Each UpdateKey overload walks the comma-separated entries of m_mkey and takes the part
 * before ':' as the tag to read from a record's XML. It sends that field's tab-separated values to
 * the store that exists for entry i, checked in the order m_keyindex, m_hkey, m_keydoc; when the
 * previous XML is passed in, its values are removed first. Key types 3 and 4 instead run text from
 * GetText through a 3-gram reader in UpdateZIndex, and type 5 hands the text to an m_gdb AddFile
 * call. DeleteKeyData rewrites one HTable record, MakeKey indexes every stored record under
 * MemLock(2), and the last methods count position lists and tally codes from PpCode.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using System.Text;

namespace EvsaVik{
    public partial class GXdb{

        /// <summary>
        /// Indexes bi against every entry in m_mkey. New values are read from bi.dat and old ones
        /// from xdat, both with GetDataFromXml and the tag sm[0]; flg and sht are not read here.
        /// For example, m_mkey "name:x,city" gives the entries "name:x" and "city", looked up with
        /// tags "name" and "city" at indexes 0 and 1 of the key arrays.
        /// </summary>
        public void UpdateKey(BinaryInfo bi, int flg, string[] xdat, string txt, string actxt, Hashtable sht){
            // m_minpos takes the id of the first record indexed after it was set to -1. It is
            // later copied into each m_keydoc entry and passed to its updates.
            if (m_minpos == -1) m_minpos = bi.id;

            string[] sk=null;
            int i,j;
            string[] mm;
            string m_y;
            string m_ay;

            // With an empty m_mkey nothing is indexed.
            if(m_mkey!=""){
                char[] cm={','};
                sk=m_mkey.Split(cm);
                for(i=0;i<sk.Length;i++){
                    char[] cc={':'};
                    string[] sm=sk[i].Split(cc);

                    // The store for entry i is chosen per entry. m_keyindex wins whenever the
                    // array exists, even if its slot i is null, in which case entry i is skipped;
                    // m_hkey and m_keydoc are tried only when m_keyindex is null.
                    if(m_keyindex!=null){
                        if(m_keyindex[i]!=null){
                            if(m_keyindex[i].m_keytype==0){
                                m_y=GetDataFromXml(sm[0],bi.dat);
                                if(xdat!=null){
                                    m_ay=GetDataFromXml(sm[0],xdat);
                                    // Old values are removed only when an old value exists and
                                    // differs from the new one, so an unchanged field costs no
                                    // index writes. Example: old "a\tb" and new "b\tc" delete a
                                    // and b, then add b and c.
                                    if(m_ay!=null && m_y!=m_ay){
                                        char[] ct={'\t'};
                                        string[] tm=m_ay.Split(ct);
                                        for(j=0;j<tm.Length;j++){
                                            m_keyindex[i].DeleteKeyData(tm[j],bi.id);
                                        }
                                        // An empty new value adds nothing on this path, unlike the
                                        // m_keydoc path below.
                                        if(m_y!=null && m_y!=""){
                                            tm=m_y.Split(ct);
                                            for(j=0;j<tm.Length;j++){
                                                m_keyindex[i].UpdateKeyData(tm[j],bi.id);
                                            }
                                        }
                                    }
                                }
                                else{
                                    // With no old XML the new values are only added.
                                    if(m_y!=null && m_y!=""){
                                        char[] ct={'\t'};
                                        mm=m_y.Split(ct);
                                        for(j=0;j<mm.Length;j++){
                                            m_keyindex[i].UpdateKeyData(mm[j],bi.id);
                                        }
                                    }
                                }
                            }
                            else{
                                // Non-zero types other than 3 and 4 are ignored in this overload.
                                if(m_keydoc[i].m_keytype==3 ){
                                    UpdateZIndex(3,txt,actxt,bi,i);
                                }
                                if(m_keydoc[i].m_keytype==4 ){
                                    UpdateZIndex(4,txt,actxt,bi,i);
                                }
                            }
                        }
                    }
                    else if(m_hkey!=null){
                        // This path goes through this class's own DeleteKeyData and UpdateKeyData
                        // with the HTable, the tag and the value, and it skips empty pieces, so
                        // "a\t\tb" yields only a and b.
                        if(m_hkey[i]!=null){
                            m_y=GetDataFromXml(sm[0],bi.dat);
                            if(xdat!=null){
                                m_ay=GetDataFromXml(sm[0],xdat);
                                if(m_ay!=null && m_y!=m_ay){
                                    char[] tt={'\t'};
                                    string[] tm=m_ay.Split(tt);
                                    for(j=0;j<tm.Length;j++){
                                        if(tm[j]!="") DeleteKeyData(m_hkey[i],sm[0],tm[j],bi.id);
                                    }
                                }
                            }
                            // In this overload the new values are added whenever they exist,
                            // changed or not. The other two UpdateKey overloads add them only on a
                            // change, or when no old XML is given.
                            if(m_y!=null){
                                char[] tt={'\t'};
                                string[] tm=m_y.Split(tt);
                                for(j=0;j<tm.Length;j++){
                                    if(tm[j]!="") UpdateKeyData(m_hkey[i],sm[0],tm[j],bi.id);
                                }
                            }
                        }
                    }
                    else if(m_keydoc!=null && m_keydoc[i]!=null){
                        // Every m_keydoc entry receives the current m_minpos before any of its
                        // updates.
                        m_keydoc[i].m_minpos=m_minpos;
                        if(m_keydoc[i].m_keytype==0){
                            m_y=GetDataFromXml(sm[0],bi.dat);
                            if(xdat!=null){
                                m_ay=GetDataFromXml(sm[0],xdat);
                                if(m_ay!=null && m_y!=m_ay){
                                    char[] ct={'\t'};
                                    string[] tm=m_ay.Split(ct);
                                    for(j=0;j<tm.Length;j++){
                                        // The final argument is the position passed to the KeyDoc.
                                        // Plain keys always pass 0, while UpdateZIndex chains the
                                        // returned position from word to word.
                                        m_keydoc[i].DeleteKeyData(tm[j],bi.id,m_minpos,0);
                                    }
                                    if(m_y!=null){
                                        tm=m_y.Split(ct);
                                        for(j=0;j<tm.Length;j++){
                                            m_keydoc[i].UpdateKeyData(tm[j],bi.id,m_minpos,0);
                                        }
                                    }
                                }
                            }
                            else{
                                // An empty field is still added here, because splitting "" yields
                                // one empty piece.
                                if(m_y!=null){
                                    char[] ct={'\t'};
                                    mm=m_y.Split(ct);
                                    for(j=0;j<mm.Length;j++){
                                        m_keydoc[i].UpdateKeyData(mm[j],bi.id,m_minpos,0);
                                    }
                                }
                            }
                        }
                        else{
                            if(m_keydoc[i].m_keytype==3 ){
                                UpdateZIndex(3,txt,actxt,bi,i);
                            }
                            if(m_keydoc[i].m_keytype==4 ){
                                UpdateZIndex(4,txt,actxt,bi,i);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Joins the second column of each sdotxt row whose first column matches sdo according to
        /// StringUtil.IsAttrs. A null or empty sdo takes every row, so rows {"t","ab"} and
        /// {"b","cd"} with sdo null give "abcd".
        /// </summary>
        public string GetText(string sdo,string[][] sdotxt){
            WsString ws=new WsString();
            for(int i=0;i<sdotxt.Length;i++){
                if(sdo==null || sdo=="" || StringUtil.IsAttrs(sdo,sdotxt[i][0])){
                    ws.Write(sdotxt[i][1]);
                }
            }
            string s=ws.GetString();
            return s;
        }

        /// <summary>
        /// Splits the selected text into 3-grams and indexes each under bi.id in m_keydoc[i]. Type
        /// 3 uses all sdotxt rows, and type 4 only the rows selected by m_keydoc[i].m_sdo. A null
        /// sdotxt, or an NGram that fails to Open, indexes nothing.
        /// </summary>
        public void UpdateZIndex(int keytype,string[][] sdotxt,BinaryInfo bi,int i){
            if(keytype==3){
                if(sdotxt!=null){
                    string txt=GetText(null,sdotxt);
                    GXdb.NGram ngram=new GXdb.NGram();
                    ngram.NUM=3;
                    if(ngram.Open(txt)){
                        // All grams are collected and the reader is closed before any index write,
                        // so the KeyDoc receives the words in reading order.
                        SimpleArray words=new SimpleArray();
                        words.SetInc(0);
                        int ret=ngram.Read();
                        // Read returns a value above -1 while input remains. A step that yields a
                        // null word is skipped, and the loop continues.
                        while(ret>-1){
                            if(ngram.word!=null){
                                words.IncAdd(ngram.word);
                            }
                            ret=ngram.Read();
                        }
                        ngram.Close();
                        // npos starts at 0 for each record, and each UpdateKeyData call returns
                        // the position for the next word. With three words the calls pass 0, then
                        // the first return, then the second.
                        int npos=0;
                        for(int j=0;j<words.GetCount();j++){
                            string ss=(string)words.Get(j);
                            npos=m_keydoc[i].UpdateKeyData(ss,bi.id,m_minpos,npos);
                        }
                    }
                }
            }
            else if(keytype==4){
                if(sdotxt!=null){
                    // Only rows whose first column matches m_sdo contribute to type 4.
                    string txt=GetText(m_keydoc[i].m_sdo,sdotxt);
                    GXdb.NGram ngram=new GXdb.NGram();
                    ngram.NUM=3;
                    if(ngram.Open(txt)){
                        SimpleArray words=new SimpleArray();
                        words.SetInc(0);
                        int ret=ngram.Read();
                        while(ret>-1){
                            if(ngram.word!=null){
                                words.IncAdd(ngram.word);
                            }
                            ret=ngram.Read();
                        }
                        ngram.Close();
                        int npos=0;
                        for(int j=0;j<words.GetCount();j++){
                            string ss=(string)words.Get(j);
                            npos=m_keydoc[i].UpdateKeyData(ss,bi.id,m_minpos,npos);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does the same 3-gram indexing as the BinaryInfo overload, using mi.id as the record id.
        /// The MemInfo UpdateKey calls this overload.
        /// </summary>
        public void UpdateZIndex(int keytype,string[][] sdotxt,MemInfo mi,int i){
            if(keytype==3){
                if(sdotxt!=null){
                    string txt=GetText(null,sdotxt);
                    GXdb.NGram ngram=new GXdb.NGram();
                    ngram.NUM=3;
                    if(ngram.Open(txt)){
                        SimpleArray words=new SimpleArray();
                        words.SetInc(0);
                        int ret=ngram.Read();
                        while(ret>-1){
                            if(ngram.word!=null){
                                words.IncAdd(ngram.word);
                            }
                            ret=ngram.Read();
                        }
                        ngram.Close();
                        int npos=0;
                        for(int j=0;j<words.GetCount();j++){
                            string ss=(string)words.Get(j);
                            npos=m_keydoc[i].UpdateKeyData(ss,mi.id,m_minpos,npos);
                        }
                    }
                }
            }
            else if(keytype==4){
                if(sdotxt!=null){
                    string txt=GetText(m_keydoc[i].m_sdo,sdotxt);
                    GXdb.NGram ngram=new GXdb.NGram();
                    ngram.NUM=3;
                    if(ngram.Open(txt)){
                        SimpleArray words=new SimpleArray();
                        words.SetInc(0);
                        int ret=ngram.Read();
                        while(ret>-1){
                            if(ngram.word!=null){
                                words.IncAdd(ngram.word);
                            }
                            ret=ngram.Read();
                        }
                        ngram.Close();
                        int npos=0;
                        for(int j=0;j<words.GetCount();j++){
                            string ss=(string)words.Get(j);
                            npos=m_keydoc[i].UpdateKeyData(ss,mi.id,m_minpos,npos);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same flow as the first overload, but takes text rows and dispatches key
        /// types 3, 4 and 5; paths, flg and sht are not read.
        /// </summary>
        public void UpdateKey(BinaryInfo bi, int flg, string[] xdat, string[][] sdotxt, string[][] paths, Hashtable sht){

            if (m_minpos == -1) m_minpos = bi.id;

            string[] sk=null;
            int i,j;
            string[] mm;
            string m_y;
            string m_ay;

            if(m_mkey!=""){
                char[] cm={','};
                sk=m_mkey.Split(cm);
                for(i=0;i<sk.Length;i++){
                    char[] cc={':'};
                    string[] sm=sk[i].Split(cc);
                    if(m_keyindex!=null){
                        if(m_keyindex[i]!=null){
                            if(m_keyindex[i].m_keytype==0){
                                m_y=GetDataFromXml(sm[0],bi.dat);
                                if(xdat!=null){
                                    m_ay=GetDataFromXml(sm[0],xdat);
                                    if(m_ay!=null && m_y!=m_ay){
                                        char[] ct={'\t'};
                                        string[] tm=m_ay.Split(ct);
                                        for(j=0;j<tm.Length;j++){
                                            m_keyindex[i].DeleteKeyData(tm[j],bi.id);
                                        }
                                        if(m_y!=null && m_y!=""){
                                            tm=m_y.Split(ct);
                                            for(j=0;j<tm.Length;j++){
                                                m_keyindex[i].UpdateKeyData(tm[j],bi.id);
                                            }
                                        }
                                    }
                                }
                                else{
                                    if(m_y!=null && m_y!=""){
                                        char[] ct={'\t'};
                                        mm=m_y.Split(ct);
                                        for(j=0;j<mm.Length;j++){
                                            m_keyindex[i].UpdateKeyData(mm[j],bi.id);
                                        }
                                    }
                                }
                            }
                            else{
                                // Types 3 and 4 go to UpdateZIndex, which writes into m_keydoc[i].
                                // Type 5 needs sdotxt and sends the text selected by m_sdo to the
                                // entry's m_gdb under bi.id, with the four leading AddFile
                                // arguments empty.
                                if(m_keyindex[i].m_keytype==3 ){
                                    UpdateZIndex(3,sdotxt,bi,i);
                                }
                                if(m_keyindex[i].m_keytype==4 ){
                                    UpdateZIndex(4,sdotxt,bi,i);
                                }
                                if(m_keyindex[i].m_keytype==5 && sdotxt!=null){
                                    string txt=GetText(m_keyindex[i].m_sdo, sdotxt);
                                    m_keyindex[i].m_gdb.AddFile("","","","",txt,bi.id);
                                }
                            }
                        }
                    }
                    else if(m_hkey!=null){
                        if(m_hkey[i]!=null){
                            m_y=GetDataFromXml(sm[0],bi.dat);
                            if(xdat!=null){
                                m_ay=GetDataFromXml(sm[0],xdat);
                                // When xdat is given, new values are written only inside this
                                // changed-value branch, so an unchanged field leaves the HTable
                                // alone.
                                if(m_ay!=null && m_y!=m_ay){
                                    char[] tt={'\t'};
                                    string[] tm=m_ay.Split(tt);
                                    for(j=0;j<tm.Length;j++){
                                        if(tm[j]!="") DeleteKeyData(m_hkey[i],sm[0],tm[j],bi.id);
                                    }
                                    if(m_y!=null){
                                        tt[0]='\t';
                                        tm=m_y.Split(tt);
                                        for(j=0;j<tm.Length;j++){
                                            if(tm[j]!="") UpdateKeyData(m_hkey[i],sm[0],tm[j],bi.id);
                                        }
                                    }
                                }
                            }
                            else if(m_y!=null){
                                char[] tt={'\t'};
                                string[] tm=m_y.Split(tt);
                                for(j=0;j<tm.Length;j++){
                                    if(tm[j]!="") UpdateKeyData(m_hkey[i],sm[0],tm[j],bi.id);
                                }
                            }
                        }
                    }
                    else if(m_keydoc!=null && m_keydoc[i]!=null){
                        m_keydoc[i].m_minpos=m_minpos;
                        if(m_keydoc[i].m_keytype==0){
                            m_y=GetDataFromXml(sm[0],bi.dat);
                            if(xdat!=null){
                                m_ay=GetDataFromXml(sm[0],xdat);
                                if(m_ay!=null && m_y!=m_ay){
                                    char[] ct={'\t'};
                                    string[] tm=m_ay.Split(ct);
                                    for(j=0;j<tm.Length;j++){
                                        m_keydoc[i].DeleteKeyData(tm[j],bi.id,m_minpos,0);
                                    }
                                    if(m_y!=null){
                                        tm=m_y.Split(ct);
                                        for(j=0;j<tm.Length;j++){
                                            m_keydoc[i].UpdateKeyData(tm[j],bi.id,m_minpos,0);
                                        }
                                    }
                                }
                            }
                            else{
                                if(m_y!=null){
                                    char[] ct={'\t'};
                                    mm=m_y.Split(ct);
                                    for(j=0;j<mm.Length;j++){
                                        m_keydoc[i].UpdateKeyData(mm[j],bi.id,m_minpos,0);
                                    }
                                }
                            }
                        }
                        else{
                            if(m_keydoc[i].m_keytype==3 ){
                                UpdateZIndex(3,sdotxt,bi,i);
                            }
                            if(m_keydoc[i].m_keytype==4 ){
                                UpdateZIndex(4,sdotxt,bi,i);
                            }
                            if(m_keydoc[i].m_keytype==5 && sdotxt!=null){
                                string txt=GetText(m_keydoc[i].m_sdo, sdotxt);
                                m_keydoc[i].m_gdb.AddFile("","","","",txt,bi.id);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// In the MemInfo form, new values come from mi.txt and old ones from the single XML string
        /// xdat. Ids are taken from mi.id, and z-index work goes to the MemInfo UpdateZIndex.
        /// </summary>
        public void UpdateKey(MemInfo mi, int flg, string xdat, string[][] sdotxt, Hashtable sht){
            if (m_minpos == -1) m_minpos = mi.id;

            string[] sk=null;
            int i,j;
            string[] mm;
            string m_y;
            string m_ay;

            if(m_mkey!=""){
                char[] cm={','};
                sk=m_mkey.Split(cm);
                for(i=0;i<sk.Length;i++){
                    char[] cc={':'};
                    string[] sm=sk[i].Split(cc);
                    if(m_keyindex!=null){
                        if(m_keyindex[i]!=null){
                            if(m_keyindex[i].m_keytype==0){
                                m_y=GetDataFromXml(sm[0],mi.txt);
                                if(xdat!=null){
                                    m_ay=GetDataFromXml(sm[0],xdat);
                                    if(m_ay!=null && m_y!=m_ay){
                                        char[] ct={'\t'};
                                        string[] tm=m_ay.Split(ct);
                                        for(j=0;j<tm.Length;j++){
                                            m_keyindex[i].DeleteKeyData(tm[j],mi.id);
                                        }
                                        // This path adds new values even when m_y is empty,
                                        // whereas the BinaryInfo overloads require a non-empty
                                        // string at this point.
                                        if(m_y!=null){
                                            tm=m_y.Split(ct);
                                            for(j=0;j<tm.Length;j++){
                                                m_keyindex[i].UpdateKeyData(tm[j],mi.id);
                                            }
                                        }
                                    }
                                }
                                else{
                                    if(m_y!=null){
                                        char[] ct={'\t'};
                                        mm=m_y.Split(ct);
                                        for(j=0;j<mm.Length;j++){
                                            m_keyindex[i].UpdateKeyData(mm[j],mi.id);
                                        }
                                    }
                                }
                            }
                            else{
                                if(m_keyindex[i].m_keytype==3 ){
                                    UpdateZIndex(3,sdotxt,mi,i);
                                }
                                if(m_keyindex[i].m_keytype==4 ){
                                    UpdateZIndex(4,sdotxt,mi,i);
                                }
                                if(m_keyindex[i].m_keytype==5 && sdotxt!=null){
                                    string txt=GetText(m_keyindex[i].m_sdo, sdotxt);
                                    m_keyindex[i].m_gdb.AddFile("","","","",txt,mi.id);
                                }
                            }
                        }
                    }
                    else if(m_hkey!=null){
                        if(m_hkey[i]!=null){
                            m_y=GetDataFromXml(sm[0],mi.txt);
                            if(xdat!=null){
                                m_ay=GetDataFromXml(sm[0],xdat);
                                if(m_ay!=null && m_y!=m_ay){
                                    char[] tt={'\t'};
                                    string[] tm=m_ay.Split(tt);
                                    for(j=0;j<tm.Length;j++){
                                        if(tm[j]!="") DeleteKeyData(m_hkey[i],sm[0],tm[j],mi.id);
                                    }
                                    if(m_y!=null){
                                        tt[0]='\t';
                                        tm=m_y.Split(tt);
                                        for(j=0;j<tm.Length;j++){
                                            if(tm[j]!="") UpdateKeyData(m_hkey[i],sm[0],tm[j],mi.id);
                                        }
                                    }
                                }
                            }
                            else if(m_y!=null){
                                char[] tt={'\t'};
                                string[] tm=m_y.Split(tt);
                                for(j=0;j<tm.Length;j++){
                                    if(tm[j]!="") UpdateKeyData(m_hkey[i],sm[0],tm[j],mi.id);
                                }
                            }
                        }
                    }
                    else if(m_keydoc!=null && m_keydoc[i]!=null){
                        m_keydoc[i].m_minpos=m_minpos;
                        if(m_keydoc[i].m_keytype==0){
                            m_y=GetDataFromXml(sm[0],mi.txt);
                            if(xdat!=null){
                                m_ay=GetDataFromXml(sm[0],xdat);
                                if(m_ay!=null && m_y!=m_ay){
                                    char[] ct={'\t'};
                                    string[] tm=m_ay.Split(ct);
                                    for(j=0;j<tm.Length;j++){
                                        m_keydoc[i].DeleteKeyData(tm[j],mi.id,m_minpos,0);
                                    }
                                    if(m_y!=null){
                                        tm=m_y.Split(ct);
                                        for(j=0;j<tm.Length;j++){
                                            m_keydoc[i].UpdateKeyData(tm[j],mi.id,m_minpos,0);
                                        }
                                    }
                                }
                            }
                            else{
                                if(m_y!=null){
                                    char[] ct={'\t'};
                                    mm=m_y.Split(ct);
                                    for(j=0;j<mm.Length;j++){
                                        m_keydoc[i].UpdateKeyData(mm[j],mi.id,m_minpos,0);
                                    }
                                }
                            }
                        }
                        else{
                            if(m_keydoc[i].m_keytype==3 ){
                                UpdateZIndex(3,sdotxt,mi,i);
                            }
                            if(m_keydoc[i].m_keytype==4 ){
                                UpdateZIndex(4,sdotxt,mi,i);
                            }
                            if(m_keydoc[i].m_keytype==5 && sdotxt!=null){
                                string txt=GetText(m_keydoc[i].m_sdo, sdotxt);
                                m_keydoc[i].m_gdb.AddFile("","","","",txt,mi.id);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes id out of the line for dat in one record of ht. The record file path is
        /// m_dn\m_co\m_table\key&lt;tag&gt;.xml with every '/' in tag turned into '-', so tag "a/b"
        /// gives "keya-b.xml".
        /// </summary>
        public void DeleteKeyData(HTable ht,string tag,string dat,int id){
            string spath=m_dn+"\\"+m_co+"\\"+m_table+"\\key"+tag.Replace('/','-')+".xml";
            int cmp=-2;
            // GetHsKeyNo reports through cmp which record holds dat. A result of -1 means no
            // record matched, and then the last record is used if there are any; with an empty
            // hsidx, m_num stays -1 and nothing changes.
            int cc=ht.GetHsKeyNo(dat,ref cmp,1);
            int m_num=-1;
            if(cc>-1){
                m_num=cmp;
            }
            else if(cc==-2){
                m_num=cmp;
            }
            else if(cc==-1){
                m_num=-1;
                if(ht.hsidx.Count >0) m_num=ht.hsidx.Count-1;
            }
            if(m_num>-1){
                KyRec kr=GetChildRec(spath,ht,m_num);
                if(kr!=null){
                    WsString ws=new WsString();
                    MemoryStream ms=new MemoryStream(kr.buf);
                    StreamReader sr=new StreamReader(ms,enc);
                    int num=0;
                    // Each line holds one value, taken from index 5 up to "</dat>". The lines are
                    // treated as sorted ascending by value: once dat is matched or passed it is
                    // set to null, and every later line is copied unchanged.
                    for (string s=sr.ReadLine();s!=null;s=sr.ReadLine()){
                        int c=s.IndexOf("</dat>");
                        string curdat=s.Substring(5,c-5);
                        if(dat!=null)
                            cc=curdat.CompareTo(dat);
                        else
                            cc=-1;
                        if(cc==0){
                            // DeleteLinePos returns the line without id, or null. A null line is
                            // dropped and not counted.
                            s=DeleteLinePos(s,curdat,id);
                            dat=null;
                            if(s!=null){
                                ws.Write(s+"\r\n");
                                num++;
                            }
                        }
                        else if(cc<0){
                            ws.Write(s+"\r\n");
                            num++;
                        }
                        else if(cc>0){
                            // dat has no line, so there is nothing to take id out of.
                            dat=null;
                            ws.Write(s+"\r\n");
                            num++;
                        }
                    }
                    sr.Close();
                    ms.Close();
                    // num counts the lines kept. When it reaches cdiv*2, DivKyRec splits the
                    // buffer: the first part stays in kr and the second is added to ht under the
                    // key it returns in curs. With cdiv 20, for example, a record of 40 or more
                    // lines is split.
                    kr.buf=ws.GetBuffer();
                    if(num>=cdiv*2){
                        string sp="";
                        string curs="";
                        KyRec[] kk=DivKyRec(kr.buf,ref sp,ref curs);
                        kr.buf=kk[0].buf;
                        ht.HTableAddObject(curs,kk[1]);
                    }
                }
            }

        }

        /// <summary>
        /// Removes mi's values from every m_keyindex or else m_hkey index. The values are read
        /// from mi's stored XML via GetOuterXml.
        /// Empty pieces are not skipped here.
        /// </summary>
        public  void DeleteKey(MemInfo mi,int flg){
            string[] sk=null;
            int i,j;
            if(m_mkey!=""){
                char[] cm={','};
                sk=m_mkey.Split(cm);
                for(i=0;i<sk.Length;i++){
                    char[] cc={':'};
                    string[] sm=sk[i].Split(cc);
                    // m_hkey[i] is read directly, so m_hkey must be non-null whenever m_keyindex
                    // is null. The record's XML is rebuilt through GetOuterXml once per key entry.
                    if(m_keyindex!=null || m_hkey[i]!=null){
                        int ndat=-1;
                        string sx=GetOuterXml(mi,mi.id,ref ndat);
                        string m_y=GetDataFromXml(sm[0],sx);
                        if(m_y!=null){
                            char[] tt={'\t'};
                            string[] tm=m_y.Split(tt);
                            for(j=0;j<tm.Length;j++){
                                // As in UpdateKey, m_keyindex takes priority over m_hkey for every
                                // piece.
                                if(m_keyindex!=null) m_keyindex[i].DeleteKeyData(tm[j],mi.id);
                                else DeleteKeyData(m_hkey[i],sm[0],tm[j],mi.id);
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Adds an empty element for key just before the first "&lt;/data&gt;", so
        /// "&lt;data&gt;&lt;a&gt;1&lt;/a&gt;&lt;/data&gt;" with key "b" becomes
        /// "&lt;data&gt;&lt;a&gt;1&lt;/a&gt;&lt;b&gt;&lt;/b&gt;&lt;/data&gt;". If "&lt;/data&gt;"
        /// is absent, IndexOf gives -1 and Insert throws ArgumentOutOfRangeException.
        /// </summary>
        public string NewDataByBase(string xdat,string key){
            int io=xdat.IndexOf("</data>");
            string nn=xdat.Insert(io,"<"+key+"></"+key+">");
            return nn;
        }

        /// <summary>
        /// Builds the index for the field key over every stored record. m_newdb picks the store: 2
        /// uses the KeyIndex from GetKeyIndex, 1 the KeyDoc from GetKeyDoc, and any other value a
        /// fresh HTable that MakeKeyIndex turns into the index. With setb 1, records lacking the
        /// field first get an empty element.
        /// </summary>
        public void MakeKey(string key,int setb,Hashtable sht){
            int i,j;
            byte[] bb;
            MemInfo mi;
            int nn=-1;
            int m_updb=0;
            KeyDoc  kd=null;
            KeyIndex  ki=null;
            HTable ht=null;

            // The MemLock(2) taken here is paired with MemUnLock(2) at the end of the method,
            // after the store is saved.
            MemLock(2);

            if(m_newdb==2){
                ki=GetKeyIndex(key);
                for(i=0;i<MemBaseCount(0);i++){
                    bb=GetMemBase(0,i);
                    // The first int of each base entry is the record index passed to
                    // GetDataToArray. A negative value marks an entry that is skipped.
                    int ii=ByteFunc.SubInt(bb,0);
                    if(ii>-1){
                        mi=(MemInfo)GetDataToArray(0,ii);
                        // nn is passed by ref to GetOuterXml for each record; its result is not
                        // read afterwards.
                        string xml=GetOuterXml(mi,ii,ref nn);
                        string mm=GetDataFromXml(key,xml);
                        // A record missing the field gets an empty element, is flagged upd=1 and
                        // stored back. mm becomes "", so a single empty value is indexed for it,
                        // and m_updb causes the div files to be rewritten below.
                        if(mm==null && setb==1){
                            mi.txt=NewDataByBase(xml,key);
                            mi.upd=1;
                            SetDataToArray(0,i,mi);
                            mm="";
                            m_updb=1;
                        }
                        if(mm!=null){
                            char[] ct={'\t'};
                            string[] mx=mm.Split(ct);
                            for(j=0;j<mx.Length;j++){
                                ki.UpdateKeyData(mx[j],mi.id);
                            }
                        }
                    }
                }
            }
            else if(m_newdb==1){
                kd=GetKeyDoc(key);
                for(i=0;i<MemBaseCount(0);i++){
                    bb=GetMemBase(0,i);
                    int ii=ByteFunc.SubInt(bb,0);
                    if(ii>-1){
                        mi=(MemInfo)GetDataToArray(0,ii);
                        string xml=GetOuterXml(mi,ii,ref nn);
                        string mm=GetDataFromXml(key,xml);
                        if(mm==null && setb==1){
                            mi.txt=NewDataByBase(xml,key);
                            mi.upd=1;
                            SetDataToArray(0,i,mi);
                            mm="";
                            m_updb=1;
                        }
                        if(mm!=null){
                            char[] ct={'\t'};
                            string[] mx=mm.Split(ct);
                            for(j=0;j<mx.Length;j++){
                                kd.UpdateKeyData(mx[j],mi.id,m_minpos,0);
                            }
                        }
                    }
                }
            }
            else{
                ht=new HTable();
                for(i=0;i<MemBaseCount(0);i++){
                    bb=GetMemBase(0,i);
                    int ii=ByteFunc.SubInt(bb,0);
                    if(ii>-1){
                        mi=(MemInfo)GetDataToArray(0,ii);
                        string xml=GetOuterXml(mi,ii,ref nn);
                        string mm=GetDataFromXml(key,xml);
                        if(mm==null && setb==1){
                            mi.txt=NewDataByBase(xml,key);
                            mi.upd=1;
                            SetDataToArray(0,i,mi);
                            mm="";
                            m_updb=1;
                        }
                        if(mm!=null){
                            char[] ct={'\t'};
                            string[] mx=mm.Split(ct);
                            for(j=0;j<mx.Length;j++){
                                UpdateKeyData(ht,key,mx[j],mi.id);
                            }
                        }
                    }
                }
            }
            if(m_updb==1){
                // Walks the records in steps of mdiv and writes a div file only where
                // UpdateDivData returns 1. For example, 250 records with mdiv 100 check the starts
                // 0, 100 and 200. nn is reused here as the loop counter.
                for (nn=0;nn<MemBaseCount(0);nn+=mdiv){
                    int ww=UpdateDivData(m_infos,nn,MemBaseCount(0));
                    if(ww==1){
                        WriteMDivFile(nn,MemBaseCount(0));
                    }
                }
            }
            // Each store is saved only after all records are added. The HTable is first made into
            // the index and then closed.
            if(m_newdb==2){
                ki.Save();
            }
            else if(m_newdb==1){
                kd.Save(sht);
            }
            else{
                MakeKeyIndex(ht,key);
                ht.Close();
            }

            MemUnLock(2);
        }

        /// <summary>
        /// Parses a comma list in which each item is one number or a range "from-to", converting
        /// each number with su.ToNumInteger62. A single number uses the one-argument KeyIndexPos
        /// constructor, and a range uses the two-argument one.
        /// </summary>
        public ArrayList GetKeyIndexPos(StringUtil su,string line){
            ArrayList poss=new ArrayList();
            char[] c={','};
            char[] cm={'-'};
            foreach ( string st in line.Split(c) ){
                string[] s1=st.Split(cm);
                if(s1.Length==1){
                    poss.Add(new KeyIndexPos(su.ToNumInteger62(s1[0])));
                }
                else{
                    poss.Add(new KeyIndexPos(su.ToNumInteger62(s1[0]),su.ToNumInteger62(s1[1])));
                }
            }
            return poss;
        }

        /// <summary>
        /// Adds one for each entry whose m_epos is -1, and m_epos-m_bpos+1 for a range, counted one
        /// step at a time. bpos 3 and epos 7 add 5, and a range with m_epos below m_bpos adds
        /// nothing.
        /// </summary>
        public int GetCountByKeyIndexPos(ArrayList poss){
            int num=0;
            for(int i=0;i<poss.Count;i++){
                int j;
                KeyIndexPos kip=(KeyIndexPos)poss[i];
                if(kip.m_epos==-1){
                    num++;
                }
                else{
                    for(j=kip.m_bpos;j<=kip.m_epos;j++){
                        num++;
                    }
                }
            }
            return num;
        }

        /// <summary>
        /// Returns the next code from pc and can deliver a pair over two calls. When ToPCode sets
        /// kmakecode, that value is returned first and the ToPCode result is held in m_pcode for
        /// the next call. If pc ran out (pos -1) during that step, m_ppos records it and pos is set
        /// back to 0, so the caller's loop makes one more call. That call returns the held code and
        /// sets pos to -1 again, ending the loop. Example: kmakecode 7 with ToPCode 12 gives 7,
        /// then 12.
        /// </summary>
        public int GetTPCode(PpCode pc,ref int m_pcode,ref int m_ppos){
            int nn=-1;
            if(m_pcode!=-1){
                nn=m_pcode;
                m_pcode=-1;
                if(m_ppos==-1){
                    pc.pos=-1;
                }
            }
            else{
                int jj=pc.ToPCode();
                if(pc.kmakecode!=-1){
                    nn=pc.kmakecode;
                    m_pcode=jj;
                    if(pc.pos==-1){
                        m_ppos=-1;
                        pc.pos=0;
                    }
                }
                else{
                    nn=jj;
                }
            }
            return nn;
        }

        /// <summary>
        /// Counts the codes of txt into lvlp. Level 0 is counted by the code itself, and levels 1
        /// to 15 by the kcode that MakeJPCode builds from the code and the earlier codes. lvlp
        /// therefore needs 16 rows, each long enough for every code returned. m_pcode and m_ppos
        /// carry GetTPCode's state between calls and start at -1 and 0.
        /// </summary>
        public void GetHitPCode(int[][] lvlp,string txt){
            PpCode pc=new PpCode(txt);
            pc.SetPropaty(pc.NAKAGURO | pc.YOUON | pc.OOMOJI | pc.BAIKAKU);
            int m_pcode=-1;
            int m_ppos=0;
            int j;
            int ppcode,pppcode,ppppcode;
            int pmicode,ppmicode,pppmicode;
            int pcode;
            int maxLvl=16;
            ppcode=pppcode=ppppcode=-1;
            pmicode=ppmicode=pppmicode=-1;
            ppcode=pppcode=pcode=-1;
            // The loop ends when pc.pos is -1, and GetTPCode can keep it open for one extra pass
            // to hand out a held code.
            while(pc.pos!=-1){
                pcode=GetTPCode(pc,ref m_pcode,ref m_ppos);
                // A code of -1, or one with a negative pc.type, is neither counted nor put into
                // the history.
                if(pcode!=-1 && pc.type>-1){
                    lvlp[0][pcode]++;
                    for(j=0;j<maxLvl-1;j++){
                        int kcode=pc.MakeJPCode(pcode,pmicode,ppmicode,pppmicode,ppcode,pppcode,ppppcode,j);
                        if(kcode!=-1){
                            lvlp[j+1][kcode]++;
                        }
                    }
                    // Shifts the history of earlier codes one step, from newest to oldest:
                    // pmicode, ppmicode, pppmicode, ppcode, pppcode, ppppcode. A slot takes the
                    // value of the newer slot only when that newer slot already held a code. After
                    // codes 1, 2 and 3, pmicode is 3, ppmicode 2 and pppmicode 1, and the rest
                    // stay -1.
                    if(pmicode>-1){
                        if(ppmicode>-1){
                            if(pppmicode>-1){
                                if(ppcode>-1){
                                    if(pppcode>-1){
                                        ppppcode=pppcode;
                                    }
                                    pppcode=ppcode;
                                }
                                ppcode=pppmicode;
                            }
                            pppmicode=ppmicode;
                        }
                        ppmicode=pmicode;
                    }
                    pmicode=pcode;
                }
            }
        }

    }
}
