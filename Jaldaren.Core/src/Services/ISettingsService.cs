/*
 * Declares storing one typed setting by key and resetting all defaults.
 */
namespace Jaldaren.Core.Services;

public interface ISettingsService
{
    Task SetAsync<T>(string key, T value);
    Task ResetToDefaultsAsync();
}
