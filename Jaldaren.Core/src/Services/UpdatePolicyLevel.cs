/*
 * Four levels with explicit values 0 to 3, so default(UpdatePolicyLevel) is None.
 */
namespace Jaldaren.Core.Services;

public enum UpdatePolicyLevel
{
    None = 0,
    UpdateAvailable = 1,
    CriticalUpdate = 2,
    UpdateRequired = 3,
}
