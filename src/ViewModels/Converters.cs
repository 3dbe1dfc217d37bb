/*
 * Small WPF binding converters that turn bound values into a checked state, a visibility or a
 * level-bar width. Most compare values by their string forms, so an int 2 matches the parameter
 * "2". Converters whose ConvertBack returns Binding.DoNothing never write back to the source. The
 * ones that throw there are for one-way bindings only.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace FT710Remote.ViewModels;

/// <summary>Radio buttons that switch one visible section: value equals the parameter.</summary>
public sealed class EqualsConverter : IValueConverter
{
    public object? Convert(object? value, Type t, object? param, CultureInfo c)
        => Equals(value?.ToString(), param?.ToString());

    /// <summary>
    /// Only a radio button turning on writes its parameter back; turning off returns DoNothing, so
    /// the button that just lost its check cannot overwrite the new choice.
    /// </summary>
    public object? ConvertBack(object? value, Type t, object? param, CultureInfo c)
        => value is bool b && b ? Parse(param, t) : Binding.DoNothing;

    /// <summary>
    /// For int or int? targets the parameter is parsed, and a parameter that is not a number
    /// becomes 0; for any other target type the raw string is returned.
    /// </summary>
    private static object? Parse(object? param, Type t)
    {
        var s = param?.ToString() ?? "";
        if (t == typeof(int) || Nullable.GetUnderlyingType(t) == typeof(int))
        {
            return int.TryParse(s, out var i) ? i : 0;
        }
        return s;
    }
}

/// <summary>Selected tab content: shown only when the bound value equals the parameter.</summary>
public sealed class TabVisConverter : IValueConverter
{
    public object Convert(object? value, Type t, object? param, CultureInfo c)
        => Equals(value?.ToString(), param?.ToString()) ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object? value, Type t, object? param, CultureInfo c) => Binding.DoNothing;
}

public sealed class BoolToVisConverter : IValueConverter
{
    public object Convert(object? value, Type t, object? p, CultureInfo c)
        => value is true ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object? value, Type t, object? p, CultureInfo c) => Binding.DoNothing;
}

/// <summary>Level bar width: the second value (available width) scaled by the first (a 0..100 level).</summary>
public sealed class LevelWidthConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // A missing or non-double value counts as 0. Example: level 40 and width 200 give 80;
        // level 150 clamps to 100 and gives 200.
        double level = values.ElementAtOrDefault(0) is double l ? l : 0;
        double width = values.ElementAtOrDefault(1) is double w ? w : 0;
        return Math.Max(0, width * Math.Clamp(level, 0, 100) / 100);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => targetTypes.Select(_ => Binding.DoNothing).ToArray();
}

public sealed class NotConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is not true;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is not true;
}

/// <summary>
/// Parameter-driven section switching for mode-specific Flex controls. A parameter
/// may contain several modes separated by <c>|</c>.
/// </summary>
public sealed class FlexSectionVisConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type t, object p, CultureInfo c)
    {
        // When the Flex flag is missing or false, every section shows, so these controls never
        // hide themselves in other setups.
        if (values.Length < 3 || values[0] is not bool isFlex || !isFlex)
        {
            return Visibility.Visible;
        }
        // In custom mode, the fourth value switches on a second check: values[2] is looked up
        // among the parameter's |-separated modes.
        if (values.Length > 3 && values[3] is bool isCustom && isCustom && p is string requiredMode)
        {
            if (values[2] is string custom && requiredMode.Split('|').Contains(custom))
            {
                return Visibility.Visible;
            }
        }
        // values[2] also serves as the |-separated list the current mode must match. Example: mode
        // "USB" against "USB|LSB" is Visible; an empty mode is Collapsed.
        if (values[1] is not string mode || string.IsNullOrEmpty(mode) || values[2] is not string expected)
        {
            return Visibility.Collapsed;
        }
        foreach (var item in expected.Split('|'))
        {
            if (item == mode)
            {
                return Visibility.Visible;
            }
        }
        return Visibility.Collapsed;
    }

    public object[] ConvertBack(object value, Type[] t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class AnyTrueVisConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type t, object p, CultureInfo c)
    {
        foreach (var value in values)
        {
            if (value is true)
            {
                return Visibility.Visible;
            }
        }
        return Visibility.Collapsed;
    }

    public object[] ConvertBack(object value, Type[] t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Two booleans, one gate: first true AND second false - "A and not B",
/// which an all-of trigger condition group cannot express.</summary>
public sealed class FirstAndNotSecondConverter : IMultiValueConverter
{
    /// <summary>
    /// A missing or non-bool second value counts as not true, so [true, null] gives true.
    /// </summary>
    public object Convert(object[] values, Type t, object p, CultureInfo c)
        => values.Length >= 2 && values[0] is true && values[1] is not true;

    public object[] ConvertBack(object value, Type[] t, object p, CultureInfo c) => throw new NotSupportedException();
}
