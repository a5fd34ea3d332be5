/*
 * Decides whether the package being built is flagged as 64-bit, using three profile-controlled
 * sources in a fixed order: the summary Template of the source MSI packages, the components behind
 * shortcuts, and Win64 components keyed to binary files. GetMsiX64Flag is the public entry point.
 * Each private Try method returns true only when its source reached a decision, and passes that
 * decision back through its out parameter. A source that is switched off or has nothing to judge
 * hands control to the next one. All three read the shared ProfileConfiguration.CurrentProfile and
 * the global DB tables, and the MSI source also uses the package list of the strategy given to the
 * constructor.
 */
using System;
using System.Linq;
using BusinessLayer.Configurations;
using BusinessLayer.Tables.FileSystem;
using MSILayer;
using MSILayer.ColumnDataTypes;
using log4net;
using BusinessLayer.Tables.Registry.ParseStrategies;
using System.Text;
using BusinessLayer.Common.Messaging;
using ZetaLongPaths;

namespace BusinessLayer.Tables.Core.Summary
{
    class X64FlagHelper
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Supplies the SourceMsiPackages paths that TryGetX64FlagFromInstalledMsi checks.
        /// </summary>
        private ISourceMsiParseStrategy _sourceMsiStrategy;

        public X64FlagHelper(ISourceMsiParseStrategy sourceMsiStrategy)
        {
            _sourceMsiStrategy = sourceMsiStrategy;
        }

        public bool GetMsiX64Flag()
        {
            // With the profile's X64SetFlag off, no source is consulted and the result is false.
            if (!ProfileConfiguration.CurrentProfile.X64SetFlag)
            {
                return false;
            }

            var isX64 = false;
            // The || short-circuits, so isX64 keeps the value written by the first source that
            // reported a decision, and later sources are not called; if no source decides, the
            // result is false.
            if (TryGetX64FlagFromInstalledMsi(out isX64) || TryGetX64FlagFromShortcut(out isX64) || TryGetX64FlagFromComponent(out isX64))
            {
                return isX64;
            }
            return false;
        }

        private bool TryGetX64FlagFromComponent(out bool x64Flag)
        {
            // Counts components that carry the Win64 attribute and whose KeyPath names a File row
            // marked binary; components keyed to registry values or to non-binary files never
            // count.
            var x64Count =
                DB.Component.Values.Count(
                    comp => comp.Attributes.IsAttributeSet(ComponentAttributes.Win64) && DB.File.ContainsKey(comp.KeyPath) && DB.File[comp.KeyPath].IsBinary);
            switch (ProfileConfiguration.CurrentProfile.X64CheckComponents)
            {
                case (int)X64CheckComponents.AtLeastOneComponent:
                    x64Flag = x64Count > 0;
                    break;
                case (int)X64CheckComponents.AllComponents:
                    // Compares against every component, not only those keyed to binaries, so any
                    // component that failed the count makes this false; an empty Component table
                    // gives 0 == 0 and yields true.
                    x64Flag = x64Count == DB.Component.Count;
                    break;
                case (int)X64CheckComponents.MoreThanHalf:
                    // Integer division: with 5 components, 5 / 2 is 2, so at least 3 must qualify;
                    // with 4 components, 3 are needed.
                    x64Flag = x64Count > DB.Component.Count / 2;
                    break;
                default:
                    // An unrecognised setting gives no decision, so the caller moves on to its
                    // default of false.
                    x64Flag = false;
                    return false;

            }
            return true;
        }

        private bool TryGetX64FlagFromShortcut(out bool x64Flag)
        {
            x64Flag = false;
            if (ProfileConfiguration.CurrentProfile.X64CheckShortcuts == (int)X64CheckShortcuts.DoNotAssess)
            {
                return false;
            }

            if (DB.Shortcut.Count == 0)
            {
                return false;
            }
            // In AllShortcuts mode one non-Win64 shortcut settles the answer as false and the
            // counter tracks Win64 shortcuts; in the other mode one Win64 shortcut settles it as
            // true and the counter tracks non-Win64 shortcuts.
            var allShortcuts = ProfileConfiguration.CurrentProfile.X64CheckShortcuts == (int)X64CheckShortcuts.AllShortcuts;

            var shortcutCount = 0;
            foreach (ShortcutRecord shortcut in DB.Shortcut.Values)
            {
                var isX64Shortcut = (bool?)null;
                // A target such as "[INSTALLDIR]app.exe" is resolved through its directory and
                // file name; any other target is judged by the shortcut's own Component.
                if (shortcut.Target.ToString().StartsWith("["))
                {
                    var endBracketIdx = shortcut.Target.ToString().IndexOf(']');
                    // Requires at least two characters between the brackets: "[AB]x" gives index 3
                    // and passes, while "[A]x" gives 2 and leaves the shortcut undecided.
                    if (endBracketIdx > 2)
                    {
                        var dirId = new Identifier(shortcut.Target.ToString().Substring(1, shortcut.Target.ToString().IndexOf(']') - 1), false);
                        var fileName = shortcut.Target.ToString().Substring(endBracketIdx + 1).ToLower();
                        if (DB.Directory.ContainsKey(dirId))
                        {
                            // Takes the first component installed to that directory that owns a
                            // file whose lower-cased name contains the target file name.
                            var shortcutComp =
                                DB.Component.Values.FirstOrDefault(
                                    c =>
                                    c.Directory == dirId &&
                                    DB.File.Values.Count(f => f.FileName.ToString().ToLower().Contains(fileName) && f.Component_.Equals(c.Component)) > 0);
                            if (shortcutComp != null)
                            {
                                isX64Shortcut = shortcutComp.Attributes.IsAttributeSet(ComponentAttributes.Win64);
                            }
                        }
                    }
                }
                else
                {
                    var comp = shortcut.Component;
                    if (DB.Component.ContainsKey(comp))
                    {
                        isX64Shortcut = DB.Component[comp].Attributes.IsAttributeSet(ComponentAttributes.Win64);
                    }
                }
                // Shortcuts whose component could not be found stay null and are ignored, so they
                // neither settle the result nor add to the count.
                if (isX64Shortcut != null)
                {
                    if (isX64Shortcut.Value)
                    {
                        if (allShortcuts)
                        {
                            shortcutCount++;
                        }
                        else
                        {
                            x64Flag = true;
                            return true;
                        }
                    }
                    else
                    {
                        if (allShortcuts)
                        {
                            x64Flag = false;
                            return true;
                        }
                        shortcutCount++;
                    }
                }
            }
            // Reaching here means no shortcut settled the answer; the mode's outcome (true for
            // AllShortcuts, false otherwise) counts as a decision only if at least one shortcut
            // was judged.
            x64Flag = allShortcuts;
            return shortcutCount > 0;
        }

