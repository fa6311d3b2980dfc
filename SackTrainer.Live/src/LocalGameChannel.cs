/*
 * Runs a request/reply exchange through files in one directory. The constructor creates the
 * directory and writes the profile text to a "profile" file, and Close deletes that file. Each
 * Poll answers at most one "request-<guid>" file: a single command character goes to apply, and an
 * "i:" text goes to applyItem.
 */
using System;
using System.IO;

internal sealed class LocalGameChannel {
    private readonly string directory;
    private readonly string commands;
    private readonly Func<char, string> apply;
    private readonly Action<Exception> warn;
    private readonly Func<string, string> applyItem;
    internal LocalGameChannel(
        string directory, string profile, string commands,
        Func<char,string> apply, Action<Exception> warn,
        Func<string,string> applyItem = null)
    {
        this.directory = directory; this.commands = commands;
        this.apply = apply; this.warn = warn;
        this.applyItem = applyItem;
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, "profile"), profile);
    }

    internal void Close() {
        try { File.Delete(Path.Combine(directory, "profile")); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    internal void Poll() {
        try {
            foreach (string path in Directory.EnumerateFiles(directory, "request-*")) {
                string suffix = Path.GetFileName(path).Substring("request-".Length);
                // Only a 32-hex-digit suffix (Guid format "N") is handled; the same suffix names
                // the temp and reply files.
                if (!Guid.TryParseExact(suffix, "N", out Guid _)) continue;
                var info = new FileInfo(path);
                TimeSpan age = DateTime.UtcNow - info.LastWriteTimeUtc;
                // Content is read only if it is 1 byte long (up to 132 when applyItem is set) and
                // was written within 2.4 s, allowing 100 ms of clock skew; otherwise the text is
                // empty, so the file is deleted with no reply.
                string text = info.Length >= 1 && info.Length <= (applyItem == null ? 1 : 132) &&
                    age.TotalMilliseconds >= -100 && age.TotalMilliseconds < 2400
                    ? File.ReadAllText(path) : "";
                File.Delete(path);
                string result;
                try {
                    if (text.Length == 1 && commands.IndexOf(text[0]) >= 0) result = apply(text[0]);
                    else if (applyItem != null && text.StartsWith("i:", StringComparison.Ordinal))
                        result = applyItem("item:" + text.Substring(2));
                    else continue;
                } catch (Exception exception) { warn(exception); result = "error"; }
                string temp = Path.Combine(directory, "temp-" + suffix);
                try {
                    // The reply is written under a temp name and then moved. The break limits each
                    // poll to one reply, and the finally removes a temp file left behind by a
                    // failed move.
                    File.WriteAllText(temp, result);
                    File.Move(temp, Path.Combine(directory, "reply-" + suffix));
                    break;
                } finally { File.Delete(temp); }
            }
        } catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
