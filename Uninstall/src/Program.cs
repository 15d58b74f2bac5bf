/*
 * Removes an installed application using two processes. When started with no arguments, Main
 * creates a fresh stage folder under the install root, copies this executable into it and
 * relaunches that copy with --run, so the copy runs the removal instead of the original. The
 * staged copy shows UninstallerWindow, whose BackgroundWorker calls
 * ClientUninstallation.Uninstall. That method extracts an embedded PowerShell script into the
 * stage, runs it, and turns its output lines into progress reports, a log file and an error
 * message. When the window closes, Main's finally block starts a detached PowerShell that waits
 * for this process to exit, then deletes the stage and, if it is empty, the install root.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

/// <summary>
/// Outcome of one uninstall attempt. Success stays false unless the script exits with code 0, and
/// LogPath stays null when no log file was started.
/// </summary>
sealed class UninstallResult {
  internal bool Success;
  internal string Message;
  internal string LogPath;
}

static class ClientUninstallation {
  /// <summary>
  /// Resolved once, on first use of the class. Shared by IsStage, PrepareStage, CleanupStage and
  /// the window's completion text.
  /// </summary>
  internal static readonly string Root = ResolveRoot();

  /// <summary>
  /// Compares the executable's folder with the install folder under Program Files. It accepts
  /// either that folder itself or a stage child named the way PrepareStage names them; when neither
  /// matches, it returns the same install path anyway.
  /// </summary>
  static string ResolveRoot() {
    string current = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    foreach (string directory in new[] { "CyvoNixCentral" }) {
      string candidate = Path.Combine(programFiles, directory);
      if (string.Equals(current, candidate, StringComparison.OrdinalIgnoreCase)
          || (string.Equals(Path.GetDirectoryName(current), candidate, StringComparison.OrdinalIgnoreCase)
              && Regex.IsMatch(Path.GetFileName(current), "^uninstall-[a-f0-9]{32}$"))) {
        return candidate;
      }
    }
    return Path.Combine(programFiles, "CyvoNixCentral");
  }

  internal static string PowerShell {
    // A full path under the system directory, so the Windows PowerShell host is started without
    // searching PATH.
    get { return Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"); }
  }

  internal static bool IsStage(string path) {
    return string.Equals(Path.GetDirectoryName(path), Root, StringComparison.OrdinalIgnoreCase)
        && Regex.IsMatch(Path.GetFileName(path), "^uninstall-[a-f0-9]{32}$");
  }

  internal static string PrepareStage() {
    // Refuses to create a stage when the root is missing or is a reparse point such as a junction
    // or symlink.
    if (!Directory.Exists(Root) || (File.GetAttributes(Root) & FileAttributes.ReparsePoint) != 0) {
      throw new InvalidOperationException("A pasta de instalação do EveSic não foi encontrada ou contém um vínculo.");
    }
    string path = Path.Combine(Root, "uninstall-" + Guid.NewGuid().ToString("N"));
    DirectorySecurity security = new DirectorySecurity();
    // Turns off inheritance and drops inherited rules. The new folder then grants access only to
    // the two SIDs added below, each with full control passed down to files and subfolders.
    security.SetAccessRuleProtection(true, false);
    foreach (string sid in new[] { "S-1-5-18", "S-1-5-32-544" }) {
      security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid),
          FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
          PropagationFlags.None, AccessControlType.Allow));
    }
    Directory.CreateDirectory(path, security);
    return path;
  }

  /// <summary>
  /// Works only from a staged copy; anywhere else it returns a failed result without a log. A
  /// missing embedded script throws out of this method rather than into RunScript's catch, so the
  /// window reports it through the worker's error path.
  /// </summary>
  internal static UninstallResult Uninstall(bool keepData, Action<int, string> report) {
    string stage = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    if (!IsStage(stage)) {
      return new UninstallResult { Message = "Abra o desinstalador pelo menu Iniciar ou pelos Aplicativos do Windows." };
    }
    // Writes the embedded script next to the staged executable, overwriting any copy left by an
    // earlier attempt.
    string script = Path.Combine(stage, "uninstall.ps1");
    using (Stream source = Assembly.GetExecutingAssembly()
        .GetManifestResourceStream("EveSic.Uninstall.ps1"))
    using (FileStream destination = new FileStream(script, FileMode.Create, FileAccess.Write)) {
      if (source == null) {
        throw new InvalidOperationException("O desinstalador está incompleto. Reinstale o EveSic e tente novamente.");
      }
      source.CopyTo(destination);
    }
    return RunScript(script, keepData,
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "CyvoNixCentral", "Installer"), report);
  }

  /// <summary>
  /// Starts the script hidden, with output and error both captured, writes every line to a new log
  /// under logs, and turns marked lines into progress reports and an error text. Any exception,
  /// including failure to create the log or start PowerShell, becomes the Message of a failed
  /// result.
  /// </summary>
  internal static UninstallResult RunScript(string script, bool keepData, string logs, Action<int, string> report) {
    UninstallResult result = new UninstallResult();
    try {
      Directory.CreateDirectory(logs);
      // A timestamp plus a GUID gives each attempt its own log name, e.g.
      // uninstall-yyyyMMdd-HHmmss-<32 hex>.log.
      result.LogPath = Path.Combine(logs, "uninstall-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")
          + "-" + Guid.NewGuid().ToString("N") + ".log");
      using (StreamWriter log = new StreamWriter(result.LogPath, false, new UTF8Encoding(false))) {
        log.AutoFlush = true;
        string error = null;
        // -RemoveData is appended only when data is not kept.
        ProcessStartInfo info = new ProcessStartInfo(PowerShell,
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \""
            + script + "\"" + (keepData ? "" : " -RemoveData")) {
          UseShellExecute = false,
          CreateNoWindow = true,
          WorkingDirectory = Path.GetDirectoryName(script),
          RedirectStandardOutput = true,
          RedirectStandardError = true,
          StandardOutputEncoding = Encoding.UTF8,
          StandardErrorEncoding = Encoding.UTF8
        };
        using (Process process = new Process { StartInfo = info }) {
          DataReceivedEventHandler received = delegate(object sender, DataReceivedEventArgs args) {
            if (args.Data == null) {
              return;
            }
            // Output and error events can fire on different threads, so one lock guards both the
            // shared writer and the error variable.
            lock (log) {
              log.WriteLine(args.Data);
              // Splits into at most three parts, so the message may itself contain pipes:
              // "<marker>|45|Step a|b" gives percent 45 and message "Step a|b". Lines whose
              // percent is not a number are only logged.
              string[] progress = args.Data.Split(new[] { '|' }, 3);
              int percent;
              if (progress.Length == 3 && progress[0] == "EVESIC_PROGRESS"
                  && int.TryParse(progress[1], out percent)) {
                // Clamped to 0..98 so the bar reaches 100 only when the window receives a
                // successful result; e.g. 120 reports 98 and -5 reports 0.
                report(Math.Max(0, Math.Min(98, percent)), progress[2]);
              }
              if (args.Data.StartsWith("EVESIC_ERROR|", StringComparison.Ordinal)) {
                // If several error lines arrive, the last one wins. It replaces the generic
                // failure message only when the exit code is nonzero.
                error = args.Data.Substring("EVESIC_ERROR|".Length);
              }
            }
          };
          process.OutputDataReceived += received;
          process.ErrorDataReceived += received;
          process.Start();
          process.BeginOutputReadLine();
          process.BeginErrorReadLine();
          // The parameterless WaitForExit also waits for the asynchronous readers to reach end of
          // stream, so every line is logged before ExitCode is read.
          process.WaitForExit();
          result.Success = process.ExitCode == 0;
          result.Message = result.Success
              ? (keepData
                  ? "O EveSic e o receptor incluído foram removidos. Seus cadastros, eventos, backups e licença continuam na pasta Data para uma reinstalação."
                  : "O EveSic, o receptor incluído e os dados locais da pasta Data foram removidos.")
              : (error ?? "A desinstalação não foi concluída. Confira os detalhes e tente novamente.");
        }
      }
    } catch (Exception error) {
      result.Message = error.Message;
    }
    return result;
  }

  /// <summary>
  /// Hands deletion of the stage to a separate PowerShell process, because this executable lives
  /// inside the stage while it runs. Returns without doing anything unless the path is an existing
  /// stage that is not a reparse point.
  /// </summary>
  internal static void CleanupStage(string stage) {
    if (!IsStage(stage) || !Directory.Exists(stage)
        || (File.GetAttributes(stage) & FileAttributes.ReparsePoint) != 0) {
      return;
    }
    // Doubling single quotes lets the paths be embedded as PowerShell single-quoted literals.
    string quotedStage = "'" + stage.Replace("'", "''") + "'";
    string quotedRoot = "'" + Root.Replace("'", "''") + "'";
    // The script waits for this process to exit and rechecks the stage's name and parent. It exits
    // if the stage is a reparse point or holds any subfolder, reparse point, or file other than
    // the executable and the script. It then deletes those files, the stage and, if the root is
    // empty and not a reparse point, the root. On any error it sleeps 500 ms and retries, up to 10
    // attempts.
    string command = "$ErrorActionPreference='Stop'; Wait-Process -Id " + Process.GetCurrentProcess().Id
        + " -ErrorAction SilentlyContinue; $stage=" + quotedStage + "; $root=" + quotedRoot + "; if "
        + "([IO.Path]::GetFullPath((Split-Path $stage -Parent)) -ne $root -or "
        + "(Split-Path $stage -Leaf) -notmatch '^uninstall-[a-f0-9]{32}$') { exit 1 }; for "
        + "($attempt=0; $attempt -lt 10; $attempt++) { try { if ((Get-Item -LiteralPath $stage "
        + "-Force).Attributes -band [IO.FileAttributes]::ReparsePoint) { exit 1 }; foreach "
        + "($entry in @(Get-ChildItem -LiteralPath $stage -Force)) { if ($entry.PSIsContainer -or "
        + "($entry.Attributes -band [IO.FileAttributes]::ReparsePoint)) { exit 1 }; if "
        + "($entry.Name -notin @('Uninstall.exe','uninstall.ps1')) { exit 1 }; "
        + "Remove-Item -LiteralPath $entry.FullName -Force }; Remove-Item -LiteralPath $stage "
        + "-Force; if (-not ((Get-Item -LiteralPath $root).Attributes -band "
        + "[IO.FileAttributes]::ReparsePoint) -and @(Get-ChildItem -LiteralPath $root -Force).Count "
        + "-eq 0) { Remove-Item -LiteralPath $root -Force }; break } catch { Start-Sleep "
        + "-Milliseconds 500 } }";
    // -EncodedCommand takes Base64 of UTF-16LE bytes, which Encoding.Unicode produces, so the
    // command text needs no further quoting. The process is started and not waited on.
    Process.Start(new ProcessStartInfo(PowerShell, "-NoProfile -NonInteractive -EncodedCommand "
        + Convert.ToBase64String(Encoding.Unicode.GetBytes(command))) {
      UseShellExecute = false,
      CreateNoWindow = true,
      WorkingDirectory = Environment.SystemDirectory
    });
  }
}

sealed class UninstallerWindow : Form {
  /// <summary>
  /// Set to 0 after a successful run and 1 after a failed one; Main returns it as the process exit
  /// code.
  /// </summary>
  internal int ExitCode { get; private set; }

  /// <summary>
  /// Runs action on the UI thread and drops it once the form is disposed or has no handle.
  /// BeginInvoke can still throw if the handle disappears between the check and the call; that
  /// exception is ignored.
  /// </summary>
  void OnUi(Action action) {
    if (IsDisposed || Disposing || !IsHandleCreated) {
      return;
    }
    if (InvokeRequired) {
      try {
        BeginInvoke(action);
      } catch (InvalidOperationException) {
      }
    } else {
      action();
    }
  }

  readonly CheckBox keep;
  readonly Button primary;
  readonly Button cancel;
  readonly Label heading;
  readonly Label description;
  readonly Label status;
  readonly ProgressBar progress;
  readonly LinkLabel details;
  readonly BackgroundWorker worker;
  /// <summary>
  /// running is true from the primary click until the worker completes; it blocks Cancel and
  /// closing. complete is true only after a successful result and switches the primary button to
  /// closing the form.
  /// </summary>
  bool running;
  bool complete;
  UninstallResult result;

  /// <summary>
  /// Default wiring: the real uninstall plus a Yes/No warning whose default button is No, so
  /// pressing Enter does not confirm deletion.
  /// </summary>
  internal UninstallerWindow() : this(ClientUninstallation.Uninstall, delegate {
    return MessageBox.Show("Apagar definitivamente os cadastros, eventos, backups e a licença deste computador?\n\nEssa ação não pode ser desfeita. Faça uma cópia dos dados antes de continuar.",
        "Apagar dados do EveSic", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
        MessageBoxDefaultButton.Button2) == DialogResult.Yes;
  }) {}

  /// <summary>
  /// Both behaviours arrive as delegates, so the window can be driven by functions other than the
  /// real uninstall and message box.
  /// </summary>
  internal UninstallerWindow(Func<bool, Action<int, string>, UninstallResult> uninstall,
      Func<bool> confirmDelete) {
    Text = "Desinstalar EveSic · Central de Monitoramento";
    Font = new Font("Segoe UI", 10F);
    AutoScaleDimensions = new SizeF(96F, 96F);
    AutoScaleMode = AutoScaleMode.Dpi;
    ClientSize = new Size(620, 460);
    FormBorderStyle = FormBorderStyle.FixedSingle;
    MaximizeBox = false;
    StartPosition = FormStartPosition.CenterScreen;
    BackColor = Color.FromArgb(243, 246, 247);
    Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    Panel header = new Panel { Dock = DockStyle.Top, Height = 100, BackColor = Color.FromArgb(16, 34, 53) };
    PictureBox mark = new PictureBox {
      Name = "EveSicBrandMark",
      SizeMode = PictureBoxSizeMode.Zoom,
      BackColor = Color.Transparent,
      Location = new Point(28, 23),
      Size = new Size(54, 54)
    };
    using (Stream logo = Assembly.GetExecutingAssembly().GetManifestResourceStream("EveSic.Header.png"))
    using (Image image = Image.FromStream(logo)) {
      // The image is copied into a new Bitmap because an image from Image.FromStream needs its
      // stream kept open. The copy outlives the using block and is disposed together with the
      // PictureBox.
      mark.Image = new Bitmap(image);
    }
    mark.Disposed += delegate { mark.Image.Dispose(); };
    header.Controls.Add(mark);
    header.Controls.Add(new Label {
      Text = "EveSic · Central de Monitoramento",
      Font = new Font("Segoe UI", 16F, FontStyle.Bold),
      ForeColor = Color.White,
      Location = new Point(98, 16),
      Size = new Size(440, 42)
    });
    header.Controls.Add(new Label {
      Text = "Desinstalação do computador",
      ForeColor = Color.FromArgb(200, 217, 227),
      Location = new Point(101, 61),
      Size = new Size(440, 25)
    });
    Panel body = new Panel { Dock = DockStyle.Fill, ForeColor = Color.FromArgb(23, 43, 58) };
    heading = new Label {
      Name = "UninstallHeading",
      Text = "Desinstalar o EveSic?",
      Font = new Font("Segoe UI", 16F, FontStyle.Bold),
      Location = new Point(28, 23),
      Size = new Size(564, 38)
    };
    description = new Label {
      Name = "UninstallDescription",
      Text = "O EveSic e o receptor incluído serão encerrados e removidos deste computador. A coleta de eventos será interrompida.",
      Location = new Point(28, 70),
      Size = new Size(564, 65)
    };
    keep = new CheckBox {
      Name = "KeepData",
      Text = "Manter meus dados para reinstalar o EveSic",
      Checked = true,
      Location = new Point(28, 143),
      Size = new Size(564, 28)
    };
    status = new Label {
      Name = "UninstallStatus",
      Text = "Cadastros, eventos, backups e licença serão preservados.",
      Location = new Point(28, 185),
      Size = new Size(564, 48),
      ForeColor = Color.FromArgb(73, 98, 114)
    };
    progress = new ProgressBar {
      Name = "UninstallProgress",
      Location = new Point(28, 245),
      Size = new Size(564, 14),
      Visible = false,
      Style = ProgressBarStyle.Continuous
    };
    // Sits almost where the progress bar is; the state changes below never show both at once.
    details = new LinkLabel {
      Name = "UninstallDetails",
      Text = "Ver detalhes da desinstalação",
      LinkColor = Color.FromArgb(20, 122, 114),
      Location = new Point(28, 241),
      Size = new Size(564, 30),
      Visible = false
    };
    body.Controls.AddRange(new Control[] { heading, description, keep, status, progress, details });
    Panel footer = new Panel { Dock = DockStyle.Bottom, Size = new Size(620, 72), BackColor = Color.White };
    primary = new Button {
      Name = "UninstallPrimary",
      Text = "Desinstalar",
      FlatStyle = FlatStyle.Flat,
      ForeColor = Color.White,
      BackColor = Color.FromArgb(20, 122, 114),
      Location = new Point(424, 19),
      Size = new Size(168, 36),
      Anchor = AnchorStyles.Top | AnchorStyles.Right
    };
    primary.FlatAppearance.BorderSize = 0;
    cancel = new Button {
      Name = "UninstallCancel",
      Text = "Cancelar",
      FlatStyle = FlatStyle.Flat,
      BackColor = Color.White,
      Location = new Point(308, 19),
      Size = new Size(104, 36),
      Anchor = AnchorStyles.Top | AnchorStyles.Right
    };
    cancel.FlatAppearance.BorderColor = Color.FromArgb(189, 205, 213);
    footer.Controls.AddRange(new Control[] { primary, cancel });
    // Docking handles later-added controls first, so header and footer claim their edges before
    // body fills the remaining space.
    Controls.Add(body);
    Controls.Add(footer);
    Controls.Add(header);
    // Enter triggers the primary button and Escape triggers Cancel, which closes the form only
    // while no run is in progress.
    AcceptButton = primary;
    CancelButton = cancel;
    worker = new BackgroundWorker { WorkerReportsProgress = true };
    // Runs on a worker thread. The argument is the keep-data flag, and the callback forwards the
    // script's progress through ReportProgress.
    worker.DoWork += delegate(object sender, DoWorkEventArgs args) {
      args.Result = uninstall((bool) args.Argument, delegate(int percent, string message) {
        worker.ReportProgress(percent, message);
      });
    };
    worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs args) {
      OnUi(delegate {
        // Progress that arrives after completion has cleared running is dropped, so it cannot
        // overwrite the final text.
        if (!running) {
          return;
        }
        // Never moves backwards and stays within 0..98: at 40, a report of 30 keeps 40 and a
        // report of 150 sets 98.
        progress.Value = Math.Max(progress.Value, Math.Min(98, Math.Max(0, args.ProgressPercentage)));
        status.Text = (string) args.UserState;
      });
    };
    worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs args) {
      OnUi(delegate {
        running = false;
        // An exception thrown by the uninstall delegate arrives as args.Error and becomes a failed
        // result with no log path.
        result = args.Error == null
            ? (UninstallResult) args.Result
            : new UninstallResult { Message = args.Error.Message };
        complete = result.Success;
        ExitCode = complete ? 0 : 1;
        heading.Text = complete ? "Desinstalação concluída" : "Não foi possível concluir";
        description.Text = result.Message;
        // On failure, the keep-data choice is shown again and enabled, so the user can change it
        // before retrying.
        keep.Visible = !complete;
        keep.Enabled = true;
        status.Text = complete
            ? (keep.Checked
                ? "Dados em: " + Path.Combine(ClientUninstallation.Root, "Data")
                : "Cópias salvas fora da pasta Data foram mantidas.")
            : "A remoção pode estar incompleta. Consulte os detalhes e tente novamente.";
        progress.Visible = complete;
        if (complete) {
          progress.Value = 100;
        }
        // The log link appears only after a failure whose log file exists.
        details.Visible = !complete && result.LogPath != null && File.Exists(result.LogPath);
        primary.Enabled = cancel.Enabled = true;
        primary.Text = complete ? "Concluir" : "Tentar novamente";
        cancel.Visible = !complete;
      });
    };
    keep.CheckedChanged += delegate {
      status.Text = keep.Checked
          ? "Cadastros, eventos, backups e licença serão preservados."
          : "Os dados locais serão apagados definitivamente.";
    };
    primary.Click += delegate {
      if (complete) {
        Close();
        return;
      }
      // Deleting data needs a second confirmation; declining it leaves the window unchanged.
      if (!keep.Checked && !confirmDelete()) {
        return;
      }
      running = true;
      keep.Enabled = primary.Enabled = cancel.Enabled = false;
      heading.Text = "Desinstalando o EveSic";
      description.Text = "Aguarde a conclusão para fechar esta janela.";
      details.Visible = false;
      progress.Value = 0;
      progress.Visible = true;
      status.Text = "Preparando a desinstalação…";
      // Passes the current checkbox state; a retry after a failure runs this same path again.
      worker.RunWorkerAsync(keep.Checked);
    };
    cancel.Click += delegate {
      if (!running) {
        Close();
      }
    };
    details.LinkClicked += delegate {
      try {
        // Opens the log in Notepad; if that cannot start, the log path is shown in a message box
        // instead.
        Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "notepad.exe"),
            "\"" + result.LogPath + "\"") { UseShellExecute = true });
      } catch {
        MessageBox.Show(this, result.LogPath, "Registro da desinstalação");
      }
    };
    FormClosing += delegate(object sender, FormClosingEventArgs args) {
      // Blocks closing by any means, including the title bar, while the uninstall is running.
      if (running) {
        args.Cancel = true;
      }
    };
  }
}

static class UninstallerProgram {
  [STAThread]
  static int Main(string[] args) {
    string stage = null;
    try {
      // Launcher mode: the stage gets a fresh random name, so File.Copy does not meet an existing
      // target.
      if (args.Length == 0) {
        stage = ClientUninstallation.PrepareStage();
        string copy = Path.Combine(stage, "Uninstall.exe");
        File.Copy(Assembly.GetExecutingAssembly().Location, copy);
        Process.Start(new ProcessStartInfo(copy, "--run") {
          UseShellExecute = false,
          CreateNoWindow = true,
          WorkingDirectory = stage
        });
        // Returns at once without waiting; the staged copy carries on alone.
        return 0;
      }
      stage = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
      // Run mode accepts only the exact single argument --run, and only from inside a stage
      // folder.
      if (args.Length != 1 || args[0] != "--run" || !ClientUninstallation.IsStage(stage)) {
        throw new InvalidOperationException("Abra o desinstalador pelo menu Iniciar ou pelos Aplicativos do Windows.");
      }
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      using (UninstallerWindow window = new UninstallerWindow()) {
        Application.Run(window);
        return window.ExitCode;
      }
    } catch (Exception error) {
      MessageBox.Show(error.Message, "Desinstalar EveSic · Central de Monitoramento",
          MessageBoxButtons.OK, MessageBoxIcon.Error);
      return 1;
    } finally {
      // Cleanup is attempted only in run mode, and any error from starting it is ignored so the
      // exit code stands. CleanupStage itself ignores paths that are not stages.
      if (args.Length == 1 && args[0] == "--run" && stage != null) {
        try {
          ClientUninstallation.CleanupStage(stage);
        } catch {
        }
      }
    }
  }
}
