/*
 * Runs Velopack's startup hooks without auto-applying updates, removing the taskbar icon before
 * uninstall, then runs the main window in dark mode.
 */
using System.Windows.Forms;
using Velopack;

namespace SackTrainer;

internal static class Program {
  [STAThread]
  private static void Main() {
    VelopackApp.Build()
      .SetAutoApplyOnStartup(false)
      .OnBeforeUninstallFastCallback(_ => TrainerWindow.RemoveTaskbarIcon())
      .Run();
    ApplicationConfiguration.Initialize();
    Application.SetColorMode(SystemColorMode.Dark);
    Application.Run(new TrainerWindow());
  }
}
