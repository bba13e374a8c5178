using System.Text.Json.Serialization;

namespace ValbeLor;

/// <summary>What an account is to RALVIDOR, stored by its name.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<AccountRole>))]
public enum AccountRole { Child, Adult, NotManaged }

/// <summary>A local account as the pairing and the classification see it.</summary>
public sealed record LocalAccountInfo(string Name, string Sid, bool Enabled, bool IsAdmin, bool Builtin);

/// <summary>A local user as the account store lists it.</summary>
public sealed record LocalUserEntry(string Name, string Sid, bool Enabled);
