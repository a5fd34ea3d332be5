/*
 * A WPF text control that re-runs two user-supplied lists of validation rules whenever MainText
 * changes, and reports the first failing warning rule and the first failing error rule as flags
 * plus tooltip text. All checking happens in the MainText property-changed callback: it clears the
 * previous state, checks warning rules, then error rules, and, when DisallowInvalidValue is on,
 * records each text with no error in ValidTextValue. The focus handlers keep HasFocusInside
 * current. When focus leaves while an error is showing, they put back the last recorded valid
 * text, which runs the callback again on the restored value.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MSIGeneratorWPF.BAL.Controls
{
    /// <summary>
    /// Interaction logic for CustomValidationTextBox.xaml
    /// </summary>
    public partial class CustomValidationTextBox
    {

        /// <summary>
        /// Filled only by the MainText callback, with the ErrorContent of the first warning rule
        /// that fails.
        /// </summary>
        public static readonly DependencyProperty WarningToolTipProperty =
            DependencyProperty.Register(
                "WarningToolTip",
                typeof(string),
                typeof(CustomValidationTextBox)
                );

        public static readonly DependencyProperty ErrorToolTipProperty =
            DependencyProperty.Register(
                "ErrorToolTip",
                typeof(string),
                typeof(CustomValidationTextBox)
                );

        /// <summary>
        /// True only while at least one warning rule rejects the current MainText; cleared at the
        /// start of every check.
        /// </summary>
        public static readonly DependencyProperty HasWarningProperty =
            DependencyProperty.Register(
                "HasWarning",
                typeof(bool),
                typeof(CustomValidationTextBox)
                );


        /// <summary>
        /// Defaults to false and is changed only by the two focus handlers through the private
        /// setter.
        /// </summary>
        public static readonly DependencyProperty HasFocusInsideProperty =
            DependencyProperty.Register(
                "HasFocusInside",
                typeof(bool),
                typeof(CustomValidationTextBox),
                new UIPropertyMetadata(false)
                );

        /// <summary>
        /// True only while at least one error rule rejects the current MainText; with
        /// DisallowInvalidValue it also blocks updates to ValidTextValue and triggers the revert on
        /// focus loss.
        /// </summary>
        public static readonly DependencyProperty HasErrorProperty =
            DependencyProperty.Register(
                "HasError",
                typeof(bool),
                typeof(CustomValidationTextBox)
                );

        public static readonly DependencyProperty TextForShownProperty =
            DependencyProperty.Register(
                "TextForShown",
                typeof(string),
                typeof(CustomValidationTextBox)
                );

        public static readonly DependencyProperty ShowTextForShownProperty =
            DependencyProperty.Register(
                "ShowTextForShown",
                typeof(bool),
                typeof(CustomValidationTextBox),
                new PropertyMetadata(false)
                );


        /// <summary>
        /// The changed callback is the only place validation runs, so rules are checked on a real
        /// value change; WPF does not call it when the new value equals the old one.
        /// </summary>
        public static readonly DependencyProperty MainTextProperty =
            DependencyProperty.Register(
                "MainText",
                typeof(string),
                typeof(CustomValidationTextBox),
                new PropertyMetadata(null, MainTextPropertyChangedCallback)
                );

        public static readonly DependencyProperty WarningValidationRulesProperty =
            DependencyProperty.Register(
                "WarningValidationRules",
                typeof(Collection<ValidationRule>),
                typeof(CustomValidationTextBox)
                );

        public static readonly DependencyProperty ErrorValidationRulesProperty =
            DependencyProperty.Register(
                "ErrorValidationRule",
                typeof(Collection<ValidationRule>),
                typeof(CustomValidationTextBox)
                );

        /// <summary>
        /// Turns on two things together: recording error-free text in ValidTextValue, and restoring
        /// that text when focus leaves with an error.
        /// </summary>
        public static readonly DependencyProperty DisallowInvalidValueProperty =
            DependencyProperty.Register(
                "DisallowInvalidValue",
                typeof(bool),
                typeof(CustomValidationTextBox)
                );


        /// <summary>
        /// Holds the last MainText that passed every error rule while DisallowInvalidValue was
        /// true; it stays null until such a text occurs.
        /// </summary>
        public static readonly DependencyProperty ValidTextValueProperty =
            DependencyProperty.Register(
                "ValidTextValue",
                typeof(string),
                typeof(CustomValidationTextBox)
                );



        public CustomValidationTextBox()
        {
            // Each instance gets its own collections because the registrations give no default.
            // Markup that lists rules inside the property element adds them to whatever collection
            // the getter returns, so the collection must already exist when the caller's markup is
            // applied.
            WarningValidationRules = new Collection<ValidationRule>();
            ErrorValidationRules = new Collection<ValidationRule>();

            InitializeComponent();
        }
        
        public bool HasFocusInside
        {
            get
            {
                return (bool)GetValue(HasFocusInsideProperty);
            }
            private set
            {
                SetValue(HasFocusInsideProperty, value);
            }
        }



        public string WarningToolTip
        {
            get
            {
                return (string)GetValue(WarningToolTipProperty);
            }
            private set
            {
                SetValue(WarningToolTipProperty, value);
            }
        }


        public string ErrorToolTip
        {
            get
            {
                return (string)GetValue(ErrorToolTipProperty);
            }
            private set
            {
                SetValue(ErrorToolTipProperty, value);
            }
        }


        public bool HasWarning
        {
            get
            {
                return (bool)GetValue(HasWarningProperty);
            }
            private set
            {
                SetValue(HasWarningProperty, value);
            }
        }

        public bool HasError
        {
            get
            {
                return (bool)GetValue(HasErrorProperty);
            }
            private set
            {
                SetValue(HasErrorProperty, value);
            }
        }

        public string TextForShown
        {
            get
            {
                return (string)GetValue(TextForShownProperty);
            }
            set
            {
                SetValue(TextForShownProperty, value);
            }
        }

        public bool ShowTextForShown
        {
            get
            {
                return (bool)GetValue(ShowTextForShownProperty);
            }
            set
            {
                SetValue(ShowTextForShownProperty, value);
            }
        }

        public string MainText
        {
            get
            {
                return (string)GetValue(MainTextProperty);
            }
            set
            {
                SetValue(MainTextProperty, value);
            }
        }

        public bool DisallowInvalidValue
        {
            get
            {
                return (bool)GetValue(DisallowInvalidValueProperty);
            }
            set
            {
                SetValue(DisallowInvalidValueProperty, value);
            }
        }

        public string ValidTextValue
        {
            get
            {
                return (string)GetValue(ValidTextValueProperty);
            }
            set
            {
                SetValue(ValidTextValueProperty, value);
            }
        }

        public Collection<ValidationRule> WarningValidationRules
        {
            get
            {
                return (Collection<ValidationRule>)GetValue(WarningValidationRulesProperty);
            }
            set
            {
                SetValue(WarningValidationRulesProperty, value);
            }
        }

        public Collection<ValidationRule> ErrorValidationRules
        {
            get
            {
                return (Collection<ValidationRule>)GetValue(ErrorValidationRulesProperty);
            }
            set
            {
                SetValue(ErrorValidationRulesProperty, value);
            }
        }

        /// <summary>
        /// Re-evaluates the rule lists against the new MainText and updates the warning and error
        /// flags and tooltips from the first failing rule in each list.
        /// </summary>
        private static void MainTextPropertyChangedCallback(DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            var currentTextBox = dependencyObject as CustomValidationTextBox;
            if (currentTextBox == null)
            {
                return;
            }

            // Reset first so that an earlier failure does not remain once the text is corrected,
            // and so that an empty or null rule list leaves the control flagged as clean.
            currentTextBox.HasError = false;
            currentTextBox.HasWarning = false;
            currentTextBox.WarningToolTip = String.Empty;

            if (currentTextBox.WarningValidationRules != null)
            {
                // Select is lazy, so with the break below, rules after the first failing one are
                // never invoked. For example, with rules A (passes), B (fails) and C, only A and B
                // run, and B's message is shown. Each rule receives MainText and the current UI
                // culture.
                foreach (var result in currentTextBox.WarningValidationRules
                    .Select(warningValidationRule => warningValidationRule.Validate(
                        currentTextBox.MainText,
                        System.Globalization.CultureInfo.CurrentCulture))
                    .Where(result => !result.IsValid))
                {
                    // The Where filter lets through only failing results, so this always sets the
                    // flag to true.
                    currentTextBox.HasWarning = !result.IsValid;
                    // A failing rule with null ErrorContent still raises the warning, but with an
                    // empty tooltip.
                    currentTextBox.WarningToolTip = result.ErrorContent != null
                        ? result.ErrorContent.ToString()
                        : string.Empty;

                    //Only one rule will be met in order not to confuse the user by a large number of warnings
                    break;
                }
            }

            // Error rules are checked whatever the warning outcome was, so one text can carry both
            // a warning and an error at once.
            if (currentTextBox.ErrorValidationRules != null)
            {
                foreach (var result in currentTextBox.ErrorValidationRules
                    .Select(errorValidationRules => 
                        errorValidationRules.Validate(currentTextBox.MainText, System.Globalization.CultureInfo.CurrentCulture))
                    .Where(result => !result.IsValid))
                {
                    // As with warnings, the filter guarantees this assigns true, and only the
                    // first failing error rule sets the tooltip.
                    currentTextBox.HasError = !result.IsValid;
                    currentTextBox.ErrorToolTip = result.ErrorContent != null ? result.ErrorContent.ToString() : string.Empty;

                    //Only one rule will be met in order not to confuse the user by a large number of warnings
                    break;
                }
            }
            
            // Example with DisallowInvalidValue on: typing "12" passes, so ValidTextValue becomes
            // "12". Typing "12a" then fails an error rule, so ValidTextValue stays "12" for a
            // later revert. Warnings never block this update.
            if (currentTextBox.DisallowInvalidValue && !currentTextBox.HasError)
            {
                currentTextBox.ValidTextValue = currentTextBox.MainText;
            }
        }

        private void TextBoxGotFocus(object sender, RoutedEventArgs e)
        {
            // Exposed so styles or bindings can react while the inner text box is being edited.
            HasFocusInside = true;
        }

        private void TextBoxLostFocus(object sender, RoutedEventArgs e)
        {
            HasFocusInside = false;
            // Only reverts when the feature is on and the current text has an error. A null
            // MainText is left alone.
            if (DisallowInvalidValue
                && HasError
                && MainText != null)
            {
                // Assigning MainText runs the changed callback, which re-validates the restored
                // text and normally clears HasError. If no valid text has been recorded yet,
                // ValidTextValue is null, so MainText becomes null and the rules are run on null.
                MainText = ValidTextValue;
            }
        }
    }
}
