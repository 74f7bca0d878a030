/*
 * Keeps a full-text index of mails in numbered blocks of 1000, with one byte map of code positions
 * per key (0 to 8199). JyunMap encodes ascending positions as deltas: bytes 255, 254 and 253 add
 * 25300, 2530 and 253, and any lower byte adds itself and ends the value. In write mode Open lists
 * the blocks, TohMap and Delete change slots of blocks that GetToh1000 loads on demand, and Close
 * rewrites each loaded block's files. In read mode GetLoadKey joins one key's data across all
 * blocks, and the Kensaku methods test mails by number for runs of consecutive codes.
 */
using System;
using System.Collections;
using System.IO;
using RecMail = EvsaVik.gMail.RecMail;

namespace EvsaVik
{
	public class JyunMap
	{
		/// <summary>
		/// This is the last position added. Add encodes each new position as its distance from this
		/// one, so positions must be added in ascending order.
		/// </summary>
		public int m_lpos = 0;
		public byte[] m_jmap = null;
		public ArrayList ar = new ArrayList();

		public JyunMap()
		{

		}

		/// <summary>
		/// Splits pos minus the last position into counts of 25300, 2530 and 253, and returns the
		/// remainder (0 to 252). For example, 26100 gives j255 1, j254 0, j253 3 and a remainder of
		/// 41, since 26100 = 25300 + 3*253 + 41.
		/// </summary>
		public int GetNextPos(int pos,ref int j255,
								     ref int j254,ref int j253)
		{
			int ret;
			int sa;
			int li;

			ret=0;
			j255=0;
			j254=0;
			j253=0;

			sa=pos-m_lpos;
			j255=sa/25300;
			li=sa % 25300;

			j254=li/2530;
			li=li % 2530;

			j253=li/253;
			li=li % 253;

			ret=li;

			return ret;
		}

		public void Add(int pos)
		{
			int i255=0;
			int i254=0;
			int i253=0;

			int ret;

			ret=GetNextPos(pos,ref i255,ref i254,ref i253);

			for(int i=0;i<i255;i++){
				ar.Add(255);
			}
			for(int i=0;i<i254;i++){
				ar.Add(254);
			}
			for(int i=0;i<i253;i++){
				ar.Add(253);
			}
			// The final byte is always below 253, which is how the decoders find where a value
			// ends.
			ar.Add(ret);

			m_lpos=pos;
		}

		/// <summary>
		/// Returns null when nothing was added.
		/// </summary>
		public byte[] GetJMap()
		{
			byte[] buf=null;
			if(ar.Count > 0){

				buf=new byte[ar.Count];

				for(int i=0;i<ar.Count;i++){
					int n=(int)ar[i];
					ByteFunc.SetByte((byte)n,buf,i);
				}
			}
			return buf;
		}
	}

	public class TohByteArray
	{
		public byte[][] buf=null;

		public TohByteArray()
		{
		}
	}

	/// <summary>
	/// One block of 1000 mails in write mode. m_tbar has one slot per mail, indexed by mail number
	/// modulo 1000, and stays null until GetToh1000 loads it.
	/// </summary>
	public class Toh1000
	{
		public int m_upd;
		public TohByteArray[] m_tbar = null;

		public MemoryStream[] m_ms = null;
		public bool[] m_set = null;

		public int m_no=-1;

		public Toh1000()
		{
		}
	}

	/// <summary>
	/// One block in read mode: the open d-N.dat stream, plus each key's byte length and its offset,
	/// which are running sums of the lengths in m-N.dat.
	/// </summary>
	public class Ken1000
	{
		public FileStream m_fs = null;
		public int m_no=-1;
		public int[] m_pos = new int[8200];
		public int[] m_len = new int[8200];

		public Ken1000()
		{
		}
	}

	public class HZenFile
	{
		public MemoryStream[] m_ms = null;
		public bool[] m_set = null;

		public int m_ReadWrite;
		public string m_dn = "";
		public ArrayList m_ar = new ArrayList();

