/*
 * Borderless, three-step setup wizard (license, folder and components, progress) that also serves
 * as a single-step uninstaller. All panels and controls are built once in the constructor, and
 * ShowStep only toggles which panel is visible and sets the footer buttons. OnNextClick advances
 * through the steps and finally hands the chosen options to StartWorker. StartWorker runs
 * SetupEngine on a background thread and marshals every UI change back with BeginInvoke. The _step
 * and _completed fields together decide what the Next button does.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

internal sealed class SetupWizardForm : Form
{
    /// <summary>
    /// Fixed at construction. When true, the wizard opens on step 2 and the worker uninstalls
    /// instead of installing.
    /// </summary>
    private readonly bool _uninstallMode;
    /// <summary>
    /// Index of the visible panel, always 0, 1 or 2. It is written only by ShowStep and the
    /// uninstall setup in the constructor.
    /// </summary>
    private int _step;
    /// <summary>
    /// Set once the worker succeeds. From then on, Next means "finish" and the close button is
    /// allowed again.
    /// </summary>
    private bool _completed;
    /// <summary>
    /// Pointer position inside the header at the moment the drag started. It is used as the fixed
    /// reference for moving the window.
    /// </summary>
    private Point _dragOrigin;
    private bool _dragging;
    private readonly Panel _pStep0;
    private readonly Panel _pStep1;
    private readonly Panel _pStep2;
    private readonly Label _lblHeaderSub;
    private readonly CheckBox _chkAccept;
    private readonly TextBox _txtDir;
    private readonly CheckBox _chkCore;
    private readonly CheckBox _chkMcp;
    private readonly CheckBox _chkPki;
    private readonly CheckBox _chkShortcuts;
    private readonly Label _lblStatus;
    private readonly Label _lblPct;
    private readonly CobaltProgressBar _bar;
    private readonly Label _lblDone;
    private readonly CheckBox _chkLaunch;
    private readonly Button _btnBack;
    private readonly Button _btnNext;
    private readonly Button _btnCancel;

    /// <summary>
    /// Every readonly control is created here before BuildLayout runs, because readonly fields can
    /// only be assigned in the constructor and BuildLayout only configures and places them.
    /// </summary>
    public SetupWizardForm(bool uninstallMode)
    {
        _pStep0 = new Panel();
        _pStep1 = new Panel();
        _pStep2 = new Panel();
        _lblHeaderSub = new Label();
        _chkAccept = new CheckBox();
        _txtDir = new TextBox();
        _chkCore = new CheckBox();
        _chkMcp = new CheckBox();
        _chkPki = new CheckBox();
        _chkShortcuts = new CheckBox();
        _lblStatus = new Label();
        _lblPct = new Label();
        _bar = new CobaltProgressBar();
        _lblDone = new Label();
        _chkLaunch = new CheckBox();
        _btnBack = new Button();
        _btnNext = new Button();
        _btnCancel = new Button();

        _uninstallMode = uninstallMode;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(780, 520);
        BackColor = SetupTheme.BgCanvas;
        ForeColor = SetupTheme.Ink;
        Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
        AutoScaleMode = AutoScaleMode.Dpi;
        DoubleBuffered = true;
        // Called before BuildLayout; the icon is independent of the layout.
        TryLoadEmbeddedIcon();

        BuildLayout();

        // In uninstall mode, _txtDir still holds SetupEngine.DefaultInstallDir from BuildStep1, so
        // that folder becomes the uninstall target. The header text is replaced after ShowStep(2),
        // because ShowStep would otherwise leave the install "step 3 of 3" caption.
        if (_uninstallMode)
        {
            _step = 2;
            ShowStep(2);
            _lblHeaderSub.Text = "Asistente de desinstalacion · Paso unico";
            _lblStatus.Text = "Listo para desinstalar SYVANIX SecureKey 1.0.0. Sus bovedas .askey permaneceran intactas.";
            _btnNext.Text = "Desinstalar";
            _btnBack.Visible = false;
            _chkLaunch.Visible = false;
        }
        else
        {
            ShowStep(0);
        }
    }

    /// <summary>
    /// A missing "app.ico" resource returns null and leaves the default icon. Any error while
    /// decoding it is swallowed.
    /// </summary>
    private void TryLoadEmbeddedIcon()
    {
        try
        {
            using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico");
            if (s != null) Icon = new Icon(s);
        }
        catch { }
    }

    /// <summary>
    /// The form has no system border, so this draws one. The 2-pixel pen is centred on the path at
    /// (1,1) with size Width-3 by Height-3, which keeps the stroke inside the form. At 780 pixels
    /// wide, the stroke spans columns 0 to 779.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var border = new Pen(SetupTheme.BorderCobalt, 2F);
        e.Graphics.DrawRectangle(border, 1, 1, Width - 3, Height - 3);
    }

    private void BuildLayout()
    {
        var hdr = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = SetupTheme.BgSurface, Padding = new Padding(16, 8, 12, 8) };
        // The header acts as the title bar. MouseDown records where the header was grabbed, in
        // header coordinates.
        hdr.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { _dragging = true; _dragOrigin = e.Location; } };
        // The header moves with the form, so the pointer's offset from _dragOrigin equals how far
        // the form must shift. Grabbing at (100,20) and moving to (110,25) moves the window 10
        // right and 5 down.
        hdr.MouseMove += (s, e) => { if (_dragging) { Location = new Point(Location.X + e.X - _dragOrigin.X, Location.Y + e.Y - _dragOrigin.Y); } };
        hdr.MouseUp += (s, e) => { _dragging = false; };

        var title = new Label
        {
            Text = "SYVANIX SECUREKEY · v1.0.0",
            ForeColor = SetupTheme.BorderCobalt,
            Font = new Font("Segoe UI", 10.5F, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(18, 13)
        };
        hdr.Controls.Add(title);

        _lblHeaderSub.Text = "Asistente de instalacion · Paso 1 de 3";
        _lblHeaderSub.ForeColor = SetupTheme.Muted;
        _lblHeaderSub.Font = new Font("Segoe UI", 9F);
        _lblHeaderSub.AutoSize = true;
        _lblHeaderSub.Location = new Point(250, 14);
        hdr.Controls.Add(_lblHeaderSub);

        var btnMin = MakeCaptionBtn("—", new Point(706, 9));
        // The minimize button is never blocked, even while the worker runs.
        btnMin.Click += (s, e) => { WindowState = FormWindowState.Minimized; };
        var btnClose = MakeCaptionBtn("X", new Point(740, 9));
        // Like Cancel, the close button does nothing while the worker runs, so the worker never
        // marshals to a disposed form.
        btnClose.Click += (s, e) => { if (_btnCancel.Enabled || _completed) Close(); };
        hdr.Controls.Add(btnMin);
        hdr.Controls.Add(btnClose);
        Controls.Add(hdr);

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = SetupTheme.BgSurface, Padding = new Padding(18, 14, 18, 14) };
        StyleSecondary(_btnCancel, "Cancelar");
        _btnCancel.Location = new Point(18, 15);
        // Cancel is disabled by StartWorker for the whole run, so this Close cannot happen
        // mid-operation.
        _btnCancel.Click += (s, e) => Close();
        StyleSecondary(_btnBack, "Atras");
        _btnBack.Location = new Point(526, 15);
        // Back only acts on step 1, returning to step 0. On step 2 there is no way back, because
        // the worker has already started or, in uninstall mode, is the only step.
        _btnBack.Click += (s, e) => { if (_step > 0 && _step < 2) ShowStep(_step - 1); };
        StylePrimary(_btnNext, "Siguiente");
        _btnNext.Location = new Point(646, 15);
        _btnNext.Click += OnNextClick;
        footer.Controls.Add(_btnCancel);
        footer.Controls.Add(_btnBack);
        footer.Controls.Add(_btnNext);
        Controls.Add(footer);

        // The host is absolutely placed between the 46-pixel header and the 64-pixel footer. All
        // three step panels fill it and overlap, so only visibility separates them.
        var host = new Panel { Location = new Point(22, 62), Size = new Size(736, 378), BackColor = SetupTheme.BgCanvas };
        Controls.Add(host);

        BuildStep0(host);
        BuildStep1(host);
        BuildStep2(host);
    }

    /// <summary>
    /// Small square buttons for the custom title bar, since the form has no system caption.
    /// </summary>
    private Button MakeCaptionBtn(string txt, Point loc)
    {
        return new Button
        {
            Text = txt,
            Location = loc,
            Size = new Size(28, 28),
            FlatStyle = FlatStyle.Flat,
            BackColor = SetupTheme.BgRaised,
            ForeColor = SetupTheme.Ink,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            Cursor = Cursors.Hand,
            FlatAppearance = { BorderColor = SetupTheme.BorderSubtle, BorderSize = 1 }
        };
    }

    private void StylePrimary(Button b, string text)
    {
        b.Text = text;
        b.Size = new Size(116, 34);
        b.FlatStyle = FlatStyle.Flat;
        b.BackColor = SetupTheme.Accent;
        b.ForeColor = Color.White;
        b.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        b.FlatAppearance.BorderColor = SetupTheme.BorderCobalt;
        b.FlatAppearance.BorderSize = 1;
        b.Cursor = Cursors.Hand;
    }

    private void StyleSecondary(Button b, string text)
    {
        b.Text = text;
        b.Size = new Size(108, 34);
        b.FlatStyle = FlatStyle.Flat;
        b.BackColor = SetupTheme.BgRaised;
        b.ForeColor = SetupTheme.Ink;
        b.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
        b.FlatAppearance.BorderColor = SetupTheme.BorderSubtle;
        b.FlatAppearance.BorderSize = 1;
        b.Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Creates a surface panel inside parent with a 1-pixel border. The rectangle uses Width-1 and
    /// Height-1 so the right and bottom edges land on the last visible pixels.
    /// </summary>
    private Panel CreateCard(Panel parent, int x, int y, int w, int h)
    {
        var p = new Panel { Location = new Point(x, y), Size = new Size(w, h), BackColor = SetupTheme.BgSurface };
        p.Paint += (s, e) =>
        {
            using var pen = new Pen(SetupTheme.BorderSubtle, 1F);
            e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1);
        };
        parent.Controls.Add(p);
        return p;
    }

    private void BuildStep0(Panel host)
    {
        _pStep0.Dock = DockStyle.Fill;
        host.Controls.Add(_pStep0);

        var card = CreateCard(_pStep0, 0, 0, 736, 152);
        var icon = new PictureBox { Location = new Point(22, 26), Size = new Size(92, 92), SizeMode = PictureBoxSizeMode.Zoom };
        try
        {
            // The header image is optional. A missing resource or a decode error leaves the
            // picture box empty.
            using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.png");
            if (s != null) icon.Image = Image.FromStream(s);
        }
        catch { }
        card.Controls.Add(icon);

        var productTitle = new Label
        {
            Text = "SYVANIX SecureKey 1.0.0",
            Font = new Font("Segoe UI", 18F, FontStyle.Bold),
            ForeColor = SetupTheme.Ink,
            AutoSize = true,
            Location = new Point(134, 22)
        };
        var productSummary = new Label
        {
            Text = "Boveda criptografica soberana (.askey AES-256-GCM + PBKDF2-HMAC-SHA512).\r\n" +
                   "Motor clean-room .NET 10, importador directo .kdbx, 32 categorias, 18 tipos de secreto,\r\n" +
                   "TOTP en vivo, inspector X.509 AINCERT y servidor MCP local sin nube ni telemetria.",
            ForeColor = SetupTheme.Muted,
            Size = new Size(575, 64),
            Location = new Point(136, 62)
        };
        card.Controls.Add(productTitle);
        card.Controls.Add(productSummary);

        var lic = CreateCard(_pStep0, 0, 166, 736, 158);
        var licTitle = new Label
        {
            Text = "Condiciones de licencia soberana",
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            ForeColor = SetupTheme.Ink,
            AutoSize = true,
            Location = new Point(18, 14)
        };
        lic.Controls.Add(licTitle);

        var licText = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = SetupTheme.BgRaised,
            ForeColor = SetupTheme.Muted,
            Location = new Point(18, 40),
            Size = new Size(700, 102),
            Text = "SYVANIX SecureKey v1.0.0 — Copyright (C) 2026 SYVANIX Global Intelligence.\r\n\r\n" +
                   "1. Software propietario soberano construido clean-room sobre .NET 10 BCL y bibliotecas permisivas MIT (Avalonia UI, SkiaSharp).\r\n" +
                   "2. Almacenamiento 100% local en contenedores cifrados .askey; cero envio de claves, analitica o telemetria a terceros.\r\n" +
                   "3. Firmado criptograficamente mediante la PKI soberana AINCERT CodeSigning CA G1."
        };
        lic.Controls.Add(licText);

        _chkAccept.Text = "Acepto las condiciones de licencia y custodia local de SYVANIX SecureKey";
        // The box starts checked, so Next is enabled on first display.
        _chkAccept.Checked = true;
        _chkAccept.ForeColor = SetupTheme.Ink;
        _chkAccept.AutoSize = true;
        _chkAccept.Location = new Point(4, 338);
        // The handler only changes Next while step 0 is showing. On other steps it leaves Next
        // alone, and ShowStep(0) re-reads the check state on return.
        _chkAccept.CheckedChanged += (s, e) => { if (_step == 0) _btnNext.Enabled = _chkAccept.Checked; };
        _pStep0.Controls.Add(_chkAccept);
    }

    private void BuildStep1(Panel host)
    {
        _pStep1.Dock = DockStyle.Fill;
        host.Controls.Add(_pStep1);

        var dirCard = CreateCard(_pStep1, 0, 0, 736, 124);
        var lblDir = new Label
        {
            Text = "Carpeta de instalacion",
            Font = new Font("Segoe UI", 10.5F, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(18, 16)
        };
        var lblDirHint = new Label
        {
            Text = "Instalacion por usuario sin requerir permisos de administrador.",
            ForeColor = SetupTheme.Muted,
            AutoSize = true,
            Location = new Point(18, 40)
        };
        _txtDir.Location = new Point(18, 68);
        _txtDir.Size = new Size(578, 28);
        _txtDir.BackColor = SetupTheme.BgRaised;
        _txtDir.ForeColor = SetupTheme.Ink;
        _txtDir.BorderStyle = BorderStyle.FixedSingle;
        // The default folder is filled in at build time. This value is also what uninstall mode
        // later uses as its target.
        _txtDir.Text = SetupEngine.DefaultInstallDir;

        var btnBrowse = new Button();
        StyleSecondary(btnBrowse, "Examinar...");
        btnBrowse.Location = new Point(606, 65);
        btnBrowse.Size = new Size(112, 30);
        btnBrowse.Click += (s, e) =>
        {
            // The dialog opens at whatever is typed. If it is cancelled, the text box is left
            // unchanged.
            using var folder = new FolderBrowserDialog { SelectedPath = _txtDir.Text };
            if (folder.ShowDialog(this) == DialogResult.OK) _txtDir.Text = folder.SelectedPath;
        };
        dirCard.Controls.Add(lblDir);
        dirCard.Controls.Add(lblDirHint);
        dirCard.Controls.Add(_txtDir);
        dirCard.Controls.Add(btnBrowse);

        var comp = CreateCard(_pStep1, 0, 140, 736, 224);
        var compTitle = new Label
        {
            Text = "Componentes incluidos",
            Font = new Font("Segoe UI", 10.5F, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(18, 16)
        };
        comp.Controls.Add(compTitle);

        _chkCore.Text = "Aplicacion de escritorio SYVANIX SecureKey (boveda .askey e importador .kdbx) — obligatorio";
        _chkCore.Checked = true;
        // The core component is always checked and cannot be cleared. Its state is never passed to
        // the worker.
        _chkCore.Enabled = false;
        _chkCore.ForeColor = SetupTheme.Ink;
        _chkCore.AutoSize = true;
        _chkCore.Location = new Point(22, 54);

        _chkMcp.Text = "Servidor MCP soberano (securekey-mcp.exe · lecturas R0 y rollback R3)";
        _chkMcp.Checked = true;
        _chkMcp.ForeColor = SetupTheme.Ink;
        _chkMcp.AutoSize = true;
        _chkMcp.Location = new Point(22, 90);

        _chkPki.Text = "Utilidad CLI PKI AINCERT integrada (aincert\\aincert.exe · verificacion SHA-256)";
        _chkPki.Checked = true;
        _chkPki.ForeColor = SetupTheme.Ink;
        _chkPki.AutoSize = true;
        _chkPki.Location = new Point(22, 126);

        _chkShortcuts.Text = "Crear accesos directos en el Escritorio y Menu Inicio";
        // Runs in the constructor, after Main has parsed the arguments, so a no-shortcuts switch
        // leaves this box unchecked and locked.
        _chkShortcuts.Checked = !SetupEngine.NoShortcuts;
        _chkShortcuts.Enabled = !SetupEngine.NoShortcuts;
        _chkShortcuts.ForeColor = SetupTheme.Ink;
        _chkShortcuts.AutoSize = true;
        _chkShortcuts.Location = new Point(22, 162);

        comp.Controls.AddRange(new Control[] { _chkCore, _chkMcp, _chkPki, _chkShortcuts });
    }

    private void BuildStep2(Panel host)
    {
        _pStep2.Dock = DockStyle.Fill;
        host.Controls.Add(_pStep2);

        var card = CreateCard(_pStep2, 0, 0, 736, 364);
        var title = new Label
        {
            Text = _uninstallMode ? "Desinstalacion de SYVANIX SecureKey" : "Instalando SYVANIX SecureKey 1.0.0",
            Font = new Font("Segoe UI", 14F, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(24, 24)
        };
        card.Controls.Add(title);

        _lblStatus.Text = "Preparando operacion...";
        _lblStatus.ForeColor = SetupTheme.Muted;
        _lblStatus.Size = new Size(580, 26);
        _lblStatus.Location = new Point(24, 76);

        _lblPct.Text = "0 %";
        _lblPct.ForeColor = SetupTheme.MintOk;
        _lblPct.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        _lblPct.TextAlign = ContentAlignment.MiddleRight;
        _lblPct.Size = new Size(80, 24);
        _lblPct.Location = new Point(628, 76);

        _bar.Location = new Point(24, 112);
        _bar.Size = new Size(684, 22);

        // The completion text and the launch option stay hidden until the worker reports success.
        _lblDone.Visible = false;
        _lblDone.ForeColor = SetupTheme.MintOk;
        _lblDone.Font = new Font("Segoe UI", 10.5F, FontStyle.Bold);
        _lblDone.Size = new Size(684, 72);
        _lblDone.Location = new Point(24, 164);

        _chkLaunch.Visible = false;
        _chkLaunch.Text = "Iniciar SYVANIX SecureKey al finalizar";
        _chkLaunch.Checked = true;
        _chkLaunch.ForeColor = SetupTheme.Ink;
        _chkLaunch.AutoSize = true;
        _chkLaunch.Location = new Point(24, 264);

        card.Controls.AddRange(new Control[] { _lblStatus, _lblPct, _bar, _lblDone, _chkLaunch });
    }

    /// <summary>
    /// Sets the visible panel and the footer buttons for that step. For step 2 it deliberately
    /// leaves Next's text and enabled state alone, because the callers set them: the constructor in
    /// uninstall mode, and StartWorker in install mode.
    /// </summary>
    private void ShowStep(int step)
    {
        _step = step;
        _pStep0.Visible = step == 0;
        _pStep1.Visible = step == 1;
        _pStep2.Visible = step == 2;

        if (step == 0)
        {
            _lblHeaderSub.Text = "Asistente de instalacion · Paso 1 de 3";
            _btnBack.Enabled = false;
            // Going back to the license step re-applies the acceptance rule instead of assuming
            // Next was enabled.
            _btnNext.Enabled = _chkAccept.Checked;
            _btnNext.Text = "Siguiente";
        }
        else if (step == 1)
        {
            _lblHeaderSub.Text = "Asistente de instalacion · Paso 2 de 3";
            _btnBack.Enabled = true;
            _btnNext.Enabled = true;
            _btnNext.Text = "Instalar";
        }
        else
        {
            _lblHeaderSub.Text = "Asistente de instalacion · Paso 3 de 3";
            _btnBack.Enabled = false;
        }
    }

    /// <summary>
    /// Handles Next. After a successful run it finishes; otherwise it advances 0 to 1, or 1 to 2
    /// and starts installing. In uninstall mode it starts the removal on step 2. In install mode, a
    /// click on step 2 before completion does nothing, and Next is disabled then anyway.
    /// </summary>
    private void OnNextClick(object sender, EventArgs e)
    {
        if (_completed)
        {
            if (!_uninstallMode && _chkLaunch.Checked)
            {
                // The launch path is rebuilt from the same trimmed folder text that the worker
                // used, so it points at the folder that was just installed.
                var exe = Path.Combine(_txtDir.Text.Trim(), SetupEngine.MainExe);
                if (File.Exists(exe))
                {
                    // A launch failure is ignored, and the wizard still closes.
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { WorkingDirectory = _txtDir.Text.Trim() }); }
                    catch { }
                }
            }
            Close();
            return;
        }

        if (_step == 0)
        {
            ShowStep(1);
        }
        else if (_step == 1)
        {
            // Only empty or whitespace text is rejected here. Any other problem with the path
            // surfaces as an exception from the worker.
            if (string.IsNullOrWhiteSpace(_txtDir.Text))
            {
                MessageBox.Show(this, "Indique una carpeta de destino valida.", "SYVANIX SecureKey", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ShowStep(2);
            StartWorker(install: true);
        }
        else if (_step == 2 && _uninstallMode)
        {
            StartWorker(install: false);
        }
    }

    private void StartWorker(bool install)
    {
        // All control values are read on the UI thread before the thread starts, because the
        // worker must not touch WinForms controls directly.
        var targetDir = _txtDir.Text.Trim();
        var mcp = _chkMcp.Checked;
        var pki = _chkPki.Checked;
        var shortcuts = _chkShortcuts.Checked;
        // Disabling Next and Cancel blocks a second start and, through the close-button check,
        // blocks closing while the worker runs.
        _btnNext.Enabled = false;
        _btnCancel.Enabled = false;

        var worker = new System.Threading.Thread(() =>
        {
            try
            {
                // The running-application check is repeated here for the folder the user actually
                // chose, and a hit is reported through the normal error path.
                if (SetupEngine.IsAppRunning(targetDir))
                {
                    throw new InvalidOperationException("SYVANIX SecureKey esta en ejecucion. Cierre la aplicacion antes de continuar.");
                }

                Action<int, string> log = (pct, msg) =>
                {
                    // BeginInvoke queues the update without blocking, so the worker keeps going
                    // while progress messages are applied on the UI thread in the order they were
                    // posted.
                    BeginInvoke(new Action(() => { _bar.Value = pct; _lblPct.Text = pct + " %"; _lblStatus.Text = msg; }));
                };

                // The chosen folder goes into the recorded uninstall commands.
                SetupEngine.CustomInstallDir = targetDir;
                // The mcp and pki flags are passed only to the install. Uninstall receives only
                // the folder and the progress callback.
                if (install) SetupEngine.RunInstall(targetDir, mcp, pki, shortcuts, log);
                else SetupEngine.RunUninstall(targetDir, log);

                BeginInvoke(new Action(() =>
                {
                    // Setting _completed turns the next Next click into finish-and-close, and lets
                    // the close button work again even though Cancel is now hidden.
                    _completed = true;
                    _lblDone.Visible = true;
                    // GetFullPath shows the absolute folder; a relative entry is resolved against
                    // the current directory.
                    _lblDone.Text = install
                        ? "SYVANIX SecureKey 1.0.0 se ha instalado correctamente en:\r\n" + Path.GetFullPath(targetDir)
                        : "SYVANIX SecureKey ha sido eliminado del equipo. Sus bovedas personales .askey permanecen intactas.";
                    _chkLaunch.Visible = install;
                    _btnNext.Text = "Finalizar";
                    _btnNext.Enabled = true;
                    _btnCancel.Visible = false;
                }));
            }
            catch (Exception ex)
            {
                // On failure, _completed stays false and Next stays disabled, so the only way
                // forward is Cancel or close, both re-enabled here. Retrying requires restarting
                // the wizard.
                BeginInvoke(new Action(() =>
                {
                    _lblStatus.ForeColor = SetupTheme.Warn;
                    _lblStatus.Text = "Error: " + ex.Message;
                    _btnCancel.Enabled = true;
                    MessageBox.Show(this, ex.Message, "SYVANIX SecureKey", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }));
            }
        })
        { IsBackground = true };
        worker.Start();
    }
}
