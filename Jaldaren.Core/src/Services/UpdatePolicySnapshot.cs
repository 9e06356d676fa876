using Jaldaren.Core.Models;

namespace Jaldaren.Core.Services;

/// <summary>
/// Outcome of evaluating the currently-cached update-policy value against a specific
/// installed version.
/// </summary>
public sealed record UpdatePolicySnapshot(
    UpdatePolicyLevel Level,
    UpdateInfo? Update
);
