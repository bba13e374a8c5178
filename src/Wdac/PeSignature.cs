using System.Buffers.Binary;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ValbeLor.Wdac;

/// <summary>
/// Reads the signer identity out of a PE's Authenticode block
/// (win-cert type 2, PKCS#7 SignedData) with owned DER parsing, then builds
/// the chain against the machine store. An unreadable block yields empty
/// rather than throwing.
/// </summary>
public static class PeSignature
{
    /// <summary>
    /// The contentType a ContentInfo must carry; anything else yields no signer.
    /// </summary>
    const string SignedDataOid = "1.2.840.113549.1.7.2";
    const ushort WinCertTypePkcsSignedData = 2;

    /// <summary>
    /// Upper bound on the certificate table, so a corrupt directory cannot
    /// force an unbounded allocation.
    /// </summary>
    const int MaxCertificateTable = 16 << 20;

    /// <summary>Code signing, the only policy a provenance signer needs.</summary>
    const string CodeSigningOid = "1.3.6.1.5.5.7.3.3";

    public delegate X509Certificate2? IssuerResolver(X509Certificate2 leaf, X509Certificate2Collection bag);

    /// <summary>
    /// The primary signer of a file; empty when it has none or the read
    /// fails.
    /// </summary>
    public static IReadOnlyList<WdacSigner> ReadSigners(string path, IssuerResolver? issuerOf = null)
    {
        try
        {
            // The wide sharing lets the open succeed on a file another process holds open for
            // writing or deleting.
            using var fs = new FileStream(
                path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            return ReadSigners(fs, issuerOf);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A missing, locked or unreadable file is treated like an unsigned one.
            return [];
        }
    }

    /// <summary>
    /// The primary signer of the first signature body in the stream; empty
    /// when there is none or it cannot be read.
    /// </summary>
    public static IReadOnlyList<WdacSigner> ReadSigners(Stream pe, IssuerResolver? issuerOf = null)
    {
        try
        {
            // Only the first type-2 body is examined; CertificateBlobs is lazy, so later entries
            // are never parsed.
            var blob = CertificateBlobs(pe).FirstOrDefault();
            if (blob is not null)
            {
                // Without a resolver, the issuer must chain to the machine's trusted roots.
                var one = Primary(blob, issuerOf ?? TrustedIssuer);
                if (one is not null)
                    return [one];
            }
            return [];
        }
        catch (Exception e) when (e is AsnContentException or CryptographicException
                                  or EndOfStreamException or ArgumentException
                                  or InvalidDataException)
        {
            // Parse and certificate errors thrown while enumerating the lazy blob reader also land
            // here, so malformed input never escapes.
            return [];
        }
    }

    /// <summary>
    /// The MZ, sane e_lfanew, and PE\0\0 checks the compiler performs
    /// before ImageIsSigned.
    /// </summary>
    public static bool IsPe(Stream stream)
    {
        try
        {
            Span<byte> head = stackalloc byte[64];
            // Requires a seekable stream and leaves its position moved; callers must not rely on
            // it.
            stream.Position = 0;
            if (stream.ReadAtLeast(head, 64, throwOnEndOfStream: false) < 64
                || head[0] != 0x4D || head[1] != 0x5A)
                return false;

            // e_lfanew at 0x3C; it must leave room for the four signature bytes, so a value past
            // Length - 4 is rejected.
            var offset = BinaryPrimitives.ReadInt32LittleEndian(head[0x3C..]);
            if (offset <= 0 || offset > stream.Length - 4)
                return false;

            Span<byte> sig = stackalloc byte[4];
            stream.Position = offset;
            return stream.ReadAtLeast(sig, 4, throwOnEndOfStream: false) == 4
                && sig[0] == 0x50 && sig[1] == 0x45 && sig[2] == 0 && sig[3] == 0;
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Every win-cert type-2 body in the PE security directory, decided by
    /// the same header bytes ImageIsSigned demands (MZ at 0, PE at e_lfanew,
    /// a sane optional-header magic).
    /// Never PEReader.LoadFrom / PEHeaders, whose DOS-stub and file-header
    /// validation is stricter than the engine.
    /// </summary>
    internal static IEnumerable<byte[]> CertificateBlobs(Stream pe)
    {
        // IsPe also rewinds and moves the stream, so every read below sets Position explicitly
        // first.
        if (!IsPe(pe)) yield break;   // exactly ImageIsSigned's base checks

        // Left undisposed, which leaves the caller's stream open.
        var br = new BinaryReader(pe);
        pe.Position = 0x3C;
        var e = br.ReadInt32();                       // sane: IsPe() proved it
        var coff = e + 4;                             // past the PE\0\0 signature
        // The COFF file header is 20 bytes, so the optional header starts right after it.
        var optional = coff + 20;

        pe.Position = coff + 16;                      // SizeOfOptionalHeader
        var optionalSize = br.ReadUInt16();

        pe.Position = optional;
        var magic = br.ReadUInt16();
        int directories, application;
        switch (magic)
        {
            // PE32 (0x10B): NumberOfRvaAndSizes at +92, data directories at +96; PE32+ (0x20B)
            // shifts both by 16 for the 64-bit ImageBase.
            case 0x10B: directories = ReadInt(pe, br, optional + 92);  application = optional + 96; break;
            case 0x20B: directories = ReadInt(pe, br, optional + 108); application = optional + 112; break;
            default: yield break;
        }

        // Entry 4 occupies bytes 32 to 39 of the directory array, so at least five entries must
        // exist and end inside the declared optional header.
        if (directories < 5 || application + 40 > optional + optionalSize) yield break;

        // DataDirectory[4] is the win-cert table; its RVA is a file offset.
        pe.Position = application + 32;
        var start = br.ReadUInt32();
        var size = br.ReadUInt32();
        // Below 8 bytes no WIN_CERTIFICATE header fits; the sum is taken as long so a huge start
        // cannot wrap past the length check.
        if (start == 0 || size < 8 || size > MaxCertificateTable
            || (long)start + size > pe.Length) yield break;

        pe.Position = start;
        var table = br.ReadBytes((int)size);

        var at = 0;
        while (at + 8 <= table.Length)
        {
            // dwLength counts the 8-byte header, hence the body below is length - 8 bytes.
            var length = BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(at));        // dwLength
            var type = BinaryPrimitives.ReadUInt16LittleEndian(table.AsSpan(at + 6));    // wCertificateType
            // A length under 8 (including negative) or running past the table ends the walk
            // instead of looping or over-reading.
            if (length < 8 || at + length > table.Length) yield break;

            if (type == WinCertTypePkcsSignedData)
                yield return table.AsSpan(at + 8, length - 8).ToArray();

            // Rounded up to a multiple of 8: a 13-byte entry advances 16, a 16-byte entry advances
            // 16.
            at += (length + 7) & ~7;                  // certificates are quadword-aligned
        }
    }

    static int ReadInt(Stream pe, BinaryReader reader, long position)
    {
        pe.Position = position;
        return reader.ReadInt32();
    }

    /// <summary>
    /// The primary signer of a PKCS#7 SignedData ContentInfo: the first
    /// SignerInfo, its certificate found in the embedded set, and the hash of
    /// its issuer's signed fields. The issuer comes from the resolver. Null
    /// when the signer is incomplete.
    /// </summary>
    internal static WdacSigner? Primary(byte[] contentInfo, IssuerResolver issuerOf)
    {
        // ContentInfo ::= SEQUENCE { contentType OID, [0] SignedData }
        var ci = new AsnReader(contentInfo, AsnEncodingRules.BER)
            .ReadSequence();
        // BER, not DER, since embedded signatures are not guaranteed to be canonical.
        if (ci.ReadObjectIdentifier() != SignedDataOid) return null;

        // SignedData ::= SEQUENCE { version, digestAlgorithms, encapContentInfo,
        //                           [0] certificates OPTIONAL, signerInfos }
        var signedData = ci.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0));
        var sd = signedData.ReadSequence();

        // version, digestAlgorithms and encapContentInfo are read only to step past them.
        sd.ReadInteger();
        sd.ReadSetOf();            // digestAlgorithms
        sd.ReadSequence();         // encapContentInfo

        var bag = new X509Certificate2Collection();
        var certificatesTag = new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true);
        if (sd.HasData && sd.PeekTag().HasSameClassAndValue(certificatesTag))
        {
            // IMPLICIT [0] SET OF Certificate. Certificate is a SEQUENCE, so a
            // non-certificate choice in the set is skipped.
            var set = sd.ReadSetOf(skipSortOrderValidation: true, expectedTag: certificatesTag);
            while (set.HasData)
            {
                var encoded = set.ReadEncodedValue();
                // Non-SEQUENCE entries are skipped; a certificate that fails to load throws
                // CryptographicException out to the caller.
                if (new AsnReader(encoded, AsnEncodingRules.BER).PeekTag()
                        .HasSameClassAndValue(Asn1Tag.Sequence))
                    bag.Add(X509CertificateLoader.LoadCertificate(encoded.ToArray()));
            }
        }

