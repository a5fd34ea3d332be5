/*
 * Converts a package into App-V 5 format on a background thread and reports progress to the UI
 * log. BuildAppV5 stores its arguments in static fields, puts a new BackgroundWorker into Pools
 * and starts it. The work handler waits for the license check, stops early if the license form was
 * cancelled, and then runs MgpToAppV5PackageConverter from the configured diff-file location to
 * resultPath. Converter progress events become log messages sent through Messenger. The completion
 * handler clears the running flag on the stored context and resets DiffFile.IsChanged. All state
 * is static, so a second call overwrites the path and context of the first.
 */
using System;
using System.ComponentModel;
using System.Media;
using System.Windows;

using AppV5FormatConverter;

using BusinessLayer.Common.Events;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;

using GalaSoft.MvvmLight.Messaging;

using Microsoft.Win32;

using MSIGeneratorWPF.BAL.Wrappers;
using MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs;

using PACE.Common.Logging;

using BasicLogEvent = BusinessLayer.Common.Events.BasicLogEvent;

namespace MSIGeneratorWPF.BAL.DataModels
{
    public class AppV5Maker
    {
        /// <summary>
        /// Set by BuildAppV5. The conversion reads its source from
        /// GeneralConfiguration.DiffFileLocation, not from this field.
        /// </summary>
        private static DiffFile diffFileModel;

        private static string resultPath;

        /// <summary>
        /// The completion handler reads this to clear CreatePackageIsRunning, so it must be set
        /// before the worker starts.
        /// </summary>
        private static CreatePackageContext createPackageContext;

        public static void BuildAppV5(
            DiffFile diffFileModel,
            string resultPath,
            CreatePackageContext context)
        {
            try
            {
                AppV5Maker.resultPath = resultPath;
                AppV5Maker.diffFileModel = diffFileModel;
                createPackageContext = context;
                // Each call replaces the shared worker in Pools, so code that cancels through
                // Pools reaches only the most recent build.
                Pools.BackgroundWorker = new BackgroundWorker { WorkerSupportsCancellation = true };
                Pools.BackgroundWorker.DoWork += BuildAppV5LibV;
                Pools.BackgroundWorker.RunWorkerAsync();
                Pools.BackgroundWorker.RunWorkerCompleted += BackgroundWorkerBuildAppv5RunWorkerCompleted;
            }
            catch (Exception ex)
            {
                // A failure while starting is shown in the UI log as Info and also written to the
                // error log, and the method returns normally.
                Messenger.Default.Send(new CreateMsiLogEvent(BusinessLayer.Common.Events.BasicLogEvent.LogType.Info, string.Format(ex.Message), ""));
                Logger.Log(LogLevel.Error, ex.Message, ex);
            }
        }

        /// <summary>
        /// Runs on the worker thread and blocks it until the CreateMSI wrapper's license event is
        /// signalled. If no CreateMSI wrapper is registered, it does not wait.
        /// </summary>
        private static void BuildAppV5LibV(object sender, DoWorkEventArgs e)
        {
            if (Pools.GetWrapper(FormName.CreateMSI) is CreateMSIWrapper wrapper)
            {
                wrapper.CheckForLicenseResetEventNewDesign.Wait();
            }
            if (LicenseFormWrapper.IsCancel)
            {
                // Setting e.Cancel makes RunWorkerCompletedEventArgs.Cancelled true. The
                // completion handler still runs and resets the shared flags.
                e.Cancel = true;
                return;
            }

            try
            {
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Debug, string.Format("AppV packaging starting")));
                // Gives the converter the sequencer registry key name and path from configuration
                // before any instance is created.
                MgpToAppV5PackageConverter.Initialize(GeneralConfiguration.SequencerKeyName, GeneralConfiguration.AppV5KeyPath);
                MgpToAppV5PackageConverter converter = new MgpToAppV5PackageConverter { SourcePackagePath = GeneralConfiguration.DiffFileLocation, DestinationPackagePath = resultPath };
                converter.ConversionProgressChanged += MgpToAppVConverterOnConversionProgressChanged;
                var result = converter.ConvertPackage();
                // Detaches the progress handler once the conversion returns. Each build creates a
                // new converter, so handlers do not pile up on one instance.
                converter.ConversionProgressChanged -= MgpToAppVConverterOnConversionProgressChanged;
                // Only NoErrors counts as success. Every other ConversionResults value produces
                // the same generic message.
                if (result == ConversionResults.NoErrors)
                {
                    Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Debug, string.Format(Messages.GetText("OperationSuccessfully"))));
                }
                else
                {
                    Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Info, "Some error occurred during creating AppV. Please send log to support."));
                }
            }
            catch (Exception ex)
            {
                // Exceptions are caught here, so RunWorkerCompletedEventArgs.Error stays null and
                // the failure shows only in the log and the UI message.
                Logger.Log(LogLevel.Error, ex.Message, ex);
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Info, ex.Message));
            }
        }

        private static void BackgroundWorkerBuildAppv5RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

            // Runs after success, failure or cancellation alike, so the running flag is cleared in
            // every case.
            createPackageContext.CreatePackageIsRunning = false;
            DiffFile.IsChanged = false;
            SoundPlayer player = new SoundPlayer();
            player.Play();
        }

        private static void MgpToAppVConverterOnConversionProgressChanged(object sender, ConversionProgressEventArgs conversionProgressEventArgs)
        {
            // Log and any type not listed go to Debug. Only Warning keeps its own level.
            switch (conversionProgressEventArgs.MessageType)
            {
                case ProgressMessageType.Log:
                    Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Debug, conversionProgressEventArgs.ConversionStep));
                    break;
                case ProgressMessageType.Warning:
                    Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Warning, conversionProgressEventArgs.ConversionStep));
                    break;
                default:
                    Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Debug, conversionProgressEventArgs.ConversionStep));
                    break;
            }
        }
    }
}
