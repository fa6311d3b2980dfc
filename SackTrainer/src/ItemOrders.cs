/*
 * Keeps a list of orderable items for each profile and parses text commands into orders checked
 * against those lists. Each list starts from built-in defaults, and rows read from a tab-separated
 * catalog file can be merged in. Refresh reads and filters the file, SetChoices merges the kept
 * rows with that profile's defaults and replaces its list, and Read looks commands up in the
 * result through Catalog. A per-profile stamp of path, size and write time skips rereading an
 * unchanged file. Only profiles present in Defaults can be extended or ordered from.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace SackTrainer;

internal static class ItemOrders {
  /// <summary>
  /// Built-in entries: the dst items carry a limit of 20, one cyberpunk item carries a limit of 1,
  /// and the rest take the record's default of 99.
  /// </summary>
  static readonly Dictionary<string, Choice[]> Defaults = new(StringComparer.Ordinal) {
    ["dst"] = [new("log", "Tronco", 20), new("rocks", "Piedra", 20), new("cutgrass", "Hierba cortada", 20), new("twigs", "Ramitas", 20), new("flint", "Pedernal", 20), new("goldnugget", "Pepita de oro", 20), new("charcoal", "Carbón vegetal", 20), new("boards", "Tablones", 20), new("cutstone", "Piedra tallada", 20), new("rope", "Cuerda", 20), new("gears", "Engranajes", 20), new("nightmarefuel", "Combustible de pesadilla", 20)],
    ["stardew"] = [new("(O)388", "Madera"), new("(O)390", "Piedra"), new("(O)709", "Madera noble"), new("(O)382", "Carbón"), new("(O)378", "Mineral de cobre"), new("(O)380", "Mineral de hierro"), new("(O)384", "Mineral de oro"), new("(O)386", "Mineral de iridio"), new("(O)787", "Batería"), new("(O)472", "Semillas de chirivía"), new("(O)475", "Semillas de patata"), new("(O)745", "Semillas de fresa")],
    ["cyberpunk"] = [new("Ammo.HandgunAmmo", "Munición de pistola"), new("Ammo.RifleAmmo", "Munición de fusil"), new("Ammo.ShotgunAmmo", "Munición de escopeta"), new("Ammo.SniperRifleAmmo", "Munición de francotirador"), new("Items.CommonMaterial1", "Componentes comunes"), new("Items.UncommonMaterial1", "Componentes poco comunes"), new("Items.RareMaterial1", "Componentes raros"), new("Items.EpicMaterial1", "Componentes épicos"), new("Items.LegendaryMaterial1", "Componentes legendarios"), new("Items.QuickHackLegendaryMaterial1", "Componentes de hackeo rápido legendarios"), new("Items.SQ031_Samurai_Jacket", "Réplica de la chaqueta de Johnny", 1)]
  };
  /// <summary>
  /// A copy of Defaults, so replacing a profile's merged list never alters the defaults that later
  /// merges start from.
  /// </summary>
  static readonly Dictionary<string, Choice[]> Choices = new(Defaults, StringComparer.Ordinal);
  /// <summary>
  /// The stamp of the last file each profile imported, stored only after at least one row was
  /// accepted.
  /// </summary>
  static readonly Dictionary<string, (string Path, long Length, DateTime Modified)> CatalogFiles = new(StringComparer.Ordinal);
  internal const string CatalogFile = "item-catalog-v1.tsv";
  internal static IReadOnlyDictionary<string, Choice[]> Catalog => Choices;
  internal static bool ValidId(string profile, string id) {
    var pattern = profile switch {
      "dst" => @"\A[a-z0-9_]+\z",
      "stardew" => @"\A\([A-Z]+\)[A-Za-z0-9_./-]+\z",
      "cyberpunk" => @"\A(?:Ammo|Items|tdb)\.[A-Za-z0-9_.]+\z",
      _ => @"\A(?!)"
    };
    // Unknown profiles get a pattern that cannot match, so every id is rejected, and ids over 120
    // characters fail before any regex runs.
    return id.Length <= 120 && Regex.IsMatch(id, pattern, RegexOptions.CultureInvariant);
  }
  internal static void SetChoices(string profile, IEnumerable<Choice> items) {
    if (!Defaults.TryGetValue(profile, out var defaults)) return;
    // Defaults come first, then imports sorted by name, and grouping keeps the first occurrence's
    // position and Name. Default log (Max 20) plus an imported log with limit 10 and alias
    // "madera" gives Tronco, Max 10, alias madera.
    var merged = defaults.Concat(items.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase))
      .GroupBy(item => item.Id, StringComparer.Ordinal)
      .Select(group => {
        var first = group.First();
        return first with {
          Max = group.Min(item => item.Max),
          Alias = group.Last().Alias ?? first.Alias,
          Portuguese = group.Last().Portuguese ?? first.Portuguese
        };
      })
      .ToArray();
    // The whole list is replaced, so rows from an earlier import survive only if the new import
    // repeats them.
    Choices[profile] = merged;
  }
  internal static void Refresh(string profile, string path) {
    // IO and access errors leave the current list and stamp unchanged.
    try {
      // Missing, empty or files over 3,000,000 bytes are ignored.
      var file = new FileInfo(path); if (!file.Exists || file.Length <= 0 || file.Length > 3_000_000) return;
      var stamp = (file.FullName, file.Length, file.LastWriteTimeUtc);
      if (CatalogFiles.TryGetValue(profile, out var previous) && previous == stamp) return;
      var imported = new List<Choice>();
      // At most 20,000 lines are read.
      foreach (var line in File.ReadLines(path).Take(20_000)) {
        // Fields are id, name, limit, optional alias and, for dst only, an optional fifth name.
        // Limits must be 1–20 for dst and 1–99 otherwise, with no sign or spaces. Bad rows are
        // skipped silently.
        var fields = line.Split('\t'); if (fields.Length < 3 || fields.Length > (profile == "dst" ? 5 : 4) || !ValidId(profile, fields[0]) || string.IsNullOrWhiteSpace(fields[1]) || fields[1].Length > 240 || !int.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out var limit) || limit < 1 || limit > (profile == "dst" ? 20 : 99)) continue;
        // An alias over 240 characters becomes null, but an empty alias stays an empty string and
        // so still wins in the merge.
        var alias = fields.Length >= 4 && fields[3].Length <= 240 ? fields[3] : null;
        imported.Add(new(fields[0], fields[1], limit, alias, fields.Length == 5 && fields[4] is { Length: > 0 and <= 240 } ? fields[4] : null));
      }
      // A file with no valid rows leaves the list as is and is reread on the next call.
      if (imported.Count == 0) return;
      SetChoices(profile, imported);
      CatalogFiles[profile] = stamp;
    } catch (IOException) {} catch (UnauthorizedAccessException) {}
  }
  internal sealed record Choice(string Id, string Name, int Max = 99, string? Alias = null, string? Portuguese = null);
  /// <summary>
  /// Order("log", 5) yields "i:log:5".
  /// </summary>
  internal sealed record Order(string Id, int Count) { internal string Payload => FormattableString.Invariant($"i:{Id}:{Count}"); }
  internal static Order? Read(string? profile, string command) {
    // Expects "item:<id>:<count>" of at most 132 characters.
    if (profile is null || !Catalog.TryGetValue(profile, out var choices) || command.Length > 132 || !command.StartsWith("item:", StringComparison.Ordinal)) return null;
    var parts = command.Split(':');
    // An id containing ':' gives more than three parts and is rejected. Counts must be plain
    // digits with no leading zero, so "item:log:05" fails, and TryParse rejects values that
    // overflow int.
    if (parts.Length != 3 || parts[2].StartsWith("0", StringComparison.Ordinal) ||
        !parts[2].All(digit => digit is >= '0' and <= '9') ||
        !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var count))
      return null;
    var choice = choices.FirstOrDefault(entry => entry.Id == parts[1]);
    // The count is checked against the entry's Max, so "item:log:25" under dst returns null while
    // log keeps its limit of 20.
    return choice is null || count is < 1 || count > choice.Max ? null : new(choice.Id, count);
  }
  /// <summary>
  /// If the last field is "items:&lt;n&gt;" with n from 0 to max, drops it through ref and returns
  /// n. For example, ["a","items:3"] with max 5 leaves ["a"] and returns 3. Otherwise fields are
  /// left untouched and null is returned.
  /// </summary>
  internal static int? ReadCount(ref string[] fields, int max) {
    var field = fields[^1]; if (!field.StartsWith("items:", StringComparison.Ordinal) || !int.TryParse(field["items:".Length..], NumberStyles.None, CultureInfo.InvariantCulture, out var count) || count < 0 || count > max) return null;
    Array.Resize(ref fields, fields.Length - 1); return count;
  }
}
