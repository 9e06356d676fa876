using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace Jaldaren.Client.Converters;

/// <summary>
/// True shows the element, false collapses it.
/// </summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true shows the element; false, null or any other type collapses it.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, string language) =>
        value is true ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Anything but Visible, including null, converts back to false.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, string language) =>
        value is Visibility.Visible;
}
