/*
 * Turns a slider's value, minimum and maximum, bound in that order, into a rounded percentage
 * string such as "50%". It yields "0%" when a value is unset or not a double, or when the range is
 * zero; ConvertBack returns null.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace SelviNo
{
    public class SliderPercentageConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length == 3 && values.All(v => v != DependencyProperty.UnsetValue))
            {
                if (values[0] is double value && values[1] is double minimum && values[2] is double maximum)
                {
                    if (maximum != minimum)
                    {
                        // Example: value 25 in the range 0 to 200 gives 12.5, which Math.Round's
                        // default round-half-to-even turns into "12%".
                        double percentage = ((value - minimum) / (maximum - minimum)) * 100;
                        return $"{Math.Round(percentage)}%";
                    }
                }
            }
            return "0%";
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