		//====================================
		public class CodeBuf
		{
			/// <summary>
			/// Cursor over one mail's record inside buf: bpos is where the record starts, len is
			/// its length, ppos counts the bytes decoded so far and pos is the position summed so
			/// far.
			/// </summary>
			public byte[] buf = null;
			public int bpos;

			public int ppos;
			public int len=-1;
			public int pos=-1;
		}

		public class WordByte
		{
			/// <summary>
			/// At index n, bar holds the record bytes of mail n for pcode.
			/// </summary>
			public ArrayList bar = new ArrayList();
			public int pcode = -1;
		}

		//===========================================

		public HZenFile() {
		}

		public void Clear()
		{
			m_ar.Clear();
		}

		public void InitHZen(string dn)
		{
			m_dn=dn+"\\hz";
			if(!Directory.Exists(m_dn)){
				Directory.CreateDirectory(m_dn);
			}

			m_ms=new MemoryStream[8200];
			m_set=new bool[8200];
			for(int i=0;i<m_ms.Length;i++){
				m_ms[i]=new MemoryStream();
				m_set[i]=false;
			}
		}

		private byte[] ReadBuf(string fname)
		{
			byte[] buf=null;

			FileStream fs=
				new FileStream(fname,
							   FileMode.Open,FileAccess.Read);

			buf=new byte[fs.Length];
			fs.Read(buf,0,buf.Length);
			fs.Close();

			return buf;
		}

		/// <summary>
		/// Scans m-0.dat, m-1.dat and onward until one is missing, so block numbers must be
		/// contiguous. ReadWrite 0 loads each length table and keeps d-N.dat open; any other value
		/// only registers blocks for lazy loading.
		/// </summary>
		public bool Open(string dn,int ReadWrite)
		{
			m_ReadWrite=ReadWrite;
			m_dn=dn+"\\hz";

			int sidx=0;
			int fend=0;

			while(fend==0){
				if(File.Exists(m_dn+"\\m-"+sidx.ToString()+".dat")){
					if(ReadWrite==0){
						Ken1000 k=new Ken1000();
						k.m_no=sidx;
						byte[] buf;
						
						buf=ReadBuf(m_dn+"\\m-"+sidx.ToString()+".dat");

						int adp=0;
						for(int i=0;i<8200;i++){
							k.m_len[i]=ByteFunc.SubInt(buf,i*4);
							// Offsets are running sums of the lengths. For example, lengths 0,
							// 1500, 1200 give offsets 0, 0, 1500, because d-N.dat stores the key
							// segments back to back.
							k.m_pos[i]=adp;
							adp+=k.m_len[i];
						}

						k.m_fs=new FileStream(
									m_dn+"\\d-"+sidx.ToString()+".dat",
									FileMode.Open,FileAccess.Read);
						m_ar.Add(k);
					}else{
						Toh1000 t=new Toh1000();

						t.m_no=sidx;
						t.m_upd=0;
						t.m_tbar=null;
						
						m_ar.Add(t);
					}
				}else{
					fend=1;
				}

				sidx++;
			}

			return true;
		}

