/*
 * Hosts the installation monitoring window and binds it to the Pools wrapper for
 * FormName.InstallationMonitoringNew. Visibility changes go to that wrapper's VisibleChange. On
 * closing, the wrapper is fetched again and asked to ActualizeSnapshotName before the base closing
 * logic runs.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.Wrappers;
using System.Windows.Media.Animation;

namespace MSIGeneratorWPF
{
    /// <summary>
    /// Interaction logic for InstallationMonitoringNew.xaml
    /// </summary>
    public partial class InstallationMonitoringNew : Window
    {
        public InstallationMonitoringNew()
        {
            InitializeComponent();
            var wrapp = Pools.GetWrapper(FormName.InstallationMonitoringNew) as InstallationMonitoringNewWrapper;
            DataContext = wrapp;
            // The handler captures the wrapper fetched here, so visibility changes reach this
            // instance without another Pools lookup.
            IsVisibleChanged += (sender,args)=>wrapp.VisibleChange(args);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            var wrapp = Pools.GetWrapper(FormName.InstallationMonitoringNew) as InstallationMonitoringNewWrapper;
            // The as-cast can yield null; closing then continues without the snapshot-name step.
            if (wrapp != null)
            {
                wrapp.ActualizeSnapshotName();
            }
            base.OnClosing(e);
        }
    }
}
