using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;

namespace MSIGeneratorWPF
{
    /// <summary>
    /// An event whose handlers are each called on the thread that added them: a handler added on
    /// the UI thread runs there even when the event is fired from a worker. A handler added on a
    /// thread without a dispatcher is called on the firing thread.
    /// </summary>
    public class DispatchEvent
    {
        private readonly List<KeyValuePair<Delegate, Dispatcher>> handlers = new List<KeyValuePair<Delegate, Dispatcher>>();

        public void Add(Delegate handler)
        {
            if (handler == null)
            {
                return;
            }
            lock (handlers)
            {
                handlers.Add(new KeyValuePair<Delegate, Dispatcher>(handler, Dispatcher.FromThread(Thread.CurrentThread)));
            }
        }

        public void Remove(Delegate handler)
        {
            lock (handlers)
            {
                int index = handlers.FindLastIndex(pair => pair.Key == handler);
                if (index >= 0)
                {
                    handlers.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Calls every handler with the sender and arguments; a handler whose thread is not the
        /// current one is called there and waited for.
        /// </summary>
        public void Fire(object sender, EventArgs e)
        {
            KeyValuePair<Delegate, Dispatcher>[] current;
            lock (handlers)
            {
                current = handlers.ToArray();
            }
            foreach (KeyValuePair<Delegate, Dispatcher> pair in current)
            {
                if (pair.Value == null || pair.Value.CheckAccess() || pair.Value.HasShutdownStarted)
                {
                    pair.Key.DynamicInvoke(sender, e);
                }
                else
                {
                    pair.Value.Invoke(pair.Key, sender, e);
                }
            }
        }
    }
}
