using System.Windows;

namespace PACE.Common.MessageBox
{
    /// <summary>
    /// The program's plain message box, over the WPF message box. It is owned by the active
    /// window of the application when there is one.
    /// </summary>
    public static class PaceMessageBox
    {
        public static PaceMessageBoxResult Show(string message)
        {
            return Show(string.Empty, message, PaceMessageBoxButtons.OK, PaceMessageBoxImage.None);
        }

        public static PaceMessageBoxResult Show(string title, string message, PaceMessageBoxImage image)
        {
            return Show(title, message, PaceMessageBoxButtons.OK, image);
        }

        public static PaceMessageBoxResult Show(string title, string message, PaceMessageBoxButtons buttons)
        {
            return Show(title, message, buttons, PaceMessageBoxImage.None);
        }

        public static PaceMessageBoxResult Show(string title, string message, PaceMessageBoxButtons buttons, PaceMessageBoxImage image)
        {
            MessageBoxButton button = buttons == PaceMessageBoxButtons.YesNo ? MessageBoxButton.YesNo : MessageBoxButton.OK;
            MessageBoxImage icon = ToMessageBoxImage(image);
            Window owner = ActiveWindow();
            MessageBoxResult result = owner != null
                ? System.Windows.MessageBox.Show(owner, message, title, button, icon)
                : System.Windows.MessageBox.Show(message, title, button, icon);
            switch (result)
            {
                case MessageBoxResult.OK:
                    return PaceMessageBoxResult.OK;
                case MessageBoxResult.Yes:
                    return PaceMessageBoxResult.Yes;
                case MessageBoxResult.No:
                    return PaceMessageBoxResult.No;
                default:
                    return PaceMessageBoxResult.None;
            }
        }

        private static MessageBoxImage ToMessageBoxImage(PaceMessageBoxImage image)
        {
            switch (image)
            {
                case PaceMessageBoxImage.Error:
                    return MessageBoxImage.Error;
                case PaceMessageBoxImage.Information:
                    return MessageBoxImage.Information;
                case PaceMessageBoxImage.Question:
                    return MessageBoxImage.Question;
                case PaceMessageBoxImage.Warning:
                    return MessageBoxImage.Warning;
                default:
                    return MessageBoxImage.None;
            }
        }

        private static Window ActiveWindow()
        {
            if (Application.Current == null || !Application.Current.Dispatcher.CheckAccess())
            {
                return null;
            }
            foreach (Window window in Application.Current.Windows)
            {
                if (window.IsActive)
                {
                    return window;
                }
            }
            return null;
        }
    }
}
