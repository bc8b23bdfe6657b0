/*
 * Runs one instance per session: it waits for the updater process to finish, puts pending ".new"
 * files in place under the startup folder, and then launches the main program. Main only runs the
 * guards, and ReName does the file work and the launch. The Boolean that ReName returns becomes
 * the process exit code.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Threading;


namespace MediaEvravelRename {
    /// <summary>
    /// Finishes an update: replaces the updater and .new images, then starts Evravel.exe with the
    /// first argument.
    /// </summary>
    static class Program {
        [DllImport("gdi32.dll")]
        private static extern int AddFontResource(string lpszFilename);
        /// <summary>
        /// 應用程式的主要進入點。
        /// </summary>
        [STAThread]
        static void Main(string[] aryParameter)
        {
            // With no argument, nothing is renamed or started, and the exit code keeps its default
            // of 0.
            if (aryParameter.Length < 1)
            {
                return;
            }
            Process[] processes = Process.GetProcessesByName("MediaEvravelRename");

            // A same-named process with a different ID in this session means another instance is
            // already working. This one then returns without doing anything. Instances in other
            // sessions are ignored.
            foreach (Process p in processes)
            {
                //在相同 Session ID 且不同ID，則結束
                if ((p.Id != Process.GetCurrentProcess().Id) && (p.SessionId == Process.GetCurrentProcess().SessionId))
                {
                    return;
                }
            }

            // The exit code is 0 when every file step succeeded and 1 when one of them threw.
            Environment.ExitCode = ReName(aryParameter[0]) ? 0 : 1;
        }

        private static bool ReName(string sPara)
        {
            // Any exception skips the remaining file steps and makes the result false, but the main
            // program is still started below.
            bool bResult = true;
            try
            {
                string [] PreUpdate ;
                string sPreUpdate; 
                Process [] Processes = Process.GetProcessesByName("MediaEvravelUpdate");
                foreach (Process p in Processes)
                {
                    // Polls every 100 ms until each running updater has exited, because its
                    // executable is replaced next.
                    while (p.HasExited == false)
                    {
                        Thread.Sleep(100);
                        Application.DoEvents();
                    }
                }
                
                Thread.Sleep(1000);
                string sNewName = Application.StartupPath + @"\MediaEvravelUpdate.exe";
                string sOldName = Application.StartupPath + @"\MediaEvravelUpdate.new";
                // The ".new" file is the source and the ".exe" is the target. The old target is
                // deleted first because File.Move throws if the destination exists. Attributes are
                // reset to Normal so that read-only files can be deleted or moved.
                if (File.Exists(sOldName) == true)
                {
                    if (File.Exists(sNewName) == true)
                    {
                        File.SetAttributes(sNewName, FileAttributes.Normal);
                        File.Delete(sNewName);
                        Application.DoEvents();
                    }
                    File.SetAttributes(sOldName, FileAttributes.Normal);
                    File.Move(sOldName, sNewName);
                    Application.DoEvents();
                }
                string rootDir = Application.StartupPath + @"\Images";
                if (Directory.Exists(rootDir) == true)
                {
                    PreUpdate = Directory.GetFiles(rootDir);
                    foreach (string pre in PreUpdate)
                    {
                        // The whole path is lowercased before ".png" is added, so
                        // "C:\App\Images\Logo.NEW" becomes "c:\app\images\logo.png". Windows paths
                        // ignore case, so this is the same folder.
                        if (pre.Substring(pre.Length - 4, 4).ToLowerInvariant() == ".new")
                        {
                            sPreUpdate = pre.Substring(0, pre.Length - 4).ToLowerInvariant() + ".png";
                            if (File.Exists(sPreUpdate) == true)
                            {
                                File.SetAttributes(sPreUpdate, FileAttributes.Normal);
                                File.Delete(sPreUpdate);
                                Application.DoEvents();
                            }
                            // The ".new" file is moved only if it still exists when its turn
                            // comes.
                            if (File.Exists(pre) == true)
                            {
                                File.SetAttributes(pre, FileAttributes.Normal);
                                File.Move(pre, sPreUpdate);
                                Application.DoEvents();
                            }
                        }
                    }
                }
                
            }
            catch (Exception)
            {
                bResult = false;
            }

            // If the executable is absent, nothing starts and the result is unchanged.
            if (File.Exists(Application.StartupPath + @"\Evravel.exe") == true) {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = Application.StartupPath + @"\Evravel.exe";
                startInfo.Arguments = sPara;
                Process.Start(startInfo);
            }
            return (bResult);
        }
    }
}
