namespace ValbeLor.Commands;

/// <summary>The membership a signed-in account is assigned on the backend: its device token, the child
/// user and the device.</summary>
public sealed record AssignedChildSession(string Token, string ChildUserId, string DeviceId);
