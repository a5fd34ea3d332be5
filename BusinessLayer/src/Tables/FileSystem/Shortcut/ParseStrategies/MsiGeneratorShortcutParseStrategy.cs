/*
 * Turns shortcut entries of an XML package description into ShortCutInfo records, then picks or
 * creates the INSTALLDIR directory in the database tables. Parse filters the included .lnk file
 * elements and reads each one's target, advertising, arguments, icon, window state and parent
 * directory attributes into the inherited Shortcuts. It then calls InstallDirSet. When INSTALLDIR
 * is missing, that method chooses a directory from configuration or from shortcut targets and file
 * sizes, and moves it and its references under INSTALLDIR through the private overload. The
 * returned old directory id lets ReplaceInstallDir rewrite bracketed references in shortcut
 * arguments, so InstallDirSet must run after Shortcuts is filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using BusinessLayer.Configurations;
using BusinessLayer.Tables.Core.Directory;
using BusinessLayer.Utils;
using DataLayer;
using MSILayer;
using MSILayer.ColumnDataTypes;
using ZetaLongPaths;

namespace BusinessLayer.Tables.FileSystem.Shortcut.ParseStrategies
{
	internal class MsiGeneratorShortcutParseStrategy : ShortcutBase, IShortcutParseStrategy
	{
		public void Parse(XDocument document)
		{
			if (document.Root == null)
				return;

			var shortCuts = new List<ShortCutInfo>();

			foreach (
				var element in
					document.Root.Descendants("file")
						.Where(element =>
						{
							var attrType = element.Attribute("type");
							var attrIsShortcut = element.Attribute("si");
							var attrIsIncluded = element.Attribute("incl");
							var attrParsed = element.Attribute("parsed");

							// Keeps an element only if incl is "1", type is "lnk" in any case, si
							// is present but not "1", and parsed is present but not "0". A missing
							// attribute excludes the element.
							return 
								attrIsIncluded != null && attrIsIncluded.Value.Equals("1") 
								&& attrType != null && attrType.Value.Equals("lnk", StringComparison.OrdinalIgnoreCase) 
								&& attrIsShortcut != null && !attrIsShortcut.Value.Equals("1")
								&& attrParsed != null && !attrParsed.Value.Equals("0");
						})
			)
			{
				var shortcutData = element.Element("shortcut");

				if (shortcutData == null || shortcutData.Attribute("target") == null)
					continue;

				var shortcutTarget = shortcutData.Attribute("target").Value;

				// Elements whose parsed value is "2" are passed over as well, so only parsed
				// values other than "0" and "2" reach the code below.
				if (element.Attribute("parsed").Value.CompareTo("2") == 0)
				{
					continue;
				}

				#region Getting full path to shortcut directory
				var dir = element.Attribute("cp") != null
							  ? element.Attribute("cp").Value : element.Parent.Attribute("FullPath") != null
							  ? element.Parent.Attribute("FullPath").Value : String.Join("\\", element.AncestorsAndSelf("dir").Select(
							  e => e.Attribute("path").Value.TrimEnd('\\')
							  ).Reverse().ToArray());

				dir = dir.IndexOf(".\\") == 0
				        ? dir.Remove(0, 1).Insert(0,
				                                  !string.IsNullOrEmpty(GeneralConfiguration.DiffFileLocation)
				                                  	? ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation)
				                                  	: ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Packages"))
				        : dir;

				#endregion

				#region Getting shortcut advertising settings

				var adv = false;
				var advAttribute = shortcutData.Attribute("advertised");

				// The advertised attribute counts only when it parses as a Boolean, such as "true"
				// or "false" in any case. Otherwise the profile setting decides, and a profile
				// value not listed in the switch leaves adv false.
				bool? advertising = null;

				if (advAttribute != null)
				{
					bool advertisingBoolValue;
					if (Boolean.TryParse(advAttribute.Value, out advertisingBoolValue))
					{
						advertising = advertisingBoolValue;
					}
				}

				if (!advertising.HasValue)
				{
					switch (ProfileConfiguration.CurrentProfile.AdvertizingShortcuts)
					{
						case "AllShortcuts":
							{
								adv = true;
							} break;

						case "ExecutableFilesOnly":
							{
								// This is a case-sensitive substring test: a target such as
								// C:\app\run.exe is advertised, while RUN.EXE is not.
								if (shortcutTarget.Contains(".exe"))
									adv = true;
							} break;
					}
				}
				else
				{
					adv = advertising.Value;
				}

				#endregion
				// The shortcut's Directory comes from the parent element's FullPath, which this
				// line requires to be present.
				string path = element.Parent.Attribute("FullPath").Value;

				#region Getting shortcut arguments
				string args = string.Empty;

				var formattedHelper = new FormattedHelper(document.Root);
				if (shortcutData.HasElements)
				{
					// Arguments are keyed by their pos attribute. An argument without pos, or with
					// a non-integer pos, is skipped, and a repeated pos makes Dictionary.Add
					// throw.
					var tempShortCutArgs = new Dictionary<int, ShortCutArgumentInfo>();
					foreach (var shortcutArgument in shortcutData.Elements("argument"))
					{
						var posAttr = shortcutArgument.Attribute("pos");

						if (posAttr == null)
							continue;

						int pos;
						if (int.TryParse(posAttr.Value, out pos))
						{
							var value = shortcutArgument.Attribute("value") != null
									? shortcutArgument.Attribute("value").Value : string.Empty;

							var param_id = shortcutArgument.Attribute("app_param_id") != null
								? shortcutArgument.Attribute("app_param_id").Value : string.Empty;

							// Without a quotes attribute, a value containing a space is quoted;
							// with the attribute, only the value "1" quotes.
							var quotes = shortcutArgument.Attribute("quotes") != null
										? shortcutArgument.Attribute("quotes").Value.CompareTo("1")==0 : value.Contains(' ');

							var newArg = new ShortCutArgumentInfo
							{
								Value = value,
								Pos = pos,
								Quotes = quotes
							};

							tempShortCutArgs.Add(pos, newArg);
						}
					}

					// Joins the arguments from position 1 upward with single spaces, wrapping
					// quoted ones. For example, pos 1 /s and pos 2 C:\My Dir, with no quotes
					// attributes, give /s "C:\My Dir".
					for (var idx = 1; idx <= tempShortCutArgs.Count; idx++)
					{
						if (tempShortCutArgs.ContainsKey(idx))
						{
							var shortCutArgumentInfo = tempShortCutArgs[idx];
							var arg_val = shortCutArgumentInfo.Value;
							if (tempShortCutArgs[idx].Quotes)
							{
								arg_val = "\"" + arg_val + "\"";
							}
							if (idx != 1)
							{
								args += " " + arg_val;
							}
							else
							{
								args = arg_val;
							}
						}
					}
				}

				// The initial value is discarded, because ParseString assigns the out parameter.
				Identifier timeout = MSILayer.ColumnDataTypes.Identifier.TARGETDIR;
				formattedHelper.SuppressCrossReferences = true;
				// The joined text is formatted with cross-references suppressed. The identifier
				// returned through out decides whether the long-file-name replacement below runs
				// on text containing "[#".
				args = formattedHelper.ParseString(args, null, false, out timeout, false, true, false);
				if (timeout != null && args.Contains("[#"))
				{
					args = formattedHelper.ReplaceLongFileNameLink(args);
				}

				#endregion

				#region Parsing icon paths

				// The target is split into file name and folder. InstallDirSet later uses ExeName
				// and ExePath to locate the installation directory.
				var exe = !string.IsNullOrEmpty(shortcutTarget) ? new ZlpFileInfo(shortcutTarget).Name : string.Empty;
				var path2 = !string.IsNullOrEmpty(shortcutTarget) ? new ZlpFileInfo(shortcutTarget).DirectoryName : string.Empty;

				var shortCutWorkingDirectory = shortcutData.Attribute("work_dir");

				var workingDirectory = shortCutWorkingDirectory != null && !string.IsNullOrEmpty(shortCutWorkingDirectory.Value)
											? (new ZlpFileInfo(shortCutWorkingDirectory.Value).FullName)
											: string.Empty;

				string shortCutIconPath = shortcutData.Attribute("icon_path") != null ? shortcutData.Attribute("icon_path").Value : string.Empty;

				string icon = shortCutIconPath;

				int iconIndex = 0;
				string imageIcon = string.Empty;
				var shortCutIconExtacted = shortcutData.Attribute("icon_extracted");

				if (shortCutIconExtacted != null && !string.IsNullOrEmpty(shortCutIconExtacted.Value))
				{
					// An extracted icon name is resolved relative to the folder of
					// DiffFileLocation.
					imageIcon = ZlpPathHelper.Combine(ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation), shortCutIconExtacted.Value);

				}

				// The part after the last comma is the icon index. For example, C:\app\a.exe,2
				// gives icon C:\app\a.exe and index 2, while ",3" falls back to the shortcut
				// target with index 3.
				if (shortCutIconPath.Contains(","))
				{
					icon = shortCutIconPath.Substring(0, shortCutIconPath.LastIndexOf(","));
					if (String.IsNullOrEmpty(icon))
					{
						icon = !string.IsNullOrEmpty(shortcutTarget)
							   ? shortcutTarget : "";
					}

					// Text after the comma that is not an integer makes Convert.ToInt32 throw a
					// FormatException.
					iconIndex = Convert.ToInt32(shortCutIconPath.Substring(shortCutIconPath.LastIndexOf(",") + 1));
				}
				#endregion

				#region Parsing shortcut with state

				var stateAttribute = shortcutData.Attribute("wnd_style");

				var showCmd = ShortCutShowCmd.Normal;
				if (stateAttribute != null)
				{
					// Only "3" and "7" change the state; any other value keeps Normal.
					switch (stateAttribute.Value)
					{
						case "3":
							{
								showCmd = ShortCutShowCmd.Maximized;
							} break;
						case "7":
							{
								showCmd = ShortCutShowCmd.Minimized;
							} break;
					}
				}
				#endregion

				// DirInfo copies attributes of the parent directory element. FullPath,
				// Directory_id, Directory_Parent and DefaultDir must exist; the others default to
				// empty text, false or 0.
				var shortCut =
					new ShortCutInfo
					{
						Name = element.Attribute("name").Value,
						ExeName = exe,
						Directory = path,
						Icon = icon,
						IconIndex = iconIndex,
						Strategy = "MsiGenerator",
						ExePath = path2,
						Arguments = args,
						IsAdv = adv,
						WorkingDirectory = workingDirectory,
						ShowCmd = showCmd,
						DirInfo = new DirInfo
						{
							Path = element.Parent.Attribute("FullPath").Value,
							DirectoryId = element.Parent.Attribute("Directory_id").Value,
							DirectoryParent = element.Parent.Attribute("Directory_Parent").Value,
							DefDir = element.Parent.Attribute("DefaultDir").Value,
							PerUser = element.Parent.Attribute("PerUser") != null && element.Parent.Attribute("PerUser").Value != "0",
							ShortDirName = element.Parent.Attribute("ShortDirName") == null ? "" : element.Parent.Attribute("ShortDirName").Value,
							PropertyName = element.Parent.Attribute("PropertyName") == null ? "" : element.Parent.Attribute("PropertyName").Value,
							PropertyValue = element.Parent.Attribute("PropertyValue") == null ? "" : element.Parent.Attribute("PropertyValue").Value,
							CompAttr = Convert.ToInt16(element.Parent.Attribute("CompAttr") == null ? "0" : element.Parent.Attribute("CompAttr").Value),
							DirCustomAction = new CustomActionStruct
							{
								Action = element.Parent.Attribute("CA_Action") == null ? "" : element.Parent.Attribute("CA_Action").Value,
								Type = element.Parent.Attribute("CA_Type") == null ? "" : element.Parent.Attribute("CA_Type").Value,
								Source = element.Parent.Attribute("CA_Source") == null ? "" : element.Parent.Attribute("CA_Source").Value,
								Target = element.Parent.Attribute("CA_Target") == null ? "" : element.Parent.Attribute("CA_Target").Value,
								Condition = element.Parent.Attribute("CA_Condition") == null ? "" : element.Parent.Attribute("CA_Condition").Value,
								Sequence = element.Parent.Attribute("CA_Sequence") == null ? "" : element.Parent.Attribute("CA_Sequence").Value
							},

							Files = null
						},

						ExtraxtedIconPath = imageIcon
					};
				shortCuts.Add(shortCut);
			}
			// When no element qualifies, the previously held Shortcuts value is left unchanged.
			if (shortCuts.Any())
				Shortcuts = shortCuts;
            // InstallDirSet returns the id of the directory it promoted, if any. ReplaceInstallDir
            // then rewrites that id in shortcut arguments so they point to INSTALLDIR.
            var installDirInfo = this.InstallDirSet();
            if (!string.IsNullOrEmpty(installDirInfo))
            {
                this.ReplaceInstallDir(installDirInfo); 
            }

            // Adds SecureCustomProperties with INSTALLDIR as its value when an INSTALLDIR
            // directory record exists that is not marked Update and the property is not yet
            // defined.
            if (DB.Directory.Values.Any(record => record.PersistAction != RecordAction.Update
                                                        && record.DirectoryId == Identifier.INSTALLDIR) 
                && !DB.Property.ContainsKey("SecureCustomProperties"))
            {
                DB.Property.AddRecord("SecureCustomProperties", (string)Identifier.INSTALLDIR);
            }
		}

		/// <summary>
		/// Rewrites every "[oldValue]" in each shortcut's arguments as "[INSTALLDIR]" and stores
		/// the list back. For example, with oldValue APPDIR, "[APPDIR]app.exe" becomes
		/// "[INSTALLDIR]app.exe".
		/// </summary>
		private void ReplaceInstallDir(string oldValue)
		{
			if (Shortcuts != null)
			{
				var shortcutList = new List<ShortCutInfo>();
				for (int i = 0; i < Shortcuts.Count(); i++)
				{
					var shortcut = Shortcuts.ElementAt(i);
					var argument = shortcut.Arguments.IndexOf("[" + oldValue + "]") != -1 ? shortcut.Arguments.Replace("[" + oldValue + "]", "[INSTALLDIR]") : shortcut.Arguments;
					shortcut.Arguments = argument;
					shortcutList.Add(shortcut);
				}
				Shortcuts = shortcutList;
			}
		}

		/// <summary>
		/// Returns an empty string when INSTALLDIR already exists, the package is an Mst, or,
		/// outside silent mode, the configured InstallDir is empty or matches no directory path
		/// case-insensitively. Otherwise it returns the id of the directory chosen and promoted to
		/// INSTALLDIR.
		/// </summary>
		public string InstallDirSet()
		{
			if (DB.Directory.ContainsKey(Identifier.INSTALLDIR))
			{
				return string.Empty;
			}
			if (GeneralConfiguration.PackageType == PackageType.Mst)
			{
				return string.Empty;
			}
			if (!GeneralConfiguration.IsSilenceMode)
			{
				if (string.IsNullOrEmpty(GeneralConfiguration.InstallDir))
				{
					return string.Empty;
				}

				var directory = DB.Directory.Values
					.FirstOrDefault(record => record.Path.Equals(GeneralConfiguration.InstallDir, StringComparison.InvariantCultureIgnoreCase));

				if (directory == null)
				{
					return string.Empty;
				}

				// The id string is captured before the overload runs, because the overload can
				// rename the record to INSTALLDIR.
				var result = directory.DirectoryId.ToString();
				InstallDirSet(directory.DirectoryId);

				return result;
			}

			// In silent mode the choice falls through tiers: the largest file that is a shortcut
			// .exe target, then the shortest shortcut target directory, then the largest .exe in
			// the File table, then the largest file or first ordinary directory.
			var found = false;
			string installDir = null;

			if (Shortcuts != null)
			{
				var fileRecords = new List<FileRecord>();
				var executables = Shortcuts.Where(shortcut => !string.IsNullOrEmpty(shortcut.ExeName) && shortcut.ExeName.ToLower().EndsWith(".exe"));
				foreach (var shortCut in executables)
				{
					Identifier dirId = null;

					var exeDir = shortCut.ExePath.ToLower();

					var exe = new Identifier(shortCut.ExeName, false);

					if (DB.File.ContainsKey(exe))
					{
						// Finds directories whose resolved path equals the shortcut's target
						// folder, ignoring case.
						var dirs = DB.Directory.Values.Where(dir => DB.Directory.GetPath(dir.DirectoryId).ToLower().CompareTo(exeDir) == 0);
						if (dirs != null && dirs.Count() > 0)
						{
							dirId = dirs.FirstOrDefault().DirectoryId;
						}

						if (dirId != null)
						{
							var dir = ZlpPathHelper.GetDirectoryPathNameFromFilePath(DB.File[exe].SetPath).ToLower();

							// A file is kept only when the folder of its set path equals that directory's path.
							// When no directory matched, it is kept unconditionally.
							if (DB.Directory.GetPath(dirId).ToLower().CompareTo(dir) == 0)
							{
								fileRecords.Add(DB.File[exe]);
							}
						}
						else
						{
							fileRecords.Add(DB.File[exe]);
						}
					}
				}

				if (fileRecords.Count > 0)
				{
					// Picks the largest file size. Because the comparison is strict, the earliest
					// of equal-sized files wins.
					FileRecord biggestFile = null;
					foreach (var fileRecord in fileRecords)
					{
						if (biggestFile == null)
						{
							biggestFile = fileRecord;
						}
						else
						{
							if (fileRecord.FileSize > biggestFile.FileSize)
							{
								biggestFile = fileRecord;
							}
						}
					}

					if (biggestFile != null)
					{
						DirectoryRecord dirRec = DB.Directory[DB.Component[biggestFile.Component_].Directory];

						var nn = dirRec.DirRealName.ToLower();

						// A directory named bin or binn, in any case, is replaced by its parent,
						// so the installation root sits one level above the binaries.
						if (nn.CompareTo("bin") == 0 || nn.CompareTo("binn") == 0)
						{
							dirRec = DB.Directory.Values.Where(dd => dd.DirectoryId == dirRec.Directory_Parent).FirstOrDefault();
						}

						installDir = dirRec.DirectoryId.ToString();

						// INSTALLDIR is created only if no directory record already carries that
						// id. installDir is returned in either case.
						if (DB.Directory.Values.FirstOrDefault(directory => directory.DirectoryId == Identifier.INSTALLDIR) == null)
						{
							InstallDirSet(dirRec.DirectoryId);
						}

						fileRecords.Clear();

						found = true;
					}
				}
			}

			if (!found)
			{
				if (Shortcuts != null)
				{
					var dirIdentifiers = new List<DirectoryRecord>();
					// Shortcuts are taken here regardless of target extension; each is mapped to
					// the first directory with a matching path.
					var existingDistinctDirs = Shortcuts.Where(sht => !string.IsNullOrEmpty(sht.ExePath));

					foreach (var sCut in existingDistinctDirs)
					{
						var exeDir = sCut.ExePath.ToLower();

						var dirs = DB.Directory.Values.Where(dir => DB.Directory.GetPath(dir.DirectoryId).ToLower().CompareTo(exeDir) == 0);
						if (dirs != null && dirs.Count() > 0)
						{
							dirIdentifiers.Add(DB.Directory[dirs.FirstOrDefault().DirectoryId]);
						}
					}
					// Chooses the matched directory with the shortest Path string; ties keep the
					// earliest.
					DirectoryRecord minDir = null;

					foreach (var dir in dirIdentifiers)
					{
						if (minDir == null)
						{
							minDir = dir;
						}
						else
						{
							if (dir.Path.Length < minDir.Path.Length)
							{
								minDir = dir;
							}
						}
					}

					if (minDir != null)
					{
						var nn = minDir.DirRealName.ToLower();

						if (nn.CompareTo("bin") == 0 || nn.CompareTo("binn") == 0)
						{
							minDir = DB.Directory.Values.Where(dd => dd.DirectoryId == minDir.Directory_Parent).FirstOrDefault();
						}

						installDir = minDir.DirectoryId.ToString();

						if (DB.Directory.Values.FirstOrDefault(directory => directory.DirectoryId == Identifier.INSTALLDIR) == null)
						{
							InstallDirSet(minDir.DirectoryId);
						}

						dirIdentifiers.Clear();
						found = true;
					}
				}
			}

			// allExeCount stays 0 unless the third tier runs and finds executables. A nonzero
			// count ends the method at the return below, even without a promotion.
			var allExeCount = 0;
			if (!found)
			{
				var allExes = DB.File.Values.Where(fl => fl.SetPath.ToLower().EndsWith(".exe"));
				if (allExes != null)
				{
					allExeCount = allExes.Count();
					if (allExeCount > 0)
					{
						// Picks the first File record whose size equals the largest size among the
						// .exe files.
						var fileRecord = DB.File.Values.Where(fl => fl.FileSize == allExes.Max(f => f.FileSize)).FirstOrDefault();
						DirectoryRecord minDir = DB.Directory[DB.Component[fileRecord.Component_].Directory];
						var nn = minDir.DirRealName.ToLower();

						if (nn.CompareTo("bin") == 0 || nn.CompareTo("binn") == 0)
						{
							minDir = DB.Directory.Values.Where(dd => dd.DirectoryId == minDir.Directory_Parent).FirstOrDefault();
						}
						installDir = minDir.DirectoryId.ToString();

						if (DB.Directory.Values.FirstOrDefault(directory => directory.DirectoryId == Identifier.INSTALLDIR) == null)
						{
							InstallDirSet(minDir.DirectoryId);
						}

						found = true;
					}
				}
			}

			// found is true only when a tier set installDir, so that value is returned here.
			if (found || (allExeCount != 0))
			{
				return installDir;
			}

			// When the File table is empty, the Where predicate never runs, Max is never
			// evaluated, and file is null, so the first directory with a path that is neither an
			// MSI directory nor marked for removal is used.
			var file = DB.File.Values.Where(fl => fl.FileSize == DB.File.Values.Max(f => f.FileSize)).FirstOrDefault();

			DirectoryRecord validDir = null;

			if (file != null)
			{
				validDir = DB.Directory[DB.Component[file.Component_].Directory];
			}
			else
			{
				validDir = DB.Directory.Values.Where(dir => !string.IsNullOrEmpty(dir.Path)
											&& !dir.IsMsiDir && !dir.ToRemove).FirstOrDefault();
			}

			if (validDir != null)
			{
				var nn = validDir.DirRealName.ToLower();

				if (nn.CompareTo("bin") == 0 || nn.CompareTo("binn") == 0)
				{
					validDir = DB.Directory.Values.Where(dd => dd.DirectoryId == validDir.Directory_Parent).FirstOrDefault();
				}

				// This last tier returns an id only when it creates INSTALLDIR itself; otherwise
				// the method returns null.
				if (DB.Directory.Values.FirstOrDefault(directory => directory.DirectoryId == Identifier.INSTALLDIR) == null)
				{
					InstallDirSet(validDir.DirectoryId);
					return (string)validDir.DirectoryId;
				}
			}

			return null;
		}

		/// <summary>
		/// Makes dir the INSTALLDIR if none exists, then retargets component, IniFile,
		/// CreateFolder, RemoveIniFile and RemoveFile rows from dir to INSTALLDIR, skipping rows
		/// marked Delete. The retargeting runs even when INSTALLDIR already existed.
		/// </summary>
		private static void InstallDirSet(Identifier dir)
		{
			if (!DB.Directory.ContainsKey(Identifier.INSTALLDIR))
			{
				// Children are reparented first, while their Directory_Parent still holds the old
				// id.
				foreach (var f in DB.Directory.Values.Where(sv => sv.Directory_Parent == dir))
				{
					f.Directory_Parent = Identifier.INSTALLDIR;
				}

				// An MSI directory is handled by AddInstallDir. Any other record is re-keyed: its
				// id is changed, the old key is removed, and the record is added back under
				// INSTALLDIR.
				if (DB.Directory[dir].IsMsiDir)
				{
					DB.Directory.AddInstallDir(DB.Directory[dir].DirectoryId);
				}
				else
				{
					DirectoryRecord dirRec = DB.Directory[dir];
					dirRec.DirectoryId = Identifier.INSTALLDIR;
					DB.Directory.Remove(dir);
					DB.Directory.Add(dirRec.DirectoryId, dirRec);
				}
			}

			foreach (var comp in DB.Component.Values.Where(sv => sv.Directory == dir && sv.PersistAction != RecordAction.Delete))
			{
				comp.Directory = Identifier.INSTALLDIR;
			}

			foreach (var iniRec in DB.IniFile.Values.Where(sv => sv.DirProperty == dir && sv.PersistAction != RecordAction.Delete))
			{
				iniRec.DirProperty = Identifier.INSTALLDIR;
			}
			foreach (var iniCreateFolder in DB.CreateFolder.Values.Where(sv => sv.Directory == dir && sv.PersistAction != RecordAction.Delete))
			{
				iniCreateFolder.Directory = Identifier.INSTALLDIR;
			}
			foreach (var iniRec in DB.RemoveIniFile.Values.Where(sv => sv.DirProperty == dir && sv.PersistAction != RecordAction.Delete))
			{
				iniRec.DirProperty = Identifier.INSTALLDIR;
			}
			foreach (var iniRec in DB.RemoveFile.Values.Where(sv => sv.DirProperty == dir && sv.PersistAction != RecordAction.Delete))
			{
				iniRec.DirProperty = Identifier.INSTALLDIR;
			}
		}
	}
}
