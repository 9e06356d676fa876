namespace Jaldaren.Core.Services;

/// <summary>
/// Start with Windows.
/// </summary>
public interface IStartupService
{
    bool IsEnabled();
    void SetEnabled(bool enabled);
    void ApplyDefaultOnce();
}
