/*
 * Tests ClientInstallation.InstallPackage and InstallerWindow against each test's own folder, with
 * a sibling logs folder. The payload is passed as a function that returns a fresh zip stream,
 * either the embedded payload or an archive built in the test. Successful runs must leave the
 * program files and progress records. Refused runs must leave no setup-* staging folder behind.
 * The window test drives a failed run, then a retry, then the final click.
 */
using IO = System.IO;
using Compression = System.IO.Compression;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public sealed class InstallerTests : IDisposable {
  /// <summary>
  /// Desktop.Temporary gives each test instance a unique parent folder, so roots and logs never
  /// collide between tests.
  /// </summary>
  readonly string root = IO.Path.Combine(Desktop.Temporary(), "CyvoNixCentral");
  readonly List<Form> windows = new List<Form>();
  string Logs => IO.Path.Combine(root, "..", "logs");

  /// <summary>
  /// Each call opens a new stream over the embedded resource, so every install reads the archive
  /// from its start.
  /// </summary>
  static IO.Stream Payload() => typeof(ClientInstallation).Assembly.GetManifestResourceStream("CyvoNix.Payload.zip");

  // A payload of the test's own from name and text pairs; a null text makes a symbolic link.
  static Func<IO.Stream> Package(params string[] entries) => () => {
    // Entries come in pairs of name and text: ("install.ps1", "exit 0", "../fora.txt", "x") makes
    // two entries.
    var stream = new IO.MemoryStream();
    // leaveOpen is true so disposing the archive writes the zip directory without closing the
    // memory stream returned below.
    using (var archive = new Compression.ZipArchive(stream, Compression.ZipArchiveMode.Create, true)) {
      for (var i = 0; i < entries.Length; i += 2) {
        var entry = archive.CreateEntry(entries[i]);
        // These attributes mark the entry as a symbolic link, and the text "destino" is written as
        // its target.
        if (entries[i + 1] == null) entry.ExternalAttributes = unchecked((int)0xA1FF0000);
        using (var writer = new IO.StreamWriter(entry.Open())) writer.Write(entries[i + 1] ?? "destino");
      }
    }
    // Rewinds the stream so the installer reads the archive from its first byte.
    stream.Position = 0;
    return stream;
  };

  /// <summary>
  /// The script prints one marked error line and exits with 1; the tests expect the text after the
  /// bar as the reported message.
  /// </summary>
  const string Failing = "Write-Output 'CYVONIX_ERROR|Falha de teste'; exit 1";

  /// <summary>
  /// Windows are hidden rather than disposed at the end of each test.
  /// </summary>
  public void Dispose() => windows.ForEach(window => window.Hide());

  [Fact]
  public void InstallPackageInstallsTheEmbeddedPayload() {
    var percents = new List<int>();
    var result = ClientInstallation.InstallPackage(root, Logs, Payload, value => percents.Add(value.Percent));
    Assert.True(result.Success, result.Message);
    Assert.True(IO.File.Exists(IO.Path.Combine(root, "Uninstall.exe")));
    Assert.True(IO.Directory.Exists(IO.Path.Combine(root, "Data")));
    Assert.Empty(IO.Directory.GetDirectories(root, "setup-*"));
    // 85 must reach the callback and must also appear in the log as a CYVONIX_PROGRESS line.
    Assert.Contains(85, percents);
    Assert.Contains("CYVONIX_PROGRESS|85|", IO.File.ReadAllText(result.LogPath));
  }

  [Theory]
  [InlineData("../fora.txt", "O pacote de instalação contém um caminho inválido.")]
  [InlineData("atalho", "O pacote de instalação contém um vínculo inválido.")]
  [InlineData("", "O pacote de instalação está incompleto. Baixe novamente o instalador.")]
  [InlineData("error", "Falha de teste")]
  public void InstallPackageRefusesABadPayload(string entry, string message) {
    // The four cases are a path that climbs out of the root, a symbolic link entry, an archive
    // without install.ps1, and a script that fails.
    var payload = entry == "../fora.txt" ? Package("install.ps1", "exit 0", entry, "x")
      : entry == "atalho" ? Package("install.ps1", "exit 0", entry, null)
      : entry == "" ? Package("Uninstall.exe", "x")
      : Package("install.ps1", Failing);
    var result = ClientInstallation.InstallPackage(root, Logs, payload, value => { });
    Assert.False(result.Success);
    Assert.Equal(message, result.Message);
    // Every refusal must clean up its staging folder and must not write fora.txt into the root.
    Assert.Empty(IO.Directory.GetDirectories(root, "setup-*"));
    Assert.False(IO.File.Exists(IO.Path.Combine(root, "fora.txt")));
  }

  [Fact]
  public void WindowInstallsAfterAFailedRunAndKeepsTheShortcutHint() {
    var runs = 0;
    // The first click installs the failing package and the retry installs the real payload. The
    // second delegate throws, and the window is expected to stay open and show the shortcut hint
    // instead.
    var window = new InstallerWindow(report => ClientInstallation.InstallPackage(root, Logs, ++runs == 1 ? Package("install.ps1", Failing) : Payload, report),
      () => { throw new InvalidOperationException("explorer.exe"); });
    windows.Add(window);
    window.Show();
    var heading = Desktop.Find<Label>(window, "InstallHeading");
    var primary = Desktop.Find<Button>(window, "InstallPrimary");
    Assert.Contains("CyvoNixCentral", Desktop.Find<Label>(window, "InstallFolder").Text);
    primary.PerformClick();
    // Pump runs the message loop so the background install can report back to the window.
    Desktop.Pump(() => heading.Text == "Não foi possível concluir");
    Assert.Equal("Falha de teste", Desktop.Find<Label>(window, "InstallDescription").Text);
    Assert.True(Desktop.Find<LinkLabel>(window, "InstallDetails").Visible);
    Assert.Equal("Tentar novamente", primary.Text);
    primary.PerformClick();
    Desktop.Pump(() => heading.Text == "Instalação concluída");
    Assert.Equal(100, Desktop.Find<ProgressBar>(window, "InstallProgress").Value);
    Assert.True(IO.File.Exists(IO.Path.Combine(root, "Uninstall.exe")));
    // This click reaches the throwing delegate; the asserts below expect the window to stay
    // visible with the status hint.
    primary.PerformClick();
    Assert.True(window.Visible);
    Assert.Equal("Abra o CyvoNix pelo atalho da área de trabalho.", Desktop.Find<Label>(window, "InstallStatus").Text);
  }
}
