using System;
using System.ComponentModel;
using System.Linq;
using BusinessLayer.Common;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// The dialog that adds a rule to a regular expression list or changes the selected one. The
    /// choices are indexes into the lists offered: the rule's kind (an RegExpType value), inclusion
    /// (an ActionType value) and what the rule applies to, whose names depend on the list edited.
    /// The dialog opens on the list's selected rule, or empty for a new one.
    /// </summary>
    public class RegularExpressionAddEditWrapper : BasicWrapper
    {
        private readonly RegExpType formType;
        private int selectedRegExpType;
        private int selectedIncl;
        private int selectedAppliedTo;
        private string regExp;
        private string description;

        public RegularExpressionAddEditWrapper()
        {
            var listWrapper = Pools.GetWrapper(FormName.RegularExpressionList) as RegularExpressionListWrapper;
            formType = listWrapper != null ? listWrapper.FormType : RegExpType.AppSetting;

            RegularExpression selected = listWrapper != null ? listWrapper.SelectedRegExp : null;
            if (selected == null)
            {
                selectedRegExpType = (int)formType;
                return;
            }

            selectedRegExpType = (int)selected.Type;
            selectedIncl = selected.Incl == ActionType.Inclusion.ToString() ? (int)ActionType.Inclusion : (int)ActionType.Exclusion;
            selectedAppliedTo = AppliedToIndex(selected.AppliedTo);
            regExp = selected.RegExp;
            description = selected.Description;
        }

        /// <summary>
        /// The kinds of rule, one per RegExpType value, in value order.
        /// </summary>
        public string[] RegExpTypes
        {
            get { return Enum.GetNames(typeof(RegExpType)); }
        }

        /// <summary>
        /// Exclusion and inclusion, in ActionType value order.
        /// </summary>
        public string[] Inclusions
        {
            get { return Enum.GetNames(typeof(ActionType)); }
        }

        /// <summary>
        /// What a rule of the edited list can apply to, in value order. For shortcut rules the
        /// dialog saves the entry of Enum.GetValues at the chosen index; the other lists save the
        /// name of the value equal to the index.
        /// </summary>
        public string[] AppliedToTypes
        {
            get { return Enum.GetNames(AppliedToEnum()); }
        }

        public int SelectedRegExpType
        {
            get { return selectedRegExpType; }
            set
            {
                selectedRegExpType = value;
                OnPropertyChanged(new PropertyChangedEventArgs("SelectedRegExpType"));
            }
        }

        public int SelectedIncl
        {
            get { return selectedIncl; }
            set
            {
                selectedIncl = value;
                OnPropertyChanged(new PropertyChangedEventArgs("SelectedIncl"));
            }
        }

        public int SelectedAppliedTo
        {
            get { return selectedAppliedTo; }
            set
            {
                selectedAppliedTo = value;
                OnPropertyChanged(new PropertyChangedEventArgs("SelectedAppliedTo"));
            }
        }

        public string RegExp
        {
            get { return regExp; }
            set
            {
                regExp = value;
                OnPropertyChanged(new PropertyChangedEventArgs("RegExp"));
            }
        }

        public string Description
        {
            get { return description; }
            set
            {
                description = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Description"));
            }
        }

        /// <summary>
        /// The enum whose names a rule of the edited list applies to.
        /// </summary>
        private Type AppliedToEnum()
        {
            switch (formType)
            {
                case RegExpType.FileExtension:
                    return typeof(AppliedToTypeForFileExtension);
                case RegExpType.Shortcuts:
                    return typeof(AppliedToTypeForShotcuts);
                case RegExpType.IniFiles:
                case RegExpType.AppendedFiles:
                    return typeof(AppliedToTypeForSnapFiles);
                default:
                    return typeof(AppliedToTypeForAppSetting);
            }
        }

        /// <summary>
        /// The position of a stored AppliedTo name in <see cref="AppliedToTypes"/>; 0 when the
        /// name is none of them.
        /// </summary>
        private int AppliedToIndex(string appliedTo)
        {
            Type enumType = AppliedToEnum();
            if (string.IsNullOrEmpty(appliedTo) || !Enum.GetNames(enumType).Contains(appliedTo))
            {
                return 0;
            }

            object value = Enum.Parse(enumType, appliedTo);
            if (formType == RegExpType.Shortcuts)
            {
                return Array.IndexOf(Enum.GetValues(enumType), value);
            }

            return Convert.ToInt32(value);
        }
    }
}
