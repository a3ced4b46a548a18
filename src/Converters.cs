/*
 * Three one-way XAML converters turn a status string or other text into a brush, a label or a
 * visibility; every ConvertBack throws NotSupportedException, so bindings using them must stay
 * one-way.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TelriLio.Technician;

public class StatusToBrushConverter : IValueConverter
{
    /// <summary>
    /// Any value other than "online" or "in-session", including null or a non-string, gets the
    /// Offline brush.
    /// </summary>
    public object Convert(object? value, Type t, object? p, CultureInfo c) => (value as string) switch
    {
        "online" => Application.Current.Resources["Online"],
        "in-session" => Application.Current.Resources["InSession"],
        _ => Application.Current.Resources["Offline"],
    };
    public object ConvertBack(object? v, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

public class StatusToTextConverter : IValueConverter
{
    /// <summary>
    /// Unknown strings pass through unchanged and null becomes "", unlike the brush converter,
    /// which maps both to Offline.
    /// </summary>
    public object Convert(object? value, Type t, object? p, CultureInfo c) => (value as string) switch
    {
        "online" => "Online",
        "in-session" => "In session",
        "offline" => "Offline",
        _ => value ?? ""
    };
    public object ConvertBack(object? v, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

public class NotEmptyToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Null, non-string and whitespace-only values all collapse the element.
    /// </summary>
    public object Convert(object? value, Type t, object? p, CultureInfo c) =>
        string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object? v, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}
