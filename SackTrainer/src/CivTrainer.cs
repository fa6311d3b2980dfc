/*
 * Drives two single-player games from outside the game process and reports each outcome as a State
 * status string. For Civilization VI, it finds the Steam install and the running executable. When
 * the game is closed, it can switch the tuner on in the options file and launch the game. When the
 * game is running, it connects to the tuner's loopback port and sends a Lua script, which reports
 * back by printing a unique marker. For Cyberpunk 2077, it relies on Cyber Engine Tweaks: a
 * running game gets commands through a bridge channel folder, while a closed game on "open" gets a
 * hash-checked CET install, the bridge script and its settings, and is then launched through
 * Steam.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace SackTrainer;
internal static class CivTrainer
{
    private const string AppId = "289070";
    /// <summary>
    /// Tick-count deadline shared by every call; a new tuner connection waits until it has passed.
    /// </summary>
    private const int TunerPort = 4318; private static long nextConnection;
    /// <summary>
    /// Each fragment runs inside the script built in QueryAsync, where p is the local player and
    /// marker is defined. "inspect" adds nothing and only checks the game state, and unknown
    /// commands yield null. For research, a cost of 300 with 120 done adds 180, which completes the
    /// tech. The civic fragment clamps with math.max so it never adds a negative amount. The
    /// fragments that find nothing in progress print the marker and a name, which QueryAsync turns
    /// into a dedicated status.
    /// </summary>
    internal static string? Action(string command) => command switch
    {
        "inspect" => "", "gold" => "p:GetTreasury():ChangeGoldBalance(1000)",
        "faith" => "p:GetReligion():ChangeFaithBalance(1000)", "culture" => "p:GetCulture():ChangeCurrentCulturalProgress(1000)",
        "envoys" => "p:GetInfluence():ChangeTokensToGive(3)", "research" => "local t = p:GetTechs(); local i = t:GetResearchingTech(); if i == -1 then print(marker .. 'research'); return end; t:ChangeCurrentResearchProgress(t:GetResearchCost(i) - t:GetResearchProgress(i))",
        "civic" => "local c = p:GetCulture(); local i = c:GetProgressingCivic(); if not i or i < 0 then print(marker .. 'civic'); return end; c:ChangeCurrentCulturalProgress(math.max(0, c:GetCultureCost(i) - c:GetCulturalProgress(i)))",
        "production" => "local city = p:GetCities():GetCapitalCity(); local q = city and city:GetBuildQueue(); if not q or q:GetCurrentProductionTypeHash() == 0 then print(marker .. 'production'); return end; q:FinishProgress()",
        "heal" => "for _, u in p:GetUnits():Members() do u:SetDamage(0) end",
        "movement" => "for _, u in p:GetUnits():Members() do UnitManager.RestoreMovementToFormation(u); UnitManager.RestoreUnitAttacks(u) end",
        _ => null };
    internal static async Task<WorldBoxTrainer.State> ExecuteAsync(string command)
    {
        GameCatalog.SteamInstall? game = GameCatalog.SteamGames().FirstOrDefault(entry => entry.AppId == AppId);
        if (game is null) return new("missing");
        // The game can run as either the DX11 or the DX12 executable, and both are checked.
        string binaries = Path.Combine(game.Root, "Base", "Binaries", "Win64Steam");
        using Process? process = WorldBoxTrainer.FindProcess(Path.Combine(binaries, "CivilizationVI.exe")) ?? WorldBoxTrainer.FindProcess(Path.Combine(binaries, "CivilizationVI_DX12.exe"));
        if (process is null)
        {
            // Only "open" acts on a closed game: the tuner must be on before the game starts.
            if (command != "open") return new("liveClosed", game.Build);
            string options = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "My Games", "Sid Meier's Civilization VI", "AppOptions.txt");
            // Only an existing options file is touched, and it is rewritten only when the regex
            // actually turned a 0 into a 1.
            if (File.Exists(options)) { string text = File.ReadAllText(options), enabled = TunerSetting.Replace(text, match => "EnableTuner" + match.Groups[1].Value + "1"); if (enabled != text) UnityLiveTrainer.WriteFile(options, Encoding.UTF8.GetBytes(enabled), true); }
            Open(); return new("starting", game.Build);
        }
        string? action = Action(command);
        if (action is null) return new("error", game.Build);
        if (!OwnsTunerPort(process.Id)) return new("civTuner", game.Build);
        // Connections are spaced at least 250 ms apart, so repeated clicks do not flood the port.
        long wait = nextConnection - Environment.TickCount64; if (wait > 0) await Task.Delay((int)wait);
        nextConnection = Environment.TickCount64 + 250;
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(5));
        using TcpClient client = new();
        // Closing the client on timeout also ends a read that the stream itself cannot cancel.
        using CancellationTokenRegistration closing = timeout.Token.Register(client.Close);
        try
        {
            await client.ConnectAsync(System.Net.IPAddress.Loopback, TunerPort);
            return await QueryAsync(client.GetStream(), game.Build, action, timeout.Token);
        }
        catch (Exception error) when (error is SocketException or IOException or ObjectDisposedException or OperationCanceledException) { return new("liveWaiting", game.Build); }
    }
    private static void Open() { using Process? process = Process.Start(new ProcessStartInfo($"steam://launch/{AppId}/option1") { UseShellExecute = true }); }
    /// <summary>
    /// Handshake first: an APP frame, then an LSQ request, both with tag 4. The tag-4 reply lists
    /// pairs of index and state name, so ["0","Main","1","GameCore_Tuner"] yields state 1. A list
    /// without GameCore_Tuner, or 12 frames without any list, means "liveWorld".
    /// </summary>
    internal static async Task<WorldBoxTrainer.State> QueryAsync(Stream stream, string build, string action, CancellationToken cancel)
    {
        await SendAsync(stream, 4, "APP:SackTrainer", cancel); await SendAsync(stream, 4, "LSQ:", cancel);
        int? state = null;
        for (int frame = 0; frame < 12 && state is null; frame++)
        {
            (uint tag, string[] payload) = await ReadAsync(stream, cancel);
            if (tag == 4 && payload.Length >= 2 && int.TryParse(payload[0], out int count))
            {
                for (int index = 0; index + 1 < payload.Length; index += 2)
                    if (payload[index + 1] == "GameCore_Tuner" && int.TryParse(payload[index], out int value) && value >= 0) { state = value; break; }
                if (state is null) return new("liveWorld", build);
            }
        }
        if (state is not int queryState) return new("liveWorld", build);
        // A fresh marker per call keeps output printed by earlier scripts from being matched.
        string marker = "SackTrainer-" + Guid.NewGuid().ToString("N") + ":";
        // The wrapper refuses multiplayer and requires a live human local player. It runs the
        // action in its own do-block so the action's locals and early return stay inside it, then
        // prints "ok".
        string script = "local marker = '" + marker + "'; if GameConfiguration.IsAnyMultiplayer() then print(marker .. 'solo'); return end; local id = Game.GetLocalPlayer(); local p = id and Players[id]; if not p or not p:IsHuman() or not p:IsAlive() then print(marker .. 'world'); return end; do " + action + " end; print(marker .. 'ok')";
        // Tag 3 runs the script in the Lua state whose index was found above.
        await SendAsync(stream, 3, $"CMD:{queryState}:{script}", cancel);
        for (int frame = 0; frame < 16; frame++)
        {
            (uint tag, string[] payload) = await ReadAsync(stream, cancel);
            // Frames tagged uint.MaxValue carry printed output, with the text in the second field,
            // which may be prefixed with the state name.
            if (tag == uint.MaxValue && payload.Length >= 2)
            {
                string message = payload[1].Trim(); if (message.StartsWith("GameCore_Tuner: ", StringComparison.Ordinal)) message = message["GameCore_Tuner: ".Length..];
                // "ok" becomes "live" for the empty inspect action and "liveApplied" otherwise.
                if (message.StartsWith(marker, StringComparison.Ordinal)) return message[marker.Length..] switch { "solo" => new("soloOnly", build), "world" => new("liveWorld", build), "research" => new("civResearch", build), "civic" => new("civCivic", build), "production" => new("civProduction", build), "ok" when action.Length != 0 => new("liveApplied", build), "ok" => new("live", build), _ => new("error", build) };
            }
        }
        // Sixteen frames without this call's marker are treated as a failure.
        return new("error", build);
    }
    /// <summary>
    /// Matches a whole "EnableTuner" line followed by spaces or tabs, then 0 or 1, then only
    /// trailing blanks before an optional CR. Group 1 keeps the original spacing.
    /// </summary>
    private static readonly Regex TunerSetting = new("(?m)^EnableTuner([ \\t]+)([01])(?=[ \\t]*\\r?$)");
    /// <summary>
    /// Frame layout is: int32 length (the text length plus a terminating NUL), uint32 tag, the
    /// ASCII text, and a zero byte left by the array's initialization. For example, "LSQ:" becomes
    /// 13 bytes with a length field of 5.
    /// </summary>
    private static Task SendAsync(Stream stream, uint tag, string message, CancellationToken cancel) { byte[] bytes = new byte[message.Length + 9]; BinaryPrimitives.WriteInt32LittleEndian(bytes, message.Length + 1); BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(4), tag); Encoding.ASCII.GetBytes(message.AsSpan(), bytes.AsSpan(8)); return stream.WriteAsync(bytes, cancel).AsTask(); }
    private static async Task<(uint Tag, string[] Payload)> ReadAsync(Stream stream, CancellationToken cancel)
    {
        // The length field counts only the body. Values outside 1 to 65536 are rejected before
        // anything is allocated.
        byte[] header = new byte[8]; await stream.ReadExactlyAsync(header, cancel); int length = BinaryPrimitives.ReadInt32LittleEndian(header); if (length is < 1 or > 65536) throw new InvalidDataException("Mensaje de FireTuner inválido.");
        // The body is a list of NUL-separated strings, and trailing NULs are removed before
        // splitting.
        byte[] body = new byte[length]; await stream.ReadExactlyAsync(body, cancel); return (BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4)), Encoding.UTF8.GetString(body).TrimEnd('\0').Split('\0'));
    }
    [DllImport("iphlpapi.dll")] private static extern uint GetExtendedTcpTable(IntPtr table, ref int length, bool sort, int family, int tableClass, uint reserved);
    private static bool OwnsTunerPort(int processId)
    {
        // The first call with no buffer only asks for the size, and 122 is
        // ERROR_INSUFFICIENT_BUFFER. Sizes outside 4 bytes to 2 MB are rejected.
        int length = 0; if (GetExtendedTcpTable(IntPtr.Zero, ref length, false, /* AF_INET */ 2, /* TCP_TABLE_OWNER_PID_LISTENER */ 3, 0) != 122 || length is < 4 or > 2_000_000) return false;
        IntPtr buffer = Marshal.AllocHGlobal(length);
        try
        {
            if (GetExtendedTcpTable(buffer, ref length, false, 2, 3, 0) != 0) return false;
            // Each owner-PID row holds six 32-bit fields: state, local address, local port, remote
            // address, remote port and PID. The local address is at offset 4, the port at 8 and
            // the PID at 20.
            const int rowSize = 24;
            // The row count is also capped by the buffer length, so a larger count cannot read
            // past the table.
            int count = Marshal.ReadInt32(buffer); for (int index = 0; index < count && index < (length - 4) / rowSize; index++)
            {
                IntPtr row = buffer + 4 + index * rowSize;
                if (Marshal.ReadInt32(row, 20) == processId && Marshal.ReadInt32(row, 4) == 0x0100007F && (ushort)Marshal.ReadInt32(row, 8) == BinaryPrimitives.ReverseEndianness((ushort)TunerPort)) return true;
            }
            return false;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }
}
internal static class CyberpunkTrainer
{
    /// <summary>
    /// Only these exact game file versions have a known CET archive and expected SHA-256. Any other
    /// version returns empty strings, which ExecuteAsync reports as cetUnsupported.
    /// </summary>
    private static (string Release, string Archive, string Sha256) CetRelease(int major, int minor, int build, int revision) => major == 3 && minor == 0 && build == 80 && revision == 51928 ? ("v1.37.1", "cet_1.37.1.zip", "1855017796A27F518199F5B7D7210EF1DB7A5C5F0AF468C68E04E6E666AD248C") : major == 3 && minor == 0 && build == 88 && revision == 46235 ? ("v1.38.1", "cet_1_38_1.zip", "2E52BE4ED431FAD787E64ECBF75DB346B4224577D2B89894912BC3F159020E73") : ("", "", "");
    /// <summary>
    /// Known commands become one-character codes for the bridge, and everything else is resolved by
    /// UnityLiveTrainer.GodAction.
    /// </summary>
    internal static char Action(string command) => command switch
    {
        "money" => 'a', "money-large" => 'm', "ammo" => 'b', "crafting" => 'c', "quickhacks" => 'h',
        "attributes" => 't', "perks" => 'p', "resupply" => 'l', "development" => 's', _ => UnityLiveTrainer.GodAction(command)
    };
    internal static async Task<WorldBoxTrainer.State> ExecuteAsync(string command, ItemOrders.Order? order = null)
    {
        GameCatalog.SteamInstall? game = GameCatalog.SteamGames().FirstOrDefault(entry => entry.AppId == "1091500");
        if (game is null) return new("missing");
        string bin = Path.GetFullPath(Path.Combine(game.Root, "bin", "x64")), executable = Path.Combine(bin, "Cyberpunk2077.exe");
        if (!File.Exists(executable)) return new("missing");
        string plugins = Path.Combine(bin, "plugins"); bool cetPresent = File.Exists(Path.Combine(plugins, "cyber_engine_tweaks.asi"));
        string target = Path.Combine(plugins, "cyber_engine_tweaks", "mods", "SackTrainer", "init.lua");
        string channel = Path.Combine(Path.GetDirectoryName(target)!, "channel");
        using Process? process = WorldBoxTrainer.FindProcess(executable);
        if (process is not null)
        {
            // A running game is only usable when the CET loader, the bridge script and the channel
            // folder all exist; otherwise the status is cetRestart.
            if (!cetPresent || !File.Exists(target) || !Directory.Exists(channel)) return new("cetRestart", game.Build);
            ItemOrders.Refresh("cyberpunk", Path.Combine(channel, ItemOrders.CatalogFile));
            WorldBoxTrainer.State state = order is null ? await UnityLiveTrainer.QueryCyberpunkActionAsync(channel, game.Build, Action(command)) : await UnityLiveTrainer.QueryCyberpunkItemAsync(channel, game.Build, order);
            // A bridge that does not answer is reported with the CET-specific status.
            return state.Status == "liveWaiting" ? new("cetWaiting", game.Build) : state;
        }
        if (!cetPresent)
        {
            // The version is checked before the command, so an unsupported build reports
            // cetUnsupported even for "open".
            FileVersionInfo version = FileVersionInfo.GetVersionInfo(executable);
            (string release, string archive, string sha256) = CetRelease(version.FileMajorPart, version.FileMinorPart, version.FileBuildPart, version.FilePrivatePart);
            if (release.Length == 0) return new("cetUnsupported", game.Build);
            if (command != "open") return new("cetClosed", game.Build);
            using HttpClient http = new() { Timeout = TimeSpan.FromMinutes(3), MaxResponseContentBufferSize = 40_000_000 };
            byte[] downloaded = await http.GetByteArrayAsync("https://github.com/maximegmd/CyberEngineTweaks/releases/download/" + release + "/" + archive);
            InstallCet(bin, downloaded, sha256);
        }
        // Reached with CET present or just installed; only "open" goes on to prepare files and
        // launch.
        if (command != "open") return new("cetClosed", game.Build);
        string source = Path.Combine(AppContext.BaseDirectory, "bridge", "cyberpunk", "init.lua"), bindings = Path.Combine(plugins, "cyber_engine_tweaks", "bindings.json");
        CheckCetPath(bin, bindings); bool hasBindings = File.Exists(bindings);
        // Bindings are written only when the file is missing, blank or the literal "null", so
        // existing user bindings are kept.
        if (!hasBindings || (await File.ReadAllTextAsync(bindings)).Trim() is "" or "null") UnityLiveTrainer.WriteFile(bindings, "{\"cet\":{\"overlay_key\":4785598590091264}}"u8.ToArray(), hasBindings);
        // The bridge script is copied on every launch, so the installed copy follows the one
        // shipped with the app.
        CheckCetPath(bin, target); UnityLiveTrainer.WriteFile(target, await File.ReadAllBytesAsync(source), true);
        CheckCetPath(bin, channel); Directory.CreateDirectory(channel);
        string steam = Path.Combine(GameCatalog.SteamRoot(), "steam.exe");
        ProcessStartInfo start = File.Exists(steam) ? (new ProcessStartInfo(steam) { ArgumentList = { "-applaunch", "1091500", "--launcher-skip" } }) : new("steam://rungameid/1091500") { UseShellExecute = true };
        using Process? launch = Process.Start(start); return new("starting", game.Build);
    }
    private static void InstallCet(string bin, byte[] archive, string expectedHash)
    {
        // Convert.ToHexString produces uppercase hex, matching the stored hashes.
        if (Convert.ToHexString(SHA256.HashData(archive)) != expectedHash) throw new IOException("La descarga de Cyber Engine Tweaks no coincide con la publicación verificada.");
        using ZipArchive cet = new(new MemoryStream(archive));
        List<(string Path, byte[] Data)> staged = [];
        // Entries with an empty Name are folders and are skipped. Ordering by the boolean puts the
        // loader .asi last, so it is written after its support files.
        foreach (ZipArchiveEntry entry in cet.Entries.Where(entry => entry.Name.Length > 0).OrderBy(entry => entry.FullName == "bin/x64/plugins/cyber_engine_tweaks.asi"))
        {
            if (!entry.FullName.StartsWith("bin/x64/", StringComparison.Ordinal)) throw new IOException("El paquete de Cyber Engine Tweaks tiene una estructura inesperada.");
            // For example, "bin/x64/../x.dll" resolves outside bin and is rejected on the next
            // line.
            string path = Path.GetFullPath(Path.Combine(bin, entry.FullName["bin/x64/".Length..]));
            if (!path.StartsWith(Path.GetFullPath(bin) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("El paquete de Cyber Engine Tweaks apunta fuera del juego.");
            CheckCetPath(bin, path);
            using MemoryStream copy = new(); using (Stream data = entry.Open()) data.CopyTo(copy);
            byte[] next = copy.ToArray();
            // An identical existing file is accepted; a different one aborts the install.
            if (File.Exists(path) && !next.AsSpan().SequenceEqual(File.ReadAllBytes(path))) throw new IOException("Cyber Engine Tweaks necesita " + entry.Name + ", que ya pertenece a otra instalación.");
            staged.Add((path, next));
        }
        // Every entry is read and checked before this loop, so a rejected archive leaves no files
        // written.
        foreach ((string path, byte[] data) in staged) UnityLiveTrainer.WriteFile(path, data, false);
    }
    /// <summary>
    /// Walks from the path up through each existing ancestor, including bin itself, and throws on
    /// any reparse point such as a symbolic link or junction. Path parts that do not exist yet are
    /// skipped.
    /// </summary>
    private static void CheckCetPath(string bin, string path)
    {
        for (string? current = path; current is not null; current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("Una carpeta o archivo de Cyber Engine Tweaks apunta a otra ubicación.");
            if (string.Equals(current, bin, StringComparison.OrdinalIgnoreCase)) break;
        }
    }
}
