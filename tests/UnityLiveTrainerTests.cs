/*
 * Runs Unity games in UnityHost under mono and queries them through the plug-in that
 * UnityLiveTrainer.PrepareAsync puts into the plug-ins folder. UnityGame starts the host with a
 * process name, a game assembly folder and that plug-ins folder. It then waits for a profile file
 * in a channel folder named after the host's process id. Ask sends one action letter through
 * QueryActionAsync. Event writes a line that the host passes to the game's Level, and Next reads
 * the next state line the host prints. Dispose closes the host's input so that it quits.
 */
using System.Diagnostics;

/// <summary>
/// A Unity game in the stand-in host, with the plug-in that UnityLiveTrainer.PrepareAsync installed.
/// </summary>
sealed class UnityGame : IDisposable {
  /// <summary>
  /// Every UnityGame installs into this one folder, so each start repeats the install in the same
  /// place.
  /// </summary>
  static readonly string Root = Path.Combine(Stand.Home, "unity-game");
  internal readonly Process Host;
  internal readonly string Profile, Channel;

  internal UnityGame(string process, string game, string profile, params string[] options) {
    Profile = profile;
    // Install() is evaluated before the host starts, so the plug-in is in place when the host
    // scans the folder.
    Host = Stand.Start("mono", [Path.Combine(Stand.Root, "stubs", "unity", "host", "bin", "UnityHost.exe"), process,
      Path.Combine(Stand.Root, "stubs", "unity", "games", "bin", game), Install(), .. options]);
    // The channel folder is named after the host's process id, the same id that Ask passes on.
    Channel = Path.Combine(Stand.Home, ".local", "share", "SackTrainer", "Live", Host.Id.ToString());
    // A constructor cannot await, so .Result blocks until the profile file appears, for up to ten
    // seconds.
    Assert.True(Stand.Until(() => File.Exists(Path.Combine(Channel, "profile"))).Result);
  }

  /// <summary>
  /// A game folder that holds the loader's files, and the plug-in put there by PrepareAsync.
  /// </summary>
  internal static string Install() {
    foreach (var file in new[] { "winhttp.dll", "doorstop_config.ini", Path.Combine("BepInEx", "core", "BepInEx.dll") }) {
      Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Root, file))!);
      // These loader files go in before PrepareAsync runs, so the game folder has the loader that
      // the install test assumes.
      File.WriteAllText(Path.Combine(Root, file), "stand-in");
    }
    UnityLiveTrainer.PrepareAsync(Root).Wait();
    return Path.Combine(Root, "BepInEx", "plugins");
  }

  internal Task<WorldBoxTrainer.State> Ask(char action) => UnityLiveTrainer.QueryActionAsync(Profile, Host.Id, "1", action);

  internal async Task<string?> Value(char action) => (await Ask(action)).Value;

  /// <summary>
  /// Something happening in the game; the host hands it to the game's scene.
  /// </summary>
  internal void Event(string name) => Host.StandardInput.WriteLine(name);

  /// <summary>
  /// The next state line of the game, past the plug-in's log lines.
  /// </summary>
  internal string Next() {
    for (;;) {
      var line = Host.StandardOutput.ReadLineAsync();
      // Each read must finish within five seconds, or the test fails.
      Assert.True(line.Wait(5000));
      // Lines starting with "[" come from the plug-in's log and are skipped.
      if (!line.Result.StartsWith("[", StringComparison.Ordinal)) return line.Result;
    }
  }

  public void Dispose() {
    // Closing input ends the host's input loop, so it raises Application.quitting and exits; the
    // host is killed only if it takes longer than five seconds.
    Host.StandardInput.Close();
    if (!Host.WaitForExit(5000)) Host.Kill();
    Host.Dispose();
  }
}

public class UnityLiveTrainerTests {
  public UnityLiveTrainerTests() => Stand.Ready();