		public void Close()
		{
			int i;

			if(m_ReadWrite==0){
				//==== Read>>
				for(i=0;i<m_ar.Count;i++){
					Ken1000 tt;
					tt=(Ken1000)m_ar[i];
					tt.m_fs.Close();
				}
				m_ar.Clear();
				//==== Read<<
				return;
			}

			if(!Directory.Exists(m_dn)){
				Directory.CreateDirectory(m_dn);
			}
			
			byte[] z=new byte[1];
			z[0]=0;
			// Blocks that were never loaded (m_tbar null) are skipped, so their files are not
			// touched.
			for(i=0;i<m_ar.Count;i++){
				Toh1000 tt;

				tt=(Toh1000)m_ar[i];

				if(tt.m_tbar!=null){
					int j;
					int k;

					MemoryStream[] ms=new MemoryStream[8200];

					for(j=0;j<8200;j++){
						ms[j]=new MemoryStream();
					}

					// Each key segment gets exactly 1000 records in slot order: a length-prefixed
					// map, or one zero byte for an empty or deleted slot.
					for(j=0;j<1000;j++){
						for(k=0;k<8200;k++){
							if(tt.m_tbar[j]!=null){
								if(tt.m_tbar[j].buf[k] != null){
									
									JyunMap jm=new JyunMap();
									jm.Add(tt.m_tbar[j].buf[k].Length);

									byte[] b;
									b=jm.GetJMap();
									ms[k].Write(b,0,b.Length);
									ms[k].Write(tt.m_tbar[j].buf[k],0,
												tt.m_tbar[j].buf[k].Length);

								}else{
									ms[k].Write(z,0,1);		// 0
								}
							}else{
								ms[k].Write(z,0,1);			// 0
							}
						}
					}
					byte[] buf=null;
					int[] pos=new int[8200];

					//==========
					string fname=m_dn+"\\d-"+tt.m_no.ToString()+".dat";
					
					FileStream fs=new FileStream(
						fname,
						FileMode.Create,FileAccess.ReadWrite);

					for(k=0;k<8200;k++){
						// A segment with only empty slots is exactly 1000 zero bytes, so any
						// longer segment holds data. Empty segments are left out of d-N.dat and
						// given length 0, which GetLoadKey and ReadTohByteArray read back as
						// empty.
						if(ms[k].Length > 1000){
							ms[k].Flush();
							ms[k].Seek(0,SeekOrigin.Begin);
							buf=new byte[ms[k].Length];
							ms[k].Read(buf,0,buf.Length);
							fs.Write(buf,0,buf.Length);
							pos[k]=(int)ms[k].Length;
						}else{
							pos[k]=0;
						}
						ms[k].Close();
					}
					fs.Close();

					// m-N.dat holds 8200 four-byte lengths, one per key, in key order.
					buf=new byte[32800];
					for(k=0;k<8200;k++){
						ByteFunc.SetInt(pos[k],buf,k*4);
					}

					fname=m_dn+"\\m-"+tt.m_no.ToString()+".dat";
					fs=new FileStream(fname,FileMode.Create,FileAccess.ReadWrite);
					fs.Write(buf,0,32800);
					fs.Close();
				}
			}
		}

		public void TohMap(int no,byte[][] jmap)
		{
			// For example, mail 2345 goes to block 2, slot 345. Flag 0 makes GetToh1000 create the
			// block if it is missing.
			int Tohno=no/1000;

			Toh1000 tt=GetToh1000(Tohno,0);

			tt.m_tbar[no%1000] = new TohByteArray();
			tt.m_tbar[no%1000].buf=jmap;
		}

		/// <summary>
		/// Decodes a whole map back to absolute positions by summing the deltas; for example, bytes
		/// 5, 253, 42 give 5 and 300.
		/// </summary>
		public ArrayList GetPosInt(byte[] buf)
		{
			ArrayList ar=new ArrayList();
			int bpos=0;
			int i;
			int pos=0;
			for(i=0;i<buf.Length;i++){
				int bb=ByteFunc.SubByte(buf,bpos);
				if(bb==255){
					pos+=25300;
				}else if(bb==254){
					pos+=2530;
				}else if(bb==253){
					pos+=253;
				}else{
					pos+=bb;
					ar.Add(pos);
				}
				bpos++;
			}
			return ar;
		}

