/*
 * Tests the Don't Starve Together trainer. DstGame is shared by DstTrainerTests: it opens the game
 * once through the trainer. Play then restarts the executable directly with game.lua, but only
 * when the requested options differ from the last run. Stop kills every instance and deletes
 * client_save. DstStatusTests run the executable with a sleeping lua snippet and no mod. They
 * write status files by hand to check which status counts as live and how an item reply is judged.
 */
using System.Diagnostics;

/// <summary>
/// Don't Starve Together for the tests of one class: "open" installs the mod and starts the
/// stand-in through Steam; Play restarts it with other options.
/// </summary>
public sealed class DstGame : IDisposable {
  /// <summary>
  /// Resolved on each use through the Steam manifests, so it follows Stand.Uninstalled and the
  /// catalog.
  /// </summary>
  internal static string Executable => Stand.Game("322330", "bin64", "dontstarve_steam_x64.exe");
  internal static readonly string Saves = Path.Combine(Stand.Home, "Klei", "DoNotStarveTogether", "client_save");
  /// <summary>
  /// The options of the running game, joined with spaces. "" matches the game that open started, so
  /// a later Play() with no options restarts nothing.
  /// </summary>
  string options = "";

  public DstGame() {
    Stand.Ready();
    // Constructors cannot await, so .Result blocks until open answers.
    Assert.Equal("starting", DstTrainer.ExecuteAsync("open").Result.Status);
    Assert.True(Ready().Result);
  }

  /// <summary>
  /// Sends inspect about every 100 ms for up to ten seconds until the status is live.
  /// </summary>
  internal static async Task<bool> Ready() =>
    await Stand.Until(() => DstTrainer.ExecuteAsync("inspect").Result.Status == "live");

  /// <summary>
  /// Stops the running game and leaves no status behind.
  /// </summary>
  internal static void Stop() {
    Stand.Stop(Executable);
    // Deleting the save folder removes the old status files, so the next game cannot be read as
    // live from them.
    if (Directory.Exists(Saves)) Directory.Delete(Saves, true);
  }

  internal async Task Play(params string[] options) {
    if (string.Join(" ", options) == this.options) return;
    Stop();
    // The arguments are game.lua, the game folder, then the options. Disposing the returned
    // Process only frees the handle; the game keeps running.
    Stand.Start(Executable, [Path.Combine(Stand.Root, "stubs", "dst", "game.lua"), Stand.Game("322330"), .. options]).Dispose();
    // Recorded only after the restart, so a failed start does not skip the next one.
    this.options = string.Join(" ", options);
    Assert.True(await Ready());
  }

  public void Dispose() => Stop();
}

public class DstTrainerTests(DstGame game) : IClassFixture<DstGame> {
  static Task<WorldBoxTrainer.State> Run(string command) => DstTrainer.ExecuteAsync(command);

  [Fact]
  public async Task OpenInstallsTheModAndEnablesItOnce() {
    var mods = Stand.Game("322330", "mods");
    Assert.StartsWith("local expandedItems = {\n[\"log\"] = true,", File.ReadAllText(Path.Combine(mods, "sacktrainer_solo", "modmain.lua")));
    Assert.True(File.Exists(Path.Combine(mods, "sacktrainer_solo", "modinfo.lua")));
    DstGame.Stop();
    Assert.Equal("starting", (await Run("open")).Status);
    Assert.True(await DstGame.Ready());
    // Assert.Single checks that the line appears exactly once after a second open, so opening
    // again adds no duplicate.
    Assert.Single(File.ReadAllLines(Path.Combine(mods, "modsettings.lua")), "ForceEnableMod(\"sacktrainer_solo\") -- SackTrainer");
  }

  [Fact]
  public async Task HealFillsHealth() {
    await game.Play();
    var state = await Run("heal");
    Assert.Equal("liveApplied", state.Status);
    Assert.StartsWith("Vida 100 % · ", state.Value);
  }

  [Fact]
  public async Task NeedsFillHealthHungerAndSanity() {
    await game.Play();
    Assert.StartsWith("Vida 100 % · Hambre 100 % · Cordura 100 %", (await Run("needs")).Value);
  }

