/*
 * Shows an element only when the bound bool equals the bool given as the converter parameter.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Updater.Presentation.Converters
{
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The parameter must be a boxed bool, because a plain "True" string from XAML would
            // fail this cast; BlasterStatus supplies sys:Boolean resources for this.
            bool f = (bool) parameter;
            if ((bool) value == f)
            {
                return Visibility.Visible;
            }
            else
            {
                return Visibility.Collapsed;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
