using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using MSIGeneratorWPF.BAL.Wrappers;
using MSIGeneratorWPF.UI.MainTabs.ShortcutsAndFTAs;
using MSIGeneratorWPF.UI.Windows;

namespace MSIGeneratorWPF.BAL
{
    /// <summary>
    /// The registry every window goes through: for each <see cref="FormName"/> it creates the
    /// wrapper (the window's view-model) and the window, keeps them while they live and closes
    /// them. A wrapper can live before and after its window; a window gets the wrapper as its
    /// DataContext unless it sets one itself.
    /// </summary>
    public static class Pools
    {
        private static bool isClosing;

        static Pools()
        {
            Forms = new FormTable<Window>();
            Wrappers = new FormTable<BasicWrapper>();
            BackgroundWorker = new BackgroundWorker();
        }

        /// <summary>
        /// The open (shown or hidden) windows; a form without one gives null.
        /// </summary>
        public static FormTable<Window> Forms { get; private set; }

        /// <summary>
        /// The wrappers created so far; a form without one gives null.
        /// </summary>
        public static FormTable<BasicWrapper> Wrappers { get; private set; }

        /// <summary>
        /// The worker of the long job that is running (snapshot, compare, build); closing the
        /// program cancels it.
        /// </summary>
        public static BackgroundWorker BackgroundWorker { get; set; }

        /// <summary>
        /// Returns the wrapper of the form, creating it if there is none yet; null for a form
        /// without a wrapper of its own.
        /// </summary>
        public static BasicWrapper GetWrapper(FormName name)
        {
            BasicWrapper wrapper;
            if (!Wrappers.TryGetValue(name, out wrapper))
            {
                wrapper = CreateWrapper(name);
                if (wrapper != null)
                {
                    foreach (FormName sameForm in SameForm(name))
                    {
                        Wrappers[sameForm] = wrapper;
                    }
                }
            }
            return wrapper;
        }

        /// <summary>
        /// Creates the window of the form (and its wrapper) and shows it: the start and the command
        /// line go on with the form's job at once, and the editor loads its project, and becomes a
        /// licence window's owner, only once it is visible. The licence form is only created: the
        /// start's licence gate shows it modally. An open window is kept.
        /// </summary>
        public static Window Create(FormName name)
        {
            Window window = CreateHidden(name);
            if (name != FormName.LicenseForm)
            {
                window.Show();
            }
            return window;
        }

        /// <summary>
        /// Creates the window of the form (and its wrapper) without showing it; an open window is
        /// kept.
        /// </summary>
        private static Window CreateHidden(FormName name)
        {
            Window window;
            if (Forms.TryGetValue(name, out window))
            {
                return window;
            }
            // A window shared by several names gets the wrapper of its first name.
            FormName[] sameForms = SameForm(name, true);
            BasicWrapper wrapper = GetWrapper(sameForms[0]);
            window = CreateWindow(name);
            if (window.DataContext == null && wrapper != null)
            {
                window.DataContext = wrapper;
            }
            // A window is dropped as soon as its closing is certain, so that a Closed handler
            // which closes the pool does not close it a second time.
            window.Closing += (sender, e) =>
            {
                if (!e.Cancel)
                {
                    Forget(sameForms, (Window)sender);
                }
            };
            window.Closed += (sender, e) => Forget(sameForms, (Window)sender);
            foreach (FormName sameForm in sameForms)
            {
                Forms[sameForm] = window;
            }
            return window;
        }

        /// <summary>
        /// Shows the window of the form, creating it if needed, and brings it to the front. The
        /// licence form shown at start is the licence gate: the start goes on only when the user
        /// has answered it, so it is shown modally. So are the locked-file and merge-module windows
        /// of a build: the build reads their answers as soon as Show returns.
        /// </summary>
        public static void Show(FormName name)
        {
            Window window = CreateHidden(name);
            if ((name == FormName.LicenseForm && LicenseFormWrapper.IsShowingOnStart)
                || name == FormName.LockedFileList || name == FormName.Msm
                || name == FormName.CreateDirectoryForListView)
            {
                window.ShowDialog();
                return;
            }
            window.Show();
            window.Activate();
        }

        /// <summary>
        /// Shows the window of the form modally over the active window and returns its result.
        /// </summary>
        public static bool? ShowDialog(FormName name)
        {
            Window window = CreateHidden(name);
            Window owner = Application.Current == null ? null : Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != window);
            if (owner != null)
            {
                window.Owner = owner;
            }
            return window.ShowDialog();
        }

