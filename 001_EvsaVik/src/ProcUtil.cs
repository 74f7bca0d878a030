/*
 * Starts external programs and controls Windows services. ExeProcess takes either a whole command
 * line, which CmdSplit breaks up, or a file, arguments and an optional working folder. Bit flags
 * in mode decide whether standard output and error are captured into m_stdout and whether the call
 * waits for exit. ExeCommand runs a string through the ComSpec shell and returns its output, and
 * the other methods find processes or services by name.
 */
using System;
using System.IO;
using System.Xml.Xsl;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;

namespace EvsaVik
{
	public class ProcUtil
	{
    /// <summary>
    /// Bit flags combined in mode: PWAIT waits for exit, PSOUT captures output with no window, and
    /// CSOUT captures output. Mode 5 therefore captures hidden output and then waits.
    /// </summary>
    public int PWAIT = 1;
    public int PTHRO = 2;
    public int PSOUT = 4;
    public int CSOUT = 8;
		/// <summary>
		/// Reset at the start of each ExeProcess call, so read it before making the next call on
		/// the same instance.
		/// </summary>
		public string m_stdout ="";
		public ProcUtil()
		{
		}
		/// <summary>
		/// Splits on unquoted spaces. Double quotes keep the spaces inside them and are themselves
		/// dropped. The first token becomes FileName and the rest are rejoined with single spaces
		/// as Arguments. For example, "C:\Program Files\a.exe" -x "b c" gives FileName C:\Program
		/// Files\a.exe and Arguments -x b c. A line with no token returns null.
		/// </summary>
		public ProcessStartInfo CmdSplit(string cmdline)
		{
			ProcessStartInfo psi=null; 
            char[] cs = cmdline.ToCharArray();
			string st="";
			int blocked=0;
            for(int i=0;i<cs.Length ;i++)
            {
				if(blocked==0)
				{
					if(cs[i] == ' ')
					{
						if(st != "")
						{
							if(psi==null)
							{
								psi = new ProcessStartInfo();
								psi.FileName=st;
							}
							else
							{
								if(psi.Arguments != "")
								{
									psi.Arguments += " ";
								}
								psi.Arguments += st;
							}
							st ="";
						}
					}
					else
					{
						if(cs[i] == '"')
						{
							blocked = 1;
						}
						else
						{
							st += cs[i];
						}
					}
				}
				else
				{
					if(cs[i] == '"')
					{
						blocked = 0;
					}
					else
					{
						st += cs[i];
					}
				}
            }
			if(st != "")
			{
				if(psi==null){
					psi = new ProcessStartInfo();
					psi.FileName=st;
				}else{
					if(psi.Arguments != ""){
						psi.Arguments += " ";
					}
					psi.Arguments += st;
				}
			}
			return psi;
		}
        public int ExeProcess(string cmdline,int mode){
			m_stdout = "";
			int ret=0;
			try
			{
				// A blank line gives null here; the failure that follows is caught and -1 is
				// returned.
				ProcessStartInfo psi=CmdSplit(cmdline);
				if((mode & this.PSOUT) == this.PSOUT)
				{
					psi.CreateNoWindow=true;
					psi.UseShellExecute = false;
					psi.RedirectStandardOutput=true;
					psi.RedirectStandardError=true;
				}
				if((mode & this.CSOUT) == this.CSOUT)
				{
					psi.UseShellExecute = false;
					psi.RedirectStandardOutput=true;
					psi.RedirectStandardError=true;
				}
				Process p= Process.Start(psi);
				if((mode & this.PSOUT) == this.PSOUT || (mode & this.CSOUT) == this.CSOUT)
				{
					string sterr = "";
					// Standard error is drained on a second thread while standard output is read
					// here, so a full pipe on either stream cannot stall the child. Join makes
					// sure sterr is complete before it is appended.
					Thread et = new Thread(delegate() { sterr = p.StandardError.ReadToEnd(); });
					et.Start();
					m_stdout = p.StandardOutput.ReadToEnd();
					et.Join();
					if(sterr != "")
					{
						m_stdout = m_stdout+"------------\r\n"+sterr;
					}
				}
				if((mode & this.PWAIT) == this.PWAIT)
				{
					p.WaitForExit();
				}
			}
			catch
			{
				// Any failure yields -1; 0 only means that the process was started.
				ret=-1;
			}
			return ret;
		}
		public int ExeProcess(string cmd, string param,int mode)
		{
			int ret=this.ExeProcess(cmd,param,"",mode);
			return ret;
		}
		public int ExeProcess(string cmd, string param,string work,int mode)
		{
			m_stdout="";
			int ret=0;
			try
			{
				ProcessStartInfo psi=new ProcessStartInfo();
				psi.FileName=cmd;
				psi.Arguments=param;
				if(work != "")
				{
					psi.WorkingDirectory=work;
				}
				if((mode & this.PSOUT) == this.PSOUT)
				{
					psi.CreateNoWindow=true;
					psi.UseShellExecute = false;
					psi.RedirectStandardOutput=true;
					psi.RedirectStandardError=true;
				}
				if((mode & this.CSOUT) == this.CSOUT)
				{
					psi.UseShellExecute = false;
					psi.RedirectStandardOutput=true;
					psi.RedirectStandardError=true;
				}
				Process p= Process.Start(psi);
				if((mode & this.PSOUT) == this.PSOUT || (mode & this.CSOUT) == this.CSOUT)
				{
					string sterr = "";
					Thread et = new Thread(delegate() { sterr = p.StandardError.ReadToEnd(); });
					et.Start();
					m_stdout = p.StandardOutput.ReadToEnd();
					et.Join();
					if(sterr != "")
					{
						m_stdout = m_stdout+"------------\r\n"+sterr;
					}
				}
				if((mode & this.PWAIT) == this.PWAIT)
				{
					p.WaitForExit();
				}
			}
			catch
			{
				ret=-1;
			}
			return ret;
		}
		public string ExeCommand(string cmd)
		{
			string ret=this.ExeCommand(cmd,PWAIT);
			return ret;
		}
		/// <summary>
		/// Only standard output is redirected. It is read, and the process awaited, only when mode
		/// has PWAIT; otherwise the result is empty.
		/// </summary>
		public string ExeCommand(string cmd,int mode)
		{
			ProcessStartInfo psi=new ProcessStartInfo();
			psi.FileName= Environment.GetEnvironmentVariable("ComSpec");
			psi.RedirectStandardInput=false;
			psi.RedirectStandardOutput=true;
			psi.UseShellExecute = false;
			psi.CreateNoWindow=true;
			psi.Arguments="/c "+cmd;
			Process p= Process.Start(psi);
			string so="";
			if((mode & this.PWAIT) == this.PWAIT)
			{
				so=p.StandardOutput.ReadToEnd();
				p.WaitForExit();
			}
			return so;
		}
		/// <summary>
		/// Asks each process with this name to close its main window; none is killed or awaited.
		/// </summary>
		public void StopProcess(string pname)
		{
			Process [] ps=Process.GetProcessesByName(pname);
			if(ps != null){
				for(int i=0;i<ps.Length;i++)
				{
					ps[i].CloseMainWindow();
				}
			}
		}
		/// <summary>
		/// Starts the service only from Stopped, then waits with no timeout for Running. Any
		/// exception, such as an unknown name, gives false.
		/// </summary>
		public bool StartService(string sname)
		{
			bool ret=true;
			try{
				ServiceController sc=new ServiceController(sname);
				if(sc.Status == ServiceControllerStatus.Stopped){
					sc.Start();
				}
				sc.WaitForStatus(ServiceControllerStatus.Running);
			}catch{
				ret =false;
			}
			return ret;
		}
		public bool StopService(string sname)
		{
			bool ret=true;
			try{
				ServiceController sc=new ServiceController(sname);
				if(sc.Status == ServiceControllerStatus.Running || sc.Status == ServiceControllerStatus.Paused){
					sc.Stop();
				}
				sc.WaitForStatus(ServiceControllerStatus.Stopped);
			}catch{
				ret =false;
			}
			return ret;
		}
		/// <summary>
		/// Exact, case-sensitive match on ServiceName, not on the display name.
		/// </summary>
		public bool IsService(string sname)
		{
			ServiceController [] scar=ServiceController.GetServices();

			if(scar != null)
			{
				for(int i=0;i<scar.Length;i++)
				{
					if(scar[i].ServiceName==sname)
					{
						return true;
					}
				}
			}
			return false;
		}
		public ServiceController GetService(string sname)
		{
			ServiceController [] scar=ServiceController.GetServices();
			if(scar != null)
			{
				for(int i=0;i<scar.Length;i++)
				{
					if(scar[i].ServiceName==sname)
					{
						return scar[i];
					}
				}
			}
			return null;
		}
		/// <summary>
		/// Returns the folder that holds the executable of the first matching process, or empty
		/// when none is running.
		/// </summary>
		public string GetExeFullPath(string pname)
		{
			Process [] ps=Process.GetProcessesByName(pname);
			if(ps != null && ps.Length>0)
			{
				FileInfo fi=new FileInfo(ps[0].MainModule.FileName); 
				return fi.DirectoryName;
			}
			return "";
		}
	}
}
