/*
 * Holds the state of one package-creation run: the MSI and MST paths with their validity flags,
 * the detected and found file collections, and a cancellation source. The diff model and the MST
 * path are written through to GeneralConfiguration, so they are shared beyond this instance.
 * Setting the MST file name normalizes it and rebuilds the MST path. Clearing the running flag
 * cancels any assigned token source and broadcasts a change message.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.ThinAppDiffParser;
using GalaSoft.MvvmLight.Messaging;
using MSIGeneratorWPF.Events;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs
{
	public class CreatePackageContext
	{
		private bool createPackageIsRunning;
		private DispatchedObservableCollection<MonitoringFile> foundFiles;
		private bool isIncorrectMsiFileName;
		private bool isIncorrectMstFileName;
		private string msiFilePath;
		private string mstFileName;
		private string mstFilePath;
		/// <summary>
		/// Each wrapper is built on first property access and receives this context, so each
		/// context owns at most one of each.
		/// </summary>
		private Lazy<InstallDirectoryWrapper> installDirectoryViewModel;
		private Lazy<PrimaryVirtualAppDirectoryWrapper> primaryVirtualAppDirectoryViewModel;

		public CreatePackageContext()
		{
			DetectedMsi = new DispatchedObservableCollection<MonitoringFile>();
			foundFiles = new DispatchedObservableCollection<MonitoringFile>();
			this.primaryVirtualAppDirectoryViewModel = new Lazy<PrimaryVirtualAppDirectoryWrapper>(
				() => new PrimaryVirtualAppDirectoryWrapper(this));
			this.installDirectoryViewModel = new Lazy<InstallDirectoryWrapper>(
				() => new InstallDirectoryWrapper(this));
		}

		public InstallDirectoryWrapper InstallDirectoryViewModel
		{
			get
			{
				return this.installDirectoryViewModel.Value;
			}
		}

		public PrimaryVirtualAppDirectoryWrapper PrimaryVirtualAppDirectoryViewModel
		{
			get
			{
				return this.primaryVirtualAppDirectoryViewModel.Value;
			}
		}

		public bool CreatePackageIsRunning
		{
			get
			{
				return this.createPackageIsRunning;
			}
			set
			{
				this.createPackageIsRunning = value;
				// Only the switch to not-running cancels. TokenSource must be assigned before the
				// run starts for clearing the flag to stop it.
				if (!this.createPackageIsRunning && this.TokenSource != null)
				{
					this.TokenSource.Cancel();
				}
				// Sent on every assignment, even when the value did not change.
				Messenger.Default.Send(new CreatePackageIsRunningChanged());
			}
		}

		public DispatchedObservableCollection<MonitoringFile> DetectedMsi { get; set; }

		public DiffFile DiffModel
		{
			get
			{
				// Held on GeneralConfiguration, not in this context, so every context sees the
				// same diff model.
				return GeneralConfiguration.DiffFileModel;
			}

			set
			{
				GeneralConfiguration.DiffFileModel = value;
			}
		}

		public List<EntryPointModel> EntryPointList
		{
			get
			{
				// DiffModel and its ThinAppParams must be non-null, or this access throws.
				return this.DiffModel.ThinAppParams.EntryPointList;
			}
			set
			{
				this.DiffModel.ThinAppParams.EntryPointList = value;
			}
		}

		public CancellationTokenSource TokenSource { get; set; }

		public DispatchedObservableCollection<MonitoringFile> FoundFiles
		{
			get
			{
				return this.foundFiles;
			}
			set
			{
				this.foundFiles = value;
			}
		}

		public bool IsIncorrectMsiFileName
		{
			get
			{
				return this.isIncorrectMsiFileName;
			}
			set
			{
				if (this.isIncorrectMsiFileName != value)
				{
					this.isIncorrectMsiFileName = value;
				}
			}
		}

		public bool IsIncorrectMstFileName
		{
			get
			{
				return this.isIncorrectMstFileName;
			}
			set
			{
				if (value != this.isIncorrectMstFileName)
				{
					this.isIncorrectMstFileName = value;
				}
			}
		}

		public string MsiFilePath
		{
			get
			{
				return this.msiFilePath;
			}
			set
			{
				if (value != this.msiFilePath)
				{
					this.msiFilePath = value;

					// A FileInfo only checks the path's syntax. Null, empty or malformed paths
					// throw and set the flag, while a too-long path is not flagged. Assigning the
					// current value again skips the check.
					try
					{
						var file = new FileInfo(this.msiFilePath);
						this.IsIncorrectMsiFileName = false;
					}
					catch (PathTooLongException)
					{
						this.IsIncorrectMsiFileName = false;
					}
					catch
					{
						this.IsIncorrectMsiFileName = true;
					}
				}
			}
		}

		public string MstFileName
		{
			get
			{
				return this.mstFileName;
			}
			set
			{
				this.mstFileName = value;
				// Null or empty names, and names with any character from
				// Path.GetInvalidFileNameChars, are flagged and kept as given. Valid names get the
				// extension, e.g. "setup" becomes "setup.mst".
				if ((string.IsNullOrEmpty(this.mstFileName) || this.mstFileName.Any(ch => Path.GetInvalidFileNameChars().Contains(ch))))
				{
					this.IsIncorrectMstFileName = true;
				}
				else
				{
					this.IsIncorrectMstFileName = false;
					if (!this.mstFileName.EndsWith(".mst"))
					{
						this.mstFileName = this.mstFileName + ".mst";
					}
				}
				// Only the file part of an existing path is replaced: "C:\out\old.mst" with name
				// "new" becomes "C:\out\new.mst". A flagged but non-empty name is combined the
				// same way.
				if (!string.IsNullOrEmpty(this.MstFilePath) && !string.IsNullOrEmpty(this.mstFileName))
				{
					this.MstFilePath = Path.Combine(ZlpPathHelper.GetDirectoryPathNameFromFilePath(this.MstFilePath), this.mstFileName);
				}
			}
		}

		public string MstFilePath
		{
			get
			{
				return this.mstFilePath;
			}
			set
			{
				if (value != this.mstFilePath)
				{
					this.mstFilePath = value;
					GeneralConfiguration.MstFilePath = this.mstFilePath;
				}
			}
		}
	}
}
