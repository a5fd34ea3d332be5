/*
 * Holds the first wizard step's choices in the shared TailoringWizardContext rather than in its
 * own fields: the package path, the transform path and the launch-condition flag read and write
 * the context directly, so anything else holding that context sees them at once. Setting either
 * path also raises a change for IsValid, which checks the files on disk each time it is read. The
 * parameter text is the only value kept locally, and each assignment parses it again into the
 * context's MSIParams. The two browse commands set the paths through the properties, so a picked
 * file is logged and notified like typed input.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Microsoft.Win32;
using PACE.Common.Logging;
using ZetaLongPaths;
using Messages = BusinessLayer.Common.Messaging.Messages;

namespace MSIGeneratorWPF.UI.Wizards.Tailoring
{
    /// <summary>
    /// First step: the vendor package to tailor, a transform to apply while emulating, whether
    /// the launch conditions are ignored, and properties given as on the msiexec command line.
    /// </summary>
    internal class SelectMsiStep : GeneratorWizardStepViewModelBase
    {
        /// <summary>
        /// NAME=value or NAME="value with blanks".
        /// </summary>
        private static readonly Regex ParameterRegex = new Regex("(?<name>[A-Za-z_][A-Za-z0-9_.]*)=(?:\"(?<value>[^\"]*)\"|(?<value>\\S*))",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private readonly TailoringWizardContext _context;
        /// <summary>
        /// The raw text as typed; MSIParams keeps only what the regex matched, so this field is
        /// what the box shows back.
        /// </summary>
        private string _msiParameters;
        private ICommand _selectMsiCommand;
        private ICommand _selectAppliedMstCommand;

        public SelectMsiStep(TailoringWizardContext context)
        {
            // A step without a context has nowhere to store its choices, so construction fails at
            // once.
            if (context == null)
                throw new ArgumentNullException("context");

            _context = context;
        }

        public override string DisplayName
        {
            get { return Messages.GetText("Tailor_Step1Name"); }
        }

        public override string StepHeader
        {
            get { return Messages.GetText("Tailor_Step1Header"); }
        }

        /// <summary>
        /// Next needs an existing package, and the transform to apply, when one is given, must
        /// exist too.
        /// </summary>
        public override bool IsValid
        {
            get
            {
                // IsNullOrEmpty comes first, so FileExists is never asked about an empty package
                // path; an empty transform path passes, but a non-empty one must exist.
                return !string.IsNullOrEmpty(MsiFilePath) && ZlpIOHelper.FileExists(MsiFilePath)
                    && (string.IsNullOrEmpty(AppliedMstFilePath) || ZlpIOHelper.FileExists(AppliedMstFilePath));
            }
        }

        public string MsiFilePath
        {
            get { return _context.MsiFilePath; }
            set
            {
                Logger.Log(LogLevel.Info, string.Format("[UserAction] Setting MsiFilePath property {0}", value));
                _context.MsiFilePath = value;
                OnPropertyChanged(() => MsiFilePath);
                // IsValid has no field or setter of its own, so its change must be raised by hand
                // whenever an input it reads changes.
                OnPropertyChanged(() => IsValid);
            }
        }

        public string AppliedMstFilePath
        {
            get { return _context.AppliedMstFilePath; }
            set
            {
                Logger.Log(LogLevel.Info, string.Format("[UserAction] Setting AppliedMstFilePath property {0}", value));
                _context.AppliedMstFilePath = value;
                OnPropertyChanged(() => AppliedMstFilePath);
                OnPropertyChanged(() => IsValid);
            }
        }

        public bool IsIgnoreLaunchCondition
        {
            get { return _context.IsIgnoreLaunchCondition; }
            set
            {
                _context.IsIgnoreLaunchCondition = value;
                OnPropertyChanged(() => IsIgnoreLaunchCondition);
            }
        }

        /// <summary>
        /// The text of the properties; each NAME=value in it goes into the context's MSIParams.
        /// </summary>
        public string MsiParameters
        {
            get { return _msiParameters; }
            set
            {
                _msiParameters = value;
                // Clearing first makes MSIParams follow the current text only, so a name deleted
                // from the box also leaves the context.
                _context.MSIParams.Clear();
                // Null text counts as empty, and text between matches is skipped without error.
                // Example: A=1 B="x y" FOO= gives A to 1, B to x y and FOO to an empty string.
                foreach (Match match in ParameterRegex.Matches(value ?? string.Empty))
                {
                    // Both alternatives capture into the group named value, and only the one that
                    // matched holds a capture, so this is the quoted text without its quotes or
                    // the bare run up to the next blank. A name repeated in the text is written
                    // last by its later match.
                    _context.MSIParams[match.Groups["name"].Value] = match.Groups["value"].Value;
                }
                OnPropertyChanged(() => MsiParameters);
            }
        }

        /// <summary>
        /// Created on first read and then reused, so the view always binds the same command object.
        /// </summary>
        public ICommand SelectMsiCommand
        {
            get { return _selectMsiCommand ?? (_selectMsiCommand = new BaseCommand(SelectMsiExecute)); }
        }

        public ICommand SelectAppliedMstCommand
        {
            get { return _selectAppliedMstCommand ?? (_selectAppliedMstCommand = new BaseCommand(SelectAppliedMstExecute)); }
        }

        private void SelectMsiExecute(object args)
        {
            var msiSelectionDialog = new OpenFileDialog
            {
                CheckFileExists = true,
                Filter = "Windows Installer Package (*.msi)|*.msi"
            };
            // ShowDialog returns a nullable bool, so only an explicit true counts; cancelling
            // leaves the current path unchanged.
            if (msiSelectionDialog.ShowDialog() == true)
            {
                // Assigned through the property rather than the context, so the choice is logged
                // and IsValid is raised again.
                MsiFilePath = msiSelectionDialog.FileName;
            }
        }

        private void SelectAppliedMstExecute(object args)
        {
            var mstSelectionDialog = new OpenFileDialog
            {
                CheckFileExists = true,
                Filter = "Windows Installer Transform (*.mst)|*.mst"
            };
            if (mstSelectionDialog.ShowDialog() == true)
            {
                AppliedMstFilePath = mstSelectionDialog.FileName;
            }
        }
    }
}
