namespace ValbeLor.Wdac;

/// <summary>
/// The engine behind the policy compiler — an interface so the strict-base pipeline
/// is testable without a privileged host.
/// </summary>
public interface ICipEngine
{
    string Name { get; }
    string Version { get; }
    /// <summary>
    /// Takes the policy XML as raw bytes and returns bytes, with no file paths involved.
    /// </summary>
    byte[] Convert(byte[] xml);
}
