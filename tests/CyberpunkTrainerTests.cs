using System.Diagnostics;

/// <summary>
/// Cyberpunk 2077 for the tests of one class: "open" installs the mod and starts the stand-in
/// through Steam, which is then restarted with its output readable.
/// </summary>
public sealed class CyberGame : IDisposable {
  internal static string Executable => Stand.Game("1091500", "bin", "x64", "Cyberpunk2077.exe");
  internal static string Mod => Stand.Game("1091500", "bin", "x64", "plugins", "cyber_engine_tweaks", "mods", "SackTrainer");
  internal readonly Process Game;

  public CyberGame() {
    Install();
    Game = Stand.Start(Executable, Path.Combine(Stand.Root, "stubs", "cyberpunk", "game.lua"), Stand.Game("1091500"));
    // Drops the first state line the game prints, so a test's Next reads the line its own command
    // causes.
    Next();
    Assert.True(Stand.Until(() => CyberpunkTrainer.ExecuteAsync("inspect").Result.Status == "live").Result);
  }

  /// <summary>
  /// Runs "open" on the closed game, waits for Steam to start it, and stops it again.
  /// </summary>
  internal static void Install() {
    Stand.Ready();
    // Any copy still running is stopped first, so "open" finds the game closed and answers
    // "starting".
    Stand.Stop(Executable);
    Assert.Equal("starting", CyberpunkTrainer.ExecuteAsync("open").Result.Status);
    Assert.True(Stand.Until(() => Stand.Running(Executable)).Result);
    // Stopped again, so the caller can start it with its output redirected.
    Stand.Stop(Executable);
  }

  /// <summary>
  /// The next state line that the game prints.
  /// </summary>
  internal string Next() {
    var line = Game.StandardOutput.ReadLineAsync();
    // A missing line fails after five seconds instead of blocking the test run.
    Assert.True(line.Wait(5000));
    return line.Result;
  }

  public void Dispose() { Game.Kill(); Game.Dispose(); }
}

public class CyberpunkTrainerTests(CyberGame game) : IClassFixture<CyberGame> {
  [Fact]
  public void OpenWritesTheModItsBindingsAndChannel() {
    Assert.Equal(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "bridge", "cyberpunk", "init.lua")), File.ReadAllText(Path.Combine(CyberGame.Mod, "init.lua")));
    Assert.Contains("overlay_key", File.ReadAllText(Path.Combine(CyberGame.Mod, "..", "..", "bindings.json")));
    Assert.True(Directory.Exists(Path.Combine(CyberGame.Mod, "channel")));
  }

  [Fact]
  public async Task MoneyGoesIntoTheInventory() {
    Assert.Equal("cetApplied", (await CyberpunkTrainer.ExecuteAsync("money")).Status);
    // The amount must end in four zeros followed by a word boundary, as in Items.money:10000.
    Assert.Matches("Items.money:\\d*0000\\b", game.Next());
  }

  [Fact]
  public async Task GodModeGoesOnAndOff() {
    Assert.Equal("cetApplied", (await CyberpunkTrainer.ExecuteAsync("god-on")).Status);
    Assert.Contains("god=true", game.Next());
    Assert.Equal("cetApplied", (await CyberpunkTrainer.ExecuteAsync("god-off")).Status);
    Assert.Contains("god=false", game.Next());
  }

  [Fact]
  public async Task AnItemOrderReportsWhatWasAdded() {
    var state = await CyberpunkTrainer.ExecuteAsync("item:Items.SQ031_Samurai_Jacket:1", ItemOrders.Read("cyberpunk", "item:Items.SQ031_Samurai_Jacket:1"));
    Assert.Equal(("itemAdded", 1), (state.Status, state.Item));
    Assert.Contains("Items.SQ031_Samurai_Jacket:1", game.Next());
  }
}

/// <summary>
/// The rules of the exchange, with the mod installed and a game that runs no mod.
/// </summary>
public class CyberpunkExchangeTests : IDisposable {
  readonly Process game;

  public CyberpunkExchangeTests() {
    CyberGame.Install();
    // The interpreter sleeps thirty seconds, so the game keeps running but no mod answers.
    game = Stand.Start(CyberGame.Executable, "-e", "require('socket').sleep(30)");
  }

  public void Dispose() { game.Kill(); game.Dispose(); }

  [Fact]
  public async Task NoReplyInTimeIsWaiting() =>
    Assert.Equal("cetWaiting", (await CyberpunkTrainer.ExecuteAsync("money")).Status);

  [Fact]
  public async Task ARunningGameWithoutTheModAsksForARestart() {
    // Deleting init.lua after the game has started leaves a running game without the mod.
    File.Delete(Path.Combine(CyberGame.Mod, "init.lua"));
    Assert.Equal("cetRestart", (await CyberpunkTrainer.ExecuteAsync("money")).Status);
  }

  [Fact]
  public async Task AGodFlagThatDoesNotMatchIsAnError() {
    var god = CyberpunkTrainer.ExecuteAsync("god-on");
    var channel = Path.Combine(CyberGame.Mod, "channel");
    // The trainer is expected to write exactly one request file into the channel folder.
    Assert.True(await Stand.Until(() => Directory.GetFiles(channel, "request-*").Length == 1));
    var id = Path.GetFileName(Directory.GetFiles(channel, "request-*")[0]).Substring("request-".Length);
    // The reply uses the request's id but reports god:0, which does not match the "god-on" that
    // was sent.
    File.WriteAllText(Path.Combine(channel, "reply-" + id), "ready|god:0");
    Assert.Equal("error", (await god).Status);
  }
}
