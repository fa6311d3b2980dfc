using System.Diagnostics;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The stand-ins that the tests run against, set up once under the tests' own HOME
/// (test.runsettings): the stand-in Steam folder, Mono's registry and the URL launchers on PATH.
/// </summary>
static class Stand {
  internal static readonly string Home = Environment.GetEnvironmentVariable("HOME") ?? "";
  internal static readonly string Root = FindRoot(AppContext.BaseDirectory);
  internal static readonly string Apps = Path.Combine(Home, "steam", "steamapps");

  static Stand() {
    if (!Home.StartsWith("/tmp/sacktrainer-tests/", StringComparison.Ordinal))
      throw new InvalidOperationException("Run the tests with test.runsettings, which sets HOME.");
    if (Directory.Exists(Home)) Directory.Delete(Home, true);
    Directory.CreateDirectory(Home);
    Run("bash", Path.Combine(Root, "stubs", "steam", "setup"));
    Environment.SetEnvironmentVariable("PATH", Path.Combine(Home, "launchers") + ":" + Environment.GetEnvironmentVariable("PATH"));
  }

  internal static void Ready() { }

  internal static string Game(string appId, params string[] path) =>
    Path.Combine([GameCatalog.SteamGames().Single(game => game.AppId == appId).Root, .. path]);

  /// <summary>
  /// Starts a program, such as a game's stand-in as the game's executable (with a script and its
  /// arguments, or lua5.1's options), with its input and output at hand.
  /// </summary>
  internal static Process Start(string executable, params string[] arguments) =>
    Process.Start(new ProcessStartInfo(executable, string.Join(" ", arguments.Select(Quote))) {
      UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Home,
    })!;

  internal static bool Running(string executable) {
    using var game = WorldBoxTrainer.FindProcess(executable);
    return game is not null;
  }

  /// <summary>
  /// Stops every process of that executable.
  /// </summary>
  internal static void Stop(string executable) {
    for (var game = WorldBoxTrainer.FindProcess(executable); game is not null; game = WorldBoxTrainer.FindProcess(executable)) {
      game.Kill();
      game.WaitForExit();
      game.Dispose();
    }
  }

  /// <summary>
  /// Waits up to ten seconds for a condition.
  /// </summary>
  internal static async Task<bool> Until(Func<bool> condition) {
    for (var tries = 0; tries < 100 && !condition(); tries++) await Task.Delay(100);
    return condition();
  }

  static string FindRoot(string folder) =>
    Directory.Exists(Path.Combine(folder, "stubs")) ? folder : FindRoot(Path.GetDirectoryName(Path.GetFullPath(folder).TrimEnd('/'))!);

  /// <summary>
  /// Runs a program to its end; a failure throws.
  /// </summary>
  internal static void Run(string file, params string[] arguments) {
    using var process = Start(file, arguments);
    process.StandardOutput.ReadToEnd();
    process.WaitForExit();
    if (process.ExitCode != 0) throw new InvalidOperationException(file + " failed.");
  }

  static string Quote(string text) => "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

  /// <summary>
  /// Moves a game's app manifest away for the length of a test, so its trainer finds it missing.
  /// </summary>
  internal static IDisposable Uninstalled(string appId) {
    var manifest = Path.Combine(Apps, "appmanifest_" + appId + ".acf");
    File.Move(manifest, manifest + ".away");
    return new Undo(() => File.Move(manifest + ".away", manifest));
  }

  sealed class Undo(Action undo) : IDisposable {
    public void Dispose() => undo();
  }
}
