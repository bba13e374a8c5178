// Stand-in for Microsoft.Security.CodeIntegrity, the code-integrity policy converter that is not on
// this machine. It writes a plain binary form, not the one Windows reads: a leading little-endian
// uint32 format version, then the policy document as it was given. ParseToSiPolicy reads the
// PolicyID back from that form.
using System.Buffers.Binary;
using System.Xml.Linq;

namespace Microsoft.Security.CodeIntegrity;

/// <summary>The parsed policy, as far as the agent reads it.</summary>
public sealed class SiPolicy
{
    public string? PolicyID { get; init; }
}

public static class Policy
{
    /// <summary>The format version written ahead of the document.</summary>
    public const uint FormatVersion = 8;

    /// <summary>Converts a policy document to its binary form.</summary>
    public static void ConvertFromCodeIntegrityPolicy(Stream xmlPolicy, Stream binaryPolicy)
    {
        var document = XDocument.Load(xmlPolicy);
        if (document.Root?.Name.LocalName != "SiPolicy")
            throw new InvalidDataException("not a code-integrity policy");
        Span<byte> version = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(version, FormatVersion);
        binaryPolicy.Write(version);
        document.Save(binaryPolicy);
    }

    /// <summary>Reads a binary policy back.</summary>
    public static SiPolicy ParseToSiPolicy(byte[] binaryPolicy)
    {
        if (binaryPolicy.Length < 4)
            throw new InvalidDataException("binary policy too short");
        using var body = new MemoryStream(binaryPolicy, 4, binaryPolicy.Length - 4, writable: false);
        var root = XDocument.Load(body).Root ?? throw new InvalidDataException("empty policy");
        return new SiPolicy { PolicyID = root.Elements().FirstOrDefault(e => e.Name.LocalName == "PolicyID")?.Value };
    }
}
