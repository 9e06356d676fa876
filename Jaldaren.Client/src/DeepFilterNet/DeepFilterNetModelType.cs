namespace Jaldaren.Client.DeepFilterNet;

/// <summary>
/// The two DeepFilterNet models the processor can load.
/// </summary>
public enum DeepFilterNetModelType
{
    /// <summary>DeepFilterNet3 (DeepFilterNet3_onnx.tar.gz).</summary>
    Standard,

    /// <summary>DeepFilterNet3 low latency (DeepFilterNet3_ll_onnx.tar.gz).</summary>
    LowLatency
}
