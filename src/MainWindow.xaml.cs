/*
 * Installs, updates and uninstalls a Silverlight out-of-browser application from one of several
 * hosts, driven by button clicks. Refresh chooses which buttons show by checking for the
 * Silverlight launcher and for a matching folder under the per-user OutOfBrowser directory.
 * Install and Update run on a BackgroundWorker. Each downloads the package to syvorio.xap in the
 * working directory, then either runs the launcher to install it or copies it over the installed
 * application.xap. It then deletes the download and reports in a message box. SilverlightInstalled
 * stores the launcher path in a field that InstallXap later reads, so it must run first.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Windows;
using System.Net;
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Collections.Generic;
using System.ComponentModel;

namespace Setup
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Full path of sllauncher.exe, written by SilverlightInstalled and read by InstallXap; it
        /// stays empty until the first check runs.
        /// </summary>
        private string slLauncherPath = "";

        public MainWindow()
        {
            InitializeComponent();
            // Enables TLS 1.0, 1.1 and 1.2 for every later WebClient download in the process, so
            // the HTTPS package and installer downloads can negotiate TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            Refresh();
        }

        private void Refresh()
        {
            // Starts from the not-installed layout with only the main install button visible; the
            // two BC buttons stay collapsed whatever the checks below find.
            btnBC.Visibility = Visibility.Collapsed;
            btnBCUpdate.Visibility = Visibility.Collapsed;
            btnUninstall.Visibility = Visibility.Collapsed;
            this.btnSR.Visibility = Visibility.Visible;
            this.btnSRUpdate.Visibility = Visibility.Collapsed;
            
            // Both checks must pass, and the first one short-circuits the second. The launcher
            // must exist, and some OutOfBrowser folder name must contain the host, ignoring case.
            // Only then is the install button swapped for update and uninstall.
            if (this.SilverlightInstalled() && this.XapInstalled("groupe.syvorio.example")) 
            {
                this.btnSR.Visibility = Visibility.Collapsed;
                this.btnSRUpdate.Visibility = Visibility.Visible;
                btnUninstall.Visibility = Visibility.Visible;                
            }
        }

        private bool SilverlightInstalled()
        {
            // Tries the 32-bit Program Files path first, then the native one. If neither exists,
            // the field keeps the second path and false is returned.
            slLauncherPath = @"C:\Program Files (x86)\Microsoft Silverlight\sllauncher.exe";
            if 
                (! File.Exists(slLauncherPath))
                    slLauncherPath = @"C:\Program Files\Microsoft Silverlight\sllauncher.exe";

            return File.Exists(slLauncherPath);
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
 
        }

        private void InstallSilverlight()
        {
            try
            {
                string slFile = "Silverlight.exe";
                // Picks the installer build to match OS bitness; for example, a 64-bit Windows
                // downloads Silverlight_x64.exe into the user's temp folder.
                if (Environment.Is64BitOperatingSystem)
                    slFile  = "Silverlight_x64.exe";

                string slPath = Path.Combine(Path.GetTempPath(), slFile);
                using (WebClient client = new WebClient())
                    client.DownloadFile("https://media.syvorio.example/install/bc/" + slFile , slPath);
                
                Process p = new Process();
                p.StartInfo.FileName = slPath;
                p.StartInfo.Arguments = "/q";
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                // From major version 6 on, the installer is started elevated through the runas
                // verb. That verb needs shell execute, and shell execute cannot redirect output,
                // so redirection is switched back off here.
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    p.StartInfo.Verb = "runas";
                    p.StartInfo.UseShellExecute = true;
                    p.StartInfo.RedirectStandardOutput = false;
                }


                StringBuilder netOutput = null;
                // The handler captures netOutput by reference, so the assignment below, made
                // before Start, is what it appends to.
                p.OutputDataReceived += new DataReceivedEventHandler((sendingProcess, outLine) =>
                {
                    if (!String.IsNullOrEmpty(outLine.Data))
                    {
                        // Add the text to the collected output.
                        netOutput.Append(Environment.NewLine + "  " + outLine.Data);
                    }
                });

                // Start the process and begin the asynchronous reading of the output stream when it is redirected.
                netOutput = new StringBuilder();
                p.StartInfo.RedirectStandardError = false;
                p.Start();
                // Output is read only when it was redirected, which means systems below major
                // version 6; BeginOutputReadLine throws if output was not redirected.
                if (p.StartInfo.RedirectStandardOutput)
                    p.BeginOutputReadLine();
                // Blocks until the installer exits, so the downloaded file can be deleted and the
                // caller can check for the launcher again.
                p.WaitForExit();
                p.Close();
                File.Delete(slPath);
            }
            catch (Exception ex)
            {
                // Any download, start or delete failure is shown and swallowed; callers learn the
                // outcome only by checking for the launcher again.
                MessageBox.Show(ex.Message);
            }
        }

        private void Update(string xap)
        {
            // Shows progress and disables the install buttons until the completion handler
            // re-enables them.
            sbProgress.Visibility = Visibility.Visible;
            btnBC.IsEnabled = false;
            btnSDG.IsEnabled = false;
            btnSR.IsEnabled = false;
            btnA.IsEnabled = false;

            // Captured by both lambdas: it is set on the worker thread and read in the completion
            // handler, which runs on the UI thread once DoWork has ended.
            bool ok = false;
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += new DoWorkEventHandler((o, ev) =>
            {
                // The package is saved as syvorio.xap relative to the current working directory.
                using (WebClient client = new WebClient())
                    client.DownloadFile(xap, "syvorio.xap");

                ok = UpdateXap(xap);
                File.Delete("syvorio.xap");
            });

            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler((s, ea) =>
            {
                sbProgress.Visibility = Visibility.Hidden;
                btnBC.IsEnabled = true;
                btnSDG.IsEnabled = true;
                btnSR.IsEnabled = true;
                btnA.IsEnabled = true;
                
                // An exception thrown inside DoWork skips the assignment to ok and arrives here as
                // ea.Error.
                if (ok)
                {
                    MessageBox.Show("Mise à jour effectuée avec succès.");
                }
                else if (ea.Error != null)
                {
                    MessageBox.Show(ea.Error.Message);
                }

            });
            worker.RunWorkerAsync();
        }

        private void Install(string xap)
        {
            sbProgress.Visibility = Visibility.Visible;
            btnBC.IsEnabled = false;
            btnSDG.IsEnabled = false;
            btnSR.IsEnabled = false;
            btnA.IsEnabled = false;

            bool ok = false;
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += new DoWorkEventHandler((o, ev) =>
            {
                // Installs Silverlight only when the launcher is missing, then checks again
                // because InstallSilverlight swallows its own errors. The second check also
                // refreshes slLauncherPath for InstallXap.
                if (!SilverlightInstalled())
                    InstallSilverlight();

                if (!SilverlightInstalled())
                {
                    ok = false;
                    return;
                }

                using (WebClient client = new WebClient())
                    client.DownloadFile(xap, "syvorio.xap");

                ok = InstallXap(xap);

                File.Delete("syvorio.xap");
            });

            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler((s, ea) =>
            {
                sbProgress.Visibility = Visibility.Hidden;
                btnBC.IsEnabled = true;
                btnSDG.IsEnabled = true;
                btnSR.IsEnabled = true;
                btnA.IsEnabled = true;

                // ok is false both when Silverlight is still missing and when InstallXap reports
                // failure; either case shows the same error text.
                if (ok)
                {
                    MessageBox.Show("Installation complétée.\nUne icône a été ajoutée sur votre bureau.");
                }
                else
                {
                    MessageBox.Show("Une erreur est survenue lors de l'installation.");
                }
            });
            worker.RunWorkerAsync();
        }

        public bool InstallXap(string xap)
        {
            bool ok = false;
            Process p = new Process();
            p.StartInfo.FileName = slLauncherPath;
            // Tells the launcher to install Syvorio.xap from the working directory, with the host
            // URL as origin, desktop and start-menu shortcuts, and overwrite of an existing
            // install.
            p.StartInfo.Arguments = "/install:\"Syvorio.xap\" /origin:\"" + xap + "\" /shortcut:desktop+startmenu /overwrite ";

            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            if (Environment.OSVersion.Version.Major >= 6)
            {
                p.StartInfo.Verb = "runas";
            }

            StringBuilder netOutput = null;
            p.OutputDataReceived += new DataReceivedEventHandler((sendingProcess, outLine) =>
            {
                if (!String.IsNullOrEmpty(outLine.Data))
                {
                    // Add the text to the collected output.
                    netOutput.Append(Environment.NewLine + "  " + outLine.Data);
                }
            });

            // Start the process and begin the asynchronous reading of the output stream.
            netOutput = new StringBuilder();
            p.StartInfo.RedirectStandardError = false;

            p.Start();
            p.BeginOutputReadLine();
            p.WaitForExit();

            // Every non-empty line the launcher printed is shown together in one message box.
            if (netOutput.Length > 0)
            {
                ok = true;
                MessageBox.Show(netOutput.ToString());
            }
            p.Close();
            return !ok;
        }

        public bool UpdateXap(string xap)
        {
            // Per-user out-of-browser store; an installed application is recognised only by a
            // subfolder name that contains its host.
            string oobFolder = Environment.ExpandEnvironmentVariables("%LOCALAPPDATA%\\Microsoft\\Silverlight\\OutOfBrowser");
            string oobSubFolder = "";

            // Maps the URL to the host to search for. The tests run in order and a later match
            // would override an earlier one; a URL containing none of the hosts returns false
            // immediately.
            if (xap.Contains("bc.syvorio.example"))
                oobSubFolder = "bc.syvorio.example";
            if (xap.Contains("cpe.syvorio.example"))
                oobSubFolder = "cpe.syvorio.example";
            if (xap.Contains("groupe.syvorio.example"))
                oobSubFolder = "groupe.syvorio.example";

            if (string.IsNullOrEmpty(oobSubFolder))
                return false;

            if (! Directory.Exists(oobFolder))
                return false;

            List<string> folders = Directory.EnumerateDirectories(oobFolder).ToList();
            if (folders.Count == 0)
                return false;

            try
            {

                // The copy source is syvorio.xap in the folder that holds this executable.
                string currentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string xapAg = Path.Combine(currentDirectory, "syvorio.xap");

                foreach (string s in folders)
                {                    
                    // Matching is a case-insensitive substring test. Every matching folder gets
                    // its application.xap overwritten, and true is returned after the loop even if
                    // no folder matched.
                    if (s.ToUpper().Contains(oobSubFolder.ToUpper()) ) 
                    {                        
                        File.Copy(xapAg, s + "\\application.xap" , true );  
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                // Copy failures, such as a missing source file or a locked target, are shown and
                // reported as false.
                MessageBox.Show(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Uses the same host mapping and folder scan as UpdateXap but returns true at the first
        /// folder whose name contains the host, ignoring case. Refresh passes only a host name,
        /// which still satisfies its own Contains test.
        /// </summary>
        public bool XapInstalled(string xap)
        {
            string oobFolder = Environment.ExpandEnvironmentVariables("%LOCALAPPDATA%\\Microsoft\\Silverlight\\OutOfBrowser");
            string oobSubFolder = "";

            if (xap.Contains("bc.syvorio.example"))
                oobSubFolder = "bc.syvorio.example";
            if (xap.Contains("cpe.syvorio.example"))
                oobSubFolder = "cpe.syvorio.example";
            if (xap.Contains("groupe.syvorio.example"))
                oobSubFolder = "groupe.syvorio.example";

            if (string.IsNullOrEmpty(oobSubFolder))
                return false;

            if ( ! Directory.Exists(oobFolder))
                return false;

            List<string> folders = Directory.EnumerateDirectories(oobFolder).ToList();
            if (folders.Count == 0)
                return false;
             
            try
            {
                foreach (string s in folders)
                {
                    if (s.ToUpper().Contains(oobSubFolder.ToUpper()))
                    {                                          
                        return true;
                    }
                }                
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Each install button passes its host's package URL; the same host text later selects the
        /// OutOfBrowser folder in UpdateXap and XapInstalled.
        /// </summary>
        private void btnBC_Click(object sender, RoutedEventArgs e)
        {
            Install("Https://bc.syvorio.example/clientbin/syvorio.xap");
        }

        private void btnSR_Click(object sender, RoutedEventArgs e)
        {
            Install("Https://groupe.syvorio.example/clientbin/syvorio.xap");
        }

        private void btnSDG_Click(object sender, RoutedEventArgs e)
        {
            Install("Https://cpe.syvorio.example/clientbin/syvorio.xap");
        }

        private void btnUninstall_Click(object sender, RoutedEventArgs e)
        {
            // Opens the uninstall dialog modally. Its Closed handler re-runs Refresh, so the
            // buttons reflect what was removed.
            Uninstall wd = new Uninstall();
            wd.ShowInTaskbar = false;
            wd.Closed += w_Closed;
            wd.ShowDialog();

        }

        void w_Closed(object sender, EventArgs e)
        {
            Refresh();
        }

        /// <summary>
        /// Update buttons pass the same URLs as the matching install buttons, so UpdateXap resolves
        /// the same host folder.
        /// </summary>
        private void btnBCUpdate_Click(object sender, RoutedEventArgs e)
        {
            Update("Https://bc.syvorio.example/clientbin/syvorio.xap");
        }

        private void btnSRUpdate_Click(object sender, RoutedEventArgs e)
        {
            Update("Https://groupe.syvorio.example/clientbin/syvorio.xap");
        }
    }
}
