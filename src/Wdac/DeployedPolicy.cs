using System.Text.Json;

namespace ValbeLor.Wdac;

/// <summary>One <c>CiTool.exe --list-policies</c> row, reduced to the fields the matching needs.</summary>
public sealed record DeployedPolicy(string PolicyId, string BasePolicyId, string FriendlyName);

/// <summary>
/// Parses <c>CiTool</c>'s policy listing. Two shapes: newer builds print a JSON array, older ones a block per policy.
/// </summary>
public static class CiToolOutput
{
    /// <summary>Dispatches on the first non-blank character. <c>null</c> means the text is not a list at all.</summary>
    public static IReadOnlyList<DeployedPolicy>? Parse(string text)
    {
        // Blank output returns an empty list rather than null. Only text that cannot be read as a
        // list yields null.
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<DeployedPolicy>();

        // The JSON parser gets the trimmed text; the block parser gets the original and trims each
        // line itself.
        var begins = text.TrimStart();
        IReadOnlyList<DeployedPolicy> deployed;

        if (begins.StartsWith('{') || begins.StartsWith('['))
        {
            try { deployed = ParseJson(begins); }
            catch (JsonException) { return null; } // a torn or clipped JSON capture must not masquerade as a real, empty list
        }
        else
        {
            deployed = ParsePolicies(text);
        }

        // Zero recognised entries returns null. Only blank text and a well-formed JSON list with no
        // entries at all reach callers as an empty list.
        return deployed.Count == 0 && !IsEmptyJsonList(begins) ? null : deployed; // nothing we recognise
    }

    /// <summary>A bare or wrapped JSON array that holds no entries: a real list of no policies.</summary>
    private static bool IsEmptyJsonList(string text)
    {
        if (!text.StartsWith('{') && !text.StartsWith('[')) return false;
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        if (root.ValueKind == JsonValueKind.Object && Prop(root, "Policies") is { ValueKind: JsonValueKind.Array } wrapped) root = wrapped;
        return root.ValueKind == JsonValueKind.Array && root.GetArrayLength() == 0;
    }

    /// <summary>Newer builds print a JSON array (or <c>{"Policies":[…]}</c>) whose entries carry PolicyID, BasePolicyID and FriendlyName.</summary>
    public static IReadOnlyList<DeployedPolicy> ParseJson(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // Both a bare array and an object wrapping it under "Policies" (in any case) are accepted.
        // Any other root yields no entries.
        if (root.ValueKind == JsonValueKind.Object && Prop(root, "Policies") is { ValueKind: JsonValueKind.Array } wrapped) root = wrapped;

        var deployed = new List<DeployedPolicy>();
        if (root.ValueKind != JsonValueKind.Array) return deployed;

        foreach (var entry in root.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object) continue;
            // An entry without a non-blank PolicyID is skipped; the rest of the list is still
            // read.
            if (Prop(entry, "PolicyID") is not { } idEl || idEl.GetString() is not { } raw || string.IsNullOrWhiteSpace(raw)) continue;

            var baseId = Prop(entry, "BasePolicyID") is { } baseEl ? baseEl.GetString() : null;
            var friendly = Prop(entry, "FriendlyName") is { } friendlyEl ? friendlyEl.GetString() : null;
            var id = NormalizeId(raw);

            // A missing or blank BasePolicyID makes the policy its own base, so a base policy
            // reads with BasePolicyId equal to PolicyId.
            deployed.Add(new DeployedPolicy(id, string.IsNullOrWhiteSpace(baseId) ? id : NormalizeId(baseId), friendly ?? ""));
        }

        return deployed;
    }

    /// <summary>Case-insensitive property lookup; a missing key reads as absent.</summary>
    private static JsonElement? Prop(JsonElement obj, string name)
    {
        // If keys differ only in case, the first one in document order wins.
        foreach (var p in obj.EnumerateObject())
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) return p.Value;
        return null;
    }

    /// <summary>The pre-JSON format — a block per policy, each starting with a <c>Policy ID</c> line.</summary>
    public static IReadOnlyList<DeployedPolicy> ParsePolicies(string text)
    {
        var deployed = new List<DeployedPolicy>();
        string? id = null, baseId = null, friendly = null;

        foreach (var raw in text.Split('\n').Select(l => l.Trim()))
        {
            if (raw.StartsWith("Policy ID:", StringComparison.OrdinalIgnoreCase))
            {
                // A new "Policy ID" line closes the previous block. Lines before the first such
                // line are ignored.
                if (id != null) deployed.Add(new DeployedPolicy(id, baseId ?? id, friendly ?? ""));
                id = NormalizeId(raw.Split(':', 2)[1]);
                baseId = friendly = null;
            }
            else if (id != null)
            {
                // Splitting at the first colon only keeps any later colons in the value.
                if (raw.StartsWith("Base Policy ID:", StringComparison.OrdinalIgnoreCase)) baseId = NormalizeId(raw.Split(':', 2)[1]);
                else if (raw.StartsWith("Friendly Name:", StringComparison.OrdinalIgnoreCase)) friendly = raw.Split(':', 2)[1].Trim();
            }
        }
        // The last block has no following "Policy ID" line to close it, so it is flushed here.
        if (id != null) deployed.Add(new DeployedPolicy(id, baseId ?? id, friendly ?? ""));

        return deployed;
    }

    /// <summary>Braces and case do not matter for a GUID.</summary>
    public static string NormalizeId(string id) => id.Trim().Trim('{', '}').ToUpperInvariant();
}