		/// <summary>
		/// Rebuilds a block's 1000 slots from its two files. Each non-empty key segment is read
		/// record by record, with tbno as the slot number; a zero-length record leaves that slot's
		/// entry null, and reaching the end of the segment stops the loop.
		/// </summary>
		public TohByteArray[] ReadTohByteArray(int idxno)
		{
			TohByteArray[] tb=new TohByteArray[1000];

			byte[] buf;
			buf=ReadBuf(m_dn+"\\m-"+idxno.ToString()+".dat");

			int start=0;
			int i;
			int[] len=new int[8200];
			int[] pos=new int[8200];
			for(i=0;i<8200;i++){
				len[i]=ByteFunc.SubInt(buf,i*4);
				pos[i]=start;
				start+=len[i];
			}

			string fn=m_dn+"\\d-"+idxno.ToString()+".dat";

			FileStream fs=
				new FileStream(fn,FileMode.Open,FileAccess.Read);

			for(i=0;i<8200;i++){
				if(len[i] > 0){
					fs.Seek(pos[i],SeekOrigin.Begin);
					buf=new byte[len[i]];
					fs.Read(buf,0,len[i]);

					int bpos=0;
					int fend=0;
					int tbno=0;
					//=== start
					while(fend==0){
						int sa=GetBufLen(buf,ref bpos);
						if(sa > 0){
							if(tb[tbno]==null){
								tb[tbno]=new TohByteArray();
							}
							if(tb[tbno].buf==null){
								tb[tbno].buf=new byte[8200][];
							}
							tb[tbno].buf[i]=ByteFunc.SubByte(buf,bpos,sa);
							bpos+=sa;
						}else if(sa==-1){
							fend=1;
						}

						tbno++;
					}//while end
					//=== end
				}
			}

			fs.Close();

			return tb;
		}

		/// <summary>
		/// Returns block idxno and loads its slots on first use. When the block is absent, flg 0
		/// adds a new empty block and any other value returns null.
		/// </summary>
		public Toh1000 GetToh1000(int idxno,int flg)
		{
			Toh1000 t=null;

			for(int i=0;i<m_ar.Count;i++){
				t=(Toh1000)m_ar[i];
				if(t.m_no==idxno){

					if(t.m_tbar==null){
						t.m_tbar=ReadTohByteArray(idxno);
					}

					return t;
				}
			}

			t=null;
			if(flg==0){
				t=new Toh1000();

				t.m_no=idxno;
				t.m_upd=1;
				t.m_tbar=new TohByteArray[1000];

				m_ar.Add(t);
			}

			return t;
		}

		public void Add(byte[][] jmap)
		{
			Hashtable ht=new Hashtable();
			for(int i=0;i<jmap.Length;i++){
				if(jmap[i] != null){
					ht[i]=jmap[i];
				}
			}
			m_ar.Add(ht);
		}

		public void Delete(int id)
		{
			int Tohno=id/1000;
			// Flag 1 keeps Delete from creating a block just to clear a slot in it.
			Toh1000 tt=GetToh1000(Tohno,1);
			if(tt != null){
				tt.m_tbar[id%1000]=null;
			}
		}

		/// <summary>
		/// Joins one key's segments from all blocks in m_ar order, so the record at index n of the
		/// result belongs to mail n. It must run in read mode, because it casts every entry to
		/// Ken1000.
		/// </summary>
		private byte[] GetLoadKey(int pcode)
		{
			byte[] buf=null;
			int i;

			int len=0;
			int bpos;
			for(i=0;i<m_ar.Count;i++){
				Ken1000 k=(Ken1000)m_ar[i];
				if(k.m_len[pcode] > 0){
					len+=k.m_len[pcode];
				}else{
					len+=1000;
				}
			}
			buf=new byte[len];
			bpos=0;
			for(i=0;i<m_ar.Count;i++){
				Ken1000 k=(Ken1000)m_ar[i];
				if(k.m_len[pcode] > 0){
					k.m_fs.Seek(k.m_pos[pcode],SeekOrigin.Begin);
					k.m_fs.Read(buf,bpos,k.m_len[pcode]);
					bpos+=k.m_len[pcode];
				}else{
					// 1000 zero bytes stand for the block's 1000 empty records.
					bpos+=1000;
				}
			}

			return buf;
		}

		/// <summary>
		/// Reads one encoded value at bpos and moves bpos past it; returns -1 at or past the end of
		/// buf. A lone zero byte yields 0, which marks an empty record.
		/// </summary>
		public int GetBufLen(byte[] buf,ref int bpos)
		{
			int len=0;

			if(bpos < buf.Length){
				while(bpos < buf.Length){
					int bb=ByteFunc.SubByte(buf,bpos);
					bpos++;

					if(bb==255){
						len+=25300;
					}else if(bb==254){
						len+=2530;
					}else if(bb==253){
						len+=253;
					}else{
						len+=bb;
						return len;
					}
				}
			}
			return -1;
		}

