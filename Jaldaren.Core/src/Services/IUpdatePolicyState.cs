namespace Jaldaren.Core.Services;

/// <summary>
/// The update policy last published by the update check, shared by the update service and the main window.
/// </summary>
public interface IUpdatePolicyState
{
    UpdatePolicySnapshot Current { get; }

    /// <summary>
    /// Raised on the publishing thread when a different snapshot is published.
    /// </summary>
    event Action<UpdatePolicySnapshot>? Changed;

    void Publish(UpdatePolicySnapshot snapshot);
}
