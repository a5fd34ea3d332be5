/*
 * Dialog that launches an installer kept in a prerequisites folder beside the running assembly, or
 * opens a download page when that file is absent. ButtonInstall_OnClick decides which installs to
 * attempt, and RunInstall does each attempt. RunInstall closes the window when the file is missing
 * or the launch fails, and Cancel just closes it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Navigation;
using PACE.Common.Logging;

namespace Tordadex.MsiEditor.Wpf.Views
{
    /// <summary>
    /// Interaction logic for NewNetFrameworkIsRequired.xaml
    /// </summary>
    public partial class NewNetFrameworkIsRequired : Window
    {
        private const string NetInstallerFile = @"..\Prerequisites\NDP461-KB3102438-Web.exe";
        private const string Net86FixFile = @"..\Prerequisites\NDP461-KB3102438-Web.exe";
        private const string Net64FixFile = @"..\Prerequisites\NDP461-KB3102438-Web.exe";
        private const string NetInstallerUrl = @"https://www.microsoft.com/en-us/download/details.aspx?id=49981";
        private const string NetFixUrl = @"https://www.microsoft.com/en-us/download/details.aspx?id=3556";

        public NewNetFrameworkIsRequired()
        {
            InitializeComponent();
        }

        private void ButtonInstall_OnClick(object sender, RoutedEventArgs e)
        {
            // Relative installer paths are combined with this folder, not the working directory,
            // so the prerequisites folder is found however the process was started.
            var executingFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // "System.Environment.Version" method allows to get the .Net runtime that
            // starts the process. That starting .Net delivers .Net CLR >= 4.5
            // net 45 requires CLR >= 4.0.30319.0
            System.Version requiredVersion = new System.Version(4, 0, 30319, 1);
            // Version compares major, minor, build and revision in turn. A runtime of 4.0.30319.42
            // is above 4.0.30319.1 and skips this step, while 2.0.50727.x is below it and runs the
            // installer.
            if (Environment.Version.CompareTo(requiredVersion) < 0)
            {
                RunInstall(Path.Combine(executingFolder, NetInstallerFile), NetInstallerUrl);
            }

            if (Environment.Is64BitOperatingSystem)
            {
                RunInstall(Path.Combine(executingFolder, NetInstallerFile), NetFixUrl);
            }
            else
            {
                RunInstall(Path.Combine(executingFolder, NetInstallerFile), NetFixUrl);
            }
        }

        private void RunInstall(string fileName, string url)
        {
            // When the installer file is missing, the code logs it, shows the download page and
            // closes the dialog.
            if ( !File.Exists(fileName) )
            {
                Logger.Log(LogLevel.Error, "File '{0}' not found.", fileName);

                try
                {
                    Process.Start(url);
                }
                catch (Win32Exception)
                {
                    // Windows XP URL opening fix.
                    Process.Start("IExplore.exe", url);
                }

                Close();
                return;
            }
            try
            {
                Process installProcess = new Process {StartInfo = {FileName = fileName}};
                installProcess.Start();
                // WaitForExit blocks the UI thread until the installer exits, so the next
                // RunInstall call in the click handler starts only afterwards.
                installProcess.WaitForExit();
            }
            catch ( Exception ex)
            {
                // Launch failures are logged and close the dialog, while a successful run leaves
                // it open.
                Logger.Log(LogLevel.Error,"Process {0} start failed\nException: {1}", fileName, ex.ToString());
                Close();
            }
            
        }

        private void ButtonCancel_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the link with the shell's default handler.
            Process.Start(e.Uri.ToString());
        }

    }
}