        private bool TryGetX64FlagFromInstalledMsi(out bool x64Flag)
        {
            x64Flag = false;
            var msiHandle = IntPtr.Zero;
            if (_sourceMsiStrategy.SourceMsiPackages.Count == 0)
            {
                return false;
            }
            if (ProfileConfiguration.CurrentProfile.X64CheckMsi == (int) X64CheckMsi.DoNotAssess)
            {
                return false;
            }

            // Same scheme as the shortcut check: with AllMsi a single non-64-bit package decides
            // false, otherwise a single 64-bit package decides true; msiCount tracks packages that
            // could not be judged.
            var allMsi = ProfileConfiguration.CurrentProfile.X64CheckMsi == (int) X64CheckMsi.AllMsi;
            var msiCount = 0;

            foreach (string msi in _sourceMsiStrategy.SourceMsiPackages)
            {
                // A package path missing on disk cannot be judged and is counted as such.
                if (!ZlpIOHelper.FileExists(msi))
                {
                    msiCount++;
                    continue;
                }
                using (var itm = Facade.CreateFacade(msi))
                {
                    // A package that cannot be opened is logged and skipped.
                    if (itm == null)
                    {
                        Log.ErrorFormat(Messages.GetText("FAILED_OPEN_MSI"), msi);
                        continue;
                    }

                    var buf = new StringBuilder(100);
                    uint bufSize = 0;
                    var type = PropertyDataTypes.Variant | PropertyDataTypes.Lpstr;
                    var valueType = 0;
                    var filetime = new FILETIME();
                    var ufResult = MSIAPI.MsiGetSummaryInformation(itm.Handle, msi, 0, ref msiHandle);
                    if (ufResult != MSIERROR.ERROR_SUCCESS)
                    {
                        msiCount++;
                        continue;
                    }
                    // The first call passes a zero buffer size to learn the needed length through
                    // ERROR_MORE_DATA; the increment leaves room for the terminating null before
                    // the second call.
                    ufResult = MSIAPI.MsiSummaryInfoGetProperty(msiHandle, StandardSummaryProperty.Template, ref type,
                                                                   ref valueType,
                                                                   ref filetime, buf, ref bufSize);
                    if (ufResult == MSIERROR.ERROR_MORE_DATA)
                    {
                        buf = new StringBuilder((int)++bufSize);
                        ufResult = MSIAPI.MsiSummaryInfoGetProperty(msiHandle, StandardSummaryProperty.Template, ref type,
                                                                  ref valueType,
                                                                  ref filetime, buf, ref bufSize);
                    }

                    if (ufResult == MSIERROR.ERROR_SUCCESS && buf.Length > 0)
                    {
                        var bufStr = buf.ToString();
                        // The Template summary property puts the platform before the semicolon, so
                        // values such as "x64;1033" or "Intel64;1033" mark a 64-bit package.
                        if (bufStr.StartsWith("x64;") || bufStr.StartsWith("Intel64"))
                        {
                            if (allMsi)
                            {
                                continue;
                            }
                            x64Flag = true;
                            return true;
                        }
                        if (allMsi)
                        {
                            x64Flag = false;
                            return true;
                        }
                        continue;
                    }
                    // A failed read or an empty Template means the package could not be judged.
                    msiCount++;
                }
            }
            x64Flag = allMsi;
            // Succeeds when at least one package was not counted as unjudged: with 3 packages of
            // which 1 is missing, 1 < 3 returns true.
            return msiCount < _sourceMsiStrategy.SourceMsiPackages.Count;
        }
    }
}