  [Fact]
  public void PrepareAddsThePlugInToAGameThatHasTheLoader() {
    var plugins = UnityGame.Install();
    // The installed plug-in must match the built SackTrainer.Live.dll byte for byte.
    Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "bridge", "unity", "SackTrainer.Live.dll")),
      File.ReadAllBytes(Path.Combine(plugins, "SackTrainer", "SackTrainer.Live.dll")));
  }

  [Fact]
  public async Task RepoHealsRestoresProtectsAndRefusesPublicLobbies() {
    using var game = new UnityGame("REPO", "repo", "repo");
    Assert.Equal("liveApplied", (await game.Ask('a')).Status);
    Assert.StartsWith("Vida 100 · Resistencia 40 · Protección (s) 0", await game.Value('e'));
    // A range such as 29–30 allows for the time that passes between the order and the read.
    Assert.Matches("Protección \\(s\\) (29|30)", await game.Value('i'));
    Assert.Matches("Protección \\(s\\) 1(19|20)", await game.Value('j'));
    Assert.StartsWith("Vida 100 · Resistencia 40 ·", await game.Value('r'));
    Assert.Equal(true, (await game.Ask('g')).God);
    Assert.Equal(false, (await game.Ask('d')).God);
    Assert.Equal(true, (await game.Ask('u')).Assist);
    // After a second with assist on, q must still show full health and stamina.
    await Task.Delay(1000);
    Assert.StartsWith("Vida 100 · Resistencia 40 ·", await game.Value('q'));
    Assert.Equal(false, (await game.Ask('v')).Assist);
    game.Event("public");
    // After the host passes "public" to the game, the trainer is polled until it answers soloOnly,
    // and it returns to live after "private".
    Assert.True(await Stand.Until(() => game.Ask('q').Result.Status == "soloOnly"));
    game.Event("private");
    Assert.True(await Stand.Until(() => game.Ask('q').Result.Status == "live"));
  }

  [Fact]
  public async Task WereCleanerKeepsTheClockAndHidesThePlayer() {
    using var game = new UnityGame("WereCleaner", "werecleaner", "werecleaner");
    Assert.Equal("spotted=True", game.Next());
    Assert.StartsWith("Segundos 300 ·", await game.Value('r'));
    Assert.StartsWith("Segundos 360 ·", await game.Value('a'));
    Assert.EndsWith("Velocidad × 2", await game.Value('f'));
    Assert.EndsWith("Velocidad × 1", await game.Value('n'));
    // The value held after g must be unchanged 1.5 seconds later, while the state line shows
    // spotted=False.
    var held = await game.Value('g');
    Assert.Equal("spotted=False", game.Next());
    await Task.Delay(1500);
    Assert.Equal(held, await game.Value('q'));
    Assert.Equal(false, (await game.Ask('d')).God);
    Assert.Equal("spotted=True", game.Next());
    Assert.StartsWith("Segundos 54", await game.Value('b'));
    var assisted = await game.Ask('u');
    Assert.Equal(true, assisted.Assist);
    await Task.Delay(1500);
    Assert.Equal(assisted.Value, await game.Value('q'));
  }

  [Fact]
  public async Task ParsecsRefillsSuppliesAndMedkitsAndProtectsTheCrew() {
    using var game = new UnityGame("60 Parsecs", "parsecs", "parsecs");
    Assert.Equal("medkits=2 alive=4 events=0", game.Next());
    Assert.Equal("Sopa 20 · Químicos 8 · Mineral 8 · Energía 8", await game.Value('f'));
    Assert.Equal("Sopa 20 · Químicos 20 · Mineral 20 · Energía 20", await game.Value('m'));
    Assert.Equal("liveApplied", (await game.Ask('k')).Status);
    Assert.Equal("medkits=5 alive=4 events=0", game.Next());
    Assert.Equal("Sopa 50 · Químicos 50 · Mineral 50 · Energía 50", await game.Value('l'));
    Assert.Equal(true, (await game.Ask('g')).God);
    game.Event("radiation");
    game.Event("mutiny");
    string line;
    // Each event can print its own state line, so lines are read until events=2. Every line must
    // still show 5 medkits and 4 alive while god mode is on.
    do Assert.StartsWith("medkits=5 alive=4 ", line = game.Next());
    while (!line.EndsWith("events=2", StringComparison.Ordinal));
    Assert.Equal(false, (await game.Ask('d')).God);
    game.Event("radiation");
    // With god mode off, the third event costs one crew member.
    Assert.Equal("medkits=5 alive=3 events=3", game.Next());
  }

  [Fact]
  public async Task SecondsRefillsFoodAndWater() {
    // Runs the parsecs game assembly under the 60 Seconds process name and profile.
    using var game = new UnityGame("60 Seconds", "parsecs", "seconds");
    Assert.Equal("medkits=2 alive=4 events=0", game.Next());
    Assert.Equal("Sopa 12.5 · Agua 20", await game.Value('w'));
    Assert.Equal("Sopa 20 · Agua 20", await game.Value('a'));
    Assert.Equal("Sopa 20 · Agua 20", await game.Value('r'));
    Assert.Equal("medkits=5 alive=4 events=0", game.Next());
  }

  [Fact]
  public async Task SubnauticaRefillsAndKeepsOxygenUp() {
    using var game = new UnityGame("Subnautica", "subnautica", "subnautica");
    Assert.StartsWith("Vida 100 · Oxígeno ", await game.Value('a'));
    Assert.Matches("Oxígeno 45 · Comida 30 · Agua 25$", await game.Value('o'));
    Assert.EndsWith("Comida 100 · Agua 25", await game.Value('f'));
    Assert.EndsWith("Comida 100 · Agua 100", await game.Value('w'));
    Assert.Equal(true, (await game.Ask('g')).God);
    Assert.Equal(true, (await game.Ask('u')).Assist);
    await Task.Delay(1000);
    Assert.Contains("Oxígeno 45 ·", await game.Value('q'));
  }

  [Fact]
  public async Task BelowZeroAnswersUntilNitroxIsLoaded() {
    // The using block disposes the first host before the second one starts.
    using (var game = new UnityGame("SubnauticaZero", "subnautica", "belowzero"))
      Assert.Equal("Vida 100 · Oxígeno 45 · Comida 100 · Agua 100", await game.Value('r'));
    // "nitrox" makes the host define a NitroxModel assembly, and the same game then answers
    // soloOnly.
    using var nitrox = new UnityGame("SubnauticaZero", "subnautica", "belowzero", "nitrox");
    Assert.Equal("soloOnly", (await nitrox.Ask('q')).Status);
  }

  [Fact]
  public async Task TheChannelSkipsOddAndOldRequestsAndCloses() {
    var game = new UnityGame("REPO", "repo", "repo");
    var odd = Path.Combine(game.Channel, "request-odd");
    var old = Path.Combine(game.Channel, "request-" + Guid.NewGuid().ToString("N"));
    File.WriteAllText(odd, "a");
    File.WriteAllText(old + ".tmp", "a");
    File.SetLastWriteTimeUtc(old + ".tmp", DateTime.UtcNow.AddSeconds(-5));
    // Written under .tmp and renamed, so the request appears in one step already five seconds old.
    File.Move(old + ".tmp", old);
    Assert.True(await Stand.Until(() => !File.Exists(old)));
    // Only the old request is removed; the request with an odd name stays next to profile.
    Assert.Equal(["profile", "request-odd"], Directory.GetFiles(game.Channel).Select(Path.GetFileName).OrderBy(name => name));
    game.Dispose();
    Assert.False(File.Exists(Path.Combine(game.Channel, "profile")));
  }

  [Fact]
  public async Task AReplyWithoutTheFlagsItWasAskedForIsAnError() {
    // A channel for process id 1 with a repo profile and no host; the test answers the request
    // itself.
    var channel = Path.Combine(Stand.Home, ".local", "share", "SackTrainer", "Live", "1");
    Directory.CreateDirectory(channel);
    File.WriteAllText(Path.Combine(channel, "profile"), "repo");
    // The g reply lacks god and the u reply lacks assist, so both must give error.
    foreach (var (action, reply) in new[] { ('g', "ready|100|40|0|assist:0"), ('u', "ready|100|40|0|god:0") }) {
      var state = UnityLiveTrainer.QueryActionAsync("repo", 1, "1", action);
      Assert.True(await Stand.Until(() => Directory.GetFiles(channel, "request-*").Length == 1));
      // The reply file takes the request's name with "request-" replaced by "reply-".
      File.WriteAllText(Directory.GetFiles(channel, "request-*")[0].Replace("request-", "reply-"), reply);
      Assert.Equal("error", (await state).Status);
    }
  }
}