		/// <summary>
		/// Decodes the next delta within the current record only, and returns -1 once ppos reaches
		/// len.
		/// </summary>
		public int ReadCodeBuf(CodeBuf cb)
		{
			int pos=0;
			int bb;

			while(cb.ppos < cb.len){
				bb=ByteFunc.SubByte(cb.buf,cb.bpos+cb.ppos);
				cb.ppos++;

				if(bb==255){
					pos+=25300;
				}else if(bb==254){
					pos+=2530;
				}else if(bb==253){
					pos+=253;
				}else{
					pos+=bb;
					return pos;
				}
			}

			return -1;
		}

		/// <summary>
		/// Checks whether the codes in cbar occur consecutively in the current mail, which means
		/// finding a p where code i sits at p + i for every i. Each round advances only the list
		/// with the smallest pos - i, or every list in the first round. Example with A at 3, 10 and
		/// B at 5, 11: the round values are 3 against 4, then 10 against 4, then 10 against 10, so
		/// it returns 1. An exhausted list returns 0.
		/// </summary>
		public int CodeKensaku(ArrayList cbar)
		{
			int ret=0;
			int fend=0;
			int gap=-1;
			if(cbar.Count==0){
				return 0;
			}
			while(fend==0){
				int gapmin=999999999;
				int pos=-1;
				int agg=-1;

				for(int i=0;i<cbar.Count;i++){
					CodeBuf cb=(CodeBuf)cbar[i];

					if(gap==-1 || gap==i){
						int ttpos=ReadCodeBuf(cb);
						if(ttpos==-1){
							return 0;
						}
						cb.pos+=ttpos;
					}

					if(cb.pos - i < gapmin){
						agg=i;
						gapmin=cb.pos-i;
					}

					// pos becomes -2 as soon as any pos - i differs from the first one.
					if(pos==-1){
						pos=cb.pos;
					}else if(pos != -2 && 
							 pos != cb.pos - i){
						pos=-2;
					}
				}

				if(pos > -1){
					return 1;
				}

				gap=agg;
			}
			return ret;
		}

		public byte[] KensakuMap(ByteFunc bf,string moji,int count)
		{
			// One bit per mail; a count of 20 needs 19/8 + 1 = 3 bytes.
			byte[] ret=new byte[(count-1)/8 + 1];

			//=================================
			ArrayList cbar=new ArrayList();

			PpCode pp=new PpCode(moji);
			pp.SetPropaty(
				pp.NAKAGURO | pp.YOUON | pp.OOMOJI | pp.BAIKAKU);
			int pcode=-1;
			while(pp.pos != -1){
				pcode=pp.ToPCode();
				if(pcode > -1 && pp.type > -1){
					CodeBuf cb=new CodeBuf();
					cb.buf=GetLoadKey(pcode);
					if(cb.buf != null){
						cbar.Add(cb);
					}else{
						return null;
					}
				}
			}

			int i;

			if(cbar.Count==0){
				return null;
			}

			int fend=0;
			int bmctr=0;
			// Walks every code buffer one mail record at a time, with bmctr as the mail number.
			// The loop ends when any buffer runs out of records.
			while(fend==0){
				for(i=0;i<cbar.Count;i++){
					CodeBuf nb=(CodeBuf)cbar[i];
					//=== start
					nb.len=GetBufLen(nb.buf,ref nb.bpos);
					nb.ppos=0;
					nb.pos=0;

					if(nb.len < 0){
						//=== error
						fend=1;
					}
				}

				if(fend==0){
					//=== data ok
					if(CodeKensaku(cbar)==1){
						bf.bm_set(ret,bmctr);
					}
					//====
					for(i=0;i<cbar.Count;i++){
						CodeBuf nb=(CodeBuf)cbar[i];
						// Advances to the next record whether or not the mail matched, which keeps
						// every buffer on the same mail.
						nb.bpos+=nb.len;
					}
				}

				bmctr++;
			}

			return ret;
		}

