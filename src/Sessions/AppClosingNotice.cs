namespace ValbeLor.Sessions;

/// <summary>One notice that an application is closing, with its id, its name and when it was
/// seen.</summary>
public sealed record AppClosingNotice(string AppId, string Name, DateTimeOffset At);
