/*
 * Holds the last published update policy, starting at level None, and raises Changed when it is
 * replaced.
 */
namespace Jaldaren.Core.Services;

public sealed class UpdatePolicyState : IUpdatePolicyState
{
    public UpdatePolicySnapshot Current { get; private set; } = new(UpdatePolicyLevel.None, null);

    public event Action<UpdatePolicySnapshot>? Changed;

    public void Publish(UpdatePolicySnapshot snapshot)
    {
        // An equal snapshot returns early without raising Changed.
        if (snapshot == Current) return;
        Current = snapshot;
        Changed?.Invoke(snapshot);
    }
}
