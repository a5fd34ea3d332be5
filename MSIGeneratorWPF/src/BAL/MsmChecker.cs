/*
 * Runs the MSM search on a background worker and reports the outcome to the UI. CheckForMsm builds
 * a fresh worker in the shared Pools.BackgroundWorker slot, stores the callback in a static field
 * and starts the worker. The work handler calls FindMsm, which reads the diff file, loads the
 * enabled MSM pools against the target configuration and gathers each found module's files and
 * registry entries. A successful result replaces MsmWrapper.MsmItems. Once the CreateMSI wrapper
 * is found, the completed handler sets its reset event on every path, but switches the mode and
 * invokes the callback only on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Xml.Linq;

using PACE.Common.Logging;

using BusinessLayer;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Utils;
using BusinessLayer.MsmPool;
using BusinessLayer.MsmPool.Interfaces;
using BusinessLayer.MsiParser.Interfaces;
using BusinessLayer.Utils.MachineConfiguration;
using BusinessLayer.Configurations;

using MSIGeneratorWPF.BAL.Wrappers;

namespace MSIGeneratorWPF.BAL
{
	public class MsmChecker
	{
		#region Private static fields
		/// <summary>
		/// Callback from the most recent CheckForMsm call; the completed handler invokes it only on
		/// success.
		/// </summary>
		private static Action showMsm;
		#endregion

		#region Public API		
		public static void CheckForMsm(Action showMsmWindow)
		{
			try
			{
				// Replaces any previous worker in the shared slot; FindMsm polls cancellation
				// through this same slot rather than through the sender.
				Pools.BackgroundWorker = new BackgroundWorker { WorkerSupportsCancellation = true };
				Pools.BackgroundWorker.DoWork += BackgroundWorkerCheckForMsmDoWork;
				// Stored before the worker starts, so it is in place by the time the completed
				// handler runs.
				showMsm = showMsmWindow;

				Pools.BackgroundWorker.RunWorkerCompleted += BackgroundWorkerCheckForMsmRunWorkerCompleted;
				Pools.BackgroundWorker.RunWorkerAsync();
			}
			catch (Exception e)
			{
				Logger.Log(LogLevel.Error, e.Message, e);
			}
		}

		private static void BackgroundWorkerCheckForMsmRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// Without a CreateMSI wrapper the handler returns at once, so it neither sets the
			// reset event nor runs the callback.
			var wrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;

			if (wrapper == null)
				return;

			if (e.Cancelled)
			{
				Logger.Log(LogLevel.Warning, Messages.GetText("MSMPOOL_CANCELED"));
				wrapper.CheckForMsmResetEventNewDesign.Set();
				return;
			}

			if (e.Error != null)
			{
				Logger.Log(LogLevel.Error, e.Error.Message);
				wrapper.CheckForMsmResetEventNewDesign.Set();
				return;
			}

			// The mode changes only on success and before the callback, so the window being shown
			// already sees MsmChecked.
			BusinessLayer.Configurations.GeneralConfiguration.CurrentMode = GeneralConfiguration.ModeType.MsmChecked;
			showMsm();

			wrapper.CheckForMsmResetEventNewDesign.Set();
		}

		/// <summary>
		/// A null result means FindMsm saw a cancel request. It becomes e.Cancel so the completed
		/// handler takes the cancelled branch. Exceptions here are logged and rethrown, so
		/// completion then reports them as an error.
		/// </summary>
		private static void BackgroundWorkerCheckForMsmDoWork(object sender, DoWorkEventArgs e)
		{
			try
			{
				var findMsms = FindMsm(e);

				if(findMsms == null || Pools.BackgroundWorker.CancellationPending)
				{
					e.Cancel = true;
					return;
				}

				// Cleared even when the search found nothing, so an empty result leaves no modules
				// from an earlier run behind.
				MsmWrapper.MsmItems.Clear();
				if (findMsms.Count > 0)
				{
					MsmWrapper.MsmItems = findMsms;
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogLevel.Error, ex.Message, ex);
				throw;
			}
		}

		private static DispatchedObservableCollection<FoundMsmItem> FindMsm(DoWorkEventArgs e)
		{
			DispatchedObservableCollection<FoundMsmItem> items = new DispatchedObservableCollection<FoundMsmItem>();

			// Cancellation is polled between each costly stage and once per module; every hit sets
			// e.Cancel and returns null.
			XDocument xDoc = FileSystemHelper.LoadXDocumentFromExistingFile(GeneralConfiguration.DiffFileLocation);

			if(Pools.BackgroundWorker.CancellationPending)
			{
				e.Cancel = true;
				return null;
			}

			try
			{
				// Takes the first targetconfig element of the diff; if there is none, First throws
				// InvalidOperationException, which the catch below logs before the empty list is
				// returned.
				MachineConfiguration target = new TSerializer<MachineConfiguration>().GetObjModel(xDoc.Descendants("targetconfig").First());
				MsmPoolCollection msmPoolCollection = new MsmPoolCollection(GetMsmPoolList(), target);

				if (Pools.BackgroundWorker.CancellationPending)
				{
					e.Cancel = true;
					return null;
				}

				msmPoolCollection.Load();
				
				if (Pools.BackgroundWorker.CancellationPending)
				{
					e.Cancel = true;
					return null;
				}

				MsiMsmCompare compare = new MsiMsmCompare();

				List<IMsmItem> findMsms = compare.FindMsmItemsFromDiff(msmPoolCollection, xDoc);
				List<KeyValuePair<IFileItem, IMsiFileItem>> findFiles = compare.CoincidencedFileListFromDiffFile(msmPoolCollection, xDoc);

				foreach (IMsmItem findMsm in findMsms)
				{
					if (Pools.BackgroundWorker.CancellationPending)
					{
						e.Cancel = true;
						return null;
					}

					List<IFileItem> fileItems = msmPoolCollection.FindFiles(item => item.Msms.Contains(findMsm.PackageCode));
					FoundMsmItem itemResult = new FoundMsmItem();

					itemResult.Name = findMsm.Name;
					itemResult.PoolPath = findMsm.Pool.MsmPoolPath;
					
					DispatchedObservableCollection<FoundMsmFile> files = new DispatchedObservableCollection<FoundMsmFile>();

					List<KeyValuePair<IFileItem, IMsiFileItem>> singlFindFiles = findFiles.FindAll(item => item.Key.Msms.Contains(findMsm.PackageCode));

					DispatchedObservableCollection<FoundMsmReg> regs = new DispatchedObservableCollection<FoundMsmReg>();

					foreach (IFileItem fileItem in fileItems)
					{
						FoundMsmFile file = new FoundMsmFile(fileItem);

						files.Add(file);
					}

					foreach (KeyValuePair<IFileItem, IMsiFileItem> singleFoundFile in singlFindFiles)
					{
						FoundMsmFile foundMMsyFile = new FoundMsmFile(singleFoundFile.Value);
						// A diff file whose name and location match a file already in the list,
						// ignoring case, is still added but marked RemoveFromPackage.
						if (files.Any(item => item.Name.Equals(foundMMsyFile.Name, StringComparison.InvariantCultureIgnoreCase) && item.Location.Equals(foundMMsyFile.Location, StringComparison.InvariantCultureIgnoreCase)))
						{
							foundMMsyFile.Action = MsmResourceActionType.RemoveFromPackage;
						}
						files.Add(foundMMsyFile);
					}

					if (Pools.BackgroundWorker.CancellationPending)
					{
						e.Cancel = true;
						return null;
					}

					itemResult.Files = files;

					List<IRegistryItem> regitryItems = msmPoolCollection.FindRegistries(item => item.Msms.Contains(findMsm.PackageCode));

					foreach (IRegistryItem regitryItem in regitryItems)
					{
						FoundMsmReg reg = new FoundMsmReg(regitryItem);

						regs.Add(reg);
					}

					// The module's registry list ends up holding its pool registry entries,
					// followed by the matching entries found in the diff.
					var foundRegitries = compare.FindRegistriesInDiff(regitryItems, xDoc);

					foreach (IMsiRegistryItem foundRegitry in foundRegitries)
					{
						FoundMsmReg reg = new FoundMsmReg(foundRegitry);

						regs.Add(reg);
					}

					itemResult.Registries = regs;

					items.Add(itemResult);
				}
			}
			catch (InvalidOperationException ex)
			{
				Logger.Log(LogLevel.Error, ex.Message, ex);
			}

			return items;
		}
		#endregion

		#region Private API
		/// <summary>
		/// Collects the paths of the enabled pool locations from the ProfileSettings wrapper. A
		/// missing wrapper gives an empty list, and after an exception is logged, whatever was
		/// gathered so far is returned.
		/// </summary>
		private static List<string> GetMsmPoolList()
		{
			List<string> paths = new List<string>();

			try
			{
				ProfileSettingsWrapper wrapper = Pools.GetWrapper(FormName.ProfileSettings) as ProfileSettingsWrapper;

				if (wrapper != null)
				{
					foreach (MsmPoolLocationItem poolLocation in wrapper.MsmPoolList)
					{
						if (poolLocation.IsEnabled)
						{						
							paths.Add(poolLocation.Path);
						}
					}
				}

				return paths;
			}
			catch (Exception e)
			{
				Logger.Log(LogLevel.Error, Messages.GetText("EXCEPTION_FORMATED"), Environment.NewLine, e.Message, e.StackTrace);
				return paths;
			}
		}
		#endregion
	}
}
