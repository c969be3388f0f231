using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace EldaTia
{
    /// <summary>
    /// Shows a password box's hint while the box is empty and not focused. Takes the PasswordBox
    /// and its IsKeyboardFocused.
    /// </summary>
    public class PasswordHintConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            PasswordBox box = values[0] as PasswordBox;
            bool focused = values[1] is bool && (bool)values[1];
            return box != null && box.Password.Length == 0 && !focused ? Visibility.Visible : Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
