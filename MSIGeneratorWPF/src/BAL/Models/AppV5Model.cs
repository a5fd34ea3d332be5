/*
 * Runs App-V 5 packaging on a background worker, using the same start and completion flow as the
 * other builder. BuildAppV5 stores the diff location, result path and context in static fields and
 * starts a new worker kept in Pools. The work handler waits for the license check, marks itself
 * cancelled if the license form was cancelled, and otherwise only logs a start entry. The
 * completion handler clears the context's running flag and DiffFile.IsChanged. The two sequencer
 * arguments are accepted but not stored.
 */
using System;
using System.ComponentModel;
using System.Media;
using System.Windows;


using BusinessLayer.Common.Messaging;
using BusinessLayer.DiffModel;

using GalaSoft.MvvmLight.Messaging;

using MSIGeneratorWPF.BAL.Wrappers;
using MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs;

using PACE.Common.Logging;

namespace MSIGeneratorWPF.BAL.Models
{
    public class AppV5Model
    {
        private static CreatePackageContext createPackageContext;
        private static string diffFileLocation;
        private static string resultPath;
        public static void BuildAppV5(
            string sequencerKeySearchString,
            string sequencerPathPattern,
            string diffFileLocation,
            string resultPath,
            CreatePackageContext context)
        {
            try
            {
                AppV5Model.diffFileLocation = diffFileLocation;
                AppV5Model.resultPath = resultPath;
                createPackageContext = context;
                // Replaces the shared worker in Pools, so anything that cancels through Pools acts
                // on this build.
                Pools.BackgroundWorker = new BackgroundWorker { WorkerSupportsCancellation = true };
                Pools.BackgroundWorker.DoWork += BackgroundWorkerBuildAppV5DoWork;
                Pools.BackgroundWorker.RunWorkerAsync();
                Pools.BackgroundWorker.RunWorkerCompleted += BackgroundWorkerBuildAppv5RunWorkerCompleted;
            }
            catch (Exception ex)
            {
                // A startup failure goes only to the log. The UI gets no message from this path.
                Logger.Log(LogLevel.Error, ex.Message, ex);
            }
        }

        private static void BackgroundWorkerBuildAppV5DoWork(object sender, DoWorkEventArgs e)
        {
            if (Pools.GetWrapper(FormName.CreateMSI) is CreateMSIWrapper wrapper)
            {
                // Blocks the worker thread until the CreateMSI wrapper signals that the license
                // check is done.
                wrapper.CheckForLicenseResetEventNewDesign.Wait();
            }
            if (LicenseFormWrapper.IsCancel)
            {
                e.Cancel = true;
                return;
            }

            try
            {
                Logger.Log(LogLevel.Info, "AppV packaging starting");
            }
            catch (NoSuitableSequencerException ex)
            {
                // Logs the specific message for a missing sequencer. Any other exception falls
                // through to the general handler below.
                Logger.Log(LogLevel.Error, "Cannot generate App-V package. MS Sequencer 5.0 is required to perform the operation.", ex);
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, "Exception during converting mgp to App-V 5 package", ex);
            }
        }

        private static void BackgroundWorkerBuildAppv5RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

            // Runs after cancellation too, so the running flag is always cleared.
            createPackageContext.CreatePackageIsRunning = false;
            DiffFile.IsChanged = false;
            SoundPlayer player = new SoundPlayer();
            player.Play();

        }
    }
}