		public ArrayList GetKensakuWordArray(string moji)
		{
			ArrayList wbar=new ArrayList();

			PpCode pp=new PpCode(moji);
			pp.SetPropaty(
				pp.NAKAGURO | pp.YOUON | pp.OOMOJI | pp.BAIKAKU);
			int pcode=-1;
			while(pp.pos != -1){
				pcode=pp.ToPCode();
				if(pcode > -1 && pp.type > -1){
					WordByte wb=new WordByte();
					wb.pcode=pcode;

					// Splits the joined key data into one slice per mail, so that KensakuWordData
					// can index it by mail number.
					byte[] buf=GetLoadKey(pcode);
					if(buf != null){

						int len;
						int bpos=0;

						while(bpos < buf.Length){
							len=GetBufLen(buf,ref bpos);
							byte[] tbuf=ByteFunc.SubByte(buf,bpos,len);
							wb.bar.Add(tbuf);
							bpos+=len;
						}
					}

					wbar.Add(wb);
				}
			}

			return wbar;
		}

		public ArrayList GetKensakuMojiArray(string ss)
		{
			ArrayList mws=new ArrayList();

			ss=ss.Replace("\u3000"," ");
			string[] sp=ss.Split(' ');
			for(int i=0;i<sp.Length;i++){
				ArrayList wbar=GetKensakuWordArray(sp[i]);
				mws.Add(wbar);
			}

			return mws;
		}

		public ArrayList GetKensakuMojiArrays(ArrayList mws)
		{
			// Each element of mws is a string array, and each string is split at '|' into
			// alternatives. The result nests group, then key, then alternative, then the WordByte
			// list of one phrase.
			ArrayList ar=new ArrayList();
			for(int k=0; k<mws.Count; k++){
				ArrayList mwk=new ArrayList();
				string[] keys=(string[])mws[k];
				for(int i=0;i<keys.Length;i++){
					string yy=keys[i];
					ArrayList op=new ArrayList();
					string[] cc=yy.Split('|');
					for(int j=0;j<cc.Length;j++){
						ArrayList wb=GetKensakuWordArray(cc[j]);
						op.Add(wb);
					}
					mwk.Add(op);
				}
				ar.Add(mwk);
			}
			return ar;
		}

		public byte[] Kensaku(ByteFunc bf,string ss,int OrAnd,int count)
		{
			ss=ss.Replace("\u3000"," ");
			string[] sp=ss.Split(' ');

			byte[] map=null;
			for(int i=0; i<sp.Length; i++){
				// The first term that yields a map becomes the result, and later terms that yield
				// null are skipped. OrAnd 0 ORs the maps into map in place; any other value ANDs
				// them.
				if(map==null){
					map=KensakuMap(bf,sp[i],count);
				}else{
					byte[] tm=KensakuMap(bf,sp[i],count);
					if(tm != null){
						if(OrAnd==0){
							bf.bm_or(map,tm,0);
						}else{
							bf.bm_and(map,tm,0);
						}
					}
				}
			}

			return map;
		}

		/// <summary>
		/// Runs the same consecutive-code test as CodeKensaku on the slices for mail no. Returns 0
		/// when ar is empty or any code has no slice for that mail.
		/// </summary>
		public int KensakuWordData(ArrayList ar,int no)
		{
			ArrayList cs=new ArrayList();

			for(int i=0; i<ar.Count; i++){
				WordByte wd=(WordByte)ar[i];
				if(no < wd.bar.Count){
					CodeBuf cb=new CodeBuf();
					cb.buf=(byte[])wd.bar[no];
					cb.pos=0;
					cb.len=cb.buf.Length;
					cs.Add(cb);
				}else{
					//no hit
					return 0;
				}
			}

			if(cs.Count==0){
				return 0;
			}

			int fend=0;
			int ag=-1;
			while(fend==0){
				int gapmin=999999999;
				int pos=-1;
				int agg=-1;
				for(int i=0;i<cs.Count;i++){
					CodeBuf cb=(CodeBuf)cs[i];

					if(ag==-1 || ag==i){
						int tt=ReadCodeBuf(cb);
						if(tt==-1){
							return 0;
						}
						cb.pos+=tt;
					}

					if(cb.pos - i < gapmin){
						agg=i;
						gapmin=cb.pos-i;
					}

					if(pos==-1){
						pos=cb.pos;
					}else if(pos != -2 && 
							 pos != cb.pos - i){
						pos=-2;
					}
				}

				if(pos > -1){
					return 1;
				}

				ag=agg;
			}
			return 0;
		}

