/*
 * Defines the session payload records and a store that persists open sessions, ended sessions and
 * a pending-relock flag. The file store keeps open sessions at the given path, ended sessions at
 * path plus ".ended" and the flag as a marker at path plus ".relock". A load returns an empty list
 * when its file is missing, fails the ProtectedStore trust check, or cannot be read or parsed; the
 * last two cases are logged. Saves serialize to a temporary file and then move it over the target.
 * Default interface members let a store leave out relock and ended-session support.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValbeLor.Inventory;
using ValbeLor.Wdac;

namespace ValbeLor.Sessions
{
    /// <summary>"open" payload.</summary>
    public sealed record StarSessionOpen(string SessionId, string ShelfId, int Minutes);

    /// <summary>Response payload for a session.</summary>
    public sealed record StarSessionAck(string? SessionId, string? Status, string? Error, DateTimeOffset? ExpiresAt);

    /// <summary>What survives a restart.</summary>
    public sealed record ActiveStarSession(string SessionId, string ShelfId, DateTimeOffset OpenedAt, DateTimeOffset ExpiresAt);

    /// <summary>A session's terminal state, kept apart from the open list.</summary>
    public sealed record EndedStarSession(string? SessionId, string? Status, string? Error, DateTimeOffset? ExpiresAt, DateTimeOffset EndedAt);

    public interface IStarSessionStore
    {
        IReadOnlyList<ActiveStarSession> Load();
        void Save(IReadOnlyList<ActiveStarSession> sessions);

        /// <summary>Pending relock marker; default none.</summary>
        bool LoadRelockPending() => false;
        /// <summary>
        /// The default does nothing, so a store that does not override both relock members keeps no
        /// marker and always reports none pending.
        /// </summary>
        void SaveRelockPending(bool pending) { }

        /// <summary>Ended-session registry, separate from the open list.</summary>
        IReadOnlyList<EndedStarSession> LoadEnded() => Array.Empty<EndedStarSession>();
        void SaveEnded(IReadOnlyList<EndedStarSession> ended) { }
    }

    /// <summary>
    /// File-backed session store. A missing, untrusted or unreadable file reads as "no session".
    /// </summary>
    public sealed class FileStarSessionStore : IStarSessionStore
    {
        private readonly string file;
        public FileStarSessionStore(string path) { file = path; }

        public IReadOnlyList<ActiveStarSession> Load()
        {
            try
            {
                // A missing file is the normal first-run case and is not logged.
                if (!File.Exists(file)) return Array.Empty<ActiveStarSession>();
                // Only files the agent wrote are trusted — anything else reads as "no session".
                if (!ProtectedStore.IsTrusted(file))
                {
                    RemoteLog.Error("sessions", "session state not written by the agent — treating as none", new { file });
                    return Array.Empty<ActiveStarSession>();
                }
                // A file containing JSON null deserializes to null and is returned as an empty
                // list.
                return JsonSerializer.Deserialize<ActiveStarSession[]>(File.ReadAllText(file), InventoryJson.Options)
                    ?? Array.Empty<ActiveStarSession>();
            }
            catch (Exception ex)
            {
                RemoteLog.Error("sessions", "session state unreadable — treating as none", new { error = ex.Message });
                return Array.Empty<ActiveStarSession>();
            }
        }

        public void Save(IReadOnlyList<ActiveStarSession> sessions) => Write(file, sessions);

        public IReadOnlyList<EndedStarSession> LoadEnded()
        {
            var endedFile = file + ".ended";
            try
            {
                if (!File.Exists(endedFile)) return Array.Empty<EndedStarSession>();
                // The ended list gets the same trust check as the open list, so a file from
                // elsewhere is ignored rather than merged.
                if (!ProtectedStore.IsTrusted(endedFile))
                {
                    RemoteLog.Error("sessions", "ended-session list not written by the agent — ignored", new { file = endedFile });
                    return Array.Empty<EndedStarSession>();
                }
                return JsonSerializer.Deserialize<EndedStarSession[]>(File.ReadAllText(endedFile), InventoryJson.Options)
                    ?? Array.Empty<EndedStarSession>();
            }
            catch (Exception ex)
            {
                RemoteLog.Error("sessions", "ended-session list unreadable — ignored", new { error = ex.Message });
                return Array.Empty<EndedStarSession>();
            }
        }

        public void SaveEnded(IReadOnlyList<EndedStarSession> ended) => Write(file + ".ended", ended);

        /// <summary>
        /// Writes to a temporary file in a <c>ProtectedStore</c> directory, then moves it over the target.
        /// </summary>
        private static void Write<T>(string file, IReadOnlyList<T> items)
        {
            ProtectedStore.EnsureDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
            // The target is replaced only after the whole JSON has been written to the temporary
            // file. A failed write therefore leaves the previous state in place.
            var tmp = file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(items, InventoryJson.Options));
            File.Move(tmp, file, overwrite: true);
        }

        /// <summary><c>file + ".relock"</c> marker; its presence means a relock is pending.</summary>
        public bool LoadRelockPending()
        {
            // Any existing file or directory at the marker path counts as pending. Only a clear
            // not-found answer yields false, and other errors, such as denied access, keep the
            // relock pending.
            try { File.GetAttributes(file + ".relock"); return true; }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
            catch { return true; } // any other error: treat as pending
        }

        public void SaveRelockPending(bool pending)
        {
            var marker = file + ".relock";
            if (pending)
            {
                ProtectedStore.EnsureDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
                // The content is never read; only the marker's presence matters.
                File.WriteAllText(marker, "1");
            }
            else if (File.Exists(marker))
            {
                // Clearing an absent marker is a no-op, so repeated calls are harmless.
                File.Delete(marker);
            }
        }
    }
}
