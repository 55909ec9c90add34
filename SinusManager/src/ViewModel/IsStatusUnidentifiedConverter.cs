/*
 * One-way WPF binding converter that returns true only when the bound status, cast to int, equals
 * SyncStatus.UNIDENTIFIED.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SinusManager.ViewModel
{
    public class IsStatusUnidentifiedConverter : IValueConverter
    {
        public object Convert(object status, Type targetType, object parameter, CultureInfo culture)
        {
            // A null status throws at this unboxing cast rather than giving false.
            if ((int)status == (int)SyncStatus.UNIDENTIFIED)
            {
                return true;
            }
            return false;
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new InvalidOperationException("IsStatusUnidentifiedConverter can only be used OneWay.");
        }
    }
}
