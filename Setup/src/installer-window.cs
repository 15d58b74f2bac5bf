/*
 * Builds the installer window's fixed layout and wires its events. The layout has a dark header
 * with two title lines, a body with the prompt, the target folder, a status line, a progress bar
 * and a details link, and a white footer with the primary and secondary buttons. The constructor
 * stores the install function, which takes a progress callback and returns a result, and the open
 * action for the event handlers. It also creates a BackgroundWorker whose work, progress and
 * completion events go to handlers on this class.
 */
using Drawing = System.Drawing;
using System;
using System.ComponentModel;
using System.Windows.Forms;

internal sealed partial class InstallerWindow {
  internal InstallerWindow(Func<Action<InstallationProgress>, InstallationResult> install, Action open) {
    this.install = install;
    this.open = open;
    Text = "Instalação do CyvoNix · Central de Monitoramento";
    Font = new Drawing.Font("Segoe UI", 10F);
    // Coordinates below are written for 96 DPI. With Dpi scaling, WinForms scales them when the
    // screen DPI differs.
    AutoScaleDimensions = new Drawing.SizeF(96F, 96F);
    AutoScaleMode = AutoScaleMode.Dpi;
    ClientSize = new Drawing.Size(620, 460);
    // The fixed border and missing maximize box keep the absolutely positioned controls at the
    // planned window size.
    FormBorderStyle = FormBorderStyle.FixedSingle;
    MaximizeBox = false;
    StartPosition = FormStartPosition.CenterScreen;
    BackColor = Drawing.Color.FromArgb(243, 246, 247);
    var header = new Panel { Dock = DockStyle.Top, Height = 100, BackColor = Drawing.Color.FromArgb(16, 34, 53) };
    header.Controls.Add(new Label {
      Text = "CyvoNix · Central de Monitoramento",
      Font = new Drawing.Font("Segoe UI", 16F, Drawing.FontStyle.Bold),
      ForeColor = Drawing.Color.White,
      Location = new Drawing.Point(28, 16),
      Size = new Drawing.Size(564, 42)
    });
    header.Controls.Add(new Label {
      Text = "Instalação no computador",
      ForeColor = Drawing.Color.FromArgb(200, 217, 227),
      Location = new Drawing.Point(31, 61),
      Size = new Drawing.Size(564, 25)
    });
    var body = new Panel { Dock = DockStyle.Fill, ForeColor = Drawing.Color.FromArgb(23, 43, 58) };
    heading = new Label {
      Name = "InstallHeading",
      Text = "Instalar o CyvoNix?",
      Font = new Drawing.Font("Segoe UI", 16F, Drawing.FontStyle.Bold),
      Location = new Drawing.Point(28, 23),
      Size = new Drawing.Size(564, 38)
    };
    description = new Label {
      Name = "InstallDescription",
      Text = "O CyvoNix e o Receptor IP local serão instalados neste computador, com atalhos na área de trabalho e no menu Iniciar.",
      Location = new Drawing.Point(28, 70),
      Size = new Drawing.Size(564, 65)
    };
    folder = new Label {
      Name = "InstallFolder",
      Text = "Pasta de instalação: " + ClientInstallation.ResolveRoot(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)),
      Location = new Drawing.Point(28, 143),
      Size = new Drawing.Size(564, 40)
    };
    status = new Label {
      Name = "InstallStatus",
      Location = new Drawing.Point(28, 185),
      Size = new Drawing.Size(564, 48),
      ForeColor = Drawing.Color.FromArgb(73, 98, 114)
    };
    progress = new ProgressBar {
      Name = "InstallProgress",
      Location = new Drawing.Point(28, 245),
      Size = new Drawing.Size(564, 14),
      Visible = false,
      Style = ProgressBarStyle.Continuous
    };
    // Shares the progress bar's spot; after completion only one of the two is visible.
    details = new LinkLabel {
      Name = "InstallDetails",
      Text = "Ver detalhes da instalação",
      LinkColor = Drawing.Color.FromArgb(20, 122, 114),
      Location = new Drawing.Point(28, 241),
      Size = new Drawing.Size(564, 30),
      Visible = false
    };
    body.Controls.AddRange(new Control[] { heading, description, folder, status, progress, details });
    var footer = new Panel { Dock = DockStyle.Bottom, Size = new Drawing.Size(620, 72), BackColor = Drawing.Color.White };
    primary = new Button {
      Name = "InstallPrimary",
      Text = "Instalar",
      FlatStyle = FlatStyle.Flat,
      ForeColor = Drawing.Color.White,
      BackColor = Drawing.Color.FromArgb(20, 122, 114),
      Location = new Drawing.Point(424, 19),
      Size = new Drawing.Size(168, 36),
      Anchor = AnchorStyles.Top | AnchorStyles.Right
    };
    // A zero border leaves the flat button showing only its fill color.
    primary.FlatAppearance.BorderSize = 0;
    secondary = new Button {
      Name = "InstallSecondary",
      Text = "Cancelar",
      FlatStyle = FlatStyle.Flat,
      BackColor = Drawing.Color.White,
      Location = new Drawing.Point(308, 19),
      Size = new Drawing.Size(104, 36),
      Anchor = AnchorStyles.Top | AnchorStyles.Right
    };
    secondary.FlatAppearance.BorderColor = Drawing.Color.FromArgb(189, 205, 213);
    footer.Controls.AddRange(new Control[] { primary, secondary });
    // Body is added first so that header and footer dock before it and Fill takes the rest.
    Controls.Add(body);
    Controls.Add(footer);
    Controls.Add(header);
    // Enter presses the primary button, and Esc presses the secondary one.
    AcceptButton = primary;
    CancelButton = secondary;
    // WorkerReportsProgress must be true, or ReportProgress throws InvalidOperationException.
    worker = new BackgroundWorker { WorkerReportsProgress = true };
    worker.DoWork += Work;
    worker.ProgressChanged += Progress;
    worker.RunWorkerCompleted += Complete;
    primary.Click += Primary;
    secondary.Click += Secondary;
    details.LinkClicked += OpenDetails;
    // Closing the window raises this handler first, and its event args can cancel the close.
    FormClosing += ClosingDuringWork;
  }
}
