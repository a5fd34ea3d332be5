/*
 * Collects files from the diff's local drives that could not be processed, shows them as
 * LockedFile entries, and lets the user retry them. Updating runs the scan on a worker thread.
 * When the CreateMSI wrapper has CopyFilesToDiff set, the scan moves the included files into a
 * "_files" folder; otherwise it gathers locked files. Errlist is passed to both calls, and its
 * CollectionChanged handler marshals each added entry to the dispatcher as a LockedFile. Retry
 * then re-tests the checked entries and drops those that now succeed, along with unchecked ones.
 * Save writes the diff model back to its file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;
using System.Windows.Threading;
using BusinessLayer;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.TreeProcessing.ImportExport;
using BusinessLayer.Utils;
using MSIGeneratorWPF.UI.Windows;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// This form allows to view/update tables of objects and sizes.
    /// </summary>
    public class LockedFileListWrapper : BasicWrapper
    {
        public static bool CopyCancelsed { get; set; }

        /// <summary>
        /// Used only by Save to write the diff model back to GeneralConfiguration.DiffFileLocation.
        /// </summary>
        private readonly TSerializer<DiffFile> srlzr = new TSerializer<DiffFile>();

        uint maxCount;
        bool selectAll = true;

        /// <summary>
        /// Thread on which LockedFiles is changed. Updating and Retry set it before any entries
        /// arrive, and the Errlist handler depends on it.
        /// </summary>
        Dispatcher dispatcher;
        /// <summary>
        /// Assigned only on the Updating worker thread, so Save needs Updating to have run first.
        /// </summary>
        DiffFile diff;
        TLocalDrives localdrives;

        /// <summary>
        /// The change handler is attached to this instance in the constructor, and every addition
        /// to it becomes a LockedFile row.
        /// </summary>
        public ObservableCollection<KeyValuePair<TFile, string>> Errlist = new ObservableCollection<KeyValuePair<TFile, string>>();

        public LockedFileListWrapper()
        {
            LockedFiles = new DispatchedObservableCollection<LockedFile>();
            Errlist.CollectionChanged += ErrlistCollectionChanged;
        }

        /// <summary>
        /// Proxies the CreateMSI wrapper from the pool. It reads false when that wrapper is
        /// missing, and writes are ignored in that case.
        /// </summary>
        public bool CopyFiles
        {
            get => (Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper)?.CopyFilesToDiff ?? false;
            set
            {
                if (!(Pools.GetWrapper(FormName.CreateMSI) is CreateMSIWrapper createMSIWrapper))
                {
                    return;
                }

                createMSIWrapper.CopyFilesToDiff = value;
            }
        }

        public DispatchedObservableCollection<LockedFile> LockedFiles { get; set; }

        public uint MaxCount
        {
            get => maxCount;
            set
            {
                maxCount = value;
                OnPropertyChanged(new PropertyChangedEventArgs("MaxCount"));
            }
        }

        /// <summary>
        /// A static counter on TLocalDrives, reset at the start of Updating and Retry, used as the
        /// progress value.
        /// </summary>
        public uint CurrentCount => TLocalDrives.FilesProcessed;

        /// <summary>
        /// Counts entries whose IsIncl is true, which are exactly the ones Retry will re-test.
        /// </summary>
        public uint LockedUncheckedFilesCount
        {
            get
            {
                uint count = 0;
                foreach (LockedFile lf in LockedFiles)
                {
                    if (lf.IsIncl)
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// Select all files and folders to view on form
        /// </summary>
        public bool SelectAll
        {
            get => selectAll;
            // Applies the new value to every entry currently listed.
            set
            {
                selectAll = value;
                foreach (LockedFile lFile in LockedFiles)
                {
                    lFile.IsIncl = selectAll;
                }

                OnPropertyChanged(new PropertyChangedEventArgs("SelectAll"));
            }
        }

        /// <summary>
        /// Save data from Include/Exclude.
        /// </summary>
        public void Save()
        {
            srlzr.Save(diff, GeneralConfiguration.DiffFileLocation);
        }

        public bool Retry(IProgressContext lockedFileListForm, BackgroundWorker bg)
        {
            // Defaults to the calling thread's dispatcher, but uses the LockedFileList window's
            // dispatcher when that window is registered, so list changes run where the window is
            // bound.
            dispatcher = Dispatcher.CurrentDispatcher;
            if (Pools.Forms.ContainsKey(FormName.LockedFileList))
            {
                if (Pools.Forms[FormName.LockedFileList] is LockedFileList lockedFileListWindow)
                {
                    dispatcher = lockedFileListWindow.LockedFilesFormDispatcher;
                }
            }

            // The progress maximum is the number of checked entries, while progress is reported
            // from the shared processed-files counter.
            MaxCount = LockedUncheckedFilesCount;
            int count = 0;

            TLocalDrives.FilesProcessed_Reset();
            CreateMSIWrapper createMSIWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;


            // Collects entries to take off the list: checked ones that now succeed and all
            // unchecked ones.
            DispatchedObservableCollection<LockedFile> temps = new DispatchedObservableCollection<LockedFile>();
            foreach (LockedFile lFile in LockedFiles)
            {
                // Cancelling returns false and leaves the list unchanged, because removal happens
                // only after the loop.
                if (bg != null && bg.CancellationPending)
                {
                    return false;
                }
                // In silent or auto mode every entry is unchecked here, so every entry is dropped
                // and Retry returns false.
                if (GeneralConfiguration.IsSilenceMode || GeneralConfiguration.AutoMode)
                {
                    lFile.IsIncl = false;
                }
                if (lFile.IsIncl)
                {
                    // With copying on, LockedFile.Retry decides success. With copying off, an
                    // entry still fails if it is locked or its path is too long.
                    if (createMSIWrapper.CopyFilesToDiff)
                    {
                        if (lFile.Retry())
                        {
                            temps.Add(lFile);
                        }
                        else
                        {
                            // Counts entries that still fail; Info is called on each of them.
                            count++;
                            lFile.Info();
                        }
                    }
                    else
                    {
                        if (lFile.IsLocked())
                        {
                            count++;
                            lFile.Info();
                        }
                        else if (TFile.PathIsTooLong(lFile.Path))
                        {
                            count++;
                            lFile.Info();
                        }
                        else
                        {
                            temps.Add(lFile);
                        }
                    }
                }
                else
                {
                    // Unchecked entries are dropped from the list, as the user accepted skipping
                    // them.
                    temps.Add(lFile);
                }

                lockedFileListForm?.UpdateProgress(CurrentCount);
            }

            // Removal goes through the dispatcher because LockedFiles is bound to the window.
            dispatcher.Invoke(new Action(() =>
                {
                    RemoveLockedFiles(temps);
                }
            ));
            // True when at least one checked entry still fails; for example, 3 checked entries
            // with 1 still locked gives count 1 and returns true.
            return count == 0 ? false : true;
        }

        public void Updating(IProgressContext lockedFileListForm, BackgroundWorker bg)
        {
            dispatcher = Dispatcher.CurrentDispatcher;
            if (Pools.Forms.ContainsKey(FormName.LockedFileList))
            {
                if (Pools.Forms[FormName.LockedFileList] is LockedFileList lockedFileListWindow)
                {
                    dispatcher = lockedFileListWindow.LockedFilesFormDispatcher;
                }
            }
            TLocalDrives.FilesProcessed_Reset();

            // The scan runs on its own thread so that this loop can check for cancellation and
            // report progress every 100 ms.
            Thread t = new Thread(() =>
                {
                    diff = GeneralConfiguration.DiffFileModel;

                    localdrives = diff.LocalDrives;
                    MaxCount = localdrives.IncludedFilesCount;
                    var createMSIWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
                    if (createMSIWrapper != null && createMSIWrapper.CopyFilesToDiff)
                    {
                        // The target folder name is built from the diff file's name plus "_files"
                        // and is relative to the current directory.
                        localdrives.MoveTo(".\\" + FileSystemHelper.GetFileNameWithoutExtension(GeneralConfiguration.DiffFileLocation) + "_files", true, Errlist);
                    }
                    else
                    {
                        // Locked files are added to Errlist itself, so its change handler lists
                        // each one as it is found.
                        Errlist = localdrives.GetLockedFiles(Errlist, IncExcl.Include);
                    }
                }
            );
            t.Start();

            while (t.IsAlive)
            {
                if (bg != null && bg.CancellationPending)
                {
                    // Cancelling aborts the worker thread and returns without the final progress
                    // update.
                    t.Abort();
                    return;
                }
                Thread.Sleep(100);
                // Progress is reported only once the worker has set localdrives.
                if (localdrives != null && lockedFileListForm != null)
                {
                    lockedFileListForm.UpdateProgress(CurrentCount);
                }
            }

            // One last update after the thread ends, so the form shows the final count.
            lockedFileListForm?.UpdateProgress(CurrentCount);
        }


        void ErrlistCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            // Only additions are handled; removals and resets of Errlist do not change
            // LockedFiles.
            if (args.Action == NotifyCollectionChangedAction.Add)
            {
                if (!(sender is ObservableCollection<KeyValuePair<TFile, string>> coll))
                {
                    return;
                }

                // Every index from the first new item to the current end is forwarded. Invoke is
                // synchronous, so the lambda reads i before the loop advances it.
                for (int i = args.NewStartingIndex; i < coll.Count; i++)
                {
                    dispatcher.Invoke(new Action(() =>
                        {
                            AddLockedFiles(Errlist[i]);
                        }
                    ));
                }
            }
        }

        void AddLockedFiles(KeyValuePair<TFile, string> item)
        {
            LockedFiles.Add(new LockedFile(item));
        }

        void RemoveLockedFiles(DispatchedObservableCollection<LockedFile> temps)
        {
            // Removal is by reference, so only the same LockedFile instances held in the list are
            // removed.
            foreach (LockedFile lFile in temps)
            {
                LockedFiles.Remove(lFile);
            }
        }
    }
}