		public bool KensakuData(ArrayList mkar,int no)
		{
			// or
			for(int i=0; i<mkar.Count; i++){
				ArrayList ar=(ArrayList)mkar[i];

				int ret=KensakuWordData(ar,no);
				if(ret==1){
					return true;
				}
			}
			return false;
		}

		public bool KensakuDatasLast(ArrayList car,int no)
		{
			for(int i=0; i<car.Count; i++){
				ArrayList ar=(ArrayList)car[i];

				int ret=KensakuWordData(ar,no);
				if(ret==1){
					return true;
				}
			}
			return false;
		}

		public bool KensakuDatasAnd(ArrayList ar,int no)
		{
			for(int i=0; i<ar.Count; i++){
				ArrayList car=(ArrayList)ar[i];

				bool r=KensakuDatasLast(car,no);
				if(r==false){
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Succeeds if any group passes KensakuDatasAnd, which needs every key to pass. A key
		/// passes when any of its alternatives matches in KensakuDatasLast, and an empty group
		/// passes.
		/// </summary>
		public bool KensakuDatas(ArrayList mkar,int no)
		{
			// or & and
			for(int i=0; i<mkar.Count; i++){
				ArrayList ar=(ArrayList)mkar[i];

				bool r=KensakuDatasAnd(ar,no);
				if(r==true){
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Each header line ends in CRLF, and a blank line separates the headers from the body.
		/// </summary>
		public string GetMailZenbun(RecMail rmail)
		{
			string zen="";

			if(rmail.m_header != null){
				for(int i=0;i<rmail.m_header.Count;i++){
					zen=zen+(string)rmail.m_header[i]+"\r\n";
				}
				zen+="\r\n";
			}
			zen+=rmail.body;

			return zen;
		}

		/// <summary>
		/// Builds the same per-key maps as HZenIndex.HAddFile from a mail's headers and body, with
		/// no set to 0 and max set to the number of codes read. Empty text gives all-null maps and
		/// max 0.
		/// </summary>
		public HZenIndex.HZenIndexRec GetMojiPosData(RecMail rmail)
		{
			HTable ht=new HTable();
			int pcmax=0;

			// mail header get
			string zen=GetMailZenbun(rmail);

			if(zen != ""){
				PpCode pp=new PpCode(zen);
				pp.SetPropaty(
					pp.NAKAGURO | pp.YOUON | pp.OOMOJI | pp.BAIKAKU);
				int pcode=-1;
				while(pp.pos != -1){
					pcode=pp.ToPCode();
					if(pcode > -1 && pp.type > -1){
						ht.HTableAddNumObject(pcode,pcmax);
						pcmax++;
					}
				}
			}

			// 8200
			HZenIndex.HZenIndexRec idx=new HZenIndex.HZenIndexRec();
			idx.no=0;
			idx.max=pcmax;
			idx.jmap=new byte[8200][];

			for(int key=0;key<idx.jmap.Length;key++){
				int y;
				ArrayList ar=ht.GetHsNumObject(key);

				if(ar != null){
					JyunMap jm=new JyunMap();
					for(y=0;y<ar.Count;y++){
						jm.Add((int)ar[y]);

					}
					idx.jmap[key] = jm.GetJMap();
				}
			}

			return idx;
		}
	} // HZenFile
}
