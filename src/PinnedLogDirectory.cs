namespace ValbeLor;

/// <summary>How the journal's directory is created: the access it gets when it is made.</summary>
/// <param name="Protected">Create it as a protected store directory (trusted accounts only).</param>
public sealed record LogDirectoryPolicy(bool Protected);

/// <summary>
/// The journal's directory, created and held open for the journal's lifetime so it cannot be
/// removed or swapped for a link underneath it.
/// </summary>
public sealed class PinnedLogDirectory : IDisposable
{
    private FileStream? hold;

    private PinnedLogDirectory(FileStream? hold) => this.hold = hold;

    public static PinnedLogDirectory Acquire(string directory, LogDirectoryPolicy? policy)
    {
        if (policy is { Protected: true }) Wdac.ProtectedStore.EnsureDirectory(directory);
        else Directory.CreateDirectory(directory);
        var info = new DirectoryInfo(directory);
        if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new IOException(directory + " is a link; the journal writes into a real directory only");
        // An open handle inside the directory keeps it from being deleted or renamed on Windows.
        var lockFile = Path.Combine(directory, ".journal.lock");
        var stream = new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite,
            1, FileOptions.DeleteOnClose);
        return new PinnedLogDirectory(stream);
    }

    public void Dispose()
    {
        hold?.Dispose();
        hold = null;
    }
}
