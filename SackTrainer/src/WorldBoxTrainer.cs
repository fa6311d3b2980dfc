using System.ComponentModel;
using System.Diagnostics;

namespace SackTrainer;

internal static class WorldBoxTrainer {
  /// <summary>
  /// What a trainer answers: Status names the outcome, the rest are filled only where it has them.
  /// </summary>
  internal sealed record State(string Status, string? Build = null, string? Value = null, bool? God = null, int? Item = null, bool? Assist = null, string? Message = null);

  /// <summary>
  /// The running process whose main module is that file, or null. Every other process it looks at
  /// is disposed; the caller disposes the one it returns.
  /// </summary>
  internal static Process? FindProcess(string executable) {
    Process? found = null;
    foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable))) {
      try {
        if (found is null && string.Equals(process.MainModule?.FileName, executable, StringComparison.OrdinalIgnoreCase)) {
          found = process;
          continue;
        }
      } catch (Exception e) when (e is Win32Exception or InvalidOperationException or NotSupportedException) {
        // A process this user may not read, or one that has just exited, is skipped.
      }
      process.Dispose();
    }
    return found;
  }
}
