/*
 * Recursive file-system helpers: copy, delete or size a directory tree, delete files by extension,
 * and report free space of the drive named by a path's first character.
 */
using System.IO;

namespace EvsaVik
{
	public class DirUtil
	{
		public DirUtil()
		{
		}
		/// <summary>
		/// Creates the target tree as needed and joins paths with a backslash; File.Copy without
		/// overwrite throws if a target file already exists.
		/// </summary>
		public void DirectoryCopy(string sdir,string odir)
		{
			if(!Directory.Exists(odir)) Directory.CreateDirectory(odir);
			string[] files= Directory.GetFiles(sdir);
			for(int i=0;i<files.Length;i++){
				FileInfo fi= new FileInfo(files[i]);
				File.Copy(files[i],odir+"\\"+fi.Name);
			}
			string[] dirs=Directory.GetDirectories(sdir);
			for(int i=0;i<dirs.Length;i++){
				DirectoryInfo di= new DirectoryInfo(dirs[i]);
				DirectoryCopy(dirs[i],odir+"\\"+di.Name);
			}
		}
		public void DirectoryDelete( string ddir )
		{
			// Paths of two characters or fewer are ignored. Files are removed and subdirectories
			// emptied first, so the non-recursive Directory.Delete meets an empty directory.
			if(ddir.Length>2 && Directory.Exists(ddir)){
				foreach(string f in Directory.GetFiles(ddir)){
					File.Delete(f);
				}
				string[] dirs=Directory.GetDirectories(ddir);
				for(int i=0;i<dirs.Length;i++){
					DirectoryDelete(dirs[i]);
				}
				Directory.Delete(ddir);
			}
		}
		public void DeleteFile(string dn,string ext)
		{
            // Any failure, such as a missing directory, is silently ignored.
            try{
                foreach(string f in Directory.GetFiles(dn,"*."+ext)){
                    File.Delete(f);
                }
            }catch{}
		}

        public long GetDriveFree(string dn)
		{
			if(dn != ""){
				DriveInfo di= new DriveInfo(dn.Substring(0,1));
				return di.TotalFreeSpace;
			}
			return -1;
		}
		/// <summary>
		/// flg chooses the unit: 0 bytes, 1 KB, 2 MB, 3 GB, or 10 for percent of the drive used.
		/// Any other value returns "".
		/// </summary>
		public string GetDriveFree( string dn ,int flg)
		{
			string ret="";
			if(dn != ""){
				DriveInfo di= new DriveInfo(dn.Substring(0,1));
				if(flg==0){
					ret=di.TotalFreeSpace.ToString();
				}else if(flg==1){
					double q=(double)di.TotalFreeSpace/1024;
					ret=q.ToString("0.00");
				}else if(flg==2){
					double q=(double)di.TotalFreeSpace/(1024*1024);
					ret=q.ToString("0.00");
				}else if(flg==3){
					double q=(double)di.TotalFreeSpace/(1024*1024*1024);
					ret=q.ToString("0.00");
				}else if(flg==10){
					// a is one percent of total size, and the long division yields whole percents.
					// Total 1000 with 250 free gives 750/10 = "75.00".
					long a=(long)di.TotalSize / 100;
					double q=(di.TotalSize-di.TotalFreeSpace)/a;
					ret=q.ToString("0.00");
				}
			}
			return ret;
		}
        /// <summary>
        /// Sums file lengths through all subdirectories; a missing directory counts as 0.
        /// </summary>
        public long GetDirectorySize(string dn)
		{
			long ret=0;
			if(Directory.Exists(dn)){
				DirectoryInfo di= new DirectoryInfo(dn);
				FileInfo[] fis=di.GetFiles();
				for(int i=0;i<fis.Length;i++){
					ret+=fis[i].Length;
				}
				string[] dirs=Directory.GetDirectories(dn);
				for(int i=0;i<dirs.Length;i++){
					ret+=GetDirectorySize(dirs[i]);
				}
			}
			return ret;
		}

	}
}