  [Fact]
  public async Task SpeedGoesUpAndBack() {
    await game.Play();
    Assert.EndsWith("Movimiento ×2", (await Run("run-fast")).Value);
    Assert.EndsWith("Movimiento ×3", (await Run("run-sprint")).Value);
    Assert.EndsWith("Movimiento ×1", (await Run("run-normal")).Value);
  }

  [Fact]
  public async Task RepairNeedsSomethingEquipped() {
    await game.Play();
    Assert.Equal("liveApplied", (await Run("repair")).Status);
    // The "bare" option restarts the game. The next Play() call differs from it and restarts the
    // game with no options.
    await game.Play("bare");
    Assert.Equal("noEquipment", (await Run("repair")).Status);
  }

  [Fact]
  public async Task GodModeGoesOnAndOff() {
    await game.Play();
    // The tuple is evaluated left to right, so god-on runs before inspect.
    Assert.Equal(("liveApplied", true), ((await Run("god-on")).Status, (await Run("inspect")).God));
    Assert.Equal(false, (await Run("god-off")).God);
  }

  [Fact]
  public async Task ItemOrdersReportWhatTheInventoryTook() {
    await game.Play();
    var state = await DstTrainer.ExecuteAsync("item:log:5", ItemOrders.Read("dst", "item:log:5"));
    Assert.Equal(("itemAdded", 5), (state.Status, state.Item));
    await game.Play("full");
    state = await DstTrainer.ExecuteAsync("item:log:5", ItemOrders.Read("dst", "item:log:5"));
    // In the "full" game, the same order of 5 logs gets inventoryFull with 0 items.
    Assert.Equal(("inventoryFull", 0), (state.Status, state.Item));
  }
}

/// <summary>
/// The rules DstTrainer reads the status by, against hand-written status files and a game that
/// runs no mod.
/// </summary>
public class DstStatusTests : IDisposable {
  readonly Process game;

  public DstStatusTests() {
    Stand.Ready();
    DstGame.Stop();
    // Keeps the executable running for 30 seconds without any mod, so only the hand-written files
    // decide the status.
    game = Stand.Start(DstGame.Executable, "-e", "require('socket').sleep(30)");
    Directory.CreateDirectory(DstGame.Saves);
  }

  public void Dispose() { game.Kill(); game.Dispose(); DstGame.Stop(); }

  static string Status(string folder, string text = "a1-b2|-|ready|50|40|60|1|god:0") {
    Directory.CreateDirectory(folder);
    File.WriteAllText(Path.Combine(folder, "sacktrainer_status_v1"), "KLEI     1 " + text);
    return Path.Combine(folder, "sacktrainer_status_v1");
  }

  [Fact]
  public async Task OnlyOneFreshStatusCounts() {
    var status = Status(DstGame.Saves);
    Assert.Equal(("live", "Vida 50 % · Hambre 40 % · Cordura 60 % · Movimiento ×1"), ((await DstTrainer.ExecuteAsync("inspect")).Status, (await DstTrainer.ExecuteAsync("inspect")).Value));
    var second = Status(Path.Combine(Stand.Home, "Klei", "DoNotStarveTogether", "Cluster_1", "Master", "save"));
    // A second fresh status in a cluster save folder makes the answer dstWaiting instead of live.
    Assert.Equal("dstWaiting", (await DstTrainer.ExecuteAsync("inspect")).Status);
    File.Delete(second);
    // With the second status gone, the first one made ten seconds old no longer counts either.
    File.SetLastWriteTimeUtc(status, DateTime.UtcNow.AddSeconds(-10));
    Assert.Equal("dstWaiting", (await DstTrainer.ExecuteAsync("inspect")).Status);
  }

  [Fact]
  public async Task AReplyWithMoreItemsThanOrderedIsAnError() {
    Status(DstGame.Saves);
    // Not awaited, so the request file can be read while the order waits for its reply.
    var order = DstTrainer.ExecuteAsync("item:log:3", ItemOrders.Read("dst", "item:log:3"));
    var request = Path.Combine(DstGame.Saves, "sacktrainer_request_v1");
    Assert.True(await Stand.Until(() => File.Exists(request)));
    var id = File.ReadAllText(request).Split('|')[1];
    // Reuses the order's id from the second field of the request but reports 5 items for an order
    // of 3.
    Status(DstGame.Saves, "a1-b2|" + id + "|ready|50|40|60|1|god:0|items:5");
    Assert.Equal("error", (await order).Status);
  }
}
