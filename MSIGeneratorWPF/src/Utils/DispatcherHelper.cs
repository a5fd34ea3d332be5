/*
 * Keeps the UI thread's dispatcher so that code on any thread can run actions on the UI.
 */
using System;
using System.Windows.Threading;

namespace MSIGeneratorWPF.Utils
{
    public static class DispatcherHelper
    {
        public static Dispatcher UIDispatcher { get; private set; }

        public static void CheckBeginInvokeOnUI(Action action)
        {
            // On the UI thread the action runs immediately. On any other thread it is queued, and
            // the caller does not wait for it.
            if (UIDispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                UIDispatcher.BeginInvoke(action);
            }
        }

        public static void Initialize()
        {
            // Only the first call captures a dispatcher, so Initialize must first run on the UI
            // thread, before CheckBeginInvokeOnUI is used.
            if (UIDispatcher != null)
            {
                return;
            }
            UIDispatcher = Dispatcher.CurrentDispatcher;
        }
    }
}
