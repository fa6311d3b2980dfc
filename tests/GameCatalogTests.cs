/// <summary>
/// Checks the game catalog against the Steam and Epic libraries set up under HOME. Installed must
/// give exactly these six names in this order, with Fall Guys from Epic and Civilization VI under
/// app id 289070. SteamGames must skip three extra manifests: one with a numeric id sharing
/// Terraria's folder, one whose id has a letter, and one whose folder is "..". The finally block
/// deletes them again. SearchAsync runs against a lua5.1 store server on port 18081, whose first
/// output line is read before searching, and must return two Subnautica apps from Steam that are
/// not installed.
/// </summary>
public class GameCatalogTests {
  public GameCatalogTests() => Stand.Ready();

  [Fact]
  public void InstalledListsTheSteamAndEpicGamesByName() {
    var games = GameCatalog.Installed();
    Assert.Equal(["Cyberpunk 2077", "Don't Starve Together", "Fall Guys", "R.E.P.O.", "Sid Meier's Civilization VI", "Terraria"],
      games.Select(game => game.Name));
    Assert.Equal("epic", games.Single(game => game.Name == "Fall Guys").Store);
    Assert.Equal("289070", games.Single(game => game.Name.StartsWith("Sid", StringComparison.Ordinal)).AppId);
  }

  [Fact]
  public void SteamSkipsUtilitiesOddIdsAndFoldersOutsideTheLibrary() {
    string[] names = ["appmanifest_228980.acf", "appmanifest_12a.acf", "appmanifest_7.acf"];
    string[] folders = ["Terraria", "Terraria", ".."];
    try {
      for (var index = 0; index < names.Length; index++)
        File.WriteAllText(Path.Combine(Stand.Apps, names[index]), $"\"AppState\"\n{{\n\t\"name\"\t\t\"Extra\"\n\t\"installdir\"\t\t\"{folders[index]}\"\n}}\n");
      Assert.DoesNotContain(GameCatalog.SteamGames(), game => game.Name == "Extra");
    } finally {
      foreach (var name in names) File.Delete(Path.Combine(Stand.Apps, name));
    }
  }

  [Fact]
  public async Task SearchListsTheStoreAppsThatMatch() {
    using var store = Stand.Start("lua5.1", Path.Combine(Stand.Root, "stubs", "store", "server.lua"), "18081");
    try {
      store.StandardOutput.ReadLine();
      var found = await GameCatalog.SearchAsync("subnautica");
      Assert.Equal([("264710", "Subnautica"), ("848450", "Subnautica: Below Zero")], found.Select(game => (game.AppId, game.Name)));
      Assert.All(found, game => Assert.Equal(("steam", false), (game.Store, game.Installed)));
    } finally {
      store.Kill();
    }
  }
}
