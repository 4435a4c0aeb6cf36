/*
 * Runs launcher self-checks against the real components: configuration-file binding, ROM path
 * storage, JSON settings persistence, argument quoting checked by the Windows shell parser, hotkey
 * validation, form accessibility, and the form's reaction to game-event messages reached through
 * reflection. Each check goes through Require, which throws on the first failure, so later checks
 * run only if earlier ones passed. On success, the names of the passed checks and their count are
 * written as JSON to the given directory, and 0 is returned. Checks run in a fresh temp folder,
 * and later checks reuse the settings file written by earlier ones.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RhythmAssist
{
    internal static class NativeTests
    {
        // Tests the native Win32 parser used by launch, not a second C# implementation.
        [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CommandLineToArgvW(string line, out int count);

        /// <summary>
        /// Frees the block that CommandLineToArgvW returns; the pointer array and the strings are
        /// one allocation, so a single call releases both.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr pointer);

        // Drives the real persistence methods and native Win32 command parser
        // on normal Windows paths, including a copied package layout.
        internal static int Run(string directory)
        {
            // Holds the name of each passed check, in order; its Count also numbers repeated
            // checks, such as "native argv quoting 7".
            var checks = new List<string>();
            // The "N" format gives the GUID as 32 hex digits without dashes, so each run gets its
            // own folder under the temp path.
            string testDirectory = Path.Combine(Path.GetTempPath(),
                "RhythmAssist-Test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(testDirectory);
            // Declared outside the try so the finally block can remove it even when a check fails
            // before the folder is created; the finally block tests Directory.Exists first.
            string moved = Path.Combine(testDirectory, "moved-package");
            try
            {
                // Appending ".config" to the assembly path turns C:\pkg\RhythmAssist.exe into
                // C:\pkg\RhythmAssist.exe.config; the comparison ignores case because Windows
                // paths do.
                string nativeConfig = typeof(Program).Assembly.Location + ".config";
                Require(string.Equals(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, nativeConfig, StringComparison.OrdinalIgnoreCase) &&
                    File.Exists(nativeConfig),
                    "runtime configuration follows actual executable filename", checks);
                // Mono's AppContext never applies AppContextSwitchOverrides from the .config
                // file, so this check runs on the .NET Framework only.
                bool mono = Type.GetType("Mono.Runtime") != null;
                // Assigned only by TryGetSwitch; if the switch is absent, TryGetSwitch returns
                // false and the check fails as well.
                bool legacyAccessibility;
                if (!mono)
                    Require(AppContext.TryGetSwitch("Switch.UseLegacyAccessibilityFeatures", out legacyAccessibility) &&
                        !legacyAccessibility,
                        "runtime reads accessibility configuration", checks);

                // The name mixes CJK characters and a space to exercise Unicode paths; the file is
                // not created until the package copy below, so these three checks depend only on
                // path text.
                string sameRom = Path.Combine(testDirectory, "节奏天国 portable.wbfs");
                Require(ConfigHandler.StoreRomPath(testDirectory, sameRom) ==
                    Path.GetFileName(sameRom), "colocated ROM keeps portable filename", checks);
                // This path lies in the temp folder, the parent of the test folder, so it is
                // outside the portable directory and must be stored as a full path.
                string outsideRom = Path.Combine(Path.GetDirectoryName(testDirectory), "outside.wbfs");
                Require(ConfigHandler.StoreRomPath(testDirectory, outsideRom) ==
                    Path.GetFullPath(outsideRom), "external ROM keeps absolute path", checks);
                // Only the directory argument is upper-cased; the ROM path keeps its original
                // case, yet the bare filename must still come back.
                Require(ConfigHandler.StoreRomPath(testDirectory.ToUpperInvariant(), sameRom) ==
                    Path.GetFileName(sameRom), "portable directory match is case insensitive", checks);

                // Bound to the test folder's RhythmAssist.json; the backup, malformed-file,
                // old-config and checkbox-save checks below all reuse this file.
                var handler = new ConfigHandler(testDirectory);
                // No settings file exists yet, so Load has to produce defaults.
                var config = handler.Load();
                Require(!config.AutoStartGame && !config.RecordLogs &&
                    !config.CloseOnGameExit && config.RomPath == "",
                    "first run launches no game", checks);
                // Stores the bare filename, as StoreRomPath does for a colocated ROM, so a copied
                // package resolves it against its own folder.
                config.RomPath = Path.GetFileName(sameRom);
                config.AutoStartGame = true;
                config.RecordLogs = true;
                config.CloseOnGameExit = true;
                handler.Save(config);
                var loaded = handler.Load();
                Require(loaded.RomPath == config.RomPath && loaded.AutoStartGame &&
                    loaded.RecordLogs && loaded.CloseOnGameExit,
                    "Unicode portable config roundtrip", checks);

                // Simulate unzipping the package and matching ROM on another PC.
                Directory.CreateDirectory(moved);
                // The placeholder content only lets File.Exists succeed for the copy in the moved
                // folder.
                File.WriteAllText(sameRom, "Portable path test only, not a game.", Encoding.UTF8);
                File.Copy(sameRom, Path.Combine(moved, Path.GetFileName(sameRom)));
                File.Copy(Path.Combine(testDirectory, "RhythmAssist.json"), Path.Combine(moved, "RhythmAssist.json"));
                // Only the JSON and the ROM were copied; the loaded RomPath is relative, so it is
                // combined with the moved folder.
                var movedConfig = new ConfigHandler(moved).Load();
                Require(File.Exists(Path.Combine(moved, movedConfig.RomPath)),
                    "copied package finds colocated ROM on new path", checks);
                // Confirms that the resolved path points into the moved folder, not at the
                // original file.
                Require(Path.GetFullPath(Path.Combine(moved, movedConfig.RomPath)) !=
                    Path.GetFullPath(sameRom), "copied config does not retain original computer path", checks);

                // A second Save over an existing file is what the .bak check needs; the first Save
                // had no earlier file to back up.
                config.RecordLogs = false;
                handler.Save(config);
                Require(!handler.Load().RecordLogs &&
                    File.Exists(Path.Combine(testDirectory, "RhythmAssist.json.bak")),
                    "atomic settings update retains backup", checks);
                // Broken JSON must surface as ArgumentException (InvalidOperationException under
                // Mono); if Load caught it and returned defaults, the saved settings would be lost
                // without notice.
                File.WriteAllText(Path.Combine(testDirectory, "RhythmAssist.json"), "{broken", Encoding.UTF8);
                bool malformedRejected = false;
                try { handler.Load(); }
                catch (Exception e) when (e is ArgumentException || e is InvalidOperationException) { malformedRejected = true; }
                Require(malformedRejected, "malformed config is not silently reset", checks);

                // Covers a plain name, Unicode with spaces, a trailing backslash, an embedded
                // quote, and a backslash right before a quote; under Windows rules, backslashes
                // count specially only when a quote follows them.
                var commands = new[] {
                    "simple.wbfs",
                    "C:\\中文 目录\\Rhythm Heaven.wbfs",
                    "C:\\trailing slash\\",
                    "quote\"name",
                    "C:\\backslash\\" + '"' + "end"
                };
                foreach (var command in commands)
                {
                    // The "program.exe " prefix makes the quoted argument argv[1], because the
                    // shell parser treats the first token by different rules.
                    IntPtr argv = CommandLineToArgvW("program.exe " +
                        ProcessArguments.Quote(command), out int count);
                    // A zero pointer signals failure; GetLastWin32Error can report the cause
                    // because the import sets SetLastError.
                    if (argv == IntPtr.Zero)
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    try
                    {
                        // argv is an array of string pointers; reading at offset IntPtr.Size
                        // fetches element 1, and count == 2 proves the quoted text was not split
                        // into several arguments.
                        Require(count == 2 && Marshal.PtrToStringUni(
                            Marshal.ReadIntPtr(argv, IntPtr.Size)) == command,
                            "native argv quoting " + checks.Count, checks);
                    }
                    finally { LocalFree(argv); }
                }

                // Only the key is set; Hotkey() is expected to throw ArgumentException for this
                // configuration.
                var unsafeHotkey = new LauncherConfig { HotkeyKey = "A" };
                bool hotkeyRejected = false;
                try { unsafeHotkey.Hotkey(); }
                catch (ArgumentException) { hotkeyRejected = true; }
                Require(hotkeyRejected,
                    "unmodified gameplay letter is not a visibility key", checks);
                // Hotkey() must also reject a NaN delay, so its validation covers more than the
                // key.
                var unsafeDelay = new LauncherConfig { DiagnosticSoundDelaySeconds = double.NaN };
                hotkeyRejected = false;
                try { unsafeDelay.Hotkey(); }
                catch (ArgumentException) { hotkeyRejected = true; }
                Require(hotkeyRejected, "invalid notification grace is rejected", checks);

                // CreateControl creates the window handles before the accessibility properties are
                // read.
                using (var form = new LauncherForm(testDirectory, new LauncherConfig(), true))
                {
                    form.CreateControl();
                    var controls = new List<Control>();
                    // Walks nested containers, so controls inside panels or groups are counted
                    // too.
                    Collect(form, controls);
                    int buttonCount = 0, checkBoxCount = 0, textBoxCount = 0;
                    foreach (var control in controls)
                        if (control is Button || control is CheckBox || control is TextBox)
                        {
                            // Only buttons, check boxes and text boxes must have accessible names;
                            // labels and containers are not checked.
                            Require(!string.IsNullOrWhiteSpace(control.AccessibleName),
                                "native control has accessible name " + checks.Count, checks);
                            if (control is Button) buttonCount++;
                            if (control is CheckBox)
                            {
                                checkBoxCount++;
                                // The checkbox is located by its localized accessible name, so
                                // this check depends on the Loc text matching. Mono's
                                // AccessibleObject reports no Name (there is no MSAA), so the Name
                                // comparison runs on the .NET Framework only.
                                if (control.AccessibleName == Loc.Get("gui_close_on_game_exit"))
                                    Require(control.AccessibilityObject.Role ==
                                        AccessibleRole.CheckButton &&
                                        (mono || control.AccessibilityObject.Name == control.AccessibleName) &&
                                        !string.IsNullOrEmpty(control.AccessibleDescription),
                                        "exit checkbox exposes native MSAA role name and description", checks);
                            }
                            if (control is TextBox) textBoxCount++;
                        }
                    // Exact counts: adding or removing one of these controls on the form means
                    // updating these numbers.
                    Require(buttonCount == 8 && checkBoxCount == 3 && textBoxCount == 3,
                        "complete keyboard-native UI structure", checks);
                }

                // The JSON has no CloseOnGameExit key, like a file written before that setting
                // existed; Load must leave it false.
                File.WriteAllText(Path.Combine(testDirectory, "RhythmAssist.json"),
                    "{\"RomPath\":\"\",\"HotkeyKey\":\"F11\"," +
                    "\"HotkeyModifiers\":3,\"DiagnosticSoundDelaySeconds\":1.5}",
                    Encoding.UTF8);
                Require(!handler.Load().CloseOnGameExit,
                    "old configuration defaults to keep assistant running", checks);

                // A waiting emulator is not a running game. Drive the real GUI
                // bridge so startup confirmation, new-connection invalidation,
                // and checked one-shot full-app cleanup remain regression-tested.
                MethodInfo onMessage = typeof(LauncherForm).GetMethod("OnMessage",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                // Private members are looked up by name, so renaming _waitingForGame or OnMessage
                // leaves null here, and the checks fail with an exception.
                FieldInfo waitingField = typeof(LauncherForm).GetField("_waitingForGame",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                using (var uncheckedForm = new LauncherForm(testDirectory, new LauncherConfig(), true))
                {
                    uncheckedForm.CreateControl();
                    // Messages are JSON objects with an event name, an optional pid and display
                    // text, passed in as the form would receive them.
                    onMessage.Invoke(uncheckedForm, new object[] {
                        "{\"event\":\"waiting_game\",\"text\":\"waiting\"}" });
                    Require((bool)waitingField.GetValue(uncheckedForm) && !uncheckedForm.IsDisposed,
                        "initial waiting never closes launcher", checks);
                    onMessage.Invoke(uncheckedForm, new object[] {
                        "{\"event\":\"attached\",\"pid\":123,\"text\":\"connected\"}" });
                    Require(!(bool)waitingField.GetValue(uncheckedForm),
                        "verified attachment leaves waiting", checks);
                    // Process 123 exits while the exit checkbox is unchecked, so the launcher
                    // returns to waiting instead of closing.
                    onMessage.Invoke(uncheckedForm, new object[] {
                        "{\"event\":\"emulator_exited\",\"pid\":123,\"text\":\"waiting\"}" });
                    Require((bool)waitingField.GetValue(uncheckedForm) && !uncheckedForm.IsDisposed,
                        "unchecked exit retains launcher for reconnect", checks);
                    onMessage.Invoke(uncheckedForm, new object[] {
                        "{\"event\":\"attached\",\"pid\":456,\"text\":\"connected\"}" });
                    Require(!(bool)waitingField.GetValue(uncheckedForm),
                        "new emulator can reconnect without restarting GUI", checks);
                    // Setting Checked through the private field triggers the form's own handler;
                    // reloading through handler confirms that the value reached the disk.
                    FieldInfo closeOnGameExitField = typeof(LauncherForm).GetField(
                        "_closeOnGameExit", BindingFlags.Instance | BindingFlags.NonPublic);
                    ((CheckBox)closeOnGameExitField.GetValue(uncheckedForm)).Checked = true;
                    Require(handler.Load().CloseOnGameExit,
                        "exit checkbox saves immediately", checks);

                    // Process 456 is now the attached one, so an exit event for 123 is stale and
                    // must change nothing.
                    onMessage.Invoke(uncheckedForm, new object[] {
                        "{\"event\":\"emulator_exited\",\"pid\":123,\"text\":\"waiting\"}" });
                    Require(!uncheckedForm.IsDisposed && !(bool)waitingField.GetValue(uncheckedForm),
                        "old process exit cannot close a new connection", checks);
                    // With the box checked, the exit of the attached pid disposes the whole form.
                    onMessage.Invoke(uncheckedForm, new object[] {
                        "{\"event\":\"emulator_exited\",\"pid\":456,\"text\":\"waiting\"}" });
                    Require(uncheckedForm.IsDisposed,
                        "checked connected exit closes whole launcher", checks);
                }
                // CloseOnGameExit is on from the start, but no attach event arrives, so the exit
                // event has no matching connection.
                using (var checkedForm = new LauncherForm(testDirectory,
                    new LauncherConfig { CloseOnGameExit = true }, true))
                {
                    checkedForm.CreateControl();
                    onMessage.Invoke(checkedForm, new object[] {
                        "{\"event\":\"emulator_exited\",\"pid\":123,\"text\":\"waiting\"}" });
                    Require(!checkedForm.IsDisposed,
                        "checked launcher still requires prior matching attachment", checks);
                }

                // Written to the caller's directory rather than the temp folder;
                // UTF8Encoding(false) omits the byte-order mark, and the result looks like
                // {"passed":N,"checks":[...]}.
                File.WriteAllText(Path.Combine(directory, "launcher-tests.json"),
                    new JavaScriptSerializer().Serialize(new {
                        passed = checks.Count, checks = checks }), new UTF8Encoding(false));
                // Reached only if every check passed; any failure leaves as an exception, so 0 is
                // the only return value.
                return 0;
            }
            finally
            {
                // Deletes only known filenames, then calls the non-recursive Directory.Delete,
                // which throws if any other file remains.
                if (Directory.Exists(moved))
                {
                    foreach (string fileName in new[] { "RhythmAssist.json", "节奏天国 portable.wbfs" })
                    {
                        string path = Path.Combine(moved, fileName);
                        if (File.Exists(path)) File.Delete(path);
                    }
                    Directory.Delete(moved);
                }
                // Recomputed here because the try block's sameRom is out of scope in finally.
                string sameRom = Path.Combine(testDirectory, "节奏天国 portable.wbfs");
                if (File.Exists(sameRom)) File.Delete(sameRom);
                // Also removes a .tmp file if one is left in the folder, so that the final
                // Directory.Delete finds the folder empty.
                foreach (string fileName in new[] { "RhythmAssist.json",
                    "RhythmAssist.json.bak", "RhythmAssist.json.tmp" })
                {
                    string path = Path.Combine(testDirectory, fileName);
                    if (File.Exists(path)) File.Delete(path);
                }
                Directory.Delete(testDirectory);
            }
        }

        /// <summary>
        /// Throws on the first false condition with the check name in the message, so a failure
        /// names its check; otherwise records the name in checks.
        /// </summary>
        private static void Require(bool condition, string name, List<string> checks)
        {
            if (!condition)
                throw new InvalidOperationException("Launcher regression failed: " + name);
            checks.Add(name);
        }


        /// <summary>
        /// Depth-first, parent before children; the starting control itself is not added.
        /// </summary>
        private static void Collect(Control control, List<Control> list)
        {
            foreach (Control child in control.Controls)
            {
                list.Add(child);
                Collect(child, list);
            }
        }
    }

}