        /// <summary>
        /// Closes the window of the form, if open, and drops it and its wrapper.
        /// </summary>
        public static void Close(FormName name)
        {
            Window window;
            if (Forms.TryGetValue(name, out window))
            {
                Forget(SameForm(name, true), window);
                window.Close();
            }
            foreach (FormName sameForm in SameForm(name))
            {
                Wrappers.Remove(sameForm);
            }
            // The settings wrapper goes with either settings window.
            if (name == FormName.Configuration || name == FormName.Configuration_v3_0)
            {
                Wrappers.Remove(FormName.Configuration);
                Wrappers.Remove(FormName.Configuration_v3_0);
            }
        }

        /// <summary>
        /// Closes every window and ends the program.
        /// </summary>
        public static void Close()
        {
            if (isClosing)
            {
                return;
            }
            isClosing = true;
            foreach (Window window in Forms.Values.Distinct().ToList())
            {
                window.Close();
            }
            Forms.Clear();
            Wrappers.Clear();
            if (Application.Current != null)
            {
                Application.Current.Shutdown();
            }
        }

        private static void Forget(FormName[] names, Window window)
        {
            foreach (FormName name in names)
            {
                Window current;
                if (Forms.TryGetValue(name, out current) && current == window)
                {
                    Forms.Remove(name);
                }
            }
        }

        /// <summary>
        /// The names under which a form stands: the editor is FormName.CreateMSI and, for the
        /// callers of its variants, FormName.CreateMSI_v3_0 and FormName.CreateMSINew, with one
        /// wrapper and one window. The home screen's window is FormName.SelectMode and
        /// FormName.SelectModeNew_v3_0 (with SelectMode's wrapper); the wrapper of the second name
        /// stays the v3_0 helpers that its callers cast it to.
        /// </summary>
        private static FormName[] SameForm(FormName name, bool window = false)
        {
            if (name == FormName.CreateMSI || name == FormName.CreateMSI_v3_0 || name == FormName.CreateMSINew)
            {
                return new[] { FormName.CreateMSI, FormName.CreateMSI_v3_0, FormName.CreateMSINew };
            }
            if (window && (name == FormName.SelectMode || name == FormName.SelectModeNew_v3_0))
            {
                return new[] { FormName.SelectMode, FormName.SelectModeNew_v3_0 };
            }
            return new[] { name };
        }

        /// <summary>
        /// The wrapper of the two settings windows, Configuration and Configuration_v3_0: the one
        /// the other window's name holds, or a new one, so that the profile editor and the lists
        /// opened from either window edit the same settings.
        /// </summary>
        private static BasicWrapper SettingsWrapper(FormName name)
        {
            BasicWrapper wrapper;
            FormName other = name == FormName.Configuration ? FormName.Configuration_v3_0 : FormName.Configuration;
            return Wrappers.TryGetValue(other, out wrapper) ? wrapper : new ConfigurationWrapper();
        }

        private static BasicWrapper CreateWrapper(FormName name)
        {
            switch (name)
            {
                case FormName.SelectMode:
                    return new SelectModeWrapper();
                case FormName.LicenseForm:
                    return new LicenseFormWrapper();
                case FormName.AboutBox:
                    return new AboutBoxWrapper();
                case FormName.LicServerAddress:
                    return new LicServerAddressWrapper();
                case FormName.MessageBoxShow:
                    return new MessageBoxShowWrapper();
                case FormName.SelectIcon:
                    return new SelectIconWrapper();
                case FormName.CreateDirectoryForListView:
                    return new CreateDirectoryForListViewWrapper();
                // The editor, under each of its names (see SameForm).
                case FormName.CreateMSI:
                case FormName.CreateMSI_v3_0:
                case FormName.CreateMSINew:
                    return new CreateMSIWrapper();
                case FormName.IncExcForm:
                    return new IncExcFormWrapper();
                case FormName.IncExcFormNew:
                    return new IncExcFormNewWrapper();
                case FormName.AppSettings:
                    return new AppSettingsWrapper();
                case FormName.ProgrammProperties:
                    return new ProgrammPropertiesWrapper();
                case FormName.LockedFileList:
                    return new LockedFileListWrapper();
                case FormName.Msm:
                    return new MsmWrapper();
                case FormName.InstallationMonitoring:
                    return new InstallationMonitoringWrapper();
                case FormName.WaitingForUserAction:
                    return new WaitingForUserActionWrapper();
                case FormName.SelectPackagingMetod:
                    return new SelectPackagingMetodWrapper();
                case FormName.InstallationMonitoringNew:
                    return new InstallationMonitoringNewWrapper();
                // Variants without a window of their own (SelectModeNew_v3_0 shows the home screen):
                // the packaging-method window and the editor use SelectModeNew_v3_0's helpers, the
                // others only reach each other.
                case FormName.InstallationMonitoring_v3_0:
                    return new InstallationMonitoringWrapper_v3_0();
                case FormName.SelectModeNew:
                    return new SelectModeNewWrapper();
                case FormName.SelectModeNew_v3_0:
                    return new SelectModeNewWrapper_v3_0();
                // The settings: both settings windows edit one wrapper (see SettingsWrapper).
                case FormName.Configuration:
                case FormName.Configuration_v3_0:
                    return SettingsWrapper(name);
                case FormName.ProfileSettings:
                    return new ProfileSettingsWrapper();
                case FormName.PropertyAddEdit:
                    return new PropertyAddEditWrapper();
                case FormName.RegularExpressionList:
                    return new RegularExpressionListWrapper();
                case FormName.RegularExpressionAddEdit:
                    return new RegularExpressionAddEditWrapper();
                case FormName.StandardExclusionFileAddEdit:
                    return new StandardExclusionFileAddEditWrapper();
                case FormName.MsmPoolLocationAddEdit:
                    return new MsmPoolLocationAddEditWrapper();
                default:
                    // A form without a wrapper of its own, or one whose wrapper is not in this
                    // build: the callers treat a null wrapper as absent.
                    return null;
            }
        }

