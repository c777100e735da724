/*
 * Value converters that App registers as resources and bindings use by key. Most are one-way and
 * throw NotSupportedException from ConvertBack. TeamSelect and PlayCountColour read the running
 * application's resources, theme or colours.
 */
using System;
using System.Collections;
using System.Globalization;
using Xamarin.Forms;

namespace PelveRa
{
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything that is not a true bool, null included, converts to true.
            return !(value is bool b && b);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Inversion is its own inverse, so the same expression serves both directions.
            return !(value is bool b && b);
        }
    }

    public class StringNotEmpty : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Values are tested through ToString, so a non-string such as the number 0 counts as
            // non-empty; only null or empty text gives false.
            return !string.IsNullOrEmpty(value?.ToString());
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Highlights the team button whose name ("Team 1" to "Team 6") is the player's team.
    /// </summary>
    public class TeamSelect : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The comparison is ordinal and case-sensitive. A non-string value is treated as null,
            // so it matches only when the parameter is also null or not a string.
            return string.Equals(value as string, parameter as string) ? (Color)Application.Current.Resources["colorHighLight"] : Color.Transparent;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Colours a game's row by its play count in the same bands as the H-index labels on the
    /// summary page: 5, 10, 25, 50 and 100 plays.
    /// </summary>
    public class PlayCountColour : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The dark theme uses twice the light-theme alpha.
            double alpha = Application.Current.RequestedTheme == OSAppTheme.Dark ? .4 : .2;
            // Convert.ToInt32 returns 0 for null, which falls through to Transparent, and throws
            // on non-numeric text.
            int count = System.Convert.ToInt32(value);
            // Bands are checked from the highest down, so the first match wins. For example, 30
            // plays fails 100 and 50, matches 25 and returns colors[2] at alpha .2 in the light
            // theme, while 4 plays returns Transparent.
            if (count >= 100)
                return App.colors[6].MultiplyAlpha(alpha);
            if (count >= 50)
                return App.colors[5].MultiplyAlpha(alpha);
            if (count >= 25)
                return App.colors[2].MultiplyAlpha(alpha);
            if (count >= 10)
                return App.colors[1].MultiplyAlpha(alpha);
            if (count >= 5)
                return App.colors[0].MultiplyAlpha(alpha);
            return Color.Transparent;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// The row's 1-based position in the list view given as the parameter.
    /// </summary>
    public class ListViewIndexConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Each conversion rescans from the start; with duplicate items the position of the
            // first equal one is returned.
            int index = 0;
            if (parameter is ListView listView && listView.ItemsSource != null)
            {
                foreach (object item in listView.ItemsSource)
                {
                    index++;
                    if (Equals(item, value))
                        return index;
                }
            }
            // Zero means not found, no ItemsSource, or a parameter that is not a ListView, so 0
            // never names a real row.
            return 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class EnumToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Equals on a boxed enum needs the parameter to be the same enum type and value; a
            // string parameter never matches.
            return value != null && value.Equals(parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only true writes the parameter back; false returns Binding.DoNothing, so clearing
            // one option leaves the source unchanged.
            return value is bool b && b ? parameter : Binding.DoNothing;
        }
    }

    public class NotNullConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class GreaterThanZero : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null && System.Convert.ToDouble(value) > 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// A column as wide as the parameter while the bound flag is true, and collapsed otherwise.
    /// </summary>
    public class BoolToColWidthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The parameter must be a boxed GridLength or the cast throws; a false, null or
            // non-bool value gives a zero-width column.
            return value is bool b && b ? (GridLength)parameter : new GridLength(0);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class InverseBoolToColWidthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The mirror of BoolToColWidthConverter: true collapses the column, and anything else,
            // null included, gets the parameter width.
            return value is bool b && b ? new GridLength(0) : (GridLength)parameter;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
