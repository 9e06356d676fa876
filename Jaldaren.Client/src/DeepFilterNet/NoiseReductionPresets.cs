namespace Jaldaren.Client.DeepFilterNet;

/// <summary>
/// The noise-reduction presets shared by the settings page and the phone's control requests:
/// 0 Quality, 1 Balanced (the default settings), 2 Aggressive, 3 Maximum; 4 means Custom.
/// </summary>
public static class NoiseReductionPresets
{
    public const byte Custom = 4;

    private static readonly (float AttenuationLimit, float PostFilterBeta)[] Values =
    {
        (10f, 0.01f),
        (15f, 0.02f),
        (20f, 0.03f),
        (25f, 0.05f),
    };

    /// <summary>Attenuation (dB) and post-filter beta of a preset; null for Custom or unknown.</summary>
    public static (float AttenuationLimit, float PostFilterBeta)? ValuesFor(byte preset)
    {
        return preset < Values.Length ? Values[preset] : null;
    }

    /// <summary>The preset whose values match, or <see cref="Custom"/> when none does.</summary>
    public static byte FromValues(float attenuationLimit, float postFilterBeta)
    {
        for (byte preset = 0; preset < Values.Length; preset++)
        {
            var values = Values[preset];
            if (Math.Abs(values.AttenuationLimit - attenuationLimit) < 0.01f
                && Math.Abs(values.PostFilterBeta - postFilterBeta) < 0.0001f)
            {
                return preset;
            }
        }

        return Custom;
    }
}
