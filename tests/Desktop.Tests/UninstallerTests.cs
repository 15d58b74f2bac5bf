/*
 * Tests UninstallerWindow and ClientUninstallation against a fake installed tree. The tree holds
 * Data with a database file, a receptor folder and Uninstall.exe. The embedded uninstall.ps1 is
 * copied into an uninstall-<guid> stage folder inside the root and run through RunScript, with the
 * keep-data flag chosen in the window. Progress values are collected, and each confirmation
 * request is counted and answered with a fixed value. The tests cover keeping and deleting data, a
 * refused confirmation, a script failure and a call made outside a stage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

public sealed class UninstallerTests : IDisposable {
  readonly string root = Path.Combine(Desktop.Temporary(), "CyvoNixCentral");
  readonly string logs;
  readonly string script;
  readonly List<int> percents = new List<int>();
  int confirmations;
  // Hidden, not disposed: under Mono the brand mark's Disposed handler finds its image already
  // cleared.
  readonly List<Form> windows = new List<Form>();

  public UninstallerTests() {
    // Logs go to a sibling of the root, so the script's removals do not touch them.
    logs = Path.Combine(root, "..", "logs");
    Directory.CreateDirectory(Path.Combine(root, "Data"));
    Directory.CreateDirectory(Path.Combine(root, "receptor"));
    File.WriteAllText(Path.Combine(root, "Data", "eventos.db"), "dados");
    File.WriteAllText(Path.Combine(root, "receptor", "receptor.exe"), "");
    File.WriteAllText(Path.Combine(root, "Uninstall.exe"), "");
    // The script runs from its own stage folder inside the root; the keep-data test expects that
    // copy to survive the run.
    string stage = Path.Combine(root, "uninstall-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(stage);
    script = Path.Combine(stage, "uninstall.ps1");
    using (Stream source = typeof(ClientUninstallation).Assembly.GetManifestResourceStream("EveSic.Uninstall.ps1"))
    using (FileStream destination = File.Create(script)) {
      source.CopyTo(destination);
    }
  }

  UninstallerWindow Window(bool confirm) {
    // The first delegate runs the staged script with the window's keep choice and sends each
    // progress value both to percents and to the window.
    UninstallerWindow window = new UninstallerWindow(delegate(bool keep, Action<int, string> report) {
      return ClientUninstallation.RunScript(script, keep, logs, delegate(int percent, string message) {
        // Additions go under a lock because the script's report callback is not tied to the test
        // thread.
        lock (percents) {
          percents.Add(percent);
        }
        report(percent, message);
      });
    }, delegate {
      confirmations++;
      return confirm;
    });
    window.Show();
    windows.Add(window);
    return window;
  }

  static string Finish(UninstallerWindow window) {
    Desktop.Find<Button>(window, "UninstallPrimary").PerformClick();
    Label heading = Desktop.Find<Label>(window, "UninstallHeading");
    // Waits for either final heading, so one helper serves both successful and failing runs.
    Desktop.Pump(delegate { return heading.Text == "Desinstalação concluída" || heading.Text == "Não foi possível concluir"; });
    return heading.Text;
  }

  public void Dispose() {
    foreach (Form window in windows) {
      window.Hide();
    }
  }

  [Fact]
  public void KeepDataRunRemovesTheProgramAndKeepsData() {
    UninstallerWindow window = Window(false);
    Assert.Equal("Desinstalação concluída", Finish(window));
    Assert.Equal(0, window.ExitCode);
    Assert.Equal(100, Desktop.Find<ProgressBar>(window, "UninstallProgress").Value);
    Assert.False(File.Exists(Path.Combine(root, "Uninstall.exe")));
    Assert.False(Directory.Exists(Path.Combine(root, "receptor")));
    Assert.True(File.Exists(Path.Combine(root, "Data", "eventos.db")));
    Assert.True(File.Exists(script));
    // Keeping data must not ask for confirmation at all.
    Assert.Equal(0, confirmations);
    Assert.Contains(40, percents);
    // The first file in logs must record progress 40 as an EVESIC_PROGRESS line.
    Assert.Contains("EVESIC_PROGRESS|40|", File.ReadAllText(Directory.GetFiles(logs)[0]));
  }

  [Fact]
  public void DeleteDataRunsOnlyOnceConfirmed() {
    UninstallerWindow refused = Window(false);
    Desktop.Find<CheckBox>(refused, "KeepData").Checked = false;
    Desktop.Find<Button>(refused, "UninstallPrimary").PerformClick();
    // A single DoEvents lets the click and the confirmation run; a refusal must leave the heading
    // at its opening question.
    Application.DoEvents();
    Assert.Equal("Desinstalar o EveSic?", Desktop.Find<Label>(refused, "UninstallHeading").Text);
    Assert.Equal(1, confirmations);
    Assert.True(File.Exists(Path.Combine(root, "Uninstall.exe")));
    // No logs folder means the script never started after the refusal.
    Assert.False(Directory.Exists(logs));
    UninstallerWindow accepted = Window(true);
    Desktop.Find<CheckBox>(accepted, "KeepData").Checked = false;
    Assert.Equal("Desinstalação concluída", Finish(accepted));
    Assert.Equal(2, confirmations);
    Assert.False(Directory.Exists(Path.Combine(root, "Data")));
    Assert.False(File.Exists(Path.Combine(root, "Uninstall.exe")));
  }

  [Fact]
  public void ScriptErrorShowsItsMessageAndTheDetails() {
    // A mount point can't be removed, so the real script fails on it.
    string busy = Path.Combine(root, "busy");
    Directory.CreateDirectory(busy);
    // Mounts a tmpfs on the busy folder, so removing it fails with the system's "Device or
    // resource busy" text.
    Process.Start("mount", "-t tmpfs none '" + busy + "'").WaitForExit();
    try {
      UninstallerWindow window = Window(false);
      Assert.Equal("Não foi possível concluir", Finish(window));
      Assert.Equal(1, window.ExitCode);
      Assert.StartsWith("Device or resource busy", Desktop.Find<Label>(window, "UninstallDescription").Text);
      Assert.True(Desktop.Find<LinkLabel>(window, "UninstallDetails").Visible);
    } finally {
      // Unmounts even when an assertion fails, so the folder can be deleted later.
      Process.Start("umount", "'" + busy + "'").WaitForExit();
    }
  }

  [Fact]
  public void UninstallOutsideAStageRefusesAndTouchesNothing() {
    string folder = Path.GetDirectoryName(typeof(ClientUninstallation).Assembly.Location);
    bool reported = false;
    // Called directly from the test assembly's folder, which is not a stage; the call must fail
    // with guidance, report no progress and write no script next to the assembly.
    UninstallResult result = ClientUninstallation.Uninstall(true, delegate { reported = true; });
    Assert.False(result.Success);
    Assert.Equal("Abra o desinstalador pelo menu Iniciar ou pelos Aplicativos do Windows.", result.Message);
    Assert.False(reported);
    Assert.False(File.Exists(Path.Combine(folder, "uninstall.ps1")));
  }
}
