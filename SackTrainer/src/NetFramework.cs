#if NETFRAMEWORK
using System.Diagnostics;
using System.Windows.Forms;

namespace SackTrainer;

// The net48 build (the one that runs under Mono) lacks these newer statics; Polyfill covers the
// rest. Each one does what its .NET counterpart does for the callers here.
internal static class NetFramework {
  extension(Environment) {
    internal static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
  }

  extension(Path) {
    /// <summary>
    /// Rooted with no current-drive or current-folder part: "/x" where '/' is the separator, else
    /// "C:\x" or "\\server\x".
    /// </summary>
    internal static bool IsPathFullyQualified(string path) {
      if (Path.DirectorySeparatorChar == '/') return path.StartsWith("/", StringComparison.Ordinal);
      static bool Separator(char c) => c is '\\' or '/';
      return path.Length >= 2 && Separator(path[0]) && Separator(path[1])
        || path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && Separator(path[2]);
    }
  }

  extension(string) {
    internal static string Create(IFormatProvider provider, FormattableString text) => text.ToString(provider);
  }

  extension(Application) {
    // WinForms on .NET Framework has no colour modes; the window keeps the classic colours.
    internal static void SetColorMode(SystemColorMode mode) { }
  }
}

internal enum SystemColorMode { Classic, System, Dark }

internal static class ApplicationConfiguration {
  internal static void Initialize() {
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
  }
}
#endif
