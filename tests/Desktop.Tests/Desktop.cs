using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Plays System32 for both programs under Mono: PowerShell is the real pwsh, reached through the
// relative name the programs use (FACTS.md), from the working folder of this process.
static class Desktop {
  internal static readonly string Folder = Prepare();

  static string Prepare() {
    string folder = Path.Combine(Path.GetTempPath(), "cyvonix-system32-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(Path.Combine(folder, "WindowsPowerShell", "v1.0"));
    foreach (string name in new[] { "WindowsPowerShell/v1.0/powershell.exe", "WindowsPowerShell\\v1.0\\powershell.exe" }) {
      Process.Start("ln", "-s /opt/pwsh/pwsh '" + Path.Combine(folder, name) + "'").WaitForExit();
    }
    Directory.SetCurrentDirectory(folder);
    return folder;
  }

  internal static string Temporary() {
    string folder = Path.Combine(Folder, Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(folder);
    return folder;
  }

  internal static T Find<T>(Form form, string name) where T : Control {
    return (T) form.Controls.Find(name, true)[0];
  }

  // Runs the window's message loop until the condition holds.
  internal static void Pump(Func<bool> done) {
    Stopwatch clock = Stopwatch.StartNew();
    while (!done()) {
      Assert.True(clock.Elapsed.TotalSeconds < 90, "the window did not finish in time");
      Application.DoEvents();
      Thread.Sleep(20);
    }
  }
}
