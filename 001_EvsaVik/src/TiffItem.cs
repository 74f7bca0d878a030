using System;
using System.Collections;
using System.IO;
using BitMiracle.LibTiff.Classic;

namespace EvsaVik
{
	/// <summary>
	/// One image of a document's image file: image number m_no is the m_no-th page (directory)
	/// of the TIFF, from 1. GetValue takes a TIFF tag number: Pw (256) the width in pixels, Ph
	/// (257) the height, Compression (259: 4 CCITT G4, 6 JPEG); an absent tag gives -1.
	/// </summary>
	public class TiffItem
	{
		public static int Pw = 256;
		public static int Ph = 257;
		public static int Compression = 259;
		public int m_no = -1;
		public Hashtable m_vals = new Hashtable();

		/// <summary>
		/// Null when the TIFF has no image m_no.
		/// </summary>
		public static TiffItem Read(byte[] img,int no)
		{
			TiffItem ti = null;
			Tiff tif = Tiff.ClientOpen("img","r",new MemoryStream(img,false),new TiffStream());
			if (tif != null)
			{
				if (no > 0 && no <= tif.NumberOfDirectories() && tif.SetDirectory((short)(no - 1)))
				{
					ti = new TiffItem();
					ti.m_no = no;
					foreach (int tag in new int[] {Pw,Ph,Compression})
					{
						FieldValue[] fv = tif.GetField((TiffTag)tag);
						if (fv != null)
						{
							ti.m_vals[tag] = fv[0].ToInt();
						}
					}
				}
				tif.Close();
			}
			return ti;
		}
		public int GetValue(int tag)
		{
			if (m_vals[tag] == null)
			{
				return -1;
			}
			return (int)m_vals[tag];
		}
		/// <summary>
		/// The stored (still compressed) data of the image: its strips one after another, which
		/// for compression 6 is a whole JPEG file.
		/// </summary>
		public byte[] GetRawData(byte[] img)
		{
			Tiff tif = Tiff.ClientOpen("img","r",new MemoryStream(img,false),new TiffStream());
			tif.SetDirectory((short)(m_no - 1));
			MemoryStream ms = new MemoryStream();
			for (int i = 0; i < tif.NumberOfStrips(); i++)
			{
				byte[] buf = new byte[tif.RawStripSize(i)];
				int len = tif.ReadRawStrip(i,buf,0,buf.Length);
				ms.Write(buf,0,len);
			}
			tif.Close();
			return ms.ToArray();
		}
	}
}
