/*
 * Builds code-position maps for a set of documents and writes them out as one numbered volume.
 * HAddFile stores one delta-encoded map per key (0 to 8199) for each document. WriteCdJMap then
 * writes every document's map key by key to the .jmp file, writes a table of per-key byte totals
 * to the .jpl file, and records the volume number and document count in idcount.dat.
 */
using System.Collections;
using System.IO;
using RecMail = EvsaVik.gMail.RecMail;

namespace EvsaVik
{
	public class HZenIndex
	{
		public ArrayList m_files = new ArrayList();
		public int m_cdno = -1;
		public string m_dn = "";

		public class HZenIndexRec
		{
			public byte[][] jmap;
			public int no = -1;
			public int max = -1;
		}

		public HZenIndex() {
		}

		public void HAddFile(int no,string txt)
		{
			HTable ht=new HTable();

			PpCode pp=new PpCode(txt);
			pp.SetPropaty(
				pp.NAKAGURO | pp.YOUON | pp.OOMOJI | pp.BAIKAKU);
			// pc counts only accepted codes, so positions are indexes in the code stream, not
			// character offsets.
			int pcode=-1;
			int pc=0;
			while(pp.pos != -1){
				pcode=pp.ToPCode();
				if(pcode > -1 && pp.type > -1){
					ht.HTableAddNumObject(pcode,pc);
					pc++;
				}
			}

			HZenIndexRec hzx=new HZenIndexRec();
			hzx.no=no;
			hzx.jmap=new byte[8200][];

			// 8200
			int key;

			// A key with no occurrences keeps a null entry, which WriteCdJMap writes as a single
			// zero byte.
			for(key=0;key<hzx.jmap.Length;key++){
				int y;
				ArrayList ar=ht.GetHsNumObject(key);

				if(ar != null){
					JyunMap jm = new JyunMap();
					for(y=0;y < ar.Count;y++){
						jm.Add((int)ar[y]);
					}
					hzx.jmap[key]=jm.GetJMap();
				}
			}

			m_files.Add(hzx);
		}

		public void WriteCdJMap()
		{
			byte[] z=new byte[1];
			ByteFunc.SetByte((byte)0,z,0);

			StringUtil sj=new StringUtil();
			ByteFunc bf=new ByteFunc();

			int key;
			int ff;

			string fname=m_dn+"\\cd-"+m_cdno.ToString()+".jmp";

			FileStream fs=
				new FileStream(fname,FileMode.Create,FileAccess.ReadWrite);

			byte[] buf=new byte[65600];

			for(key=0;key<8200;key++){
				int adr=0;
				for(ff=0;ff<m_files.Count;ff++){
					HZenIndexRec hzx=(HZenIndexRec)m_files[ff];
					if(hzx.jmap[key] != null){
						JyunMap jm=new JyunMap();
						// The length prefix uses the same JyunMap encoding, and a fresh map starts
						// from 0, so it holds the length itself; for example 300 becomes 253, 47.
						jm.Add(hzx.jmap[key].Length);
						byte[] tt=jm.GetJMap();
						fs.Write(tt,0,tt.Length);
						fs.Write(hzx.jmap[key],0,hzx.jmap[key].Length);
						adr+=tt.Length+hzx.jmap[key].Length;
					}else{
						fs.Write(z,0,1);		// 0
						adr+=1;
					}
				}
				// Each key takes 8 bytes in buf: its total byte count in the .jmp file, then a
				// zero.
				ByteFunc.SetInt(adr,buf,key*8);
				ByteFunc.SetInt(0,buf,key*8+4);
			}
			fs.Close();

			sj.AddFileString(
				m_dn+"\\idcount.dat",
					m_cdno.ToString()+"\t"+m_files.Count.ToString()+"\r\n");

			fname=m_dn+"\\cd-"+m_cdno.ToString()+".jpl";
			fs=new FileStream(fname,FileMode.Create,FileAccess.ReadWrite);

			fs.Write(buf,0,buf.Length);

			fs.Close();
		}
	} // HZenIndex
}
