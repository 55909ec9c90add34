/*
 * Turns a bound value into the application resource whose key is that value's string form, for
 * one-way WPF bindings.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SinusManager.ViewModel
{
    public class ResourceConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            // A null value, an empty name or an unknown resource key yields null.
            string resourceName = value?.ToString();
            if (!string.IsNullOrEmpty(resourceName))
            {
                // TryFindResource returns null rather than throwing on a missing key, so an
                // unknown name falls through to the final return.
                object myResource = Application.Current.TryFindResource(resourceName);
                if (myResource != null)
                {
                    return myResource;
                }
            }
            return null;
        }


        public object ConvertBack(object value, System.Type targetTypes, object parameter, CultureInfo culture)
        {
            // Any binding that writes back to its source, such as TwoWay, throws here.
            throw new System.InvalidOperationException("ResourceConverter can only be used OneWay.");
        }
    }
}
