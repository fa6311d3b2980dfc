/*
 * Drives a running game through a mod that exchanges small text files with this process. While the
 * game is closed, only "open" acts: it installs the mod files, with the item catalog prepended to
 * modmain.lua, enables the mod in the settings file and launches the game. While the game runs,
 * the code finds exactly one fresh status file and writes a request file keyed to that status's
 * session token and a new id. It then polls until the mod echoes the id, and ReadState turns the
 * status fields into a WorldBoxTrainer.State.
 */
namespace SackTrainer;

using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

static class DstTrainer
{
  const string AppId = "322330";
  const string Header = "KLEI     1 ";
  const string StatusFile = "sacktrainer_status_v1";
  const string RequestFile = "sacktrainer_request_v1";
  const string ModLine = "ForceEnableMod(\"sacktrainer_solo\") -- SackTrainer";

  /// <summary>
  /// Maps a command name to the one-letter action sent in requests; any name not listed falls
  /// through to UnityLiveTrainer.GodAction.
  /// </summary>
  internal static char Action(string command) => command switch
  {
    "heal" => 'a',
    "needs" => 'r',
    "hunger" => 'h',
    "sanity" => 's',
    "dry" => 'm',
    "temperature" => 't',
    "run-fast" => 'f',
    "run-sprint" => 'p',
    "run-normal" => 'n',
    "repair" => 'k',
    _ => UnityLiveTrainer.GodAction(command)
  };