        // crls [1], skipped
        var crlsTag = new Asn1Tag(TagClass.ContextSpecific, 1, isConstructed: true);
        if (sd.HasData && sd.PeekTag().HasSameClassAndValue(crlsTag))
            sd.ReadEncodedValue();

        // Set order is not enforced because only the first SignerInfo is used.
        var signerInfos = sd.ReadSetOf(skipSortOrderValidation: true);
        if (!signerInfos.HasData) return null;

        // SignerInfo ::= SEQUENCE { version, sid SignerIdentifier, ... }
        var signerInfo = signerInfos.ReadSequence();
        signerInfo.ReadInteger();       // version
        // A SEQUENCE here is IssuerAndSerialNumber; the [0] subjectKeyIdentifier choice yields
        // null.
        if (!signerInfo.PeekTag().HasSameClassAndValue(Asn1Tag.Sequence))
            return null;                // subjectKeyIdentifier [0] IMPLICIT: not supported

        // IssuerAndSerialNumber ::= SEQUENCE { issuer Name, serialNumber INTEGER }
        var sid = signerInfo.ReadSequence();
        // The issuer Name is kept as raw DER and compared byte for byte, so an equal name encoded
        // differently does not match.
        var issuer = sid.ReadEncodedValue().ToArray();
        var serial = sid.ReadIntegerBytes().ToArray();

