/*
 * Opens modal feedback windows for user feedback and for error reports. Both share a data folder
 * under the user profile, the log path, the product name and the Zendesk credentials. They differ
 * in where the support email comes from, and ReportError also logs its own failures instead of
 * letting them escape.
 */
using System;
using System.IO;
using System.Windows;
using BusinessLayer.Common;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Configurations;
using BusinessLayer.Utils;
using PACE.Common.Logging;
using PACE.Common.UI.Feedback;

namespace MSIGeneratorWPF.Utils
{
    public static class FeedbackHelper
    {
        private const string ProductName = "MsiGenerator";

        public static void ReportFeedback(Window owner)
        {
            // The folder lies under the user profile in a "MSI Generator" subfolder and is passed
            // to the view model.
            string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                             "MSI Generator"
                                            );
            string paceSupportEmail = GeneralConfiguration.PaceCommonConfiguration.SupportEmail;
            var viewModel = new UserFeedbackViewModel(dataFolder, Logger.PathToLog,
                paceSupportEmail, ProductName, GeneralConfiguration.ZendeskCredentials);

            var feedbackWindow = new FeedbackWindow(viewModel) { Owner = owner };

            // The view model closes the window through this handler; ShowDialog then returns.
            viewModel.RequestClose += (s, e) => feedbackWindow.Close();

            // Shows the new window as a modal dialog that blocks until it is closed.
            if (!feedbackWindow.IsActive && !feedbackWindow.IsLoaded && !feedbackWindow.IsVisible)
                feedbackWindow.ShowDialog();
        }

        public static void ReportError()
        {
            try
            {
                string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                                 "MSI Generator"
                                                );
                // Unlike ReportFeedback, the email comes from the help menu configuration, and it
                // is empty if that entry is missing.
                string paceSupportEmail = LoadUriFromConfig("SupportEmail");
                var viewModel = new ErrorFeedbackViewModel(dataFolder, Logger.PathToLog,
                    paceSupportEmail, ProductName, GeneralConfiguration.ZendeskCredentials);

                // No owner is set, so this window is not tied to a parent window.
                var feedbackWindow = new FeedbackWindow(viewModel);

                viewModel.RequestClose += (s, e) => feedbackWindow.Close();

                if (!feedbackWindow.IsActive && !feedbackWindow.IsLoaded && !feedbackWindow.IsVisible)
                    feedbackWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                // Any failure, including one from the configuration lookup, is logged and
                // swallowed.
                Logger.Log(LogLevel.Error, "ReportError failed.\n{0}", ex);
            }
        }

        private static string LoadUriFromConfig(string itemId)
        {
            var menuConfig = BusinessLayer.Configurations.CustomConfig.HelpMenuConfiguration.GetSection();

            var item = menuConfig.Items[itemId];
            // Returns an empty string when the item is missing or has no Uri.
            if (item != null && !string.IsNullOrEmpty(item.Uri))
            {
                return item.Uri;
            }

            return string.Empty;
        }
    }
}
