using System.Collections.Generic;

namespace ValbeLor.Inventory;

/// <summary>A category catalog document: schema version, default category
/// and rules.</summary>
public sealed record CatalogDocument(
    int SchemaVersion,
    string DefaultCategory,
    IReadOnlyList<CatalogRule> Rules);

/// <summary>
/// Positional order differs from AppCategories.Rule: Executable comes before PackageFamily.
/// </summary>
public sealed record CatalogRule(
    string? Executable,
    string? PackageFamily,
    string? PublisherName,
    string Category);
