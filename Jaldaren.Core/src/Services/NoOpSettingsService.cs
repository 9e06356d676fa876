/*
 * Settings service whose methods do nothing and complete at once, storing no values.
 */
using System.Threading.Tasks;
namespace Jaldaren.Core.Services;
public class NoOpSettingsService : ISettingsService
{
    public Task SetAsync<T>(string key, T value)
    {
        return Task.CompletedTask;
    }

    public Task ResetToDefaultsAsync()
    {
        return Task.CompletedTask;
    }
}
