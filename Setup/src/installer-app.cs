/*
 * Installs the desktop program by unpacking a zip payload embedded in the executable into a
 * temporary folder under the program root, then running the bundled install.ps1 with Windows
 * PowerShell. ClientInstallation does the work and writes a timestamped log, and the PowerShell
 * script's output lines drive progress and error reporting. InstallerWindow runs that work on a
 * BackgroundWorker and marshals progress and the final InstallationResult back to the UI thread.
 * The window stays open while the install runs, and Main returns its ExitCode, 0 after a
 * successful install and 1 after a failed one.
 */
using IO = System.IO;
using Compression = System.IO.Compression;
using Drawing = System.Drawing;
using System.Runtime.InteropServices;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

internal sealed class InstallationProgress {
  internal readonly int Percent;
  internal readonly string Message;

  internal InstallationProgress(int percent, string message) {
    Percent = percent;
    Message = message;
  }
}

internal sealed class InstallationResult {
  internal bool Success;
  internal string Message;
  internal string LogPath;
}

internal static class ClientInstallation {
  /// <summary>
  /// Returns the legacy path only when the current path has neither a Data folder nor Uninstall.exe
  /// while the legacy path has one of them; otherwise the current path is used.
  /// </summary>
  internal static string ResolveRoot(string programFiles) {
    var current = IO.Path.Combine(programFiles, "CyvoNixCentral");
    var legacy = IO.Path.Combine(programFiles, "CyvoNixCentral");
    if (!IO.Directory.Exists(IO.Path.Combine(current, "Data")) &&
        !IO.File.Exists(IO.Path.Combine(current, "Uninstall.exe")) &&
        (IO.Directory.Exists(IO.Path.Combine(legacy, "Data")) ||
         IO.File.Exists(IO.Path.Combine(legacy, "Uninstall.exe")))) {
      return legacy;
    }
    return current;
  }

