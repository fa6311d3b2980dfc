/*
 * Installs the BepInEx loader and a bridge plugin into a game folder, then talks to that plugin by
 * exchanging small files. PrepareAsync gets a hash-checked loader archive from a local cache or a
 * download, copies only the loader files it needs, and always refreshes the plugin. The Query
 * methods pick a one-letter action and send it through ExchangeAsync, which writes a request file
 * and polls for a reply. The reply's pipe-separated fields become a WorldBoxTrainer.State.
 * WriteFile does every disk write through a temporary file.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace SackTrainer;

internal static class UnityLiveTrainer
{
    private const string LoaderUrl = "https://github.com/BepInEx/BepInEx/releases/download/v5.4.23.6/BepInEx_win_x64_5.4.23.6.zip";
    private const string LoaderHash = "6C57A714A892EFB4E9E1FEF63D608A3391F30EC984031C465404E4EE381A0755";
    /// <summary>
    /// Downloads time out after 25 seconds, and a response over 2,000,000 bytes fails instead of
    /// being buffered.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25), MaxResponseContentBufferSize = 2_000_000 };
    private static string DataRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SackTrainer");

    internal static async Task PrepareAsync(string root)
    {
        // The bridge plugin is read first, so a missing plugin fails before anything in the game
        // folder is touched.
        var plugin = await File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "bridge", "unity", "SackTrainer.Live.dll"));
        var loader = Path.Combine(root, "winhttp.dll");
        var core = Path.Combine(root, "BepInEx", "core", "BepInEx.dll");
        var doorstop = Path.Combine(root, "doorstop_config.ini");
        var pluginFolder = Path.Combine(root, "BepInEx", "plugins", "SackTrainer");
        // The archive is only opened when one of the loader's three marker files is absent.
        if (!File.Exists(loader) || !File.Exists(core) || !File.Exists(doorstop))
        {
            var cache = Path.Combine(DataRoot, "Downloads", "BepInEx-5.4.23.6-x64.zip");
            // Cached and downloaded bytes go through the same SHA-256 check, and the cache is
            // written only after the bytes match.
            var zipBytes = File.Exists(cache) ? await File.ReadAllBytesAsync(cache) : await Http.GetByteArrayAsync(LoaderUrl);
            if (Convert.ToHexString(SHA256.HashData(zipBytes)) != LoaderHash) throw new InvalidDataException("La descarga de BepInEx no coincide con la publicación verificada.");
            if (!File.Exists(cache)) WriteFile(cache, zipBytes);
            using var zip = new ZipArchive(new MemoryStream(zipBytes), ZipArchiveMode.Read);
            var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in zip.Entries)
            {
                var name = entry.FullName;
                // Only the two doorstop files, winhttp.dll, and .dll files directly named under
                // BepInEx/core/ are kept; every other entry is skipped.
                if (name is not (".doorstop_version" or "doorstop_config.ini" or "winhttp.dll")
                    && (!name.StartsWith("BepInEx/core/", StringComparison.Ordinal) || !entry.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))) continue;
                var target = Path.GetFullPath(Path.Combine(root, name));
                // A trailing separator is added to the root, so a sibling folder whose name merely
                // starts with the root's name does not pass as inside it.
                if (!target.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("El cargador contiene una ruta inesperada.");
                using var bytes = new MemoryStream();
                using (var source = entry.Open())
                {
                    await source.CopyToAsync(bytes);
                    var value = bytes.ToArray();
                    // A file that already exists with different bytes aborts the whole install
                    // before anything is written, because writes only start after every entry has
                    // been collected.
                    if (File.Exists(target) && !File.ReadAllBytes(target).AsSpan().SequenceEqual(value))
                        throw new IOException("Hay una instalación distinta del cargador. Completa BepInEx 5 antes de abrir desde SackTrainer.");
                    // Add throws on a second entry that maps to the same path, case-insensitively.
                    files.Add(target, value);
                }
            }
            // False sorts before true, so winhttp.dll is written after all the other files.
            foreach (var entry in files.OrderBy(entry => entry.Key.Equals(loader, StringComparison.OrdinalIgnoreCase)))
                if (!File.Exists(entry.Key)) WriteFile(entry.Key, entry.Value);
        }
        WriteFile(Path.Combine(pluginFolder, "SackTrainer.Live.dll"), plugin, overwrite: true);
    }

    /// <summary>
    /// "god-on" maps to 'g', "god-off" to 'd', and any other command maps to 'q', a plain status
    /// query.
    /// </summary>
    internal static char GodAction(string command) => command == "god-on" ? 'g' : command == "god-off" ? 'd' : 'q';
    internal static char AssistAction(string command) => command == "assist-on" ? 'u' : command == "assist-off" ? 'v' : GodAction(command);
    internal static Task<WorldBoxTrainer.State> QueryActionAsync(string game, int pid, string build, char action) =>
        QueryLocalAsync(game, pid, build, action, [(byte)action]);

    internal static Task<WorldBoxTrainer.State> QueryStardewItemAsync(int pid, string build, ItemOrders.Order order) =>
        QueryLocalAsync("stardew", pid, build, 'i', System.Text.Encoding.ASCII.GetBytes(order.Payload), order.Count);

    private static async Task<WorldBoxTrainer.State> QueryLocalAsync(string game, int pid, string build, char action, byte[] payload, int maxItems = 0)
    {
        var directory = Path.Combine(DataRoot, "Live", pid.ToString());
        var profilePath = Path.Combine(directory, "profile");
        // If the profile file is missing, longer than 32 bytes, or names another game, the plugin
        // is treated as not yet running for this process.
        if (!File.Exists(profilePath) || new FileInfo(profilePath).Length > 32 || File.ReadAllText(profilePath) != game)
            return new WorldBoxTrainer.State("liveWaiting", build);
        return await ExchangeAsync(directory, game, build, action, payload, maxItems);
    }

    internal static Task<WorldBoxTrainer.State> QueryCyberpunkActionAsync(string directory, string build, char action) =>
        ExchangeAsync(directory, "cyberpunk", build, action, System.Text.Encoding.ASCII.GetBytes(FormattableString.Invariant($"{action}|{DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 2}")));

    internal static Task<WorldBoxTrainer.State> QueryCyberpunkItemAsync(string directory, string build, ItemOrders.Order order) =>
        ExchangeAsync(directory, "cyberpunk", build, 'i', System.Text.Encoding.ASCII.GetBytes(FormattableString.Invariant($"{order.Payload}|{DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 2}")), order.Count);

    private static async Task<WorldBoxTrainer.State> ExchangeAsync(string directory, string game, string build, char action, byte[] requestBytes, int maxItems = 0)
    {
        var id = Guid.NewGuid().ToString("N");
        var request = Path.Combine(directory, "request-" + id);
        var reply = Path.Combine(directory, "reply-" + id);
        try
        {
            WriteFile(request, requestBytes);
            // Polls every 65 ms for up to 2.5 seconds. A missing reply means waiting, not an
            // error.
            var deadline = Environment.TickCount64 + 2500;
            while (Environment.TickCount64 < deadline && !File.Exists(reply)) await Task.Delay(65);
            if (!File.Exists(reply)) return new WorldBoxTrainer.State("liveWaiting", build);
            if (new FileInfo(reply).Length > 128) return new WorldBoxTrainer.State("error", build);
            var answer = File.ReadAllText(reply).Split('|');
            if (answer[0] == "world") return new WorldBoxTrainer.State("liveWorld", build);
            if (answer[0] == "solo") return new WorldBoxTrainer.State("soloOnly", build);
            if (answer[0] != "ready") return new WorldBoxTrainer.State("error", build, Message: "El complemento no pudo leer el estado de la partida.");
            // The item count is only read when the request was an item order and the reply has
            // more than one field.
            int? count = maxItems > 0 && answer.Length > 1 ? ItemOrders.ReadCount(ref answer, maxItems) : null;
            if (maxItems > 0 && count is null) return new WorldBoxTrainer.State("error", build, Message: "El complemento no confirmó el objeto.");
            // The tags are removed from the end: assist first, then god. So a god tag must come
            // before an assist tag to be recognised.
            bool? assist = answer[^1] switch
            {
                "assist:1" => true,
                "assist:0" => false,
                _ => null
            };
            if (assist is not null) Array.Resize(ref answer, answer.Length - 1);
            // For assist and god actions, a missing tag or the wrong value is an error.
            if (action is 'u' or 'v' && assist != (action == 'u'))
                return new WorldBoxTrainer.State("error", build, Message: "El juego no confirmó el ajuste. Reinicia el juego desde SackTrainer.");
            bool? god = answer[^1] switch
            {
                "god:1" => true,
                "god:0" => false,
                _ => null
            };
            if (god is not null) Array.Resize(ref answer, answer.Length - 1);
            if (action is 'd' or 'g' && god != (action == 'g'))
                return new WorldBoxTrainer.State("error", build, Message: "El complemento no confirmó el cambio de Modo dios.");
            // A count of 0 means the item did not fit, and any other count means it was added.
            var itemState = count switch { null => null, 0 => "inventoryFull", _ => "itemAdded" };
            // A cyberpunk reply with no values left after the tags are removed ends here, without
            // labels.
            if (game == "cyberpunk" && answer.Length == 1) return new WorldBoxTrainer.State(itemState ?? (action == 'q' ? "live" : "cetApplied"), build, Assist: assist, Item: count);
            string[] labels = game switch
            {
                "parsecs" => ["Sopa", "Químicos", "Mineral", "Energía"],
                "seconds" => ["Sopa", "Agua"],
                "repo" => ["Vida", "Resistencia", "Protección (s)"],
                "stardew" => ["Vida", "Energía", "Oro"],
                "subnautica" => ["Vida", "Oxígeno", "Comida", "Agua"],
                "belowzero" => ["Vida", "Oxígeno", "Comida", "Agua"],
                "werecleaner" when answer.Length == 3 => ["Segundos", "Velocidad ×"],
                _ => ["Segundos"]
            };
            // Each value must parse as an invariant-culture decimal without sign or thousands
            // separators. For example, "ready|80|120|500|god:1" after action 'g' for stardew loses
            // its god tag, leaving three values for three labels.
            if (answer.Length != labels.Length + 1 || answer.Skip(1).Any(value => !decimal.TryParse(value, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var number) || number < 0))
                return new WorldBoxTrainer.State("error", build);
            // The example above yields "Vida 80 · Energía 120 · Oro 500" with state liveApplied.
            var values = string.Join(" · ", labels.Select((name, index) => name + " " + answer[index + 1]));
            return new WorldBoxTrainer.State(itemState ?? (action == 'q' ? "live" : "liveApplied"), build, Value: values, God: god, Item: count, Assist: assist);
        }
        finally { File.Delete(request); File.Delete(reply); }
    }

    internal static void WriteFile(string path, byte[] bytes, bool overwrite = false)
    {
        var folder = Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The write is refused if the target folder is a reparse point, such as a junction or
        // symlink.
        if ((folder.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("La carpeta apunta a otra ubicación.");
        // Identical contents are left alone, so rewriting an unchanged file does nothing.
        if (File.Exists(path) && File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes)) return;
        var temporary = Path.Combine(folder.FullName, Guid.NewGuid().ToString("N") + ".tmp");
        // Without overwrite, Move throws if the file exists with other contents. The finally block
        // removes the temporary file if the write or move fails.
        try { File.WriteAllBytes(temporary, bytes); File.Move(temporary, path, overwrite); } finally { File.Delete(temporary); }
    }
}
