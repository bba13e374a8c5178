using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ValbeLor.Inventory;

// The identity contract: "msix:<family>!<aid>" / "pub:<digest>:<product>:<file>" /
// "hash:<sha256>" / "path:<digest>".
public static class AppId
{
    /// <summary>The catalog id for a row.</summary>
    public static string Create(DiscoveredApp app)
    {
        // A package family without an application id falls through to the publisher, hash or path
        // tiers.
        if (!string.IsNullOrWhiteSpace(app.PackageFamily)
            && !string.IsNullOrWhiteSpace(app.ApplicationId))
        {
            return "msix:" + Part(app.PackageFamily) + "!" + Part(app.ApplicationId);
        }

        // A missing product still yields an id, with an empty product segment.
        if (app.SignatureVerified
            && !string.IsNullOrWhiteSpace(app.Publisher))
        {
            string product = Canonical(app.ProductName ?? "");

            string file = Canonical(
                string.IsNullOrWhiteSpace(app.OriginalFilename)
                    ? Path.GetFileName(app.ExecutablePath)
                    : app.OriginalFilename);

            // Publisher identity is the canonical distinguished-name order, so
            // differently ordered encodings of one publisher share one id.
            return $"pub:{Digest(Canonical(DistinguishedName.PublisherIdentity(app.Publisher)))}:{Part(product)}:{Part(file)}";
        }

        string? sha256 = app.Sha256;
        // Only exactly 64 hex characters count. Lower-casing keeps upper- and lower-case hashes
        // from splitting one id.
        if (sha256 != null && sha256.Length == 64 && sha256.All(Uri.IsHexDigit))
        {
            return "hash:" + sha256.ToLowerInvariant();
        }

        // NormalizePath throws when the path is empty or relative, so an app reaching this tier
        // without an absolute path makes Create throw.
        return "path:" + Digest(NormalizePath(app.ExecutablePath));
    }

    /// <summary>Legacy id (the publisher digested as given rather than in
    /// canonical order) when it differs from the current id, otherwise null.
    /// Packaged and unverified apps have none.</summary>
    public static string? Legacy(DiscoveredApp app)
    {
        if (!string.IsNullOrWhiteSpace(app.PackageFamily) && !string.IsNullOrWhiteSpace(app.ApplicationId))
        {
            return null;
        }

        if (!app.SignatureVerified || string.IsNullOrWhiteSpace(app.Publisher))
        {
            return null;
        }

        string product = Canonical(app.ProductName ?? "");

        string file = Canonical(
            string.IsNullOrWhiteSpace(app.OriginalFilename)
                ? Path.GetFileName(app.ExecutablePath)
                : app.OriginalFilename);

        string legacy = $"pub:{Digest(Canonical(app.Publisher))}:{Part(product)}:{Part(file)}";

        // When the subject is already in canonical order, both ids are equal and there is no
        // legacy id.
        if (legacy == Create(app))
        {
            return null;
        }

        return legacy;
    }

    /// <summary>The full path without trailing separators, lower-cased;
    /// an absolute path is required.</summary>
    internal static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
        {
            throw new ArgumentException("An absolute executable path is required.", nameof(path));
        }

        // "C:\App\" and "C:\App" give the same digest.
        return Path
            .GetFullPath(path)
            .TrimEnd(new[] { '\\', '/' })
            .ToLowerInvariant();
    }

    /// <summary>SHA-256 of the UTF-8 text, lowercase hex.</summary>
    internal static string Digest(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>
    /// " Foo " and "foo" canonicalize alike.
    /// </summary>
    private static string Canonical(string value) =>
        value.Trim().Normalize(NormalizationForm.FormC).ToLowerInvariant();

    /// <summary>
    /// Escaping keeps ':' and '!' inside values from being read as id separators.
    /// </summary>
    private static string Part(string value) =>
        Uri.EscapeDataString(Canonical(value));
}