  /// <summary>
  /// With an order, the action becomes 'i' and the order's payload replaces the action letter in
  /// the request.
  /// </summary>
  internal static async Task<WorldBoxTrainer.State> ExecuteAsync(string command, ItemOrders.Order? order = null)
  {
    var game = GameCatalog.SteamGames().FirstOrDefault(entry => entry.AppId == AppId);

    if (game is null) return new WorldBoxTrainer.State("missing");
    string x64 = Path.Combine(game.Root, "bin64", "dontstarve_steam_x64.exe");
    string x86 = Path.Combine(game.Root, "bin", "dontstarve_steam.exe");
    // Either the 64-bit or the 32-bit executable counts as the running game.
    Process? process = WorldBoxTrainer.FindProcess(x64) ?? WorldBoxTrainer.FindProcess(x86);

    try
    {
      if (process is null)
      {
        if (command != "open") return new WorldBoxTrainer.State("dstClosed", game.Build);
        string bridge = Path.Combine(AppContext.BaseDirectory, "bridge", "dst");
        ItemOrders.Refresh("dst", Path.Combine(bridge, ItemOrders.CatalogFile));

        foreach (var file in new[] { "modinfo.lua", "modmain.lua" })
        {
          var text = await File.ReadAllTextAsync(Path.Combine(bridge, file));

          if (file == "modmain.lua")
          {
            var entries = ItemOrders.Catalog["dst"].Select(item => $"[\"{item.Id}\"] = true");
            // Prepends a Lua table with each catalog item id as a key set to true, so modmain.lua
            // begins by defining expandedItems.
            text = "local expandedItems = {\n" + string.Join(",\n", entries) + "\n}\n" + text;
          }

          UnityLiveTrainer.WriteFile(Path.Combine(game.Root, "mods", "sacktrainer_solo", file), Encoding.UTF8.GetBytes(text), true);
        }

        EnableMod(Path.Combine(game.Root, "mods", "modsettings.lua"));
        string executable = File.Exists(x64) ? x64 : x86;
        Process[] steams = Process.GetProcessesByName("steam"); bool steamOpen = steams.Length > 0;
        foreach (var steam in steams) steam.Dispose();

        var startInfo = steamOpen && File.Exists(executable)
          ? new ProcessStartInfo(executable) { WorkingDirectory = Path.GetDirectoryName(executable)!, UseShellExecute = false }
          : new ProcessStartInfo($"steam://rungameid/{AppId}") { UseShellExecute = true };

        if (!startInfo.UseShellExecute)
        {
          startInfo.Environment["SteamAppId"] = AppId;
          startInfo.Environment["SteamGameId"] = AppId;
        }

        // The started process is only disposed; the result just reports "starting", and later
        // calls find the game by its executable path.
        using var started = Process.Start(startInfo);
        return new WorldBoxTrainer.State("starting", game.Build);
      }

      (string Path, string[] Values)? status = FindStatus(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "Klei", "DoNotStarveTogether"));

      if (status is null) return new WorldBoxTrainer.State("dstWaiting", game.Build);
      (string path, string[] fields) = status.Value;
      var action = order is null ? Action(command) : 'i';
      // A query action, or any mod status other than "ready", reports the current state as a query
      // without writing a request.
      if (action == 'q' || fields[2] != "ready") return ReadState(fields, game.Build, 'q');

      string id = Guid.NewGuid().ToString("N");
      // A Unix time three seconds from now, sent as the request's third field.
      long until = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3;

      // For "heal" the request is Header followed by "<session token>|<32 hex digit
      // id>|<until>|a".
      string request = string.Create(CultureInfo.InvariantCulture,
        $"{Header}{fields[0]}|{id}|{until}|{order?.Payload ?? action.ToString()}");

      string target = Path.Combine(Path.GetDirectoryName(path)!, RequestFile);

      try
      {
        UnityLiveTrainer.WriteFile(target, Encoding.ASCII.GetBytes(request), true);

        // Polls about every 90 ms for up to 2.8 s, or until the game exits. A reply counts only if
        // it carries the same session token and echoes this request's id.
        for (long deadline = Environment.TickCount64 + 2800;
          Environment.TickCount64 < deadline && !process.HasExited; )
        {
          await Task.Delay(90);
          string[]? next = ReadStatus(path);

          if (next is not null && next[0] == fields[0] && next[1] == id)
          {
            var state = ReadState(next, game.Build, action);
            // A reported item count above the ordered count is an error. Without an order, the
            // lifted comparison with null is false and the state passes through.
            return state.Item > order?.Count
              ? new WorldBoxTrainer.State("error", game.Build)
              : state;
          }
        }

        return new WorldBoxTrainer.State("dstWaiting", game.Build);
      }
      finally
      {
        try
        {
          // Deletes the request file only if it still holds exactly this request, so a file
          // replaced since then is kept. The length check avoids reading large files, and IO
          // errors are ignored.
          if (File.Exists(target) && new FileInfo(target).Length <= 170
            && File.ReadAllText(target) == request) File.Delete(target);
        }
        catch (IOException)
        {
        }
      }
    }
    finally
    {
      process?.Dispose();
    }
  }

  /// <summary>
  /// Inserts ModLine at the top of the file, after any UTF-8 BOM, unless some line already equals
  /// it apart from a trailing CR. A missing file is treated as empty.
  /// </summary>
  internal static void EnableMod(string path)
  {
    byte[] bytes = File.Exists(path) ? File.ReadAllBytes(path) : Array.Empty<byte>();
    int start = bytes.AsSpan().StartsWith(Encoding.UTF8.Preamble) ? Encoding.UTF8.Preamble.Length : 0;

    if (Encoding.UTF8.GetString(bytes, start, bytes.Length - start).Split('\n').Any(line => line.TrimEnd('\r') == ModLine)) return;

    byte[] content = [.. bytes.AsSpan(0, start), .. Encoding.ASCII.GetBytes(ModLine + "\r\n"), .. bytes.AsSpan(start)];
    UnityLiveTrainer.WriteFile(path, content, true);
  }

  static (string, string[])? FindStatus(string root)
  {
    if (!Directory.Exists(root)) return null;

    var folders = new List<string> { root };
    folders.AddRange(Directory.EnumerateDirectories(root).Where(folder => Path.GetFileName(folder).All(char.IsAsciiDigit)));

    var matches = folders
      .SelectMany(folder =>
      {
        IEnumerable<string> clusters = Directory.EnumerateDirectories(folder, "Cluster_*").Select(cluster => Path.Combine(cluster, "Master", "save"));
        return new[] { folder, Path.Combine(folder, "client_save") }.Concat(clusters);
      })
      .Select(folder => Path.Combine(folder, StatusFile))
      .Select(path => new { path, values = ReadStatus(path) })
      .Where(entry => entry.values is not null)
      .Take(2)
      .ToArray();

    return matches is [var match] ? (match.path, match.values!) : null;
  }

  static string[]? ReadStatus(string path)
  {
    try
    {
      var info = new FileInfo(path);
      // Rejects files outside 10–160 bytes or last written more than 4 seconds ago, so a status
      // left by a stopped session is ignored.
      if (info.Exists is false || info.Length is < 10 or > 160 || DateTime.UtcNow - info.LastWriteTimeUtc > TimeSpan.FromSeconds(4)) return null;
      var text = File.ReadAllText(path);
      if (text.StartsWith(Header, StringComparison.Ordinal)) text = text[Header.Length..];
      var values = text.Split('|');
      // Accepts at least three fields when the first is two lowercase hex groups of 1–16 digits
      // joined by a hyphen, and the second is "-" or a 32-digit GUID.
      return values.Length >= 3
        && System.Text.RegularExpressions.Regex.IsMatch(values[0], "^[a-f0-9]{1,16}-[a-f0-9]{1,16}$")
        && (values[1] == "-" || Guid.TryParseExact(values[1], "N", out _)) ? values : null;
    }
    catch (IOException)
    {
      return null;
    }
  }

  internal static WorldBoxTrainer.State ReadState(string[] fields, string build, char action)
  {
    if (fields.Length < 3) return new WorldBoxTrainer.State("error", build);
    if (fields[2] == "solo") return new WorldBoxTrainer.State("soloOnly", build);
    if (fields[2] == "world") return new WorldBoxTrainer.State("liveWorld", build);
    if (fields[2] == "no-equipment") return new WorldBoxTrainer.State("noEquipment", build);

    // ReadCount gets the array by ref, since the check below requires exactly eight fields once
    // the count has been read.
    int? itemCount = fields.Length > 8 ? ItemOrders.ReadCount(ref fields, 20) : null;
    if (action == 'i' && itemCount is null)
      return new WorldBoxTrainer.State("error", build, Message: "El mod no confirmó el objeto.");

    // Fields 3–6 must be plain unsigned integers; NumberStyles.None allows no sign or spaces.
    if (fields[2] is not "ready" || fields.Length != 8 || fields[7] is not ("god:0" or "god:1")
      || fields.Skip(3).Take(4).Any(value => !int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out _)))
      return new WorldBoxTrainer.State("error", build);

    bool god = fields[7] == "god:1";
    // For 'g' the mod must report god:1, and for 'd' god:0; a mismatch means the toggle did not
    // take effect.
    if ((action is 'd' or 'g') && god != (action == 'g'))
      return new WorldBoxTrainer.State("error", build);

    string adapterStatus = action switch
    {
      'q' => "live",
      'i' => itemCount == 0 ? "inventoryFull" : "itemAdded",
      _ => "liveApplied"
    };

    return new WorldBoxTrainer.State(adapterStatus, build,
      Value: $"Vida {fields[3]} % · Hambre {fields[4]} % · Cordura {fields[5]} % · Movimiento ×{fields[6]}",
      God: god,
      Item: action == 'i' ? itemCount : null);
  }
}
