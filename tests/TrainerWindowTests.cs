/// <summary>
/// Checks TrainerWindow's trainers, keyed by Steam app id, and its text. With no game running,
/// inspect gives each trainer its own closed status. With a game's manifest moved away, open
/// answers missing; the using restores the manifest at the end of each loop pass. Describe gives
/// the status sentence first, then the value, the message, the god line and the item count, one per
/// line. RemoveTaskbarIcon deletes the pinned shortcut, and calling it again after the file is gone
/// must not throw.
/// </summary>
public class TrainerWindowTests {
  public TrainerWindowTests() => Stand.Ready();

  [Fact]
  public async Task EachTrainerAnswersForAClosedGame() {
    Assert.Equal("incompatible", (await TrainerWindow.Trainers["3241660"].Run("inspect", null)).Status);
    Assert.Equal("cetClosed", (await TrainerWindow.Trainers["1091500"].Run("inspect", null)).Status);
    Assert.Equal("dstClosed", (await TrainerWindow.Trainers["322330"].Run("inspect", null)).Status);
    Assert.Equal("liveClosed", (await TrainerWindow.Trainers["289070"].Run("inspect", null)).Status);
  }

  [Fact]
  public async Task EachTrainerAnswersMissingWithoutItsGame() {
    foreach (var trainer in TrainerWindow.Trainers) {
      using var away = Stand.Uninstalled(trainer.Key);
      Assert.Equal("missing", (await trainer.Value.Run("open", null)).Status);
    }
  }

  [Fact]
  public void AnswersReadAsOneSentenceFollowedByTheirValues() {
    var text = TrainerWindow.Describe(new("liveApplied", "1", Value: "Vida 100", God: true, Item: 3, Message: "Aviso."));
    Assert.Equal(["Cambio aplicado.", "Vida 100", "Aviso.", "Modo dios activado.", "Objetos añadidos: 3."], text.Split('\n'));
  }

  [Fact]
  public void UninstallRemovesThePinnedShortcut() {
    var shortcut = Path.Combine(Stand.Home, ".config", "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar", "SackTrainer.lnk");
    Directory.CreateDirectory(Path.GetDirectoryName(shortcut)!);
    File.WriteAllText(shortcut, "");
    TrainerWindow.RemoveTaskbarIcon();
    Assert.False(File.Exists(shortcut));
    TrainerWindow.RemoveTaskbarIcon();
  }
}
