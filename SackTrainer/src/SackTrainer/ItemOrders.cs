/*
 * Holds the item choices offered for each game profile, starting from built-in defaults that a
 * tab-separated catalog file can extend through Refresh and SetChoices. Read checks an
 * "item:<id>:<count>" command against the current choices and returns an Order. An Order's Payload
 * is the "i:" form of the same request. ReadCount strips a trailing "items:N" field from a split
 * line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SackTrainer;

internal static class ItemOrders
{
    internal const string CatalogFile = "item-catalog-v1.tsv";
    internal static IReadOnlyDictionary<string, Choice[]> Catalog => Choices;
    internal sealed record Choice(string Id, string Name, int Max = 99, string? Alias = null);
    internal sealed record Order(string Id, int Count)
    { internal string Payload => FormattableString.Invariant($"i:{Id}:{Count}"); }

    private static readonly Dictionary<string, Choice[]> Defaults = new(StringComparer.Ordinal)
    {
        ["dst"] = new Choice[]
        {
            new("log","Tronco",20),new("rocks","Piedra",20),
            new("cutgrass","Hierba cortada",20),new("twigs","Ramitas",20),
            new("flint","Pedernal",20),new("goldnugget","Pepita de oro",20),
            new("charcoal","Carbón vegetal",20),new("boards","Tablones",20),
            new("cutstone","Piedra tallada",20),new("rope","Cuerda",20),
            new("gears","Engranajes",20),new("nightmarefuel","Combustible de pesadilla",20)
        },
        ["stardew"] = new Choice[]
        {
            new("(O)388","Madera",99),new("(O)390","Piedra",99),new("(O)709","Madera noble",99),
            new("(O)382","Carbón",99),new("(O)378","Mineral de cobre",99),
            new("(O)380","Mineral de hierro",99),new("(O)384","Mineral de oro",99),
            new("(O)386","Mineral de iridio",99),new("(O)787","Batería",99),
            new("(O)472","Semillas de chirivía",99),new("(O)475","Semillas de patata",99),
            new("(O)745","Semillas de fresa",99)
        },
        ["cyberpunk"] = new Choice[]
        {
            new("Ammo.HandgunAmmo","Munición de pistola",99),new("Ammo.RifleAmmo","Munición de fusil",99),
            new("Ammo.ShotgunAmmo","Munición de escopeta",99),new("Ammo.SniperRifleAmmo","Munición de francotirador",99),
            new("Items.CommonMaterial1","Componentes comunes",99),new("Items.UncommonMaterial1","Componentes poco comunes",99),
            new("Items.RareMaterial1","Componentes raros",99),new("Items.EpicMaterial1","Componentes épicos",99),
            new("Items.LegendaryMaterial1","Componentes legendarios",99),new("Items.QuickHackLegendaryMaterial1","Componentes de hackeo rápido legendarios",99),
            new("Items.SQ031_Samurai_Jacket","Réplica de la chaqueta de Johnny",1)
        }
    };
    /// <summary>
    /// This is a mutable copy of Defaults that SetChoices replaces per profile; Catalog exposes it
    /// read-only.
    /// </summary>
    private static readonly Dictionary<string, Choice[]> Choices = new(Defaults, StringComparer.Ordinal);
    /// <summary>
    /// Stores the last catalog file loaded for each profile as (full path, length, UTC write time),
    /// so an unchanged file is not parsed again.
    /// </summary>
    private static readonly Dictionary<string, (string Path, long Length, DateTime Modified)> CatalogFiles =
        new(StringComparer.Ordinal);

    /// <summary>
    /// An unknown profile uses "\A(?!)", which never matches, so every id is rejected for it.
    /// </summary>
    internal static bool ValidId(string profile, string id) => id.Length <= 120 && Regex.IsMatch(
        id, profile switch { "dst" => @"\A[a-z0-9_]+\z",
            "stardew" => @"\A\([A-Z]+\)[A-Za-z0-9_./-]+\z",
            "cyberpunk" => @"\A(?:Ammo|Items|tdb)\.[A-Za-z0-9_.]+\z", _ => @"\A(?!)" },
        RegexOptions.CultureInvariant);

    internal static void SetChoices(string profile, IEnumerable<Choice> items)
    {
        if (!Defaults.TryGetValue(profile, out Choice[]? defaults)) return;
        // The result is rebuilt from the defaults on every call rather than added to the previous
        // list. Defaults come first, then the new items sorted by name, and GroupBy keeps the
        // order in which each id first appears.
        Choices[profile] = defaults.Concat(items.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase))
            .GroupBy(item => item.Id, StringComparer.Ordinal)
            .Select(group => { Choice first = group.First();
                // The first entry's name wins, Max is the smallest across duplicates, and the last
                // alias is used unless it is null. For example, default "log" (Tronco, 20) plus a
                // file line "log, X, 10, al" gives Tronco, 10, al.
                return first with { Max = group.Min(item => item.Max), Alias = group.Last().Alias ?? first.Alias }; })
            .ToArray();
    }

    internal static void Refresh(string profile, string path)
    {
        try
        {
            var file = new FileInfo(path);
            // Missing files, empty files and files over 3,000,000 bytes are ignored, and the
            // current choices stay as they are.
            if (!file.Exists || file.Length <= 0 || file.Length > 3_000_000) return;
            var signature = (file.FullName, file.Length, file.LastWriteTimeUtc);
            if (CatalogFiles.TryGetValue(profile, out var known) && known == signature) return;
            var items = new List<Choice>();
            // At most 20,000 lines are read. Malformed lines are skipped one by one instead of
            // failing the whole file.
            foreach (string line in File.ReadLines(path).Take(20_000))
            {
                string[] fields = line.Split('\t');
                if (fields.Length is < 3 or > 4 || !ValidId(profile, fields[0]) ||
                    string.IsNullOrWhiteSpace(fields[1]) || fields[1].Length > 240 ||
                    !int.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out int max) || max < 1 ||
                    max > (profile == "dst" ? 20 : 99)) continue;
                // An alias longer than 240 characters is dropped, but its line is still kept.
                items.Add(new Choice(fields[0], fields[1], max, fields.Length == 4 && fields[3].Length <= 240 ? fields[3] : null));
            }
            // The signature is recorded only after a successful load, so a file with no valid
            // lines is read again on the next call.
            if (items.Count == 0) return;
            SetChoices(profile, items);
            CatalogFiles[profile] = signature;
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    internal static Order? Read(string? profile, string command)
    {
        if (profile == null || !Catalog.TryGetValue(profile, out Choice[]? choices)
            || command.Length > 132 || !command.StartsWith("item:", StringComparison.Ordinal)) return null;
        string[] parts = command.Split(':');
        // Exactly three parts are required, so any id containing ':' is rejected. "05" and "" both
        // fail, the empty string because TryParse rejects it.
        if (parts.Length != 3 || parts[2].StartsWith("0", StringComparison.Ordinal)
            || !parts[2].All(digit => digit is >= '0' and <= '9')
            || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out int count)) return null;
        Choice? choice = choices.FirstOrDefault(entry => entry.Id == parts[1]);
        // The count must also fit the entry's Max: "item:rope:25" under dst yields null, because
        // rope allows 20.
        return choice == null || count < 1 || count > choice.Max ? null : new Order(choice.Id, count);
    }

    /// <summary>
    /// The array must be non-empty. If the last field does not parse, null is returned and fields
    /// is left unchanged.
    /// </summary>
    internal static int? ReadCount(ref string[] fields, int max)
    {
        string last = fields[^1];
        if (!last.StartsWith("items:", StringComparison.Ordinal)
            || !int.TryParse(last["items:".Length..], NumberStyles.None,
                CultureInfo.InvariantCulture, out int count) || count < 0 || count > max) return null;
        // On success the last field is removed: ["a","items:3"] with max 5 returns 3 and leaves
        // ["a"].
        Array.Resize(ref fields, fields.Length - 1);
        return count;
    }
}
