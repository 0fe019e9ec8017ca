/*
 * Work item that installs the add-in from the x86 and x64 MSI packages in the install folder, once
 * per package content. DoWork queues the whole check on the UI dispatcher and stops early if
 * SkipOutlookAddinInstall says so. It then runs the x86 step, and the x64 step only when the x86
 * step returns true on a 64-bit OS. Each package is keyed by the hex hash of its file. A per-user
 * boolean setting under that key records a finished install, so a changed MSI is offered again and
 * an unchanged one is skipped.
 */
using System;
using System.Windows;
using System.Diagnostics;
using System.IO;

using PelleNex;

namespace ClientShell
{
    using System;
    using System.IO;

    public class AsyncOutlookPluginInstaller : AsyncWorkItem
    {
        public AsyncOutlookPluginInstaller()
        {
        }

        /// <summary>
        /// True only when the SkipOutlookAddinIfInstalled setting is on and the add-in DLL already
        /// exists in the "Tallanor" folder. Any exception gives false, so the install still goes
        /// ahead.
        /// </summary>
        public bool SkipOutlookAddinInstall()
        {
            try
            {
                bool skipOutlookAddinIfInstalled = CSSettings.GetBooleanValue(
                    "SkipOutlookAddinIfInstalled", false, CSSettings.TagOutlookPlugin);

                if (skipOutlookAddinIfInstalled)
                {
                    string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                    // With a base of C:\A\B\App\, GetParent gives C:\A\B\App, because the trailing
                    // separator counts as one level. Its Parent is then C:\A\B, which is the
                    // folder checked for the marker name.
                    DirectoryInfo directoryInfo0 = Directory.GetParent(baseDir);

                    DirectoryInfo directoryInfo1 = directoryInfo0?.Parent;

                    string tallanorFolder = "";

                    if (directoryInfo1.Name.Contains("Tallanor"))
                    {
                        tallanorFolder = directoryInfo1.FullName;
                    }
                    else
                    {
                        tallanorFolder = System.IO.Path.Combine(directoryInfo1.FullName, "Tallanor");
                    }

                    if (Directory.Exists(tallanorFolder))
                    {
                        string outlookAddinPath = System.IO.Path.Combine(
                            tallanorFolder,
                            "Cloud Windows Client Outlook Addin\\EmailToCloudStorage.dll");

                        GTrace.TraceE("[SkipOutlookAddinInstall]outlookAddinPath: " + outlookAddinPath);

                        if (File.Exists(outlookAddinPath))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[SkipOutlookAddinInstall]ex: "+ ex.ToString());
            }

            return false;
        }

        public void DoWork()
        {
            try
            {
                // The catch below covers only the BeginInvoke call; the queued lambda runs later
                // on the UI thread.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                new System.Action(() =>
                {
                    if (SkipOutlookAddinInstall())
                        return;

                    // x86 first
                    if (!CheckAndInstallOutlookPlugin86())
                        return;
                    
                    // Reached only when the x86 step returned true, meaning its hash was already
                    // recorded or it installed now. A missing MSI, a declined prompt or an install
                    // exception ends the work here.
                    if( WinOS.Is64BitOperatingSystem() )
                        CheckAndInstallOutlookPlugin64();
                }));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to install outlook plugin-1:" + ex.ToString());
            }
        }

        private bool CheckAndInstallOutlookPlugin86()
        {
            // Where to find the installer
            string msiName = CYNOTIASystemInfo.InstallPath + @"\EmailToCloudStorageSetup_x86.msi";

            // A null hash means the MSI could not be read, so there is nothing to install.
            string fileChecksum = GetFileCheckSum(msiName);
            if(string.IsNullOrEmpty(fileChecksum) )
                return false;

            // The hash itself is the setting key, so each distinct package build installs once per
            // user.
            if( CSSettings.GetUserBooleanValue(fileChecksum, false, CSSettings.TagOutlookPlugin) )
                return true;

            // Any result but 1 counts as refusal and returns false, which also skips the x64
            // package.
            if( 1 != CYNOTIAMsgBox.Show(BrandingMgrWin.GetUIString("New Outlook Plugin", 235),
                        BrandingMgrWin.GetUIString("New outlook plugin is available, do you want to install now?", 234),
                        CYNOTIAMsgBoxButton.Yes, "outlook_"+fileChecksum) )
                return false;

            GTrace.TraceI("[outlook][86]" + msiName);
            try
            {
                InstallOutlookPlugin(msiName);
                // The flag is set only after InstallOutlookPlugin returns without throwing, so a
                // failed install is tried again on a later run.
                CSSettings.SetUserBooleanValue(fileChecksum, true, CSSettings.TagOutlookPlugin);
                return true;
            }
            catch (Exception e)
            {
                GTrace.TraceE("[outlook][86]" + msiName + "," + e.ToString());
            }

            return false;
        }

        private void CheckAndInstallOutlookPlugin64()
        {
            // Where to find the installer
            string msiName = CYNOTIASystemInfo.InstallPath + @"\EmailToCloudStorageSetup_x64.msi";

            string fileChecksum = GetFileCheckSum(msiName);
            if (string.IsNullOrEmpty(fileChecksum))
                return;

            // Unlike the x86 step, the x64 package installs without asking the user.
            if (CSSettings.GetUserBooleanValue(fileChecksum, false, CSSettings.TagOutlookPlugin))
                return;

            GTrace.TraceI("[outlook][64]" + msiName);

            try
            {
                InstallOutlookPlugin(msiName);
                CSSettings.SetUserBooleanValue(fileChecksum, true, CSSettings.TagOutlookPlugin);
            }
            catch (Exception e)
            {
                GTrace.TraceE("[outlook][64]" + msiName + "," + e.ToString());
            }
            
            return;
        }

        // Install Outlook Plugin without UAC
        private bool InstallOutlookPlugin(string MsiName)
        {
            // The target folder is per user and chosen by the package-name suffix. With ALLUSERS
            // set to empty and /qb, msiexec does a per-user install with basic UI.
            string dest = CYNOTIASystemInfo.GetLocalUserHomePath(MsiName.EndsWith("_x64.msi") ? "Outlook_x64" : "Outlook_x86", true);
            
            string args = string.Format(" /i \"{0}\"  /qb TARGETDIR=\"{1}\" ALLUSERS=\"\"",
                MsiName, dest);

            Process pr = new Process();
            pr.StartInfo.FileName = "msiexec";
            pr.StartInfo.Arguments = args;

            try
            {
                WinOS.StartAndWaitForProcess(pr, true);
            }
            catch (Exception)
            {
                // If the msiexec run throws, the MSI is opened through the shell instead. This
                // path does not wait and still returns true.
                ProcessStartInfo psui = new ProcessStartInfo(MsiName);
                psui.UseShellExecute = true;

                Process.Start(psui);
            }

            return true;
        }

        /// <summary>
        /// Returns the hex form of the NativeMD5 hash of the file, or null on any error such as a
        /// missing file.
        /// </summary>
        private string GetFileCheckSum(string f)
        {
            try
            {
                using (var md5 = new NativeMD5())
                {
                    using( var stream = File.OpenRead(f) )
                    {
                        return ByteArrayToString(md5.ComputeHash(stream));
                    }
                }
            }
            catch( Exception ) { }

            return null;
        }

        public static string ByteArrayToString(byte[] ba)
        {
            // BitConverter gives "0A-FF-3C"; removing the dashes yields "0AFF3C", two uppercase
            // hex digits per byte.
            return BitConverter.ToString(ba).Replace("-", "");
        }
    }
}