        // The leaf must be in the embedded set; a signer whose certificate is absent yields null.
        var leaf = bag.FirstOrDefault(c =>
            c.IssuerName.RawData.AsSpan().SequenceEqual(issuer)
            && SameSerial(c.SerialNumberBytes.Span, serial));

        if (leaf is null
            || issuerOf(leaf, bag) is not { } issuerCert
            || TbsHash(issuerCert) is not { } hash)
            return null;

        // A leaf without a simple name yields no signer.
        var subject = leaf.GetNameInfo(X509NameType.SimpleName, false);
        // The signer's issuer name comes from the resolved issuer, not from the leaf's issuer
        // field.
        return string.IsNullOrWhiteSpace(subject) ? null
            : new WdacSigner(issuerCert.GetNameInfo(X509NameType.SimpleName, false),
                hash, subject);
    }

    /// <summary>
    /// 00 8F and 8F compare equal; both sides must use the same byte order.
    /// </summary>
    static bool SameSerial(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        // X509Certificate2.SerialNumberBytes is in the big-endian byte order
        // normally shown in certificate dumps; ASN.1 INTEGERs may carry extra
        // leading zero octets.
        return a.TrimStart((byte)0).SequenceEqual(b.TrimStart((byte)0));
    }

    /// <summary>The leaf's issuer from a chain built against the machine's
    /// trusted roots, with file-embedded certificates as untrusted helpers only.</summary>
    public static X509Certificate2? TrustedIssuer(X509Certificate2 leaf, X509Certificate2Collection bag)
        => ChainIssuer(leaf, bag, customRoots: null);

    /// <summary>
    /// The trust decision, exposed so it is observable and self-testable:
    /// revocation off, no downloads, code-signing policy required, then any
    /// chain status other than time validity refuses.
    /// </summary>
    internal static X509Certificate2? ChainIssuer(X509Certificate2 leaf,
        X509Certificate2Collection bag, X509Certificate2Collection? customRoots)
    {
        using var built = new X509Chain();
        built.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // Expired certificates still build; the status filter below is what actually admits
        // NotTimeValid.
        built.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
        // Only chains valid for code signing.
        built.ChainPolicy.ApplicationPolicy.Add(new Oid(CodeSigningOid));
        // Never AIA/CDP fetch: no network and no write to the user's cache.
        built.ChainPolicy.DisableCertificateDownloads = true;

        // Certificates the file embedded, except the leaf itself.
        foreach (var c in bag)
        {
            // Compared by raw bytes so a duplicate copy of the leaf is excluded as well.
            if (!c.RawData.AsSpan().SequenceEqual(leaf.RawData))
                built.ChainPolicy.ExtraStore.Add(c);
        }

        if (customRoots is not null)
        {
            // With custom roots only those anchor the chain; machine roots are ignored.
            built.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            built.ChainPolicy.CustomTrustStore.AddRange(customRoots);
        }

        try
        {
            // A false Build already means an untrusted chain; no status is inspected then.
            if (!built.Build(leaf)) return null;
        }
        catch (CryptographicException)
        {
            // A malformed certificate; null never trusts.
            return null;
        }

        // Only an expired or not-yet-valid element is tolerated.
        if (built.ChainStatus.Any(s => s.Status != X509ChainStatusFlags.NoError
                                       && s.Status != X509ChainStatusFlags.NotTimeValid))
            return null;

        // chain = leaf, intermediate(s), (root). The first non-leaf element is
        // the issuer.
        if (built.ChainElements.Count < 2) return null;
        // A new instance loaded from raw bytes, independent of the chain disposed on return.
        return X509CertificateLoader.LoadCertificate(built.ChainElements[1].Certificate.RawData);
    }

    /// <summary>
    /// Hex digest of a certificate's signed fields (its To-Be-Signed DER), the
    /// exact bytes the issuer signature covers, hashed with the algorithm its
    /// signature algorithm names; null for an unknown algorithm.
    /// </summary>
    public static string? TbsHash(X509Certificate2 certificate)
    {
        // Certificate ::= SEQUENCE { tbsCertificate, signatureAlgorithm,
        //                            signatureValue }; the first element is the
        // to-be-signed fields by construction.
        var outer = new AsnReader(certificate.RawData, AsnEncodingRules.DER)
            .ReadSequence();
        // The encoded value includes the tbsCertificate tag and length, which the issuer signature
        // covers.
        var tbs = outer.ReadEncodedValue();                       // raw TBS
        var algOid = outer.ReadSequence().ReadObjectIdentifier();

        var digest = algOid switch
        {
            "1.2.840.113549.1.1.5" or "1.2.840.10040.4.3" or
            "1.2.840.10045.4.1" or "1.3.14.3.2.29" => SHA1.HashData(tbs.Span),
            "1.2.840.113549.1.1.11" or "1.2.840.10045.4.3.2" or
            "2.16.840.1.101.3.4.3.2" => SHA256.HashData(tbs.Span),
            "1.2.840.113549.1.1.12" or "1.2.840.10045.4.3.3" => SHA384.HashData(tbs.Span),
            "1.2.840.113549.1.1.13" or "1.2.840.10045.4.3.4" => SHA512.HashData(tbs.Span),
            _ => null,
        };
        // Upper-case hex: a SHA-256 digest gives 64 characters, SHA-1 gives 40.
        return digest is null ? null : Convert.ToHexString(digest);
    }
}
