using System;
using System.Collections;

namespace EvsaVik
{
	public partial class PCdrom
	{
		/// <summary>
		/// Fills ret[i] with the value of paths[i][0] ("table.key", as GetPathInfo gives it) for
		/// one document: for table "keys" the values of that search key, one per tab; otherwise
		/// the document field of that name (bk, pn, wpn, pd, an, ad, title, file, ks, dvdno; si,
		/// ipc and pa, the names, one per tab; dockey, "ks@file" on a disc).
		/// </summary>
		public void SetDatasByMainInfo(string[] ret,MainInfo mi,string[][] paths)
		{
			for (int i = 0; i < paths.Length; i++)
			{
				string[] tk = paths[i][0].Split('.');
				string key = tk[tk.Length - 1];
				if (tk.Length > 1 && tk[0] == "keys")
				{
					MainKeyInfo mki = mi.GetMainKeyInfo(key);
					ret[i] = mki == null ? "" : String.Join("\t",(string[])mki.datar.ToArray(typeof(string)));
					continue;
				}
				ArrayList pas = new ArrayList();
				foreach (CdPaInfo pa in mi.pa)
				{
					pas.Add(pa.name);
				}
				switch (key)
				{
					case "bk": ret[i] = mi.bk; break;
					case "pn": ret[i] = mi.pn; break;
					case "wpn": ret[i] = mi.wpn; break;
					case "pd": ret[i] = mi.pd; break;
					case "an": ret[i] = mi.an; break;
					case "ad": ret[i] = mi.ad; break;
					case "title": ret[i] = mi.title; break;
					case "file": ret[i] = mi.file; break;
					case "ks": ret[i] = mi.ks; break;
					case "dvdno": ret[i] = mi.dvdno.ToString(); break;
					case "si": ret[i] = String.Join("\t",(string[])mi.si.ToArray(typeof(string))); break;
					case "ipc": ret[i] = String.Join("\t",(string[])mi.ipc.ToArray(typeof(string))); break;
					case "pa": ret[i] = String.Join("\t",(string[])pas.ToArray(typeof(string))); break;
					case "dockey": ret[i] = mi.dockey != "" ? mi.dockey : mi.ks + "@" + mi.file; break;
					default: ret[i] = ""; break;
				}
			}
		}
	}
}
