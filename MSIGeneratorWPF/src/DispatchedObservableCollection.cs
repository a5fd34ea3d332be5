/*
 * A collection that keeps its CollectionChanged and PropertyChanged subscribers in two
 * DispatchEvent instances instead of the base class's own events. The overridden On... methods
 * hand each notification to the matching DispatchEvent.Fire. Because those overrides never call
 * the base versions, the base class's event fields are never raised; notifications reach
 * subscribers only through the DispatchEvent instances.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Threading;
using System.Runtime.Remoting.Messaging;
using System.Collections;

namespace MSIGeneratorWPF
{
    public class DispatchedObservableCollection<Titem> : ObservableCollection<Titem>
    {
        /// <summary>
        /// Holds every CollectionChanged handler. The event accessors below add handlers here, and
        /// OnCollectionChanged fires them.
        /// </summary>
        DispatchEvent collectionChanged = new DispatchEvent();
        DispatchEvent propertyChanged = new DispatchEvent();

        public DispatchedObservableCollection() { }

        public DispatchedObservableCollection( List<Titem> list )
            : base( list )
        { }

        public DispatchedObservableCollection( IEnumerable<Titem> collection )
            : base( collection )
        { }

        public DispatchedObservableCollection( Dispatcher dispatcher )
        {

        }

        /// <summary>
        /// Adds the items one at a time through Add, so each item raises its own Add notification
        /// rather than one batch notification. A null sequence is ignored.
        /// </summary>
        public void AddRange( IEnumerable<Titem> collection )
        {
            if (collection == null)
                return;
            foreach (Titem item in collection)
             {
                Add( item );
             }
        }

        /// <summary>
        /// Routes subscriptions into collectionChanged instead of the base event, so that
        /// OnCollectionChanged below reaches them.
        /// </summary>
        public override event NotifyCollectionChangedEventHandler CollectionChanged
        {
            add { collectionChanged.Add( value ); }
            remove { collectionChanged.Remove( value ); }
        }

        protected override event PropertyChangedEventHandler PropertyChanged
        {
            add { propertyChanged.Add( value ); }
            remove { propertyChanged.Remove( value ); }
        }


        /// <summary>
        /// Replaces the base implementation entirely, so Fire is the only path a change
        /// notification takes.
        /// </summary>
        protected override void OnCollectionChanged( NotifyCollectionChangedEventArgs e )
        {
            collectionChanged.Fire( this, e );
        }

        protected override void OnPropertyChanged( PropertyChangedEventArgs e )
        {
            propertyChanged.Fire( this, e );
        }

    }
}
