using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Extensions.Logging;

namespace Jaldaren.Client.Services;

/// <summary>
/// Implementation of <see cref="INavigationService"/> using a WinUI <see cref="Frame"/>.
/// </summary>
public sealed class FrameNavigationService : INavigationService
{
    private Frame? _frame;
    private readonly ILogger<FrameNavigationService> _logger;
    private readonly Dictionary<string, Type> _pageTagMappings;

    /// <summary>
    /// Initializes a new instance of the <see cref="FrameNavigationService"/> class.
    /// </summary>
    /// <param name="logger">Logger for navigation operations.</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="logger"/> is null.</exception>
    public FrameNavigationService(ILogger<FrameNavigationService> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Register page tag to type mappings
        _pageTagMappings = new Dictionary<string, Type>
        {
            { "connection", typeof(Pages.ConnectionPage) },
            { "settings", typeof(Pages.SettingsPage) },
            { "about", typeof(Pages.AboutPage) }
        };

        _logger.LogDebug("FrameNavigationService created with {Count} page mappings", _pageTagMappings.Count);
    }

    /// <summary>
    /// Initializes the service with the navigation <see cref="Frame"/>.
    /// </summary>
    /// <param name="frame">The WinUI Frame used for navigation.</param>
    /// <exception cref="ArgumentNullException">Thrown if <paramref name="frame"/> is null.</exception>
    public void Initialize(Frame frame)
    {
        _frame = frame ?? throw new ArgumentNullException(nameof(frame));
        _logger.LogInformation("FrameNavigationService initialized with Frame");
    }

    /// <summary>
    /// Gets the type of the currently displayed page.
    /// </summary>
    public Type? CurrentPageType => _frame?.CurrentSourcePageType;

    /// <summary>
    /// Determines whether there is a preceding page in back-navigation.
    /// </summary>
    public bool CanGoBack => _frame?.CanGoBack ?? false;

    /// <summary>
    /// Navigates to a page by type.
    /// </summary>
    public void Navigate(Type pageType, object? parameter = null)
    {
        // This check runs before argument checks, so an uninitialised service throws even when
        // called with a null page type.
        EnsureReady();

        if (pageType == null)
        {
            _logger.LogWarning("Navigate called with null pageType");
            return;
        }

        try
        {
            _logger.LogDebug("Navigating to {PageType} with parameter: {HasParameter}", 
                pageType.Name, parameter != null);
            
            // Avoid navigating to the same page twice
            if (_frame!.CurrentSourcePageType == pageType)
            {
                _logger.LogDebug("Already on page {PageType}, skipping navigation", pageType.Name);
                return;
            }

            var success = _frame.Navigate(pageType, parameter, new EntranceNavigationTransitionInfo());

            if (success)
            {
                _logger.LogInformation("Successfully navigated to {PageType}", pageType.Name);
            }
            else
            {
                _logger.LogWarning("Navigation to {PageType} returned false", pageType.Name);
                
                // Log the current frame state to help debugging
                if (_frame.Content == null)
                {
                    _logger.LogError("Frame content is null after failed navigation");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error navigating to {PageType}", pageType.Name);
            // The error is logged, then rethrown so the caller still sees the failure.
            throw;
        }
    }

    /// <summary>
    /// Navigates to a page by tag (string identifier).
    /// </summary>
    /// <param name="pageTag">The tag identifying the target page.</param>
    /// <param name="parameter">Optional navigation parameter.</param>
    public void Navigate(string pageTag, object? parameter = null)
    {
        EnsureReady();

        if (string.IsNullOrEmpty(pageTag))
        {
            _logger.LogWarning("Navigate called with null or empty pageTag");
            return;
        }

        _logger.LogDebug("Navigating by tag: {PageTag}", pageTag);

        if (_pageTagMappings.TryGetValue(pageTag.ToLowerInvariant(), out var pageType))
        {
            Navigate(pageType, parameter);
            return;
        }

        _logger.LogWarning("Unknown page tag: {PageTag}", pageTag);
    }

    /// <summary>
    /// Navigates back to the previous page if available.
    /// </summary>
    public void GoBack()
    {
        EnsureReady();

        // Returning quietly lets callers invoke GoBack without checking CanGoBack first.
        if (!_frame!.CanGoBack)
        {
            _logger.LogWarning("GoBack called but CanGoBack is false");
            return;
        }

        try
        {
            _logger.LogDebug("Navigating back from {CurrentPage}", _frame.CurrentSourcePageType?.Name);
            _frame.GoBack();
            _logger.LogInformation("Successfully navigated back to {CurrentPage}", _frame.CurrentSourcePageType?.Name);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error navigating back");
            throw;
        }
    }

    private void EnsureReady()
    {
        if (_frame == null)
        {
            // Every public navigation call goes through this check, so Initialize must run before
            // any navigation.
            throw new InvalidOperationException(
                "NavigationService not initialized. Call Initialize(Frame) once your ContentFrame is loaded.");
        }
    }
}
