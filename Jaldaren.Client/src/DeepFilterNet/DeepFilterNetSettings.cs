namespace Jaldaren.Client.DeepFilterNet;

/// <summary>
/// Immutable DeepFilterNet settings.
/// </summary>
public record DeepFilterNetSettings
{
    /// <summary>Master noise-suppression switch.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>Preferred model. When its model fails to load the processor falls back to the other model.</summary>
    public DeepFilterNetModelType ModelType { get; init; } = DeepFilterNetModelType.LowLatency;

    /// <summary>Maximum noise attenuation in dB.</summary>
    public float AttenuationLimit { get; init; } = 15f;

    /// <summary>Post-filter beta (0 disables).</summary>
    public float PostFilterBeta { get; init; } = 0.02f;

    /// <summary>Native engine log level.</summary>
    public string LogLevel { get; init; } = "info";
}
