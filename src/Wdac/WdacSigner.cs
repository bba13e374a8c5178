namespace ValbeLor.Wdac;

/// <summary>A signer: the issuer's name and TBS hash, and the leaf certificate's common name.</summary>
public sealed record WdacSigner(string IssuerName, string IssuerTbsHash, string LeafCommonName);
