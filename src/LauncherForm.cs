/*
 * Shows a settings window that starts an external engine process on the configured ROM, reads the
 * engine's JSON status lines from its standard output, and tracks which emulator process the
 * engine is attached to. Text fields reach the shared LauncherConfig only when Save is pressed,
 * while the checkboxes and Browse write and save at once. A system-wide hotkey, registered once
 * the window handle exists and again after each successful save, hides or shows the window, and a
 * broadcast message from a second start shows it. Safe mode skips both the hotkey and the
 * automatic start.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RhythmAssist;

sealed class LauncherForm : Form
{
    const int HotkeyId = 1;
    /// <summary>
    /// Windows WM_HOTKEY message, which RegisterHotKey posts to this window when the shortcut is
    /// pressed; HotkeyId identifies this form's single registration.
    /// </summary>
    const int WmHotkey = 0x0312;

    readonly string _directory;
    readonly LauncherConfig _config;
    readonly ConfigHandler _handler;
    readonly bool _safeMode;
    readonly TextBox _romPath, _hotkeyKey, _soundDelay;
    readonly CheckBox _closeOnGameExit;
    /// <summary>
    /// A height of 0 in MaximumSize leaves the height unlimited, so long status text wraps at 560
    /// pixels instead of widening the window.
    /// </summary>
    readonly Label _status = new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(560, 0) };
    /// <summary>
    /// Engine process from the latest successful StartGame; Dispose kills it if it is still
    /// running.
    /// </summary>
    Process? _engine;
    // The pid of the emulator that the latest attached message named; null while none is attached.
    int? _gamePid;
    bool _waitingForGame;

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool RegisterHotKey(nint handle, int id, uint modifiers, uint key);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool UnregisterHotKey(nint handle, int id);

    internal LauncherForm(string directory, LauncherConfig config, bool safeMode)
    {
        _directory = directory;
        _config = config;
        _handler = new ConfigHandler(directory);
        _safeMode = safeMode;
        Text = Loc.Get("gui_title");
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        var layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(8) };
        _romPath = AddField(layout, "gui_rom_path", config.RomPath);
        _hotkeyKey = AddField(layout, "gui_hotkey_key", config.HotkeyKey);
        _soundDelay = AddField(layout, "gui_sound_delay", config.DiagnosticSoundDelaySeconds.ToString(CultureInfo.InvariantCulture));
        AddOption(layout, "gui_auto_start", config.AutoStartGame, value => _config.AutoStartGame = value);
        AddOption(layout, "gui_record_logs", config.RecordLogs, value => _config.RecordLogs = value);
        _closeOnGameExit = AddOption(layout, "gui_close_on_game_exit", config.CloseOnGameExit, value => _config.CloseOnGameExit = value);
        _closeOnGameExit.AccessibleDescription = Loc.Get("gui_close_on_game_exit_description");
        var buttons = new FlowLayoutPanel { AutoSize = true };
        AddButton(buttons, "gui_browse", Browse);
        AddButton(buttons, "gui_start", StartGame);
        AddButton(buttons, "gui_stop", StopGame);
        AddButton(buttons, "gui_save", SaveSettings);
        AddButton(buttons, "gui_test_sound", TestSound);
        AddButton(buttons, "gui_hide", Hide);
        // The shortcut text is built when the button is clicked, so it follows the last saved
        // hotkey.
        AddButton(buttons, "gui_help", () => MessageBox.Show(this, Loc.Get("gui_help_text", "shortcut", _config.Shortcut()), Loc.Get("gui_title")));
        AddButton(buttons, "gui_exit", Close);
        layout.Controls.Add(buttons);
        layout.SetColumnSpan(buttons, 2);
        layout.Controls.Add(_status);
        layout.SetColumnSpan(_status, 2);
        Controls.Add(layout);
    }

    static TextBox AddField(TableLayoutPanel layout, string key, string value)
    {
        var label = new Label { Text = Loc.Get(key), AutoSize = true, Anchor = AnchorStyles.Left };
        var box = new TextBox { Text = value, Width = 360, AccessibleName = label.Text };
        layout.Controls.Add(label);
        layout.Controls.Add(box);
        return box;
    }

    // Each checkbox stores its value and saves the settings at once.
    CheckBox AddOption(TableLayoutPanel layout, string key, bool value, Action<bool> store)
    {
        var box = new CheckBox { Text = Loc.Get(key), AccessibleName = Loc.Get(key), Checked = value, AutoSize = true };
        box.CheckedChanged += (_, _) => {
            store(box.Checked);
            _handler.Save(_config);
        };
        layout.Controls.Add(box);
        layout.SetColumnSpan(box, 2);
        return box;
    }

    static void AddButton(FlowLayoutPanel panel, string key, Action click)
    {
        var button = new Button { Text = Loc.Get(key), AccessibleName = Loc.Get(key), AutoSize = true };
        button.Click += (_, _) => click();
        panel.Controls.Add(button);
    }

    void Browse()
    {
        using var dialog = new OpenFileDialog();
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // StartGame resolves the stored value against the launcher directory with Path.Combine,
        // where an absolute value is used as it is.
        _config.RomPath = _romPath.Text = ConfigHandler.StoreRomPath(_directory, dialog.FileName);
        _handler.Save(_config);
    }

    void StartGame()
    {
        // The ROM path is made absolute before it is passed: a relative RomPath "roms\a.rom" under
        // launcher folder "D:\RA" becomes "D:\RA\roms\a.rom", while a rooted RomPath replaces the
        // folder.
        var engine = new Process { StartInfo = new ProcessStartInfo(Path.Combine(_directory, "RhythmAssistEngine.exe"),
            ProcessArguments.Quote(Path.GetFullPath(Path.Combine(_directory, _config.RomPath)))) {
            UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8, CreateNoWindow = true } };
        // Output lines arrive on a worker thread, so each one is passed to OnMessage on the UI
        // thread with BeginInvoke; the handle check keeps BeginInvoke from running while no window
        // handle exists. A null line marks the end of the stream.
        engine.OutputDataReceived += (_, output) => {
            if (output.Data != null && IsHandleCreated) BeginInvoke(new Action<string>(OnMessage), output.Data);
        };
        // If the executable cannot be started, the error is shown and _engine keeps its previous
        // value.
        try {
            engine.Start();
        } catch (Win32Exception error) {
            MessageBox.Show(this, Loc.Get("gui_external_error", "detail", error.Message), Loc.Get("gui_error_title"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        _engine = engine;
        // OutputDataReceived fires only after BeginOutputReadLine, so reading starts only once the
        // process is running.
        engine.BeginOutputReadLine();
    }

    // The engine reports the emulator's exit as usual once it is ended.
    void StopGame()
    {
        // Kills the emulator the engine reported, not the engine itself; with no attached emulator
        // it does nothing.
        if (_gamePid == null) return;
        try {
            Process.GetProcessById(_gamePid.Value).Kill();
        } catch (Exception error) when (error is ArgumentException or InvalidOperationException or Win32Exception) {
            // The emulator has already exited.
        }
    }

    void SaveSettings()
    {
        // Kept so that a rejected save leaves the config as it was last saved rather than holding
        // the form's rejected text.
        var previous = (_config.RomPath, _config.HotkeyKey, _config.DiagnosticSoundDelaySeconds);
        _config.RomPath = _romPath.Text;
        _config.HotkeyKey = _hotkeyKey.Text;
        // A delay that is not a number becomes NaN, which Hotkey refuses.
        _config.DiagnosticSoundDelaySeconds = double.TryParse(_soundDelay.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var delay) ? delay : double.NaN;
        try {
            _handler.Save(_config);
        } catch (ArgumentException) {
            (_config.RomPath, _config.HotkeyKey, _config.DiagnosticSoundDelaySeconds) = previous;
            MessageBox.Show(this, Loc.Get("gui_config_invalid"), Loc.Get("gui_error_title"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // The hotkey is re-registered only after a successful save, since the key may have
        // changed.
        RegisterShortcut();
    }

    void TestSound()
    {
        // A Windows Forms Timer rejects intervals below 1 ms, so a delay of 0 s gives 1 ms, while
        // 1.5 s gives 1500 ms.
        var timer = new Timer { Interval = Math.Max(1, (int)(_config.DiagnosticSoundDelaySeconds * 1000)) };
        timer.Tick += (_, _) => {
            // The timer disposes itself on its first tick, so the sound plays once.
            timer.Dispose();
            SystemSounds.Asterisk.Play();
        };
        timer.Start();
    }

    void OnMessage(string line)
    {
        // Each line is one JSON object, and its text field, or an empty string when it has none,
        // replaces the status label on every message.
        var message = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line);
        _status.Text = message.TryGetValue("text", out var text) ? Convert.ToString(text, CultureInfo.InvariantCulture) : "";
        // The raw line is appended with a sortable local timestamp, in UTF-8 without a byte-order
        // mark.
        if (_config.RecordLogs)
            File.AppendAllText(Path.Combine(_directory, "RhythmAssist.log"), DateTime.Now.ToString("s", CultureInfo.InvariantCulture) + " " + line + Environment.NewLine, new UTF8Encoding(false));
        // A message without a pid gives null, which the exited case below never matches.
        int? pid = message.TryGetValue("pid", out var value) ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : null;
        message.TryGetValue("event", out var name);
        switch (name as string) {
            case "waiting_game":
                _waitingForGame = true;
                break;
            case "attached":
                _waitingForGame = false;
                // Stored so that StopGame can kill this emulator and so that later exit messages
                // can be matched against it.
                _gamePid = pid;
                break;
            // Only the exit of the current connection counts; an older or unknown pid changes nothing.
            case "emulator_exited" when _gamePid != null && pid == _gamePid:
                _gamePid = null;
                _waitingForGame = true;
                // The checkbox is read at exit time, so a change applies to the next exit without
                // restarting.
                if (_closeOnGameExit.Checked) Close();
                break;
        }
    }

    void ShowLauncher()
    {
        Show();
        // Show alone does not restore a minimized window, so it is set back to Normal before
        // Activate brings it forward.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    void RegisterShortcut()
    {
        // RegisterHotKey needs the window handle; before the handle exists, OnHandleCreated does
        // the registration instead. Unregistering first lets a changed key replace the old one
        // under the same id.
        if (_safeMode || !IsHandleCreated) return;
        UnregisterHotKey(Handle, HotkeyId);
        RegisterHotKey(Handle, HotkeyId, (uint)_config.HotkeyModifiers, (uint)_config.Hotkey());
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        RegisterShortcut();
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        // In safe mode nothing was registered, so nothing is removed; this runs before the base
        // call while Handle is still valid.
        if (!_safeMode) UnregisterHotKey(Handle, HotkeyId);
        base.OnHandleDestroyed(e);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The automatic start waits until the window is first shown and needs a nonempty ROM path.
        if (!_safeMode && _config.AutoStartGame && _config.RomPath != "") StartGame();
    }

    protected override void WndProc(ref Message message)
    {
        // A second start broadcasts ShowMessage; the shortcut toggles the window.
        if (message.Msg == WmHotkey && Visible) Hide();
        else if (message.Msg == WmHotkey || (Program.ShowMessage != 0 && message.Msg == Program.ShowMessage)) ShowLauncher();
        // Every message, including the two handled above, still goes on to the base procedure.
        base.WndProc(ref message);
    }

    protected override void Dispose(bool disposing)
    {
        // Closing the launcher ends the engine too.
        if (disposing && _engine != null) {
            try {
                if (!_engine.HasExited) _engine.Kill();
            } catch (Exception error) when (error is InvalidOperationException or Win32Exception) {
                // The engine exited meanwhile.
            }
            // The Process object is disposed even when the kill attempt failed.
            _engine.Dispose();
        }
        base.Dispose(disposing);
    }
}
