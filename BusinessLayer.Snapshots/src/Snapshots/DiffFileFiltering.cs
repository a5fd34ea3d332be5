namespace BusinessLayer.Snapshots.Snapshots {
  using System;
  using System.Collections.Generic;
  using System.Diagnostics.CodeAnalysis;
  using System.Linq;
  using System.Reflection;
  using System.Text;
  using System.Text.RegularExpressions;
  using System.Xml.Linq;

  using BusinessLayer.Common.Messaging;
  using BusinessLayer.Common.Utils;

  using log4net;

  using Microsoft.Win32.SafeHandles;

  using ZetaLongPaths;
  using ZetaLongPaths.Native;

  /// <summary>
  /// Marks snapshot entries (folders, files, registry keys and values, network drives, environment
  /// variables, network connections, printers and services) as included ("1") or excluded ("0") by
  /// the rule items, then excludes folders and keys left with nothing included.
  /// </summary>
  [Obsolete]
  public class DiffFileFiltering {
    /// <summary>
    /// The logging.
    /// </summary>
    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Фильтрация дифф-файла.
    /// </summary>
    /// <param name="diffFile">
    /// XML-документ дифф-файла.
    /// </param>
    /// <param name="excl">
    /// XML-документ файла с правилами фильтрации.
    /// </param>
    public static void Filtering(XDocument diffFile, XContainer excl) {
      // This must run first: every matcher below reads only the prepared SetLoc, SetName and
      // SetValue attributes, never the raw location, name and value attributes.
      ExcListPreparing(excl);
      // The rules document is changed in place by the step above, so passing the same rules to a
      // later call prepares them again from the raw attributes.
      FilteringByExc(excl, diffFile.Root);
    }

    /// <summary>
    /// Создаёт в правилах фильтрации атрибуты аналогичные атрибутам
    /// осуществляющим фильтрацию, но без преобразования переменных среды.
    /// </summary>
    /// <param name="excl">
    /// XML-документ файла с правилами фильтрации.
    /// </param>
    private static void ExcListPreparing(XContainer excl) {
      // Each item is prepared on its own, so an item that throws is logged and skipped while the
      // rest are still prepared.
      foreach (XElement element in excl.Descendants("item")) {
        try {
          if (element.Attribute("location") != null
            && !String.IsNullOrEmpty(element.Attribute("location").Value)) {
            // The pattern is lower-cased before expansion, so any variable name or template id
            // inside it reaches the expansion in lower case.
            element.SetAttributeValue("SetLoc", EnvironmentVariableParsing(element.Attribute("location").Value.ToLower()));
          }

          if (element.Attribute("name") != null
            && !String.IsNullOrEmpty(element.Attribute("name").Value)) {
            element.SetAttributeValue("SetName", EnvironmentVariableParsing(element.Attribute("name").Value.ToLower()));
          }

          if (element.Attribute("value") != null
            && !String.IsNullOrEmpty(element.Attribute("value").Value)) {
            element.SetAttributeValue("SetValue", EnvironmentVariableParsing(element.Attribute("value").Value.ToLower()));
          }
        } catch (Exception schema) {
          Log.Error(String.Format("{0}\n{1}\n", schema.Message, schema.StackTrace));
        }
      }
    }

    /// <summary>
    /// Заменяет изменённый на SelectedForDeletion атрибут include у элементов
    /// на основании правил фильтрации.
    /// </summary>
    /// <param name="excl">
    /// XML-документ файла с правилами фильтрации.
    /// </param>
    /// <param name="root">
    /// Элемент документа (XML-документ дифф-файла), описывающий корневую папку.
    /// </param>
    private static void FilteringByExc(XContainer excl, XContainer root) {
      // Any exception in this pass is logged and ends the whole pass, so later resource kinds and
      // the empty-folder step are not applied.
      try {
        Log.Info(Messages.GetText("FILTERING_DIR_FILES"));
        IEnumerable<XElement> cont = root.Descendants("dir");

        foreach (XElement container in cont) {
          // The path is built from the root folder down, each segment with trailing backslashes
          // removed. For example, "C:\", "Windows" and "System32" give "c:\windows\system32".
          string elementAncestors =
            String.Join(@"\", container
              .AncestorsAndSelf("dir").Select(e => e.Attribute("path").Value.TrimEnd('\\')).Reverse().ToArray()).ToLower();

          // The matchers expect the folder path to end in exactly one backslash, as in
          // "c:\windows\system32\".
          if (!elementAncestors.EndsWith("\\")) {
            elementAncestors += "\\";
          }

          // Exclusion runs before inclusion for every entry, so an inclusion rule that matches
          // always overrides an exclusion for the same entry.
          LocalDriveByExc(container, elementAncestors, excl, "exclusion");
          LocalDriveByExc(container, elementAncestors, excl, "inclusion");
        }

        Log.Info(Messages.GetText("FILTERING_NET_DRIVES"));
        cont = root.Descendants("drive");

        foreach (XElement container in cont) {
          NetworkDriveByExc(container, excl, "exclusion");
          NetworkDriveByExc(container, excl, "inclusion");
        }

        Log.Info(Messages.GetText("FILTERING_ENVS"));
        cont = root.Descendants("var");

        foreach (XElement container in cont) {
          EnvVariableByExc(container, excl, "exclusion");
          EnvVariableByExc(container, excl, "inclusion");
        }

        Log.Info(Messages.GetText("FILTERING_NET_CONNS"));
        cont = root.Descendants("netConnection");

        foreach (XElement container in cont) {
          NetConnectionByExc(container, excl, "exclusion");
          NetConnectionByExc(container, excl, "inclusion");
        }

        Log.Info(Messages.GetText("FILTERING_PRINTERS"));
        cont = root.Descendants("printer");

        foreach (XElement container in cont) {
          PrinterByExc(container, excl, "exclusion");
          PrinterByExc(container, excl, "inclusion");
        }

        Log.Info(Messages.GetText("FILTERING_SERVICES"));
        cont = root.Descendants("service");

        foreach (XElement container in cont) {
          ServiceByExc(container, excl, "exclusion");
          ServiceByExc(container, excl, "inclusion");
        }

        Log.Info(Messages.GetText("FILTERING_REGISTRY"));
        cont = root.Descendants("key");

        foreach (XElement container in cont) {
          // Registry paths are built the same way as folder paths: joined from the outer key down,
          // lower-cased and ending in a backslash.
          string elementAncestors =
            String.Join(@"\", container
              .AncestorsAndSelf("key").Select(e => e.Attribute("path").Value.TrimEnd('\\')).Reverse().ToArray()).ToLower();

          if (!elementAncestors.EndsWith("\\")) {
            elementAncestors += "\\";
          }

          RegistryByExc(container, elementAncestors, excl, "exclusion");
          RegistryByExc(container, elementAncestors, excl, "inclusion");
        }

        // This runs after all rules are applied, because it depends on the final incl values of
        // files and values.
        EmptyDirExcl(root);
        EmptyKeyExcl(root);
        Log.Info(Messages.GetText("DIFFFILE_FILTERED"));
      } catch (Exception d) {
        Log.Error(String.Format("{0}\n{1}\n", d.Message, d.StackTrace));
      }
    }

    /// <summary>
    /// Исключает из перечня обрабатываемых на основании правил фильтрации
    /// файлы и директории. Например:
    /// <item resource="directory" action="exclusion" location="(?i)^_Microsoft\s+Help\s+Workshop$" />
    /// <item resource="file" action="exclusion" location="^[C-Z]:\\(Windows|WinNT|ProgramFiles|Program\s+Files(.*)|Docume~1|Temp|DOCUME~1|\$.*|Programme|2\-eDicom)$" name="^desktop\.ini$" />
    /// <item resource="appendedfilescontent" action="inclusion" location="^[C-Z]:\\(Documents\s+and\s+Settings|Пользователи|Users)$" value="^[A-z]:\\Users\\.*\.bat.*" />
    /// </summary>
    /// <param name="container">
    /// Элемент XML-документа дифф-файла:
    /// <dir path="" name="x64" incl="1">
    ///   <file name="Thumbs.db" incl="1" lcr="22.03.2010 1:50:56.889" />
    /// </dir>
    /// </param>
    /// <param name="elementAncestors">
    /// Полный путь папки с закрывающим back-slash.
    /// </param>
    /// <param name="excl">
    /// XML-документ файла с правилами фильтрации.
    /// </param>
    /// <param name="action">
    /// Значение из В3 при котором товоряся об исключении или включении файлов.
    /// </param>
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Reviewed. Suppression is OK here.")]
    private static void LocalDriveByExc(XElement container, string elementAncestors, XContainer excl, string action) {
      // Отбираем только те правила, которые распространяются на локальные директории и файлы
      IEnumerable<XElement> exclusions = excl.Descendants("item").Where(
        element => {
                     // Items without a resource or action attribute are skipped here. The registry
                     // and other matchers instead read these attributes without a null check.
                     XAttribute resourceAttribute = element.Attribute("resource");
                     XAttribute actionAttribute = element.Attribute("action");
                     return actionAttribute != null && actionAttribute.Value.ToLower() == action 
                      && (resourceAttribute != null && (resourceAttribute.Value == "directory" || resourceAttribute.Value == "file" || resourceAttribute.Value == "appendedfilescontent"));
                   });

      // Rules are applied in document order. A rule that marks the whole folder returns at once,
      // so later rules of the same action are not applied to this folder in this pass.
      foreach (XElement exclusion in exclusions) {
        Regex locationR = null, nameR = null, valueR = null;
        string resource = exclusion.Attribute("resource").Value, 
               location = "", 
               objName = "", 
               objValue = "";

        var match = false;
        // The value written to incl is "1" for inclusion and "0" for every other action.
        string incl = action.CompareTo("inclusion") == 0 ? "1" : "0";

        if (exclusion.Attribute("SetLoc") != null
          && !String.IsNullOrEmpty(exclusion.Attribute("SetLoc").Value)) {
          // This is the value prepared from location and may be "*" when an environment variable
          // could not be resolved.
          location = exclusion.Attribute("SetLoc").Value.ToLower();

          // Если правило применимо к правилу требующему рекурсивной обработки.
          if (location.StartsWith("^") && location.Contains("\\")) {
            // This takes the literal text between "^" and the first backslash. For example,
            // "^c:\\windows$" gives "c:".
            string test2 = location.Substring(1, location.IndexOf("\\") - 1);

            // A first segment holding "|" or "[" is not literal, so the prefix check is skipped
            // and only the regex decides.
            if (!test2.Contains("|") && !test2.Contains("[") && elementAncestors.StartsWith(test2)) {
              // This skips "^", the first segment and the two characters of an escaped backslash.
              // For "^c:\\windows\\system$" it gives "windows\\system$", and the prefix becomes
              // "c:\windows".
              string test3 = location.Substring(test2.Length + 3);
              if (test3.Contains("\\")) {
                test2 = test2 + "\\" + test3.Substring(0, test3.IndexOf("\\"));
                if (!test2.Contains("|") && !elementAncestors.StartsWith(test2)) {
                  continue;
                }
              }
            } else if (!test2.Contains("|") && !test2.Contains("[") && !elementAncestors.StartsWith(test2)) {
              continue;
            }
          }

          try {
            // An invalid location pattern drops only this rule. A non-matching location also drops
            // the rule, so name and value are never checked without a location match.
            locationR = new Regex(location, RegexOptions.IgnoreCase);
            match = locationR.Match(elementAncestors).Success;
            if (!match) {
              continue;
            }
          } catch (Exception) {
            continue;
          }
        }

        if (exclusion.Attribute("SetName") != null
          && !String.IsNullOrEmpty(exclusion.Attribute("SetName").Value)) {
          objName = exclusion.Attribute("SetName").Value.ToLower();
          // "{parent}" is replaced by the last segment of the folder path. For example,
          // "c:\windows\system32\" gives "system32", so the name rule can refer to the folder that
          // holds the file.
          if (objName.Contains("{parent}")) {
            string test = elementAncestors;
            
            if (test.EndsWith("\\")) {
              do {
                test = test.Substring(0, test.Length - 1);
              } while (test.EndsWith("\\"));
            }

            string testparent = test.Substring(test.LastIndexOf("\\") + 1).ToLower();
            objName = objName.Replace("{parent}", testparent);
          }

          try {
            nameR = new Regex(objName, RegexOptions.IgnoreCase);
          } catch (Exception) {
            continue;
          }
        }

        if (exclusion.Attribute("SetValue") != null
          && !String.IsNullOrEmpty(exclusion.Attribute("SetValue").Value)) {
          objValue = exclusion.Attribute("SetValue").Value.ToLower();
          try {
            valueR = new Regex(objValue, RegexOptions.IgnoreCase);
          } catch (Exception) {
            // If the value pattern fails to compile, the rule is still kept when its value is
            // exactly "{bin_file}". In that case valueR stays null.
            if (objValue.CompareTo("{bin_file}") != 0) {
              continue;
            }
          }
        }

        switch (resource) {
          case "directory":
            // A directory rule acts only through its location. A rule with no location never marks
            // a folder.
            if (String.IsNullOrEmpty(location) || !match) {
              continue;
            }

            // The folder and its direct file children are marked together. Nested folders are
            // marked only when their own full path matches.
            container.Attribute("incl").Value = incl;

            if (container.HasElements) {
              foreach (XElement el in container.Elements("file")) {
                el.Attribute("incl").Value = incl;
              }
            }

            return;
          case "file":
          case "appendedfilescontent":
            var locationB = !String.IsNullOrEmpty(location);
            var nameB = !String.IsNullOrEmpty(objName);
            var valueB = !String.IsNullOrEmpty(objValue);
            var skip = false;

            if (locationB && match) {
              skip = true;
              // A location-only rule marks the whole folder. When name or value is also given, the
              // location match only narrows the search, and files are marked one by one.
              if (!nameB && !valueB) {
                container.Attribute("incl").Value = incl;

                if (container.HasElements) {
                  foreach (XElement element in container.Elements("file")) {
                    element.Attribute("incl").Value = incl;
                  }
                }

                return;
              }
            }

            if (!locationB || skip) {
              if (container.HasElements) {
                foreach (XElement element in container.Elements("file")) {
                  // skip is reused as the per-file match flag and starts as false for every file.
                  skip = false;

                  // Если объект name определён и он удовлетворяет упрощённому правилу
                  if (nameB && nameR != null && nameR.Match(element.Attribute("name").Value).Success) {
                    skip = true;
                  }

                  // Если необходимо проверить значение файла
                  if (valueB) {              
                    // Файл бинарного, true если это требуется
                    if (objValue.CompareTo("{bin_file}") == 0) {
                      
                      // Если об этом файле правило name без объекта value, пропускаем его
                      if (nameB && !skip) {
                        // When both name and "{bin_file}" are given, only files whose names match
                        // are analysed.
                        continue;
                      }

                      try {
                        string filePath = ZlpPathHelper.Combine(elementAncestors, element.Attribute("name").Value);
                        FileAttributes attributes = ZlpIOHelper.GetFileAttributes(filePath);
                        // Attributes are reset to Normal so the file can be opened for read and
                        // write, and are restored right after the analyzer is created.
                        ZlpIOHelper.SetFileAttributes(filePath, FileAttributes.Normal);

                        // Получаем анализатор файла.
                        SafeFileHandle safeHandle =
                          ZlpIOHelper.CreateFileHandle(
                            filePath, CreationDisposition.OpenExisting, FileAccess.GenericAll, FileShare.Read);
                        // The stream is opened read and write on a handle that was opened with
                        // GenericAll. The original attributes are put back before the content is
                        // analysed.
                        System.IO.FileStream fileStream = new System.IO.FileStream(safeHandle, System.IO.FileAccess.ReadWrite);
                        FileAnalyzer.Analyzer analyzer = new FileAnalyzer.Analyzer(fileStream);
                        ZlpIOHelper.SetFileAttributes(filePath, attributes);

                        // Анализируем файл.
                        FileAnalyzer.FileInfo shot = analyzer.Analyze();

                        // Проверяем, bin ли это. Если да, то отбираем.
                        if (shot.FileType != FileAnalyzer.FileType.Binary) {
                          // Only files the analyzer reports as Binary are marked. Any failure
                          // while opening or analysing leaves the file unmarked.
                          continue;
                        }

                        element.Attribute("incl").Value = incl;
                        continue;
                      } catch (Exception) {
                        continue;
                      }
                    }
                    
                    // Если об этом файле правило name без объекта value, пропускаем его
                    if (nameB && !skip) {
                      // When name and a value pattern are both given, the file name must match
                      // before its content is read.
                      continue;
                    }

                    // Иначе "стандартная" проверка файла
                    if (valueR == null) {
                      continue;
                    }

                    try {
                      string filePath = ZlpPathHelper.Combine(elementAncestors, element.Attribute("name").Value);
                      FileAttributes attributes = ZlpIOHelper.GetFileAttributes(filePath);
                      ZlpIOHelper.SetFileAttributes(filePath, FileAttributes.Normal);

                      // The whole file is read as text and matched against the value pattern, so
                      // large files are read completely.
                      string fileData = ZlpIOHelper.ReadAllText(filePath);

                      if (valueR.Match(fileData).Success) {
                        skip = true;
                      }

                      // Attributes are restored only on success. If the read throws, the file
                      // keeps the Normal attribute.
                      ZlpIOHelper.SetFileAttributes(filePath, attributes);
                    } catch (Exception) {
                      continue;
                    }
                  }

                  if (skip) {
                    // Files are marked one by one. The folder's own incl is never changed by a
                    // name or value rule.
                    element.Attribute("incl").Value = incl;
                  }
                }
              }
            }

            break;
        }
      }
    }

    /// <summary>
    /// Исключает из перечня обрабатываемых на основании правил фильтрации
    /// ключи реестра и их значения. Например:
    /// <item resource="registry" action="exclusion" location="^HKC(|U)\\Software\\Microsoft(|\\Windows|\\Windows\ NT)?(|\\CurrentVersion)?(|\\Shell(|\ Folders))?$" name="(?i)^Administrative\s+Tools\s+Common\s+Programs$" />
    /// <item resource="registry" action="exclusion" location="(?i)^HKL\\SOFTWARE\\(Borland(.*)|JavaSoft|(Microsoft(|\\Windows|\\Windows\ NT)\\CurrentVersion))$" name="(?i)^description$|^(language(.*))?version$|^product$|^type$|^useCount$|^vendor$|^languages$" />
    /// <item resource="registry" action="exclusion" location="^HKL\\SOFTWARE\\Microsoft(|\\Windows|\\Windows\ NT)?(|\\CurrentVersion)?(|\\(Policies|Group\ Policy|WindowsUpdate|System\\Scripts))$" name="(?i)(\\Startup$|(.*)Script$|^TaskCache$)" value="" type="binary" />
    /// </summary>
    /// <param name="container">
    /// Элемент XML-документа дифф-файла:
    /// <key path="S-1-5-19_User" incl="1">
    ///   <key path="FRE53EB78$_Classes" incl="1" />
    ///   <key path="FRE53EB8BF$_Network" incl="1">
    ///     <key path="Persistent" incl="1" />
    ///   </key>
    /// </key>
    /// </param>
    /// <param name="elementAncestors">
    /// Полный путь папки с закрывающим back-slash.
    /// </param>
    /// <param name="excl">
    /// XML-документ файла с правилами фильтрации.
    /// </param>
    /// <param name="action">
    /// Значение из В3 при котором товоряся об исключении или включении файлов.
    /// </param>
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Reviewed. Suppression is OK here.")]
    private static void RegistryByExc(XElement container, string elementAncestors, XContainer excl, string action) {
      // Отбираем только те правила, которые распространяются на реестр
      IEnumerable<XElement> exclusions = excl.Descendants("item").Where(
        element => {
                     // Unlike the file rules, this filter reads resource and action without null
                     // checks, so an item missing either one throws. The exception is caught by
                     // the caller and ends the pass.
                     string resource = element.Attribute("resource").Value;
                     return element.Attribute("action").Value.ToLower() == action && resource == "registry";
                   });

      foreach (XElement exclusion in exclusions) {
        Regex loc = null, nam = null, val = null;
        string location = "", name = "", value = "";

        var match = false;
        string incl = action.CompareTo("inclusion") == 0 ? "1" : "0";

        if (exclusion.Attribute("SetLoc") != null
          && !String.IsNullOrEmpty(exclusion.Attribute("SetLoc").Value)) {
          // The prefix check and regex step below work the same way as the folder rules, but are
          // applied to the registry key path.
          location = exclusion.Attribute("SetLoc").Value.ToLower();

          // Если правило применимо к правилу требующему рекурсивной обработки.
          if (location.StartsWith("^") && location.Contains("\\")) {
            string test2 = location.Substring(1, location.IndexOf("\\") - 1);

            if (!test2.Contains("|") && !test2.Contains("[") && elementAncestors.StartsWith(test2)) {
              string test3 = location.Substring(test2.Length + 3);
              if (test3.Contains("\\")) {
                test2 = test2 + "\\" + test3.Substring(0, test3.IndexOf("\\"));
                if (!test2.Contains("|") && !elementAncestors.StartsWith(test2)) {
                  continue;
                }
              }
            } else if (!test2.Contains("|") && !test2.Contains("[") && !elementAncestors.StartsWith(test2)) {
              continue;
            }
          }

          try {
            loc = new Regex(location, RegexOptions.IgnoreCase);
            match = loc.Match(elementAncestors).Success;
            if (!match) {
              continue;
            }
          } catch (Exception) {
            continue;
          }
        }

        if (exclusion.Attribute("SetName") != null
          && !String.IsNullOrEmpty(exclusion.Attribute("SetName").Value)) {
          name = exclusion.Attribute("SetName").Value.ToLower();
          // "{parent}" is replaced by the last segment of the key path, in the same way as for
          // folders.
          if (name.Contains("{parent}")) {
            string test = elementAncestors;

            if (test.EndsWith("\\")) {
              do {
                test = test.Substring(0, test.Length - 1);
              } while (test.EndsWith("\\"));
            }

            string testparent = test.Substring(test.LastIndexOf("\\") + 1).ToLower();
            name = name.Replace("{parent}", testparent);
          }

          try {
            nam = new Regex(name, RegexOptions.IgnoreCase);
          } catch (Exception) {
            continue;
          }
        }

        if (exclusion.Attribute("SetValue") != null
          && !String.IsNullOrEmpty(exclusion.Attribute("SetValue").Value)) {
          value = exclusion.Attribute("SetValue").Value.ToLower();
          try {
            val = new Regex(value, RegexOptions.IgnoreCase);
          } catch (Exception) {
            // Here a value pattern that fails to compile drops the rule, including "{bin_file}".
            // The file rules instead keep a rule whose value is exactly "{bin_file}".
            continue;
          }
        }

        var locb = !String.IsNullOrEmpty(location);
        var namb = !String.IsNullOrEmpty(name);
        var valb = !String.IsNullOrEmpty(value);
        var skip = false;

        if (locb && match) {
          skip = true;
          if (!namb && !valb) {
            container.Attribute("incl").Value = incl;

            if (container.HasElements) {
              // The key and its direct value children are marked together. Subkeys are matched on
              // their own paths.
              foreach (XElement element in container.Elements("value")) {
                element.Attribute("incl").Value = incl;
              }
            }

            return;
          }
        }

        if (!locb || skip) {
          if (container.HasElements) {
            IEnumerable<XElement> vals = container.Elements("value");

            foreach (XElement element in vals) {
              skip = false;

              // Если объект name определён и он удовлетворяет упрощённому правилу
              if (namb && nam != null && nam.Match(element.Attribute("name").Value).Success) {
                skip = true;
              }

              // Если необходимо проверить значение значения
              if (valb) {
                // значение бинарное, true если это требуется
                if (value.CompareTo("{bin_file}") == 0) {
                  // Если об этом файле правило name без объекта value, пропускаем его
                  if (namb && !skip) {
                    continue;
                  }

                  // For "{bin_file}", a value counts as a match when it has a cs attribute and its
                  // type is binary (in any case). Its content is not read.
                  if (element.Attribute("cs") != null
                    && element.Attribute("type") != null
                    && element.Attribute("type").Value.ToLower().CompareTo("binary") == 0) {
                    skip = true;
                  }
                } else {
                  // Если об этом файле правило name без объекта value, пропускаем его
                  if (namb && !skip) {
                    continue;
                  }

                  // Иначе "стандартная" проверка значения

                  // Если тип значения бинарный, его проверка невозможна
                  if (val == null || (value.CompareTo("{bin_file}") != 0 
                    && element.Attribute("cs") != null
                    && element.Attribute("type") != null
                    && element.Attribute("type").Value.ToLower().CompareTo("binary") == 0)) {
                    continue;
                  }

                  string valueData = element.Value;
                  if (element.Attribute("enc") != null) {
                    // A value with an enc attribute holds Base64 text of UTF-8 bytes. It is
                    // decoded before matching, and bad Base64 throws out of the whole pass.
                    valueData = Encoding.UTF8.GetString(Convert.FromBase64String(element.Value));
                  }

                  if (val != null && val.Match(valueData).Success) {
                    skip = true;
                  }
                }
              }

              if (skip) {
                element.Attribute("incl").Value = incl;
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Исключает из перечня обрабатываемых на основании правил фильтрации
    /// сетевые диски. Например:
    /// <item resource="networkdrive" action="exclusion" name="(?i)^(y|z)$" />
    /// </summary>
    /// <param name="container">
    /// Элемент XML-документа дифф-файла:
    /// <drive location="v:" name="v" incl="1" />
    /// </param>
    /// <param name="excl">
    /// XML-документ файла с правилами фильтрации.
    /// </param>
    /// <param name="action">
    /// Значение из В3 при котором товоряся об исключении или включении файлов.
    /// </param>
    private static void NetworkDriveByExc(XElement container, XContainer excl, string action) {
      // Отбираем только те правила, которые распространяются на сетевые диски
      IEnumerable<XElement> exclusions = excl.Descendants("item").Where(
        element => {
                     string resource = element.Attribute("resource").Value;
                     return element.Attribute("action").Value.ToLower() == action && resource == "networkdrive";
                   });

      foreach (XElement exclusion in exclusions) {
        Regex loc = null, nam = null;
        string location = "", name = "";
        string incl = action.CompareTo("inclusion") == 0 ? "1" : "0";

        if (exclusion.Attribute("SetLoc") != null
          && !String.IsNullOrEmpty(exclusion.Attribute("SetLoc").Value)) {
          location = exclusion.Attribute("SetLoc").Value.ToLower();

          try {
            loc = new Regex(location, RegexOptions.IgnoreCase);
          } catch (Exception) {
            continue;
          }
        }

        if (exclusion.Attribute("SetName") != null
          && !String.IsNullOrEmpty(exclusion.Attribute("SetName").Value)) {
          name = exclusion.Attribute("SetName").Value.ToLower();
          try {
            nam = new Regex(name, RegexOptions.IgnoreCase);
          } catch (Exception) {
            continue;
          }
        }

        var locb = !String.IsNullOrEmpty(location);
        var namb = !String.IsNullOrEmpty(name);
        bool success = false;

        // The location pattern is matched against the drive's location attribute, for example
        // "v:", and the name pattern against its name attribute, for example "v".
        if (locb && container.Attribute("location") != null && loc != null 
          && loc.Match(container.Attribute("location").Value).Success) {
          success = true;
        }

        // A location match alone is enough to mark the drive. A name is checked only when the rule
        // has no location or the location matched.
        if (namb) {
          // Если сказано проверить и location, но сам location не удовлетворяет проверки
          // то пропускаем правило.
          if (locb && !success) {
            continue;
          }

          if (nam != null && container.Attribute("name") != null && nam.Match(container.Attribute("name").Value).Success) {
            success = true;
          }
        }

        // Если признаки совпали
        if (success) {
          container.Attribute("incl").Value = incl;
        }
      }
    }

    /// <summary>
    /// Исключает из перечня обрабатываемых на основании правил фильтрации
    /// переменные среды. Например:
    /// <item resource="variable" action="exclusion" location="" name="(?i)^ERRORLEVEL$" />
    /// <item resource="variable" action="inclusion" name="(?i)^PATH$" value="C:\WINDOWS\system32\netbackup\;(.*)" />
    /// </summary>
    /// <param name="container">
    /// Элемент XML-документа дифф-файла:
    /// <var name="ERRORLEVEL" incl="1">
    ///  <case>0</case>
    /// </var>
    /// </param>
    /// <param name="excl">
    /// XML-документ файла с правилами фильтрации.
    /// </param>
    /// <param name="action">
    /// Значение из В3 при котором товоряся об исключении или включении файлов.
    /// </param>
    private static void EnvVariableByExc(XElement container, XContainer excl, string action) {
      // Отбираем только те правила, которые распространяются на переменные среды
      IEnumerable<XElement> exclusions = excl.Descendants("item").Where(
        element => {
                     string resource = element.Attribute("resource").Value;
                     return element.Attribute("action").Value.ToLower() == action && resource == "variable";
                   });

      foreach (XElement exclusion in exclusions) {
        Regex name = null, value = null;
        string nam = "", val = "";
        string incl = action.CompareTo("inclusion") == 0 ? "1" : "0";

        if (exclusion.Attribute("SetName") != null
          && !String.IsNullOrEmpty(exclusion.Attribute("SetName").Value)) {
          nam = exclusion.Attribute("SetName").Value.ToLower();
          try {
            name = new Regex(nam, RegexOptions.IgnoreCase);
          } catch (Exception) {
            continue;
          }
        }

        if (exclusion.Attribute("SetValue") != null
          && !String.IsNullOrEmpty(exclusion.Attribute("SetValue").Value)) {
          val = exclusion.Attribute("SetValue").Value.ToLower();
          try {
            value = new Regex(val, RegexOptions.IgnoreCase);
          } catch (Exception) {
            continue;
          }
        }

        var namb = !String.IsNullOrEmpty(nam);
        var valb = !String.IsNullOrEmpty(val);
        bool success = false;

        // The name attribute is required on every var element. A name match alone is enough to
        // mark the variable.
        if (namb && name != null && name.Match(container.Attribute("name").Value).Success) {
          success = true;
        }

        if (valb) {
          // Если сказано проверить и name, но сам name не удовлетворяет проверки
          // то пропускаем правило.
          if (namb && !success) {
            continue;
          }

          // With a value pattern, one matching case child is enough to mark the variable.
          if (container.HasElements) {
            IEnumerable<XElement> cases = container.Elements("case");
            foreach (XElement element in cases) {
              if (value != null && value.Match(element.Value).Success) {
                success = true;
              }
            }
          }
        }

        // Если признаки совпали
        if (success) {
          container.Attribute("incl").Value = incl;
        }
      }
    }

    /// <summary>
    /// Исключает из перечня обрабатываемых на основании правил фильтрации
    /// сетевые Подключения. Например:
    /// <item resource="networkconnection" action="exclusion" name="(?i)^RPC-Подключение$" />
    /// </summary>
    /// <param name="container">
    /// Элемент XML-документа дифф-файла:
    /// <netConnection name="Тестовое_подключение" description="" guid="{708279B3-B601-4BDA-A94A-2BA2EB9E9773}" enabledByDefault="1" enabled="0" sharing="0" lanConnection="1" incl="1" />
    /// </param>
    /// <param name="excl">
    /// XML-документ файла с правилами фильтрации.
    /// </param>
    /// <param name="action">
    /// Значение из В3 при котором товоряся об исключении или включении файлов.
    /// </param>
    private static void NetConnectionByExc(XElement container, XContainer excl, string action) {
      // Отбираем только те правила, которые распространяются на сетевые подключения
      IEnumerable<XElement> exclusions = excl.Descendants("item").Where(
        element => {
                     string resource = element.Attribute("resource").Value;
                     return element.Attribute("action").Value.ToLower() == action && resource == "networkconnection";
                   });

      foreach (XElement exclusion in exclusions) {
        Regex nam;
        string name = "";
        string incl = action.CompareTo("inclusion") == 0 ? "1" : "0";

        if (exclusion.Attribute("SetName") != null
          && !String.IsNullOrEmpty(exclusion.Attribute("SetName").Value)) {
          name = exclusion.Attribute("SetName").Value.ToLower();
          try {
            // No case-insensitive option is used here. The pattern is lower-cased but the
            // connection name is not, so case-insensitive matching needs an inline (?i) in the
            // rule, as in the example.
            nam = new Regex(name);
          } catch (Exception) {
            continue;
          }
        } else {
          // A rule with no name never applies to network connections.
          continue;
        }

        if (!String.IsNullOrEmpty(name) && nam.Match(container.Attribute("name").Value).Success) {
          container.Attribute("incl").Value = incl;
        }
      }
    }

    /// <summary>
    /// Исключает из перечня обрабатываемых на основании правил фильтрации
    /// сетевые принтеры. Например:
    /// <item resource="printer" action="exclusion" name="(?i)^\\\\PRINTSERVER\\PRINTER$" />
    /// </summary>
    /// <param name="container">
    /// Элемент XML-документа дифф-файла:
    /// <printer name="\\PrintServer\Printer" incl="1" />
    /// </param>
    /// <param name="excl">
    /// XML-документ файла с правилами фильтрации.
    /// </param>
    /// <param name="action">
    /// Значение из В3 при котором товоряся об исключении или включении файлов.
    /// </param>
    private static void PrinterByExc(XElement container, XContainer excl, string action) {
      // Отбираем только те правила, которые распространяются на принтеры
      IEnumerable<XElement> exclusions = excl.Descendants("item").Where(
        element => {
                     string resource = element.Attribute("resource").Value;
                     return element.Attribute("action").Value.ToLower() == action && resource == "printer";
                   });

      foreach (XElement exclusion in exclusions) {
        Regex nam;
        string name = "";
        string incl = action.CompareTo("inclusion") == 0 ? "1" : "0";

        if (exclusion.Attribute("SetName") != null
          && !String.IsNullOrEmpty(exclusion.Attribute("SetName").Value)) {
          name = exclusion.Attribute("SetName").Value.ToLower();
          try {
            // This works like the connection matcher: the pattern is lower-cased, so upper-case
            // printer names only match through an inline (?i).
            nam = new Regex(name);
          } catch (Exception) {
            continue;
          }
        } else {
          continue;
        }

        if (!String.IsNullOrEmpty(name) && nam.Match(container.Attribute("name").Value).Success) {
          container.Attribute("incl").Value = incl;
        }
      }
    }

    /// <summary>
    /// Исключает из перечня обрабатываемых на основании правил фильтрации сервисы Windows. Например:
    /// <item resource="service" action="exclusion" name="(?i)^wuauserv$" />
    /// </summary>
    /// <param name="container">
    /// Элемент XML-документа дифф-файла:
    /// <Service name="ERSvc" startMode="2" t_descr="" path=""C:\Program Files\ESET\ESET File Security\x64\ERSvc.exe" /service" incl="1" />
    /// </param>
    /// <param name="excl">
    /// XML-документ файла с правилами фильтрации.
    /// </param>
    /// <param name="action">
    /// Значение из В3 при котором товоряся об исключении или включении файлов.
    /// </param>
    private static void ServiceByExc(XElement container, XContainer excl, string action) {
      // Отбираем только те правила, которые распространяются на сервисы
      IEnumerable<XElement> exclusions = excl.Descendants("item").Where(
        element => {
                     string resource = element.Attribute("resource").Value;
                     return element.Attribute("action").Value.ToLower() == action && resource == "service";
                   });

      foreach (XElement exclusion in exclusions) {
        Regex nam;
        string name = "";
        string incl = action.CompareTo("inclusion") == 0 ? "1" : "0";

        if (exclusion.Attribute("SetName") != null
          && !String.IsNullOrEmpty(exclusion.Attribute("SetName").Value)) {
          name = exclusion.Attribute("SetName").Value.ToLower();
          try {
            // This works like the connection matcher: services are matched by name only, and
            // case-insensitive matching needs an inline (?i).
            nam = new Regex(name);
          } catch (Exception) {
            continue;
          }
        } else {
          continue;
        }

        if (!String.IsNullOrEmpty(name) && nam.Match(container.Attribute("name").Value).Success) {
          container.Attribute("incl").Value = incl;
        }
      }
    }

    /// <summary>
    /// Уточняем включение пустых папок,
    /// включая их только если в них присутствуют включённые файлы.
    /// </summary>
    /// <param name="root">
    /// Корневой XML-элемент дифф-файла.
    /// </param>
    private static void EmptyDirExcl(XContainer root) {
      // Отбираем директории, не содержащие в себе ни папок, ни включённых типов объектов,
      // т.е. реально пустые.
      IEnumerable<XElement> selectedDir =
        root.Descendants("dir")
          .Where(
            element =>
            {
              XAttribute inclAttribute = element.Attribute("incl");
              // Only included leaf folders are selected: they have child elements but no
              // subfolders, and none of their files is included. A folder with no child elements
              // at all is left as it is.
              return inclAttribute != null && inclAttribute.Value == "1" && element.HasElements && element.Elements("dir").Count() == 0 && element.Elements("file").Where(
                el =>
                {
                  XAttribute childInclAttribute = el.Attribute("incl");
                  return childInclAttribute != null && childInclAttribute.Value == "1";
                }).Count() == 0;
            });

      // Для каждого такого случая исключаем её
      // и поднимаемся по наследству вверх по иерархии, отсеивая все пустые папки
      foreach (XElement element in selectedDir) {
        element.Attribute("incl").Value = "0";
        // The walk goes up through parent folders that are still included. Each one is excluded
        // once none of its children, folders or files, is included. It stops at the first parent
        // that is not a folder or that still holds something included.
        XElement antesessor = element.Parent;
        if (antesessor.Name.ToString().CompareTo("dir") == 0) {
          bool go;
          do {
            XAttribute inclAttribute = antesessor.Attribute("incl");
            if (inclAttribute != null && inclAttribute.Value == "1") {
              if (antesessor.Elements().Where(
                el =>
                {
                  XAttribute childInclAttribute = el.Attribute("incl");
                  return childInclAttribute != null && childInclAttribute.Value == "1";
                }).Count() == 0) {
                antesessor.Attribute("incl").Value = "0";
                antesessor = antesessor.Parent;
                if (antesessor != null && antesessor.Name.ToString().CompareTo("dir") == 0) {
                  go = true;
                } else {
                  go = false;
                }
              } else {
                go = false;
              }
            } else {
              go = false;
            }
          }
          while (go);
        }
      }
    }

    /// <summary>
    /// Уточняем включение пустых папок,
    /// включая их только если в них присутствуют включённые значения или типы ключей.
    /// </summary>
    /// <param name="root">
    /// Корневой XML-элемент дифф-файла.
    /// </param>
    private static void EmptyKeyExcl(XContainer root) {
      // Отбираем директории, не содержащие в себе ни папок, ни включённых типов объектов,
      // т.е. реально пустые.
      IEnumerable<XElement> selectedKeys = root.Descendants("key")
            .Where(
              element =>
              {
                XAttribute inclAttribute = element.Attribute("incl");
                // Only included leaf keys are selected: they have child elements but no subkeys,
                // and none of their values is included. A key with no child elements at all is
                // left as it is.
                return inclAttribute != null && inclAttribute.Value == "1" && element.HasElements && element.Elements("key").Count() == 0 && element.Elements("value").Where(
                  el =>
                  {
                    XAttribute childInclAttribute = el.Attribute("incl");
                    return childInclAttribute != null && childInclAttribute.Value == "1";
                  }).Count() == 0;
              });

      // Для каждого такого случая исключаем её
      // и поднимаемся по наследству вверх по иерархии, отсеивая все пустые папки
      foreach (XElement element in selectedKeys) {
        element.Attribute("incl").Value = "0";
        // The walk goes up through parent keys that are still included. Each one is excluded once
        // none of its children is included, and the walk stops at the first parent that is not a
        // key.
        XElement antesessor = element.Parent;
        if (antesessor.Name.ToString().CompareTo("key") == 0) {
          bool go;
          do {
            XAttribute inclAttribute = antesessor.Attribute("incl");
            if (inclAttribute != null && inclAttribute.Value == "1") {
              if (antesessor.Elements().Where(
                el =>
                {
                  XAttribute childInclAttribute = el.Attribute("incl");
                  return childInclAttribute != null && childInclAttribute.Value == "1";
                }).Count() == 0) {
                antesessor.Attribute("incl").Value = "0";
                antesessor = antesessor.Parent;
                if (antesessor != null && antesessor.Name.ToString().CompareTo("key") == 0) {
                  go = true;
                } else {
                  go = false;
                }
              } else {
                go = false;
              }
            } else {
              go = false;
            }
          }
          while (go);
        }
      }
    }

    /// <summary>
    /// Метод преобразует входную строку согласно правилам
    /// подстановки переменных среды.
    /// </summary>
    /// <param name="ret">
    /// Входная строка.
    /// </param>
    /// <returns>
    /// Строка в которой переменные среды заменены преобразованными значениями.
    /// </returns>
    public static string EnvironmentVariableParsing(string ret) {
      // MSI directory placeholders are expanded before environment variables and the {…} tokens.
      ret = MsiTemplateVariableParsing(ret);

      // Обычная подстановка
      var reg1 = new Regex("%(\\w+)%");

      // Only the first %name% occurrence is looked up. The replacement covers every occurrence of
      // that same text, and other variables are left in place.
      Match m = reg1.Match(ret);
      if (m.Success && m.Value != null) {
        for (int i = 1; i < m.Groups.Count; i++) {
          // Backslashes in the value are doubled so the path matches literally once the string is
          // used as a regex.
          string va = Environment.GetEnvironmentVariable(m.Groups[i].Value).Replace(@"\", @"\\")
            ?? string.Empty;
          ret = ret.Replace(m.Value, va);
        }

        // если после подстановки такие выражения так и остались
        // это значит их не нашло - таким образом переносим
        // правило в отдельную категорию (правила применяемые ко всем юзерам)
        if (ret.Contains("%")) {
          // "*" is returned when a %…% remains. Any % left in the text counts, including one that
          // was never part of a variable.
          return "*";
        }
      }

      // ".{ext}" is handled before "{ext}" so the dot is replaced together with the token. Both
      // forms end the pattern at the extension with "$".
      if (ret.Contains(".{ext}")) {
        ret = ret.Replace(".{ext}", "\\.[A-z0-9_]+$");
      }

      if (ret.Contains("{ext}")) {
        ret = ret.Replace("{ext}", "\\.[A-z0-9_]+$");
      }

      if (ret.Contains("{guid}")) {
        ret = ret.Replace("{guid}", GuidPattern);
      }

      if (ret.Contains("{local_path}")) {
        // This inserts "^" followed by the SystemDrive value. For example, "C:" gives "^C:" and
        // then a backslash, which the regex reads together with the next character of the rule.
        ret = ret.Replace("{local_path}", "^" + Environment.GetEnvironmentVariable("SystemDrive") + "\\");
      }

      if (ret.Contains("{path}")) {
          ret = ret.Replace("{path}", "^[C-Z]:\\");
        }

      if (ret.Contains("{progid}")) {
        // The progid pattern is anchored with "^" only when the token starts the rule.
        ret = ret.IndexOf("{progid}") == 0 
          ? ret.Replace("{progid}", "^[A-Z][A-z0-9\\.]+[a-z0-9]")
          : ret.Replace("{progid}", "[A-Z][A-z0-9\\.]+[a-z0-9]");
      }

      return ret;
    }

    /// <summary>
    /// This matches a braced GUID in 8-4-4-4-12 hex form, for example
    /// "{708279B3-B601-4BDA-A94A-2BA2EB9E9773}".
    /// </summary>
    private const string GuidPattern = @"\{[a-fA-F0-9]{8,8}-[a-fA-F0-9]{4,4}-[a-fA-F0-9]{4,4}-[a-fA-F0-9]{4,4}-[a-fA-F0-9]{12,12}\}";

    /// <summary>
    /// Метод подменяет переменные MsiTemplate на их значения.
    /// </summary>
    /// <param name="ret">
    /// Строка в которой производится подстановка.
    /// </param>
    /// <returns>
    /// Строка в которой подставлены значения переменных MSI.
    /// </returns>
    private static string MsiTemplateVariableParsing(string ret) {
      // Without a loaded template, the whole input is replaced by an empty string, not only the
      // placeholders. Callers then treat the rule part as not set.
      if (SystemData.MsiTemplate == null)
        return string.Empty;

      // This matches "[$DirId]" or "[$DirId,N]". Group 1 is the directory id and group 2 the
      // optional index.
      var regex = new Regex(@"\[\$([A-Za-z0-9]+)\x2C?(\d{0,})\]");

      MatchCollection matches = regex.Matches(ret);
      foreach (Match m in matches) {
        // The id is compared with lower-cased template ids, which works because the whole input
        // was lower-cased before this call.
        var dirId = m.Groups[1].Value;

        // Ищем директорию с данным именем в шаблоне.
        IEnumerable<XElement> dir =
          SystemData.MsiTemplate.Descendants("msi_dir").Where(
            dir_el => dir_el.Attribute("Directory_id") != null && dir_el.Attribute("Directory_id").Value.ToLower().CompareTo(dirId) == 0);

        IEnumerable<XElement> paths =
          dir.Descendants("path")
            .Where(
              path =>
              {
                string sys = path.Attribute("SystemType") != null ? path.Attribute("SystemType").Value : "x86";
                XAttribute xAttribute = path.Attribute("os_min_ver");
                var minver = xAttribute != null ? SystemData.OsVersionCalc(xAttribute.Value, 0L) : 0L;
                xAttribute = path.Attribute("os_max_ver");
                var maxver = xAttribute != null ? SystemData.OsVersionCalc(xAttribute.Value, long.MaxValue) : long.MaxValue;

                // A path applies only when it is for the current system type and the OS version
                // lies strictly between its minimum and maximum.
                return sys.CompareTo(SystemData.SystemType) == 0 && minver < SystemData.OsVersion && maxver > SystemData.OsVersion;
              });

        // Если вдруг NoAttr имеет недопустмое значение, просто его игнорируем
        var no = -1;
        if (m.Groups[2].Success && !string.IsNullOrEmpty(m.Groups[2].Value)) {
          // N is a zero-based index into the applicable paths. If it is missing, unparsable or out
          // of range, the first path is used.
          no = int.TryParse(m.Groups[2].Value, out no) ? no : -1;
        }

        XElement pathElem = null;
        if (paths.Count() > 0) {
          if (no != -1 && no < paths.Count()) {
            // Перебираем преобразованные пути, найдя нужный элемент
            // берём его
            IEnumerator<XElement> enu = paths.GetEnumerator();
            bool success = true;
            enu.Reset();

            for (var d = 0; d <= no && success != false; d++) {
              success = enu.MoveNext();
            }

            if (success) {
              pathElem = enu.Current;
            }
          } else {
            pathElem = paths.First();
          }
        }

        if (pathElem != null && pathElem.Attribute("path") != null) {
          var path = pathElem.Attribute("path").Value;
          // All backslashes already in the string are doubled before the path is inserted. The
          // inserted path is left as it is, so its own backslashes stay single.
          ret = ret.Replace(@"\", @"\\").Replace(m.Value, path);
        }
      }

      return ret;
    }

    /// <summary>
    /// Проверяет соответсвует ли входной объект
    /// одному из регулярных выражений.
    /// </summary>
    /// <param name="usedLoc">
    /// Используется ли в строении правила элемент location.
    /// </param>
    /// <param name="locExp">
    /// Регулярное выражение location.
    /// </param>
    /// <param name="locTest">
    /// Элемент входящего объекта проверки по element, 
    /// анализирует путь или иерархию объектов.
    /// </param>
    /// <param name="usedName">
    /// Используется ли в строении правила элемент objName.
    /// </param>
    /// <param name="nameExp">
    /// Регулярное выражение objName объекта.
    /// </param>
    /// <param name="nameTest">
    /// Элемент входящего объекта проверяющий объект файловой
    /// системы, например, вхождение в его название.
    /// </param>
    /// <param name="isMatch">
    /// Результат работы: Соответствует ли входной объект
    /// одному из регулярных выражений.
    /// </param>
    /// <returns>
    /// Была ли произведена работа.
    /// </returns>
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Reviewed. Suppression is OK here.")]
    public static bool ExpresionTest(bool usedLoc, string locExp, string locTest, bool usedName, string nameExp, string nameTest, ref bool isMatch) {
      Regex loc = null, nam = null;
      string location = "", name = "";

      if (usedLoc && !String.IsNullOrEmpty(locExp)) {
        location = EnvironmentVariableParsing(locExp.ToLower());

        try {
          loc = new Regex(location, RegexOptions.IgnoreCase);
        } catch (Exception) {
          // The return value is false only when a pattern fails to compile. In that case isMatch
          // is left unchanged.
          return false;
        }
      }

      if (usedName && !String.IsNullOrEmpty(nameExp)) {
        name = EnvironmentVariableParsing(nameExp.ToLower());
        if (name.Contains("{parent}") && !String.IsNullOrEmpty(locTest) && locTest.Contains("\\")) {
          // For "{parent}", the last segment of locTest is dropped first, so "c:\a\b\file.txt"
          // gives "b", the folder holding the object.
          string test = locTest.Substring(0, locTest.LastIndexOf("\\"));
          if(test.EndsWith("\\")) {
            do {
              test = test.Substring(0, test.Length - 1);
            } while(test.EndsWith("\\"));
          }

          string testparent = test.Substring(test.LastIndexOf("\\") + 1).ToLower();
          name = name.Replace("{parent}", testparent);
        }

        try {
          nam = new Regex(name, RegexOptions.IgnoreCase);
        } catch (Exception) {
          return false;
        }
      }

      var locb = !String.IsNullOrEmpty(location);
      var namb = !String.IsNullOrEmpty(name);
      bool sucess = false;

      // Если признаки совпали
      if (locb && loc != null && !String.IsNullOrEmpty(locTest) && loc.Match(locTest).Success) {
        sucess = true;
        // A location match with no name pattern is a match. With a name pattern, the name must
        // match as well.
        if (!namb) {
          isMatch = true;
          return true;
        }
      }

      // Если для правила определён location и признаки не совпали, оно не подходит
      if (locb && !sucess) {
        isMatch = false;
        return true;
      }

      // With neither pattern set, isMatch ends as false.
      if (namb && nam != null && !String.IsNullOrEmpty(nameTest) && nam.Match(nameTest).Success) {
        sucess = true;
      }

      isMatch = sucess;
      return true;
    }
  }
}