        private static Window CreateWindow(FormName name)
        {
            switch (name)
            {
                case FormName.SelectMode:
                case FormName.SelectModeNew_v3_0:
                    return new StartScreenWindow();
                case FormName.LicenseForm:
                    return new LicenseForm();
                case FormName.AboutBox:
                    return new AboutBox();
                case FormName.LicServerAddress:
                    return new LicServerAddress();
                case FormName.MessageBoxShow:
                    return new MessageBoxShow();
                case FormName.SelectIcon:
                    return new SelectShortcutIconWindow();
                case FormName.CreateDirectoryForListView:
                    return new CreateDirectoryForListView();
                case FormName.CreateMSI:
                case FormName.CreateMSI_v3_0:
                case FormName.CreateMSINew:
                    return new CreateMSI_v3_0();
                case FormName.IncExcForm:
                    return new IncExcForm();
                case FormName.IncExcFormNew:
                    return new IncExcFormNew();
                case FormName.AppSettings:
                    return new AppSettings();
                case FormName.LockedFileList:
                    return new LockedFileList();
                case FormName.ShortcutList:
                    return new ShortcutList();
                case FormName.ProgrammProperties:
                    return new ProgrammProperties();
                case FormName.Msm:
                    return new Msm();
                case FormName.InstallationMonitoring:
                    return new InstallationMonitoring();
                case FormName.WaitingForUserAction:
                    return new InstallAndConfigureWindow();
                case FormName.SelectPackagingMetod:
                    return new SelectPackagingMethod();
                case FormName.ContinuedProcess:
                    return new ContinuedProcess();
                case FormName.InstallationMonitoringNew:
                    return new InstallationMonitoringNew();
                case FormName.Configuration:
                    return new Configuration();
                case FormName.Configuration_v3_0:
                    return new Configuration_v3_0();
                case FormName.ProfileSettings:
                    return new ProfileSettings();
                case FormName.PropertyAddEdit:
                    return new PropertyAddEdit();
                case FormName.RegularExpressionList:
                    return new RegularExpressionList();
                case FormName.RegularExpressionAddEdit:
                    return new RegularExpressionAddEdit();
                case FormName.StandardExclusionFileAddEdit:
                    return new StandardExclusionFileEdit();
                case FormName.MsmPoolLocationAddEdit:
                    return new MsmPoolLocationAddEdit();
                default:
                    throw new NotSupportedException(string.Format("The form {0} is not in this build.", name));
            }
        }
    }

    /// <summary>
    /// Windows or wrappers by form. Reading a form that has none gives null, as the callers of
    /// Pools.Forms[...] and Pools.Wrappers[...] expect.
    /// </summary>
    public class FormTable<TValue> : Dictionary<FormName, TValue> where TValue : class
    {
        public new TValue this[FormName name]
        {
            get
            {
                TValue value;
                return TryGetValue(name, out value) ? value : null;
            }
            set { base[name] = value; }
        }
    }
}