  internal static InstallationResult Install(Action<InstallationProgress> report) {
    var root = ResolveRoot(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
    var logs = IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyvoNixCentral", "Installer");
    return InstallPackage(root, logs,
      () => Assembly.GetExecutingAssembly().GetManifestResourceStream("CyvoNix.Payload.zip"), report);
  }

  /// <summary>
  /// Every failure is caught and returned as a result with Success false and Message set, so
  /// callers never see an exception. Archive extraction reports progress from 2 to 25 percent, and
  /// the script's own reports are clamped to 25 to 98.
  /// </summary>
  internal static InstallationResult InstallPackage(string root, string logs, Func<IO.Stream> payload, Action<InstallationProgress> report) {
    string temp = null;
    var result = new InstallationResult();
    try {
      IO.Directory.CreateDirectory(logs);
      // The timestamp plus a random GUID keeps two runs in the same second from sharing a log
      // file, for example install-20240101-120000-<guid>.log.
      result.LogPath = IO.Path.Combine(logs, "install-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".log");
      using (var log = new StreamWriter(result.LogPath, false, new UTF8Encoding(false))) {
        log.AutoFlush = true;
        try {
          log.WriteLine("CyvoNix · Central de Monitoramento - " + DateTime.Now.ToString("O"));
          root = IO.Path.GetFullPath(root);
          IO.Directory.CreateDirectory(root);
          // A root that resolves to a reparse point (junction or symbolic link) is refused before
          // anything is written under it.
          if ((IO.File.GetAttributes(root) & IO.FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("A pasta do CyvoNix precisa estar em um disco local.");
          temp = IO.Path.Combine(root, "setup-" + Guid.NewGuid().ToString("N"));
          IO.Directory.CreateDirectory(temp);
          report(new InstallationProgress(2, "Preparando os arquivos do CyvoNix…"));

          using (var stream = payload()) {
            if (stream == null) throw new InvalidOperationException("Os arquivos da instalação não foram encontrados. Baixe novamente o instalador.");
            using (var archive = new Compression.ZipArchive(stream, Compression.ZipArchiveMode.Read)) {
              long total = 0, copied = 0; int lastPercent = 2;
              // Summed in a checked block, so overflowing entry sizes raise OverflowException,
              // which the catch below turns into the failure message.
              foreach (var entry in archive.Entries) total = checked(total + entry.Length);
              var prefix = temp + IO.Path.DirectorySeparatorChar;
              foreach (var entry in archive.Entries) {
                // Resolving the combined path and requiring the temp prefix rejects entries such
                // as "../x" that would land outside the extraction folder.
                var destination = IO.Path.GetFullPath(IO.Path.Combine(temp, entry.FullName));
                if (!destination.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
                  throw new InvalidOperationException("O pacote de instalação contém um caminho inválido.");
                }
                // The upper 16 bits of ExternalAttributes hold the Unix file mode, and type 0xA000
                // marks a symbolic link entry.
                if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) {
                  throw new InvalidOperationException("O pacote de instalação contém um vínculo inválido.");
                }
                // An entry with an empty Name is a directory entry whose FullName ends in a slash,
                // so only the folder is created.
                if (string.IsNullOrEmpty(entry.Name)) {
                  IO.Directory.CreateDirectory(destination);
                  continue;
                }
                IO.Directory.CreateDirectory(IO.Path.GetDirectoryName(destination));
                using (var source = entry.Open())
                using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write))
                  source.CopyTo(output);
                copied += entry.Length;
                // Maps bytes copied onto 2–25 percent; with total 1000 and copied 500 this gives 2
                // + 11 = 13. Math.Max guards against a zero total when every entry is empty.
                int percent = 2 + (int)(23.0 * copied / Math.Max(total, 1));
                if (percent != lastPercent) {
                  lastPercent = percent;
                  report(new InstallationProgress(lastPercent, "Preparando os arquivos do CyvoNix…"));
                }
              }
            }
          }

          var installer = IO.Path.Combine(temp, "install.ps1");
          if (!IO.File.Exists(installer)) throw new InvalidOperationException("O pacote de instalação está incompleto. Baixe novamente o instalador.");
          var powershell = IO.Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe");
          string reportedError = null;
          var startInfo = new ProcessStartInfo(powershell,
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + installer + "\" -Graphical") {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = temp,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
          };
          using (var process = new Process { StartInfo = startInfo }) {
            // Both output streams are read on background threads, so the lock serializes log
            // writes, progress reports and updates to reportedError.
            DataReceivedEventHandler readOutput = (sender, args) => {
              if (args.Data == null) return;
              lock (log) {
                log.WriteLine(args.Data);
                // The split limit of 3 keeps any '|' inside the message text;
                // "CYVONIX_PROGRESS|150|msg" is reported as 98 and a value of 10 as 25.
                var parts = args.Data.Split(new[] { '|' }, 3);
                int percent;
                if (parts.Length == 3 && parts[0] == "CYVONIX_PROGRESS" && int.TryParse(parts[1], out percent)) {
                  report(new InstallationProgress(Math.Max(25, Math.Min(percent, 98)), parts[2]));
                }
                if (args.Data.StartsWith("CYVONIX_ERROR|", StringComparison.Ordinal)) {
                  reportedError = args.Data.Substring("CYVONIX_ERROR|".Length);
                }
              }
            };
            process.OutputDataReceived += readOutput;
            process.ErrorDataReceived += readOutput;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.WaitForExit();
            // A nonzero exit uses the last CYVONIX_ERROR message the script printed, or a generic
            // message if it printed none.
            if (process.ExitCode != 0) throw new InvalidOperationException(reportedError ?? "Não foi possível concluir a instalação. Consulte os detalhes e tente novamente.");
          }
          result.Success = true;
          result.Message = "O CyvoNix e o Receptor IP local estão instalados. Abra o sistema para ativar sua licença e cadastrar os dispositivos.";
          log.WriteLine("Instalação concluída.");
        } catch (Exception ex) {
          result.Message = ex.Message;
          log.WriteLine(ex.ToString());
        } finally {
          // The temp folder is deleted only when it still resolves under the root, and a cleanup
          // failure is logged without changing the result.
          if (temp != null && IO.Path.GetFullPath(temp).StartsWith(root + IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && IO.Directory.Exists(temp)) {
            try { IO.Directory.Delete(temp, true); } catch (Exception ex) { log.WriteLine("Limpeza dos arquivos temporários: " + ex.Message); }
          }
        }
      }
    } catch (Exception ex) { result.Message = ex.Message; }
    return result;
  }
}

internal sealed partial class InstallerWindow : Form {
  readonly Label heading, description, status, folder;
  readonly ProgressBar progress;
  readonly Button primary, secondary;
  readonly LinkLabel details;
  readonly BackgroundWorker worker;
  /// <summary>
  /// Runs the installation and receives a callback for progress; the default constructor supplies
  /// ClientInstallation.Install.
  /// </summary>
  readonly Func<Action<InstallationProgress>, InstallationResult> install;
  readonly Action open;
  bool running, complete;
  InstallationResult result;

  /// <summary>
  /// Updates are dropped once the form is disposing or has no handle; from another thread they are
  /// queued with BeginInvoke rather than run inline.
  /// </summary>
  void OnUi(Action update) {
    if (IsDisposed || Disposing || !IsHandleCreated) return;
    if (InvokeRequired) {
      try { BeginInvoke(update); } catch (InvalidOperationException) { }
      return;
    }
    update();
  }

  internal int ExitCode { get; private set; }

  /// <summary>
  /// The default open action launches explorer.exe with the local address so the system opens it in
  /// the default browser.
  /// </summary>
  internal InstallerWindow() : this(ClientInstallation.Install, () => {
      Process.Start(new ProcessStartInfo(
        IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
        "http://127.0.0.1:4173/") { UseShellExecute = true });
    }) { }

  void Work(object sender, DoWorkEventArgs args) {
    // Runs on the worker thread; each progress value is passed through ReportProgress as UserState
    // and handled in Progress.
    args.Result = install(value => worker.ReportProgress(value.Percent, value));
  }

  void Progress(object sender, ProgressChangedEventArgs args) {
    OnUi(() => {
      if (!running) return;
      var value = (InstallationProgress)args.UserState;
      // Keeps the bar from moving backwards and caps it at 98 so that only Complete can reach 100.
      progress.Value = Math.Max(progress.Value, Math.Max(0, Math.Min(98, value.Percent)));
      status.Text = value.Message;
    });
  }

  void Complete(object sender, RunWorkerCompletedEventArgs args) {
    OnUi(() => {
      running = false;
      // args.Error is set when the work itself threw; its message becomes a failed result with no
      // log path.
      result = args.Error == null ? (InstallationResult)args.Result : new InstallationResult { Message = args.Error.Message };
      complete = result.Success;
      ExitCode = complete ? 0 : 1;
      Text = complete ? "CyvoNix · Central de Monitoramento instalado" : "Instalação do CyvoNix · Central de Monitoramento";
      heading.Text = complete ? "Instalação concluída" : "Não foi possível concluir";
      description.Text = result.Message;
      status.Text = complete ? "Atalho disponível na área de trabalho e no menu Iniciar." : "Confira os detalhes ou tente novamente.";
      // On failure the bar is hidden, and the details link is offered only when a log file was
      // actually written.
      progress.Visible = complete; if (complete) progress.Value = 100;
      folder.Visible = false;
      details.Visible = !complete && result.LogPath != null && File.Exists(result.LogPath);
      primary.Text = complete ? "Abrir CyvoNix" : "Tentar novamente"; primary.Enabled = secondary.Enabled = true;
      secondary.Text = complete ? "Concluir" : "Fechar";
    });
  }

  /// <summary>
  /// Acts as "open" after a successful install and as "install" or "try again" otherwise, disabling
  /// both buttons until Complete re-enables them.
  /// </summary>
  void Primary(object sender, EventArgs e) {
    if (complete) {
      // If launching fails, the window stays open and points the user to the desktop shortcut
      // instead.
      try { open(); Close(); } catch { status.Text = "Abra o CyvoNix pelo atalho da área de trabalho."; }
      return;
    }
    running = true; result = null;
    heading.Text = "Instalando o CyvoNix · Central de Monitoramento"; description.Text = "Aguarde enquanto preparamos o sistema e os atalhos para este computador.";
    Text = "Instalando CyvoNix · Central de Monitoramento"; status.Text = "Iniciando a instalação…"; progress.Value = 0;
    progress.Visible = true; folder.Visible = false; details.Visible = false; primary.Enabled = secondary.Enabled = false;
    primary.Text = "Instalando…"; worker.RunWorkerAsync();
  }

  /// <summary>
  /// Closing is ignored while an install is running.
  /// </summary>
  void Secondary(object sender, EventArgs e) { if (!running) Close(); }

  void OpenDetails(object sender, LinkLabelLinkClickedEventArgs e) {
    try {
      // Opens the log in Notepad, falling back to a message box that shows the log path if that
      // launch fails.
      Process.Start(new ProcessStartInfo(IO.Path.Combine(Environment.SystemDirectory, "notepad.exe"), "\"" + result.LogPath + "\"") {
        UseShellExecute = true
      });
    } catch {
      MessageBox.Show(this, "Registro da instalação\n" + result.LogPath, "CyvoNix · Central de Monitoramento", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
  }

  /// <summary>
  /// Blocks every close, including the title bar button, while the worker is running.
  /// </summary>
  void ClosingDuringWork(object sender, FormClosingEventArgs args) {
    if (running) {
      args.Cancel = true;
      status.Text = "Aguarde a conclusão da instalação para fechar esta janela.";
    }
  }
}

/// <summary>
/// ExitCode stays 0 if the window is closed without attempting an install, and is 1 when the last
/// attempt failed.
/// </summary>
internal static class InstallerProgram {
  [STAThread]
  static int Main() {
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    using (var form = new InstallerWindow()) {
      Application.Run(form);
      return form.ExitCode;
    }
  }
}
