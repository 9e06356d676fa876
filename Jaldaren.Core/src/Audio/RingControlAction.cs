namespace JaldaRen.Core.Audio;

/// <summary>
/// Decision of <see cref="RingOccupancyController"/> for one control frame.
/// </summary>
public enum RingControlAction
{
    /// <summary>Occupancy is in range; only the resampling ratio steers it.</summary>
    Hold,

    /// <summary>Standing surplus: consume <see cref="RingOccupancyController.LastCatchUpMs"/> at catch-up speed.</summary>
    Drain,

    /// <summary>Runaway backlog past the hard cap: cut <see cref="RingOccupancyController.LastShedCutMs"/> at once.</summary>
    Shed,
}
