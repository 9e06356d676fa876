namespace Jaldaren.Client.Services;

/// <summary>
/// Page navigation in the main window, by page type or by the navigation item's tag.
/// </summary>
public interface INavigationService
{
    Type? CurrentPageType { get; }
    bool CanGoBack { get; }
    void Navigate(Type pageType, object? parameter = null);
    void Navigate(string pageTag, object? parameter = null);
    void GoBack();
}
