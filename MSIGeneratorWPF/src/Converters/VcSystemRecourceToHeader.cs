/*
 * Builds a section header such as "<printers label> (3)" from a collection of environment
 * variables, printers or services. The label comes from Messages.GetText with a fixed key for each
 * type, and the count is the collection's Count at conversion time.
 */
using System;
using System.Linq;
using System.Windows.Data;
using BusinessLayer.Common.Messaging;
using MSIGeneratorWPF.BAL;

namespace MSIGeneratorWPF.Converters
{
    public class VcSystemRecourceToHeader : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The type checks are exact generic types, so a collection of any other item type goes
            // to the fallback.
            if (value is DispatchedObservableCollection<EnvironmentVariableItemWrapper>)
            {
                var envCllection = value as DispatchedObservableCollection<EnvironmentVariableItemWrapper>;
                return string.Format(@"{0} ({1})", Messages.GetText("ENVS"), envCllection.Count);
            }
            else if (value is DispatchedObservableCollection<PrintersItem>)
            {
                var envCllection = value as DispatchedObservableCollection<PrintersItem>;
                return string.Format(@"{0} ({1})", Messages.GetText("PRINTERS"), envCllection.Count);
            }
            else if (value is DispatchedObservableCollection<ServicesItem>)
            {
                var envCllection = value as DispatchedObservableCollection<ServicesItem>;
                return string.Format(@"{0} ({1})", Messages.GetText("ServicesHeader"), envCllection.Count);
            }

            // Binding.DoNothing leaves the header's current value in place instead of clearing it
            // or showing an error.
            return Binding.DoNothing;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
