using System.Security.Cryptography;
using System.Text;

namespace Jaldaren.Core.Utils;

/// <summary>
/// The XOR wire encoding of the packets exchanged with the phone. Both directions are their own
/// inverse, so the same calls encode and decode.
/// </summary>
public static class PacketEncryption
{
    private const int SaltLength = 2;
    private const string SaltAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
    private static readonly byte[] RecordingKey = Encoding.ASCII.GetBytes("JaldarenRecording");

    /// <summary>
    /// Two random ASCII characters; the beacon carries them in its first two bytes.
    /// </summary>
    public static string GenerateXorSalt()
    {
        return string.Create(SaltLength, 0, (chars, _) =>
        {
            for (int i = 0; i < chars.Length; i++)
                chars[i] = SaltAlphabet[RandomNumberGenerator.GetInt32(SaltAlphabet.Length)];
        });
    }

    /// <summary>
    /// XORs a beacon or feedback packet after its two salt bytes with the salt, leaving the salt
    /// readable so the receiver can undo it.
    /// </summary>
    public static void XorBroadcastBuffer(byte[] buffer, int length, string salt)
    {
        var key = Encoding.ASCII.GetBytes(salt);
        for (int i = SaltLength; i < length; i++)
            buffer[i] ^= (byte)(key[(i - SaltLength) % key.Length] + i);
    }

    /// <summary>
    /// XORs an audio packet from the phone, header included.
    /// </summary>
    public static void XorRecordingPacket(byte[] buffer, int length)
    {
        for (int i = 0; i < length; i++)
            buffer[i] ^= RecordingKey[i % RecordingKey.Length];
    }
}
