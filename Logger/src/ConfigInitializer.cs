using System;
using log4net;
using log4net.Config;
using System.IO;
using System.Reflection;
using BusinessLayer.Configurations;
using BusinessLayer.Utils;
using ZetaLongPaths;
using System.Globalization;

namespace Logger
{
	public static class ConfigInitializer
	{
		#region Private static fields

		private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// The maximum log files count to be stored
		/// </summary>
		private static readonly Int32 maxStoredLogsCount = 10;
		#endregion


		#region Public Static Methods
		/// <summary>
		/// Initialize Logger.
		/// Если BinConfig - конфигурация была инициализирована раньше, 
		/// значит в ней заранее выбран профиль, т.е. есть полный путь до лог файла.
		/// Если конфигурация не была инициализирована раньше - берем путь до логов текущей библиотеки
		/// Перед инициализацией лога удаляем все старые логи.
		/// </summary>
		public static void Initialize()
		{
			string logFolder = string.Empty;
			try
			{
				// Reading the current profile may throw; the catch below then falls back to the
				// Packages folder next to the binaries.
				logFolder = (ProfileConfiguration.CurrentProfile != null && !string.IsNullOrEmpty(ProfileConfiguration.CurrentProfile.PathToLog))
							? ProfileConfiguration.CurrentProfile.PathToLog
							: ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Packages");
			}
			catch (Exception)
			{

				logFolder = ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Packages");
			}

			// A trailing backslash is added so the folder can be joined with the file name from
			// log4net.config by plain concatenation.
			if (!logFolder.EndsWith(@"\"))
				logFolder += @"\";

			//Delete old stored logs
			CleanupLogs(logFolder);

			// The name is fixed once per call; it is built after cleanup, so the new log is never
			// counted there.
			GeneralConfiguration.AppLogFileName = String.Format(@"trace{0}.log", FileSystemHelper.GetTimeStampString());

			if (!ZlpIOHelper.DirectoryExists(logFolder))
				ZlpIOHelper.CreateDirectory(logFolder);

			// These global properties must be set before XmlConfigurator runs, because the
			// appender resolves its file path from them while configuring.
			log4net.GlobalContext.Properties[@"PathToLog"] = logFolder;
			log4net.GlobalContext.Properties[@"LogFileName"] = GeneralConfiguration.AppLogFileName;

			log4net.GlobalContext.Properties[@"ProcessTime"] = "00:00:00";

			var fileInfo = new FileInfo(ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, @"log4net.config"));
			XmlConfigurator.ConfigureAndWatch(fileInfo);

			Log.InfoFormat(@"CommandLine: '{0}'", Environment.CommandLine);
			Log.InfoFormat(@"CurrentDirectory: '{0}'", Environment.CurrentDirectory);
			Log.InfoFormat(@"MachineName: '{0}'", Environment.MachineName);
			Log.InfoFormat(@"OSVersion: '{0}'", Environment.OSVersion);
			Log.InfoFormat(@"ProcessorCount: '{0}'", Environment.ProcessorCount);
			Log.InfoFormat(@"SystemDirectory: '{0}'", Environment.SystemDirectory);
			Log.InfoFormat(@"UserDomainName: '{0}'", Environment.UserDomainName);
			Log.InfoFormat(@"UserName: '{0}'", Environment.UserName);
			Log.InfoFormat(@"CLR Version: '{0}'", Environment.Version);
			// The working set is whole kilobytes, so the "N1" decimal is always zero.
			Log.InfoFormat(@"WorkingSet size: '{0} Kb'",
						   Convert.ToInt64(Environment.WorkingSet/1024).ToString("N1", CultureInfo.InvariantCulture));
			Log.InfoFormat("PROCESSOR_IDENTIFIER: '{0}'", Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER"));
			Log.InfoFormat(@"OS Language: '{0}'", CultureInfo.InstalledUICulture.DisplayName);
			Log.InfoFormat(@"NumberDecimalSeparator: '{0}'", CultureInfo.InstalledUICulture.NumberFormat.NumberDecimalSeparator);
			Log.InfoFormat(@"NumberGroupSeparator: '{0}'", CultureInfo.InstalledUICulture.NumberFormat.NumberGroupSeparator);
			// IntPtr.Size is 8 only in a 64-bit process, so this records the process bitness, not
			// the OS bitness.
			Log.InfoFormat("Execution context: '{0}'\r\n", (IntPtr.Size == 8) ? "x64" : "x86");
			Log.InfoFormat("MSI Generator version: '{0}'\r\n", Assembly.GetExecutingAssembly().GetName().Version.ToString(4));
		}
		#endregion

		/// <summary>
		/// Reduces log files by removing them when number of log files is greater than limit.
		/// </summary>
		private static void CleanupLogs(String logsFolder)
		{
			if (!ZlpIOHelper.DirectoryExists(logsFolder))
				return;

			var logFiles = ZlpIOHelper.GetFiles(logsFolder, @"trace*.log");

			// Only files matching the log name pattern are counted and deleted. Deletion only starts at 10 files; with
			// 13 files the 3 oldest by creation time are removed.
			if (logFiles.Length >= maxStoredLogsCount)
			{
				//newest to oldest sort
				Array.Sort(logFiles, (p1, p2) => p2.CreationTime.CompareTo(p1.CreationTime));

				// delete old logs in the given folder
				for (var i = maxStoredLogsCount; i < logFiles.Length; i++)
				{
					// A locked or protected file is skipped and only noted at debug level, so
					// cleanup never stops initialization.
					try
					{
						ZlpIOHelper.DeleteFile(logFiles[i].FullName);
					}
					catch
					{
						Log.DebugFormat("Can't perform log folder cleanup. File can't be deleted: {0}",
										 logFiles[i].Name);
					}
				}
			}
		}
	}
}
