/*
 * Lists installed games from Steam app manifests and Epic launcher item files, merges them into
 * one name-sorted list, and queries the Steam store search for titles to pick from. SteamGames
 * takes the Steam root from the registry, collects extra library folders from libraryfolders.vdf,
 * and yields a record for each usable manifest whose install folder exists. EpicGames parses each
 * JSON item file and keeps a game only when its launch executable resolves inside the install
 * location. Missing folders and unreadable files make a store contribute nothing instead of
 * throwing, but failures in the store search reach the caller.
 */
using Microsoft.Win32;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SackTrainer;

internal static class GameCatalog
{
    internal sealed record SteamInstall(string AppId, string Name, string Apps, string Root, string Build);
    internal sealed record EpicInstall(string AppId, string Name, string Root, string Build, string Executable);
    internal sealed record Entry(string AppId, string Name, string Store, bool Installed);

    /// <summary>
    /// One client serves every search: a response slower than six seconds or larger than 500,000
    /// bytes makes the request fail.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(6),
        MaxResponseContentBufferSize = 500_000,
    };

    /// <summary>
    /// Manifests whose app id is in this set are skipped during the library scan.
    /// </summary>
    private static readonly HashSet<string> SteamUtilities =
    [
        "228980", "245850", "343050", "1325860", "1368950", "1486350", "391750", "431960",
    ];

    // SACKTRAINER_STORE points the store search at another host, such as a stand-in on this machine.
    private static readonly string Store = Environment.GetEnvironmentVariable("SACKTRAINER_STORE") ?? "https://store.steampowered.com";

    /// <summary>
    /// Uses the registry value only when it is a string; otherwise falls back to the Steam folder
    /// under Program Files (x86), without checking that it exists.
    /// </summary>
    internal static string SteamRoot()
    {
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
        return key?.GetValue("SteamPath") as string
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam");
    }

    internal static IEnumerable<SteamInstall> SteamGames()
    {
        var root = SteamRoot();
        // Case-insensitive, and the root (which the registry keeps with '/') takes the platform's
        // separator, so a library that repeats the root with different casing or slashes is scanned
        // once.
        var libraries = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { root.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar) };
        var vdf = ReadText(Path.Combine(root, "steamapps", "libraryfolders.vdf"));
        if (vdf is not null)
        {
            // Takes each "path" entry at the start of a line; the captured value stops at a quote
            // or line break.
            foreach (Match match in Regex.Matches(vdf, "^\\s*\"path\"\\s+\"([^\"\\r\\n]+)\"", RegexOptions.Multiline))
            {
                // VDF escapes backslashes; Windows paths never use them as literal text.
                var path = match.Groups[1].Value.Replace("\\\\", "\\");
                // Relative or drive-less paths are ignored, so only absolute library locations are
                // scanned.
                if (Path.IsPathFullyQualified(path))
                    libraries.Add(path);
            }
        }

        foreach (var library in libraries)
        {
            var apps = Path.Combine(library, "steamapps");
            foreach (var manifestPath in Files(apps, "appmanifest_*.acf"))
            {
                // The id is the file name after the prefix, so appmanifest_440.acf gives "440".
                var appId = Path.GetFileNameWithoutExtension(manifestPath)["appmanifest_".Length..];
                // Ids that are empty, listed as skipped, or not all ASCII digits are dropped
                // before the file is read.
                if (appId.Length == 0 || SteamUtilities.Contains(appId) || !appId.All(char.IsAsciiDigit))
                    continue;
                var manifest = ReadText(manifestPath);
                if (manifest is null)
                    continue;
                // A missing key yields an empty string, so a manifest without buildid still
                // produces a game with an empty build.
                var installDir = SteamValue(manifest, "installdir");
                var name = SteamValue(manifest, "name");
                var build = SteamValue(manifest, "buildid");
                // The install folder must be a single plain name, so a value such as "..\x" or
                // "a\b" cannot point outside steamapps\common.
                if (installDir.Length == 0 || name.Length == 0 || installDir != Path.GetFileName(installDir)
                    || installDir is "." or "..")
                    continue;
                var gameRoot = Path.Combine(apps, "common", installDir);
                if (Directory.Exists(gameRoot))
                    yield return new SteamInstall(appId, name, apps, gameRoot, build);
            }
        }
    }

    internal static IEnumerable<EpicInstall> EpicGames()
    {
        var manifests = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Epic", "EpicGamesLauncher", "Data", "Manifests");
        foreach (var itemPath in Files(manifests, "*.item"))
        {
            var manifest = ReadText(itemPath);
            if (manifest is null)
                continue;
            // The result is held outside the try and yielded afterwards, because C# forbids yield
            // return inside a try block that has a catch clause.
            EpicInstall? game = null;
            try
            {
                using var document = JsonDocument.Parse(manifest);
                var root = document.RootElement;
                var appId = JsonText(root, "AppName");
                var name = JsonText(root, "DisplayName");
                var installLocation = JsonText(root, "InstallLocation");
                var executable = JsonText(root, "LaunchExecutable");
                var version = JsonText(root, "AppVersionString");
                // Requires an id not starting with UE_, a display name, a relative executable and
                // an absolute install location.
                if (appId.Length > 0 && name.Length > 0 && !appId.StartsWith("UE_", StringComparison.Ordinal)
                    && executable.Length > 0 && !Path.IsPathRooted(executable)
                    && Path.IsPathFullyQualified(installLocation))
                {
                    var fullPath = Path.GetFullPath(Path.Combine(installLocation, executable));
                    // The appended separator stops a sibling from matching: with root C:\Games\A,
                    // the path C:\Games\AB\x.exe fails the prefix test.
                    var containedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installLocation)) + Path.DirectorySeparatorChar;
                    if (fullPath.StartsWith(containedRoot, StringComparison.OrdinalIgnoreCase) && File.Exists(fullPath))
                        game = new EpicInstall(appId, name, installLocation, version, executable);
                }
            }
            catch (Exception e) when (e is JsonException or ArgumentException or NotSupportedException)
            {
            }
            if (game is not null)
                yield return game;
        }
    }

    /// <summary>
    /// DistinctBy keeps the first entry for each store and id pair, with Steam entries ahead of
    /// Epic ones; OrderBy is stable, so games with equal names keep that order.
    /// </summary>
    internal static Entry[] Installed() =>
        SteamGames().Select(game => new Entry(game.AppId, game.Name, "steam", true))
            .Concat(EpicGames().Select(game => new Entry(game.AppId, game.Name, "epic", true)))
            .DistinctBy(game => (game.Store, game.AppId))
            .OrderBy(game => game.Name)
            .ToArray();

    internal static async Task<Entry[]> SearchAsync(string query)
    {
        // The query is URL-escaped, while language and country stay fixed; HTTP and JSON errors
        // are not caught here.
        var body = await Http.GetByteArrayAsync(Store + "/api/storesearch/?l=spanish&cc=mx&term="
            + Uri.EscapeDataString(query));
        using var document = JsonDocument.Parse(body);
        // A body that is not an object, or lacks an items array, yields no results.
        if (document.RootElement.ValueKind != JsonValueKind.Object
            || !document.RootElement.TryGetProperty("items", out var items)
            || items.ValueKind != JsonValueKind.Array)
            return [];
        // Only items of type "app" with an id that fits in an int are kept; nameless ones go next,
        // so the limit of 25 counts just the survivors.
        return items.EnumerateArray()
            .Where(item => JsonText(item, "type") == "app"
                && item.TryGetProperty("id", out var id)
                && id.ValueKind == JsonValueKind.Number
                && id.TryGetInt32(out _))
            .Select(item => new Entry(item.GetProperty("id").GetInt32().ToString(), JsonText(item, "name"), "steam", false))
            .Where(item => item.Name.Length > 0)
            .Take(25)
            .ToArray();
    }

    /// <summary>
    /// A missing folder, an I/O error or denied access all give an empty array.
    /// </summary>
    private static string[] Files(string folder, string pattern)
    {
        try { return Directory.Exists(folder) ? Directory.GetFiles(folder, pattern) : []; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>
    /// Returns null for a missing or unreadable file so callers can skip it.
    /// </summary>
    private static string? ReadText(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path) : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Finds the first line whose first token is the quoted key, e.g. "name"  "Foo" gives Foo, and
    /// yields an empty string when no line matches.
    /// </summary>
    private static string SteamValue(string manifest, string key) =>
        Regex.Match(manifest, "^\\s*\"" + key + "\"\\s+\"([^\"\\r\\n]*)\"", RegexOptions.Multiline).Groups[1].Value;

    /// <summary>
    /// Gives an empty string when the element is not an object, the key is absent or its value is
    /// not a string.
    /// </summary>
    private static string JsonText(JsonElement manifest, string key) =>
        manifest.ValueKind == JsonValueKind.Object
        && manifest.TryGetProperty(key, out var value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";
}
