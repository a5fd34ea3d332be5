/*
 * Code-behind for the home screen header: four bindable properties hold its visibility flags and
 * trial message alignment, and the menu handlers open the about dialog, the feedback form or a
 * link. Every link goes through OpenLink, which lets CheckUri accept or resolve the target and
 * then hands it to the shell. UpdateHelpMenu collapses the message once the license reports
 * licensed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.Licensing;
using MSIGeneratorWPF.Utils;
using PACE.Common.UI;
using ZetaLongPaths;

namespace MSIGeneratorWPF.UI.Controls
{
	/// <summary>]
	/// Interaction logic for HomeScreenHeader.xaml
	/// </summary>
	public partial class HomeScreenHeader : UserControl
	{
		public static readonly DependencyProperty SettingVisibilityProperty = DependencyProperty.Register(
			"SettingVisibility", typeof(bool), typeof(HomeScreenHeader), new PropertyMetadata(true));
		public bool SettingVisibility
		{
			get
			{
				return (bool)GetValue(SettingVisibilityProperty);
			}
			set
			{
				SetValue(SettingVisibilityProperty, value);
			}
		}

		public static readonly DependencyProperty HelpVisibilityProperty = DependencyProperty.Register(
			"HelpVisibility", typeof(bool), typeof(HomeScreenHeader), new PropertyMetadata(true));
		public bool HelpVisibility
		{
			get
			{
				return (bool)GetValue(HelpVisibilityProperty);
			}
			set
			{
				SetValue(HelpVisibilityProperty, value);
			}
		}

		public static readonly DependencyProperty TrialMessageAligmentProperty = DependencyProperty.Register(
			"TrialMessageAligment", typeof(HorizontalAlignment), typeof(HomeScreenHeader), new PropertyMetadata(HorizontalAlignment.Left));
		public HorizontalAlignment TrialMessageAligment
		{
			get
			{
				return (HorizontalAlignment)GetValue(TrialMessageAligmentProperty);
			}
			set
			{
				SetValue(TrialMessageAligmentProperty, value);
			}
		}
		
		public static readonly DependencyProperty MessageVisibilityProperty = DependencyProperty.Register(
			"MessageVisibility",  typeof(Visibility), typeof(HomeScreenHeader), new PropertyMetadata(Visibility.Visible));
		public Visibility MessageVisibility
		{
			get
			{
				return (Visibility)GetValue(MessageVisibilityProperty);
			}
			set
			{
				SetValue(MessageVisibilityProperty, value);
			}
		}

		public HomeScreenHeader()
		{
			InitializeComponent();
		}


		#region Menu Item Actions
		private void itemAbout_Click(object sender, RoutedEventArgs e)
		{
			Pools.ShowDialog(FormName.AboutBox);
		}

		private static void OpenLink(string url)
		{
			// CheckUri may rewrite url in place, so the resolved local path, not the raw setting,
			// is what gets launched; an empty or missing target ends here without any message.
			if (!CheckUri(ref url))
			{
				return;
			}

			try
			{
				// UseShellExecute lets the shell open the target with its registered handler, such
				// as the default browser for a web address.
				var startInfo = new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true };
				var process = System.Diagnostics.Process.Start(startInfo);
				// Process.Start returns null when no new process is started; Close only releases
				// the handle and leaves the program running.
				if (process != null)
				{
					process.Close();
				}
			}
			catch (System.ComponentModel.Win32Exception ex)
			{
				// A failed launch is logged and shown as a warning with the target appended, so
				// the exception never reaches the click handler.
				PACE.Common.Logging.Logger.Log(PACE.Common.Logging.LogLevel.Error, ex, ex.Message);
				PACE.Common.MessageBox.PaceMessageBox.Show("Install application", $"{ex.Message}\n{url}", PACE.Common.MessageBox.PaceMessageBoxImage.Warning);
			}
		}

		private static bool CheckUri(ref string url)
		{
			if (string.IsNullOrEmpty(url))
			{
				return false;
			}

			// Only web and mail prefixes skip the check; anything else is resolved by
			// PathUtils.NormilizePath against the application base directory and accepted only if
			// a file or folder exists there.
			if (!url.StartsWith("http://") && !url.StartsWith("https://") && !url.StartsWith("mailto:"))
			{
				url = PathUtils.NormilizePath(url, string.Empty, AppDomain.CurrentDomain.BaseDirectory);
				if (!ZlpIOHelper.FileExists(url) && !ZlpIOHelper.DirectoryExists(url))
				{
					return false;
				}
			}

			return true;
		}

		private void DownloadNewVersion_Click(object sender, RoutedEventArgs e)
		{
			OpenLink(GeneralConfiguration.DownloadProductUrl);
		}
		#endregion Menu Item Actions

		#region Help Menu
		private void UpdateHelpMenu()
		{
			// The isRegistered latch makes the body run at most once; while unlicensed it returns
			// unchanged, so it can safely be called again.
			if (isRegistered || !TordadexLicense.Details.IsLicensed)
			{
				return;
			}

			MessageVisibility = Visibility.Collapsed;
			isRegistered = true;
		}
		private bool isRegistered;

		/// <summary>
		/// Returns obj itself if it is already a T, otherwise the nearest matching parent, or null
		/// at the top of the tree.
		/// </summary>
		private static T FindAncestorOrSelf<T>(DependencyObject obj) where T : DependencyObject
		{
			while (obj != null)
			{
				T target = obj as T;
				if (target != null)
					return target;
				obj = GetParent(obj);
			}
			return null;
		}

		private static DependencyObject GetParent(DependencyObject obj)
		{
			if (obj == null)
				return null;

			// VisualTreeHelper handles only visual objects, so for content elements the content
			// parent is tried first, then the logical Parent.
			ContentElement contentElement = obj as ContentElement;

			if (contentElement != null)
			{
				DependencyObject parent = ContentOperations.GetParent(contentElement);
				if (parent != null)
				{
					return parent;
				}

				FrameworkContentElement fce = contentElement as FrameworkContentElement;
				return fce != null ? fce.Parent : null;
			}

			return VisualTreeHelper.GetParent(obj);
		}

		private void HelpMenuItem_OnClick(object sender, RoutedEventArgs e)
		{
			// The existence test uses the configured path as is, while OpenLink resolves a
			// relative path against the base directory.
			if (System.IO.File.Exists(GeneralConfiguration.UserGuide))
				OpenLink(GeneralConfiguration.UserGuide);
			else
				OpenLink(GeneralConfiguration.PaceCommonConfiguration.HelpUrl);
		}

		private void SupportClick(object sender, RoutedEventArgs e)
		{
			FeedbackHelper.ReportFeedback(FindAncestorOrSelf<Window>(this));
		}

		private void EvaluationClick(object sender, RoutedEventArgs e)
		{
			OpenLink(GeneralConfiguration.PaceCommonConfiguration.EvaluationUrl);
		}
		#endregion Help Menu
	}
}
