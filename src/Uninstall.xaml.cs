/*
 * Dialog whose button opens the Windows Programs and Features panel by running control.exe with
 * appwiz.cpl.
 */
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using Microsoft.Win32;

namespace Setup
{
    /// <summary>
    /// Interaction logic for Uninstall.xaml
    /// </summary>
    public partial class Uninstall : Window
    {
        public Uninstall()
        {
            InitializeComponent();
        }

        private void btnUninstall_Click(object sender, RoutedEventArgs e)
        {
            Process p = new Process();
            p.StartInfo.FileName = "control.exe";
            p.StartInfo.Arguments = " appwiz.cpl";
            p.Start();

            // Blocks the dialog's UI thread until control.exe exits.
            p.WaitForExit();
            p.Close();            

        }
    }
}
