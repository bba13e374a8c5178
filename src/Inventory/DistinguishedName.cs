using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ValbeLor.Inventory;

// Distinguished names are split at unquoted, unescaped ',' or ';'. The
// canonical publisher identity lists the values in the order CN OU O L C,
// each key's values sorted ordinally.
public static class DistinguishedName
{
    /// <summary>Split a distinguished-name string at the separators: a
    /// backslash-escaped separator stays in the token, and a separator inside
    /// a quoted value stays in the token.</summary>
    public static IReadOnlyList<string> Split(string subject)
    {
        var parts = new List<string>();
        var token = new StringBuilder();
        bool quoted = false;

        for (int index = 0; index < subject.Length; index++)
        {
            char c = subject[index];
            // An escape pair is copied with its backslash, so an escaped quote never toggles
            // quoting. A lone trailing backslash is kept as an ordinary character.
            if (c == '\\' && index + 1 < subject.Length)
            {
                token.Append(c).Append(subject[++index]);
                continue;
            }

            // The quote character stays in the token; KeyValue unquotes it later.
            if (c == '"')
            {
                quoted = !quoted;
            }

            if ((c == ',' || c == ';') && !quoted)
            {
                string text = token.ToString().Trim();
                // Empty tokens from ",," or a trailing separator are dropped.
                if (text.Length > 0)
                {
                    parts.Add(text);
                }

                token.Clear();
                continue;
            }

            token.Append(c);
        }

        string last = token.ToString().Trim();
        if (last.Length > 0)
        {
            parts.Add(last);
        }

        return parts;
    }

    /// <summary>Split a relative distinguished name at its first '='; a value
    /// may itself contain '='. Keys are upper-cased, ST becomes S. A wholly
    /// quoted value is unquoted, with doubled quotes collapsed.</summary>
    public static (string, string) KeyValue(string rdn)
    {
        int equals = rdn.IndexOf('=');

        // No '=' or a leading '=' gives an empty key, which matches no identity key, so the part
        // is dropped from the publisher identity.
        if (equals <= 0)
        {
            return ("", rdn.Trim());
        }

        string key = rdn.Substring(0, equals).Trim().ToUpperInvariant();

        if (key == "ST")
        {
            key = "S";
        }

        string value = rdn.Substring(equals + 1).Trim();

        // For example, "\"A, \"\"B\"\"\"" becomes A, "B".
        if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
        {
            value = value.Substring(1, value.Length - 2).Replace("\"\"", "\"");
        }

        return (key, value.Trim());
    }

    /// <summary>
    /// Publisher identity from a certificate Subject: the distinguished
    /// values per KeyValue, most specific first (CN OU O L C), joined with
    /// ", ". Keys outside that canon are dropped; no canon key present falls
    /// back to the trimmed subject itself.
    /// </summary>
    public static string PublisherIdentity(string subject)
    {
        (string, string)[] parts = Split(subject).Select(KeyValue).ToArray();

        var stable = new List<string>();
        foreach (string key in IdentityKeys)
        {
            // Duplicates are kept. For example, "O=Org, OU=b, CN=Tool, OU=a" becomes "CN=Tool,
            // OU=a, OU=b, O=Org"; S and other keys are dropped.
            stable.AddRange(
                parts
                    .Where(part => part.Item1 == key)
                    .Select(part => part.Item2)
                    .Order(StringComparer.Ordinal)
                    .Select(value => key + "=" + value));
        }

        // A subject with no canon key still yields a non-empty identity when it has text.
        if (stable.Count == 0)
        {
            return subject.Trim();
        }

        return string.Join(", ", stable);
    }

    private static readonly string[] IdentityKeys = { "CN", "OU", "O", "L", "C" };
}
