using Microsoft.Security.CodeIntegrity;

namespace ValbeLor.Wdac;

/// <summary>
/// What a converter's output can be recognised by: the format version is the leading little-endian 32-bit value.
/// </summary>
public static class CipFormat
{
    public const uint MinKnown = 3;
    public const uint MaxKnown = 11;

    /// <summary>
    /// Inputs under 4 bytes give null. BitConverter reads in host order, which is little-endian on
    /// Windows; bytes 07 00 00 00 give 7.
    /// </summary>
    public static uint? Version(byte[] cip) => cip.Length < 4 ? null : BitConverter.ToUInt32(cip, 0);

    /// <summary>
    /// Parses the binary policy and returns its normalized `PolicyID`.
    /// </summary>
    public static string? ReadBackPolicyId(byte[] cip)
    {
        var policy = Policy.ParseToSiPolicy(cip);
        // A missing PolicyID is normalized as an empty string.
        return CiToolOutput.NormalizeId(policy.PolicyID ?? "");
    }
}
