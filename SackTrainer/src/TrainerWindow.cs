/*
 * Builds the WinForms window that lists games from GameCatalog, either the installed ones or the
 * results of a store search, and on the right shows the command buttons of the trainer registered
 * for the selected Steam game. Selecting a game looks up its app id in Trainers, and the chosen
 * entry is kept in the trainer field, which every command path reads first. Each button, and the
 * item picker when ItemOrders.Catalog has the trainer's profile, sends a command string through
 * that trainer's Run delegate. RunAsync disables the buttons while the run is awaited, turns the
 * returned State into Spanish text with Describe, and refills the item list afterwards.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SackTrainer;

/// <summary>
/// The main window: the installed games and a store search on the left, and for a game with a
/// trainer here its commands, an item picker where the trainer takes item orders, and the answer.
/// </summary>
internal sealed class TrainerWindow : Form {
  /// <summary>
  /// Run receives the command string and, for item orders only, the order parsed from it; command
  /// buttons pass null for the order.
  /// </summary>
  internal sealed record Trainer(string Profile, string[] Commands, Func<string, ItemOrders.Order?, Task<WorldBoxTrainer.State>> Run);

  /// <summary>
  /// A single instance is shared by every run of the "3241660" entry, because its lambda below
  /// closes over this field rather than creating a trainer for each command.
  /// </summary>
  static readonly RepoTrainer Repo = new();
  /// <summary>
  /// Keyed by Steam app id. Each list holds "open", "inspect" and the commands its Action maps.
  /// </summary>
  internal static readonly Dictionary<string, Trainer> Trainers = new(StringComparer.Ordinal) {
    ["3241660"] = new("repo", ["open", "inspect", "heal", "stamina", "shield", "recover", "protected-recovery", "god-on", "god-off", "assist-on", "assist-off"],
      (command, _) => Repo.ExecuteAsync(command)),
    ["1091500"] = new("cyberpunk", ["open", "inspect", "money", "money-large", "ammo", "crafting", "quickhacks", "attributes", "perks", "resupply", "development", "god-on", "god-off"],
      CyberpunkTrainer.ExecuteAsync),
    ["322330"] = new("dst", ["open", "inspect", "heal", "needs", "hunger", "sanity", "dry", "temperature", "run-fast", "run-sprint", "run-normal", "repair", "god-on", "god-off"],
      DstTrainer.ExecuteAsync),
    ["289070"] = new("civ", ["open", "inspect", "gold", "faith", "culture", "envoys", "research", "civic", "production", "heal", "movement"],
      (command, _) => CivTrainer.ExecuteAsync(command)),
  };

  /// <summary>
  /// These are the button captions; Choose falls back to the command's own name for any command
  /// that is missing here.
  /// </summary>
  static readonly Dictionary<string, string> Labels = new(StringComparer.Ordinal) {
    ["open"] = "Abrir juego", ["inspect"] = "Consultar", ["heal"] = "Curar", ["stamina"] = "Resistencia",
    ["shield"] = "Escudo", ["recover"] = "Recuperar", ["protected-recovery"] = "Recuperar protegido",
    ["god-on"] = "Modo dios sí", ["god-off"] = "Modo dios no", ["assist-on"] = "Asistencia sí", ["assist-off"] = "Asistencia no",
    ["money"] = "Dinero", ["money-large"] = "Mucho dinero", ["ammo"] = "Munición", ["crafting"] = "Componentes",
    ["quickhacks"] = "Hackeo rápido", ["attributes"] = "Punto de atributo", ["perks"] = "Punto de ventaja",
    ["resupply"] = "Reabastecer", ["development"] = "Subir nivel", ["needs"] = "Necesidades", ["hunger"] = "Hambre",
    ["sanity"] = "Cordura", ["dry"] = "Secar", ["temperature"] = "Temperatura", ["run-fast"] = "Correr rápido",
    ["run-sprint"] = "Correr muy rápido", ["run-normal"] = "Velocidad normal", ["repair"] = "Reparar",
    ["gold"] = "Oro", ["faith"] = "Fe", ["culture"] = "Cultura", ["envoys"] = "Enviados",
    ["research"] = "Terminar investigación", ["civic"] = "Terminar principio", ["production"] = "Terminar producción",
    ["movement"] = "Restaurar movimiento",
  };

  /// <summary>
  /// One sentence for each Status that the trainers return.
  /// </summary>
  static readonly Dictionary<string, string> Sentences = new(StringComparer.Ordinal) {
    ["missing"] = "El juego no está instalado en Steam.",
    ["incompatible"] = "Esta versión del juego no es compatible con el entrenador.",
    ["liveClosed"] = "El juego está cerrado. Ábrelo desde SackTrainer.",
    ["starting"] = "Abriendo el juego.",
    ["liveWaiting"] = "El complemento todavía no responde. Espera a que cargue el juego.",
    ["liveWorld"] = "Entra en una partida para usar el entrenador.",
    ["soloOnly"] = "El entrenador solo funciona en partidas de un jugador.",
    ["error"] = "No se pudo completar la orden.",
    ["live"] = "El entrenador está conectado.",
    ["liveApplied"] = "Cambio aplicado.",
    ["cetApplied"] = "Cambio aplicado.",
    ["itemAdded"] = "Objeto añadido al inventario.",
    ["inventoryFull"] = "El inventario está lleno.",
    ["cetClosed"] = "El juego está cerrado. Ábrelo desde SackTrainer para instalar el mod.",
    ["cetRestart"] = "Cierra el juego y ábrelo desde SackTrainer para cargar el mod.",
    ["cetWaiting"] = "Cyber Engine Tweaks todavía no responde. Espera a que cargue la partida.",
    ["cetUnsupported"] = "Esta versión del juego no es compatible con Cyber Engine Tweaks.",
    ["dstClosed"] = "El juego está cerrado. Ábrelo desde SackTrainer para activar el mod.",
    ["dstWaiting"] = "El mod todavía no responde. Entra en un mundo con el mod activo.",
    ["noEquipment"] = "No llevas nada equipado que reparar.",
    ["civTuner"] = "El puerto del sintonizador no está activo. Cierra el juego y ábrelo desde SackTrainer.",
    ["civResearch"] = "No hay ninguna tecnología en investigación.",
    ["civCivic"] = "No hay ningún principio en desarrollo.",
    ["civProduction"] = "La capital no está produciendo nada.",
  };

  readonly TextBox search = new() { Dock = DockStyle.Fill };
  readonly Button find = new() { Text = "Buscar", Dock = DockStyle.Right };
  readonly ListBox games = new() { Dock = DockStyle.Fill };
  readonly Label title = new() { Dock = DockStyle.Top, Height = 32, Font = new Font(FontFamily.GenericSansSerif, 12f) };
  readonly FlowLayoutPanel commands = new() { Dock = DockStyle.Top, Height = 130 };
  readonly FlowLayoutPanel picker = new() { Dock = DockStyle.Top, Height = 36 };
  readonly ComboBox items = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, DisplayMember = "Name" };
  /// <summary>
  /// Maximum follows the Max of the chosen item. Lowering it below the current Value clamps the
  /// Value, so going from an item with Max 50 at 30 to one with Max 10 leaves 10.
  /// </summary>
  readonly NumericUpDown count = new() { Minimum = 1, Maximum = 1, Width = 60 };
  readonly Button give = new() { Text = "Dar objeto", AutoSize = true };
  readonly Label answer = new() { Dock = DockStyle.Fill };
  /// <summary>
  /// The entries now in the games list. ShowGames replaces the whole array, and it is empty after a
  /// failed read.
  /// </summary>
  Entry[] shown = [];
  /// <summary>
  /// The trainer of the selected game. It is null when nothing is selected or the game has no
  /// trainer, and RunAsync, OrderAsync and ShowItems all return early on null.
  /// </summary>
  Trainer? trainer;

  internal TrainerWindow() {
    Text = "SackTrainer";
    Size = new Size(900, 560);
    var top = new Panel { Dock = DockStyle.Top, Height = 26 };
    top.Controls.Add(search);
    top.Controls.Add(find);
    var left = new Panel { Dock = DockStyle.Left, Width = 320, Padding = new Padding(6) };
    left.Controls.Add(games);
    left.Controls.Add(top);
    picker.Controls.AddRange([items, count, give]);
    var right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(6) };
    // The Fill control goes in first because WinForms docks the last-added control first. As a
    // result, title sits at the top, then commands, then picker, and answer takes the remaining
    // space; the left panel and the top bar follow the same rule.
    right.Controls.Add(answer);
    right.Controls.Add(picker);
    right.Controls.Add(commands);
    right.Controls.Add(title);
    Controls.Add(right);
    Controls.Add(left);
    // Pressing Enter anywhere in the form presses find, so typing in search and pressing Enter
    // starts SearchAsync.
    AcceptButton = find;
    find.Click += async (_, _) => await SearchAsync();
    games.SelectedIndexChanged += (_, _) => Choose();
    // A selection that is not a Choice, or no selection, sets the cap back to 1.
    items.SelectedIndexChanged += (_, _) => count.Maximum = items.SelectedItem is ItemOrders.Choice choice ? choice.Max : 1;
    give.Click += async (_, _) => await OrderAsync();
    // The picker stays hidden until Choose finds a trainer whose profile has an item catalog.
    picker.Visible = false;
    // The list is read inside ShowGames, so an exception while reading installed games shows in
    // answer instead of escaping the constructor.
    ShowGames(() => GameCatalog.Installed());
  }

  /// <summary>
  /// The ListBox shows ToString, so any store other than "epic" is labelled Steam.
  /// </summary>
  sealed record Entry(GameCatalog.Entry Game) {
    public override string ToString() => Game.Name + (Game.Store == "epic" ? " (Epic)" : " (Steam)");
  }

  /// <summary>
  /// This takes a function rather than an array so that producing the list happens inside the try
  /// block. On failure the list is emptied and the message is shown in answer.
  /// </summary>
  void ShowGames(Func<GameCatalog.Entry[]> list) {
    try {
      shown = [.. list().Select(game => new Entry(game))];
      answer.Text = shown.Length == 0 ? "No se encontraron juegos." : "";
    } catch (Exception e) {
      shown = [];
      answer.Text = "No se pudo leer la lista de juegos: " + e.Message;
    }
    // This runs after either branch, so a failed read leaves an empty list rather than the
    // previous games.
    games.Items.Clear();
    games.Items.AddRange(shown);
  }

  /// <summary>
  /// An empty search lists the installed games again.
  /// </summary>
  async Task SearchAsync() {
    // Trimming makes a search made only of spaces count as empty, which lists the installed games
    // again.
    var text = search.Text.Trim();
    // Disabling find stops a second search from starting while this one is awaited, and finally
    // re-enables it even if the search throws.
    find.Enabled = false;
    try {
      // Exceptions from Installed or from the store search land in the catch below. ShowGames then
      // gets a finished array, so its own catch only covers building the entries.
      var found = text.Length == 0 ? GameCatalog.Installed() : await GameCatalog.SearchAsync(text);
      ShowGames(() => found);
    } catch (Exception e) {
      answer.Text = "La búsqueda falló: " + e.Message;
    } finally {
      find.Enabled = true;
    }
  }

  void Choose() {
    // The old buttons are removed on every selection change, including a change to no selection.
    commands.Controls.Clear();
    var game = (games.SelectedItem as Entry)?.Game;
    title.Text = game?.Name ?? "";
    // Only Steam entries are looked up; for example, a Steam entry with AppId "322330" gets the
    // "dst" trainer.
    trainer = game is { Store: "steam" } && Trainers.TryGetValue(game.AppId, out var found) ? found : null;
    picker.Visible = trainer is not null && ItemOrders.Catalog.ContainsKey(trainer.Profile);
    // With nothing selected, the method returns before touching answer, so the last message stays
    // on screen.
    if (game is null) return;
    answer.Text = trainer is null ? "Este juego no tiene entrenador en SackTrainer." : "";
    if (trainer is null) return;
    foreach (var command in trainer.Commands) {
      var button = new Button { Text = Labels.GetValueOrDefault(command, command), AutoSize = true };
      // Each lambda captures its own command, because a foreach variable is fresh on every pass.
      button.Click += async (_, _) => await RunAsync(command, null);
      commands.Controls.Add(button);
    }
    ShowItems();
  }

  /// <summary>
  /// Refills the picker from the current profile's catalog while keeping the previous choice by Id
  /// where it still exists.
  /// </summary>
  void ShowItems() {
    if (!picker.Visible || trainer is null) return;
    // The Id is read before Clear, because clearing the list drops the selection.
    var selected = (items.SelectedItem as ItemOrders.Choice)?.Id;
    items.Items.Clear();
    items.Items.AddRange(ItemOrders.Catalog[trainer.Profile]);
    // If the previous Id is missing, FindIndex gives -1 and Math.Max turns that into 0, so the
    // first item is chosen.
    items.SelectedIndex = Math.Max(0, Array.FindIndex(ItemOrders.Catalog[trainer.Profile], choice => choice.Id == selected));
  }

  async Task OrderAsync() {
    if (trainer is null || items.SelectedItem is not ItemOrders.Choice choice) return;
    // Invariant formatting keeps the count free of culture-specific digits; choosing an item with
    // 3 copies builds "item:<id>:3".
    var command = FormattableString.Invariant($"item:{choice.Id}:{count.Value}");
    // The string is parsed back against the profile. A null result means the order was rejected,
    // and nothing is sent to the trainer.
    var order = ItemOrders.Read(trainer.Profile, command);
    if (order is null) {
      answer.Text = "El pedido de objeto no es válido.";
      return;
    }
    await RunAsync(command, order);
  }

  async Task RunAsync(string command, ItemOrders.Order? order) {
    if (trainer is null) return;
    // Every command button and give stay disabled until finally runs, whether the run succeeds or
    // throws.
    Busy(true);
    answer.Text = "Trabajando…";
    try {
      // A thrown exception shows its message in answer instead of a State description.
      answer.Text = Describe(await trainer.Run(command, order));
    } catch (Exception e) {
      answer.Text = "Error: " + e.Message;
    } finally {
      Busy(false);
      // "open" and a live query may refresh the trainer's item catalog.
      ShowItems();
    }
  }

  void Busy(bool busy) {
    foreach (Control control in commands.Controls) control.Enabled = !busy;
    give.Enabled = !busy;
  }

  /// <summary>
  /// Starts with the sentence for Status, or the raw Status when Sentences has no entry for it.
  /// Each field that is present then goes on its own line in a fixed order, and Build is never
  /// shown. For example, State("liveApplied", God: true) gives "Cambio aplicado." followed by "Modo
  /// dios activado.".
  /// </summary>
  internal static string Describe(WorldBoxTrainer.State state) {
    var parts = new List<string> { Sentences.GetValueOrDefault(state.Status, state.Status) };
    if (state.Value is not null) parts.Add(state.Value);
    if (state.Message is not null) parts.Add(state.Message);
    if (state.God is bool god) parts.Add(god ? "Modo dios activado." : "Modo dios desactivado.");
    if (state.Item is int item) parts.Add("Objetos añadidos: " + item + ".");
    if (state.Assist is bool assist) parts.Add(assist ? "Asistencia activada." : "Asistencia desactivada.");
    return string.Join(Environment.NewLine, parts);
  }

  /// <summary>
  /// Velopack calls this before uninstalling: the shortcut a user pinned to the taskbar goes too.
  /// </summary>
  internal static void RemoveTaskbarIcon() {
    // This is the folder under the roaming AppData where pinned taskbar shortcuts are stored.
    var shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
      "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar", "SackTrainer.lnk");
    try {
      // IO and access errors on delete are ignored, while any other exception still propagates.
      if (File.Exists(shortcut)) File.Delete(shortcut);
    } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
    }
  }
}
