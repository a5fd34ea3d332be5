/*
 * Shows the licence notice window, bound to the Pools wrapper for FormName.LicenseForm and owned
 * by the CreateMSI window when Pools.Forms holds one. The buttons record the user's choice in the
 * static LicenseFormWrapper.IsCancel before closing. The Closed handler clears IsShowingOnStart
 * and releases the form from Pools. Unless the form is showing on start, the text-block handlers
 * close this window and then open a CreateMSI section or the Msm form. The buy and evaluation
 * buttons open a link from the wrapper after CheckUri accepts it or rewrites it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.Wrappers;
using BusinessLayer.Common.Utils;
using System.IO;
using System.Windows.Media.Animation;

namespace MSIGeneratorWPF
{
    /// <summary>
    /// Interaction logic for LicenseForm.xaml
    /// </summary>
    public partial class LicenseForm : Window
    {
        public LicenseForm()
        {
            InitializeComponent();
            DataContext = Pools.GetWrapper(FormName.LicenseForm);
            // Owner is set only when CreateMSI is already registered, so this window may have no
            // owner.
            if (Pools.Forms.ContainsKey(FormName.CreateMSI))
            {
                Owner = Pools.Forms[FormName.CreateMSI];
            }
        }

        private void btnLicense_Click(object sender, RoutedEventArgs e)
        {
            Pools.ShowDialog(FormName.AboutBox);
            // IsCancel is reset after the modal AboutBox returns, so visiting the about box counts
            // as not cancelling.
            LicenseFormWrapper.IsCancel = false;
        }

        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            LicenseFormWrapper.IsCancel = false;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            LicenseFormWrapper.IsCancel = true;
            Close();
        }

        private void Window_1_Closed(object sender, EventArgs e)
        {
            // Closed fires for every way of closing, including the buttons and text-block
            // handlers, so the start flag is cleared and the form is released in this one place.
            LicenseFormWrapper.IsShowingOnStart = false;
            Pools.Close(FormName.LicenseForm);
        }

        private void TextBlock_MouseDown_File(object sender, MouseButtonEventArgs e)
        {
            // While the form is showing on start, the text blocks do nothing. Otherwise this
            // window closes first, and the CreateMSI window from Pools.Forms opens its files
            // section through its click handler, called with null arguments.
            if (!LicenseFormWrapper.IsShowingOnStart)
            {
                Close();
                CreateMSI create = Pools.Forms[FormName.CreateMSI] as CreateMSI;
                create.btnFiles_Click(null, null);
            }
        }

        private void TextBlock_MouseDown_Registry(object sender, MouseButtonEventArgs e)
        {
            if (!LicenseFormWrapper.IsShowingOnStart)
            {
                Close();
                CreateMSI create = Pools.Forms[FormName.CreateMSI] as CreateMSI;
                create.btnRegistry_Click(null, null);
            }
        }

        private void TextBlock_MouseDown_Shortcut(object sender, MouseButtonEventArgs e)
        {
            if (!LicenseFormWrapper.IsShowingOnStart)
            {
                Close();
                CreateMSI create = Pools.Forms[FormName.CreateMSI] as CreateMSI;
                create.btnShortcuts_Click(null, null);
            }
        }


        private void TextBlock_MouseDown_Permissions(object sender, MouseButtonEventArgs e)
        {
            if (!LicenseFormWrapper.IsShowingOnStart)
            {
                Close();
                CreateMSI create = Pools.Forms[FormName.CreateMSI] as CreateMSI;
                create.btnPermiss_Click(null, null);
            }
        }

        #region buttons

        private void BuyButtonClicked(object sender, RoutedEventArgs e)
        {
            string buyNowUrl = (DataContext as LicenseFormWrapper).BuyNowUrl;
            OpenLink(buyNowUrl);
        }

        /// <summary>
        /// Shared by the buy and full-evaluation buttons.
        /// </summary>
        private void OpenLink(string url)
        {
            // CheckUri may rewrite url into a path, which is why it is passed by ref. A rejected
            // link is ignored without a message.
            if (!CheckUri(ref url))
            {
                return;
            }
            ProcessStartInfo processstartinfo = new ProcessStartInfo(url);
            // UseShellExecute lets the shell open web links, mailto links, files and folders with
            // their default handlers.
            processstartinfo.UseShellExecute = true;
            Process processExec;
            try
            {
                processExec = Process.Start(processstartinfo);
                // Closing the Process object only releases this process's handle to it; the
                // launched program keeps running. Start can return null when no new process is
                // created.
                if (processExec != null) processExec.Close();
            }
            catch (System.ComponentModel.Win32Exception exc)
            {
                // A launch failure is shown to the user together with the link and is not
                // rethrown.
                MessageBox.Show(exc.Message + "\n" + url, "Install application");
            }
        }

        private bool CheckUri(ref string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }
            // Web and mailto links pass unchanged. Anything else goes through
            // PathUtils.NormilizePath with the application base directory and must then name an
            // existing file or folder, or the link is rejected.
            if (!(url.StartsWith("http://") || url.StartsWith("https://") || url.StartsWith("mailto:")))
            {
                url = PathUtils.NormilizePath(url, string.Empty, AppDomain.CurrentDomain.BaseDirectory);
                if (!File.Exists(url) && !Directory.Exists(url))
                {
                    return false;
                }
            }
            return true;
        }
        #endregion

        private void TextBlockMsmMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!LicenseFormWrapper.IsShowingOnStart)
            {
                Close();               
                // Unlike the other text blocks, this one opens the Msm form through Pools rather
                // than calling a CreateMSI handler.
                Pools.Show(FormName.Msm);
            }
        }

        private void FullEvaluationClicked(object sender, RoutedEventArgs e)
        {
            string fullEvaluationUrl = (DataContext as LicenseFormWrapper).FullEvaluationUrl;
            OpenLink(fullEvaluationUrl);
        }
    }
}
