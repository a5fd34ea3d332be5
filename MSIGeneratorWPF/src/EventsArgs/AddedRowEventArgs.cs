/*
 * Carries an arbitrary row object along with a WPF routed event and exposes it read-only through
 * Row.
 */
using System.Windows;

namespace MSIGeneratorWPF.EventsArgs
{
    public class AddedRowEventArgs : RoutedEventArgs
    {
        private readonly object row;

        public AddedRowEventArgs(RoutedEvent routedEvent, object row) : base(routedEvent)
        {
            this.row = row;
        }

        public object Row
        {
            get { return row; }
        }
    }
}
