/*
 * Starts a single-instance Windows Forms launcher for each install directory, backed by a
 * localized string table and a JSON settings file. Main loads the strings first, because every
 * error dialog goes through Loc.Get, and then claims a named mutex. A later launch from the same
 * directory broadcasts a registered window message and exits. The owning process loads or creates
 * the settings through ConfigHandler, which validates them through LauncherConfig.Hotkey, and then
 * runs LauncherForm until the form closes. ProcessArguments quotes a single value for a Windows
 * command line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RhythmAssist;

static class Program
{
    /// <summary>
    /// Message id shared by every launch from the same directory; Main sets it before any form is
    /// created, and zero means registration failed.
    /// </summary>
    internal static int ShowMessage;

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern uint RegisterWindowMessage(string message);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool PostMessage(nint handle, uint message, nint wParam, nint lParam);

    [STAThread]
    static int Main(string[] arguments)
    {
        var launcherDirectory = AppDomain.CurrentDomain.BaseDirectory;
        Loc.Load();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Self-test returns before the mutex is created, so it neither claims nor checks the
        // single-instance lock.
        if (arguments.Length > 0 && arguments[0] == "--self-test") return NativeTests.Run(launcherDirectory);
        // In UI-test mode the default settings are used and the JSON file is never read or
        // written.
        var safeMode = arguments.Length > 0 && arguments[0] == "--ui-test";
        string hash;
        // Hashing the upper-cased full path gives each install directory its own mutex and message
        // name, so copies in different folders can run together while two launches of one folder
        // collide.
        using (var sha = SHA256.Create())
            hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(launcherDirectory).ToUpperInvariant()))).Replace("-", "");
        var name = "RhythmAssist-" + hash;
        bool owner;
        using var mutex = new Mutex(true, "Local\\" + name, out owner);
        ShowMessage = (int)RegisterWindowMessage(name);
        if (ShowMessage == 0) {
            MessageBox.Show(Loc.Get("gui_external_error", "detail", new Win32Exception(Marshal.GetLastWin32Error()).Message), Loc.Get("gui_error_title"));
            return 1;
        }
        if (!owner) {
            // Handle 0xffff broadcasts to all top-level windows, which lets the running instance
            // react to the message; the user sees a dialog only if posting fails.
            if (!PostMessage(new IntPtr(0xffff), (uint)ShowMessage, IntPtr.Zero, IntPtr.Zero))
                MessageBox.Show(Loc.Get("gui_single_instance"), Loc.Get("gui_title"));
            return 0;
        }
        try {
            LauncherConfig config;
            try {
                config = safeMode ? new LauncherConfig() : new ConfigHandler(launcherDirectory).Load();
                // On a first run the defaults are written, so the file exists for editing.
                if (!safeMode && !File.Exists(Path.Combine(launcherDirectory, "RhythmAssist.json"))) new ConfigHandler(launcherDirectory).Save(config);
            } catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException) {
                ShowConfigError(error);
                return 1;
            }
            using var form = new LauncherForm(launcherDirectory, config, safeMode);
            Application.Run(form);
            return 0;
        } finally {
            // Only the owner reaches this point, because a non-owner returns before the try.
            mutex.ReleaseMutex();
        }
    }

    static void ShowConfigError(Exception error) => MessageBox.Show(Loc.Get("gui_config_error", "detail", error.Message), Loc.Get("gui_error_title"), MessageBoxButtons.OK, MessageBoxIcon.Error);
}

static class Loc
{
    static Dictionary<string, string>? _strings;

    internal static void Load()
    {
        using (var stream = typeof(Loc).Assembly.GetManifestResourceStream("RhythmAssist.Locales"))
        using (var reader = new StreamReader(stream!, Encoding.UTF8))
            _strings = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(reader.ReadToEnd());
    }

    /// <summary>
    /// The values come as name/value pairs, so Get("gui_config_error", "detail", msg) replaces each
    /// "{detail}" with msg. An unknown key throws KeyNotFoundException, and Load must have run
    /// first.
    /// </summary>
    internal static string Get(string key, params string[] values)
    {
        var text = _strings![key];
        for (var index = 0; index < values.Length; index += 2)
            text = text.Replace("{" + values[index] + "}", values[index + 1]);
        return text;
    }
}

sealed class LauncherConfig
{
    public string RomPath { get; set; }
    public bool AutoStartGame { get; set; }
    public bool RecordLogs { get; set; }
    public bool CloseOnGameExit { get; set; }
    public string HotkeyKey { get; set; }
    public int HotkeyModifiers { get; set; }
    public double DiagnosticSoundDelaySeconds { get; set; }

    public LauncherConfig()
    {
        RomPath = "";
        HotkeyKey = "F11";
        // 0x0003 is Ctrl (0x0002) plus Alt (0x0001), so the default shortcut reads Ctrl+Alt+F11.
        HotkeyModifiers = 0x0003;
        DiagnosticSoundDelaySeconds = 1.5;
    }

    /// <summary>
    /// Validates the whole configuration, not only the key: F1 to F24 parsed case-insensitively, no
    /// modifier bits beyond the four low ones, at least Ctrl or Alt, a finite delay from 0 to 30
    /// seconds and a non-null ROM path. Any failure throws ArgumentException, so callers use this
    /// method as a validity check.
    /// </summary>
    internal Keys Hotkey()
    {
        Keys key;
        if (!Enum.TryParse(HotkeyKey, true, out key) || key < Keys.F1 || key > Keys.F24 || (HotkeyModifiers & ~0x000f) != 0 || (HotkeyModifiers & 0x0003) == 0
            || double.IsNaN(DiagnosticSoundDelaySeconds) || double.IsInfinity(DiagnosticSoundDelaySeconds)
            || DiagnosticSoundDelaySeconds < 0.0 || DiagnosticSoundDelaySeconds > 30.0 || RomPath == null) {
            throw new ArgumentException(Loc.Get("gui_config_invalid"));
        }
        return key;
    }

    /// <summary>
    /// Modifiers are written in the fixed order Ctrl, Alt, Shift, Win, and Hotkey validates the
    /// configuration before the key name is appended.
    /// </summary>
    internal string Shortcut() => ((HotkeyModifiers & 0x0002) != 0 ? "Ctrl+" : "") + ((HotkeyModifiers & 0x0001) != 0 ? "Alt+" : "")
        + ((HotkeyModifiers & 0x0004) != 0 ? "Shift+" : "") + ((HotkeyModifiers & 0x0008) != 0 ? "Win+" : "") + Hotkey();
}

sealed class ConfigHandler
{
    readonly string _path;

    internal ConfigHandler(string directory) => _path = Path.Combine(directory, "RhythmAssist.json");

    internal LauncherConfig Load()
    {
        var config = File.Exists(_path) ? new JavaScriptSerializer().Deserialize<LauncherConfig>(File.ReadAllText(_path, Encoding.UTF8)) : new LauncherConfig();
        // A file that contains JSON null deserializes to null.
        if (config == null) throw new ArgumentException("Configuration must be a JSON object.");
        config.Hotkey();
        return config;
    }

    /// <summary>
    /// Returns only the file name when the ROM sits directly in directory (compared
    /// case-insensitively), otherwise the full path; a ROM in a subfolder such as roms\game.bin
    /// stays absolute.
    /// </summary>
    internal static string StoreRomPath(string directory, string rom) {
        var full = Path.GetFullPath(rom); var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
        return string.Equals(Path.GetDirectoryName(full).TrimEnd(Path.DirectorySeparatorChar), root, StringComparison.OrdinalIgnoreCase) ? Path.GetFileName(full) : full;
    }

    internal void Save(LauncherConfig config)
    {
        config.Hotkey();
        // Writing to a sibling .tmp first leaves the existing file intact if the write fails;
        // File.Replace then swaps the new file in and keeps the previous one as .bak.
        var temporary = _path + ".tmp";
        File.WriteAllText(temporary, new JavaScriptSerializer().Serialize(config), new UTF8Encoding(false));
        if (File.Exists(_path))
            File.Replace(temporary, _path, _path + ".bak");
        else
            File.Move(temporary, _path);
    }
}

static class ProcessArguments
{
    /// <summary>
    /// Wraps value in double quotes for the Windows argument parser. A run of backslashes is
    /// doubled only before a quote or the closing quote, and each embedded quote gets one extra
    /// backslash. For example, a\"b becomes "a\\\"b" and dir\ becomes "dir\\".
    /// </summary>
    internal static string Quote(string value)
    {
        var escaped = new StringBuilder("\"");
        // Backslashes seen but not yet written; their count is settled by the next character.
        var pending = 0;
        foreach (var character in value) {
            if (character == '\\')
                pending++;
            else {
                if (character == '"') escaped.Append('\\', pending * 2 + 1);
                else escaped.Append('\\', pending);
                pending = 0;
                escaped.Append(character);
            }
        }
        escaped.Append('\\', pending * 2);
        return escaped.Append('"').ToString();
    }
}
