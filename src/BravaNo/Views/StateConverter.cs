/*
 * Turns the updater state into a bool for bindings: true only when the value's text equals
 * "LatestVersionInstalled", inverted when the parameter parses as true.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace BravaNo.Views
{
    public class StateConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            bool result = false;
            bool invert = false;

            if (parameter != null)
            {
                // Parsing is case-insensitive; an unparseable parameter such as "yes" leaves
                // invert false.
                if (!bool.TryParse(parameter.ToString(), out invert))
                {
                    invert = false;
                }
            }
            if (value != null)
            {
                // The match is by enum name, so renaming that member makes this false for every
                // state; a null value counts as false before inversion.
                result = value.ToString() == "LatestVersionInstalled";
            }

            if (invert)
            {
                return !result;
            }
            else
            {
                return result;
            }
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return false;
        }
    }
}
