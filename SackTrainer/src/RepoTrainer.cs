/*
 * Runs commands against one Steam game found by app id. It checks the installed build and a
 * SHA-256 of its managed assembly, then sends an action to the running process or launches the
 * game through Steam.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace SackTrainer;

internal sealed class RepoTrainer {
  const string AppId = "3241660";
  // Only this known build and file hash are trusted; other builds fail closed.
  const string Build = "26407089", Hash = "7DF0FF1D03755A71A6755D01FC4C58C3CC044F8AA740F3D1C1379A6D6BD66724";
  (string Path, long Length, DateTime Modified)? verified;
  /// <summary>
  /// Commands not listed here fall through to UnityLiveTrainer.AssistAction.
  /// </summary>
  internal static char Action(string command) => command switch {
    "heal" => 'a',
    "stamina" => 'e',
    "shield" => 'i',
    "recover" => 'r',
    "protected-recovery" => 'j',
    _ => UnityLiveTrainer.AssistAction(command)
  };
  internal async Task<WorldBoxTrainer.State> ExecuteAsync(string command) {
    var game = GameCatalog.SteamGames().FirstOrDefault(entry => entry.AppId == AppId);
    if (game is null) return new("missing");
    var executable = Path.Combine(game.Root, "REPO.exe");
    var dll = new FileInfo(Path.Combine(game.Root, "REPO_Data", "Managed", "Assembly-CSharp.dll"));
    if (game.Build != Build || !File.Exists(executable) || !dll.Exists)
      return new("incompatible", game.Build);
    var stamp = (dll.FullName, dll.Length, dll.LastWriteTimeUtc);
    // The stored stamp is reused only for "inspect"; every other command rehashes. Clearing it
    // first means a mismatch or read error leaves nothing stale.
    if (verified != stamp || command != "inspect") {
      verified = null;
      using var input = dll.OpenRead();
      if (Convert.ToHexString(await SHA256.HashDataAsync(input)) != Hash)
        return new("incompatible", game.Build);
      verified = stamp;
    }
    using var process = WorldBoxTrainer.FindProcess(executable);
    if (process is not null)
      return await UnityLiveTrainer.QueryActionAsync("repo", process.Id, game.Build, Action(command));
    // With no process running, only "open" starts the game.
    if (command != "open") return new("liveClosed", game.Build);
    await UnityLiveTrainer.PrepareAsync(game.Root);
    // The steam URL goes through the shell, and "starting" is returned without waiting for the
    // game.
    using var _ = Process.Start(new ProcessStartInfo($"steam://rungameid/{AppId}") { UseShellExecute = true });
    return new("starting", game.Build);
  }
}
