/*
 * Shows an element only when the bound stage equals the stage passed as the converter parameter,
 * so each main-window panel appears for a single stage.
 */
using System;
using System.Windows;
using System.Windows.Data;
using Updater.Presentation.ViewModels;

namespace Updater.Presentation.Converters
{
    public class UpdateStageToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var f = (UpdateStage) parameter;
            // Stages without a panel of their own, such as WaitForBlasterConnection, collapse all
            // three panels.
            if ((UpdateStage) value == f)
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
