/*
 * WPF value converters for bindings. They turn booleans or emptiness into Visibility, negate
 * booleans, match an enum against a parameter for two-way radio-style binding, and map MessageKind
 * to a glyph string and to a theme brush. Text parameters are matched case-insensitively by
 * substring, except the "Success" check. The glyph, brush and emptiness converters are one-way:
 * their ConvertBack returns Binding.DoNothing.
 */
using System.Windows.Data;
using RPFView.App.Services;

namespace RPFView.App.Converters;

/// <summary>Boolean to Visibility. ConverterParameter may carry "Invert" and/or "Hidden" (bare
/// collapse defaults): value on, or XOR invert, yields Visible (<see cref="System.Windows.Visibility.Visible"/>);
/// otherwise the parameter's "Hidden" flag decides between <see cref="System.Windows.Visibility.Hidden"/>
/// and <see cref="System.Windows.Visibility.Collapsed"/>.</summary>
[ValueConversion(typeof(bool), typeof(System.Windows.Visibility))]
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        const string invert = "Invert", hidden = "Hidden";
        // Flags are found by substring, so one parameter can carry both. For "Invert Hidden",
        // false gives Visible and true gives Hidden.
        string p = parameter as string ?? string.Empty;
        // Null or any non-bool value counts as off.
        bool on = value is bool b && b;
        if (p.Contains(invert, System.StringComparison.OrdinalIgnoreCase)) on = !on;
        if (on) return System.Windows.Visibility.Visible;
        return p.Contains(hidden, System.StringComparison.OrdinalIgnoreCase)
            ? (object)System.Windows.Visibility.Hidden
            : (object)System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// Only Visible maps to true; Hidden and Collapsed both map to false before "Invert" flips the
    /// result.
    /// </summary>
    public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        bool visible = value is System.Windows.Visibility v && v == System.Windows.Visibility.Visible;
        return (parameter as string ?? string.Empty).Contains("Invert", System.StringComparison.OrdinalIgnoreCase) ? !visible : visible;
    }
}

/// <summary>Non-empty to Visibility. The result is visible when the bound value is a string with
/// length, a collection with items, or a positive integer. Any other non-null value also counts as
/// present. "Invert" reverses the result.</summary>
public sealed class NotEmptyToVisibilityConverter : IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Only int is treated as a count. A negative int is empty, while a long 0 falls to the
        // default arm and counts as present.
        bool notEmpty = value switch
        {
            string s => s.Length > 0,
            System.Collections.ICollection c => c.Count > 0,
            int n => n > 0,
            null => false,
            _ => true
        };
        string p = parameter as string;
        if (p is not null && p.Contains("Invert", System.StringComparison.OrdinalIgnoreCase)) notEmpty = !notEmpty;
        return notEmpty ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => System.Windows.Data.Binding.DoNothing;
}

/// <summary>
/// Any non-bool value, including null, converts to true in both directions.
/// </summary>
[ValueConversion(typeof(bool), typeof(bool))]
public sealed class InverseBoolConverter : IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) => !(value is bool b && b);
    public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) => !(value is bool b && b);
}

/// <summary>Matches an enum value against the parameter, two-way: equality is a case-insensitive
/// string compare; TwoWay set back to true requires Parameter string to parse as the target
/// enum type.</summary>
public sealed class EnumEqualsConverter : IValueConverter
{
    /// <summary>
    /// The enum is compared by its ToString text, so the parameter must spell the member name (any
    /// case). A missing parameter always gives false.
    /// </summary>
    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is not null && parameter is string p && string.Equals(value.ToString(), p, System.StringComparison.OrdinalIgnoreCase);

    public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Only a true value writes back. Unchecking returns DoNothing, so the radio button being
        // deselected never overwrites the source.
        if (value is bool isTrue && isTrue && parameter is string p)
        {
            // A nullable enum target is unwrapped so the parameter parses against the enum itself.
            System.Type underlying = System.Nullable.GetUnderlyingType(targetType) ?? targetType;
            if (underlying.IsEnum && System.Enum.TryParse(underlying, p, ignoreCase: true, out object result))
                return result;
        }
        return System.Windows.Data.Binding.DoNothing;
    }
}

/// <summary>
/// Non-MessageKind values share the Info glyph as a fallback.
/// </summary>
public sealed class MessageKindToGlyphConverter : IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is MessageKind kind ? kind switch
        {
            MessageKind.Error => "\uE783",    // ErrorBadge
            MessageKind.Warning => "\uE7BA",  // Warning
            MessageKind.Question => "\uE9CE", // Unknown
            _ => "\uE946"                     // Info
        } : "\uE946";

    public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => System.Windows.Data.Binding.DoNothing;
}

public sealed class MessageKindToBrushConverter : IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Info picks the success brush only when the parameter is exactly "Success", a
        // case-sensitive compare. A bool true outside MessageKind maps to the critical brush, and
        // anything else maps to primary text.
        string key = value switch
        {
            MessageKind.Error => "SystemFillColorCriticalBrush",
            MessageKind.Warning => "SystemFillColorCautionBrush",
            MessageKind.Question => "TextFillColorSecondaryBrush",
            MessageKind.Info => parameter as string == "Success" ? "SystemFillColorSuccessBrush" : "AccentTextFillColorPrimaryBrush",
            _ => value is bool b && b ? "SystemFillColorCriticalBrush" : "TextFillColorPrimaryBrush"
        };
        // With no running Application or no resource under the key, the system control-text brush
        // is returned so a brush is always produced.
        return (System.Windows.Application.Current?.TryFindResource(key) as System.Windows.Media.Brush)
               ?? System.Windows.SystemColors.ControlTextBrush;
    }

    public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => System.Windows.Data.Binding.DoNothing;
}
