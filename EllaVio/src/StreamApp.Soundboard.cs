
/*
 * Adds a soundboard to the main window. Once the native window handle exists, it hooks the
 * window's message loop, registers global hotkeys for each clip and turns hotkey messages into
 * play or stop calls. A modal editor changes a clip's name, color, volume, shortcut and audio
 * file. It checks the shortcut against other clips and registered shortcuts, then saves the sound
 * book, re-registers hotkeys and redraws the pads. Removing a clip keeps it and its index for
 * undo, and closing the window saves and releases everything.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

public partial class StreamApp
{
    /// <summary>
    /// Returns false for ids missing from soundHotkeys, so the message stays unhandled. Id 999
    /// stops all sounds instead of playing its mapped clip.
    /// </summary>
    private bool HandleSoundHotkey(int id)
    {
        if (!soundHotkeys.TryGetValue(id, out var clipId)) return false;
        if (id == 999) StopAllSounds(); else PlaySound(clipId);
        return true;
    }

    private void CloseSoundboard()
    {
        // Stopping the timer before the final save keeps a pending timed save from firing
        // afterwards.
        soundSaveTimer.Stop();
        SaveSoundBook();
        StopAllSounds();
        UnregisterSoundHotkeys();
    }

    private void EditSound(SoundClip clip)
    {
        var dialog = new Window
        {
            Owner = this,
            Title = "Editar sonido",
            Width = 560,
            Height = 650,
            MinWidth = 480,
            MinHeight = 600,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = B("#14111F"),
            Foreground = B("#EDEAF5"),
            FontFamily = FontFamily,
            FontSize = 14,
            Resources = Resources
        };

        var stack = new StackPanel { Margin = new Thickness(26) };
        dialog.Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        stack.Children.Add(SoundText("Personalizá el botón.", 23, "#D8C5FF", true));
        stack.Children.Add(SoundText("Nombre", 12));
        var name = new TextBox { Text = clip.Name, MaxLength = 100, Margin = new Thickness(0, 8, 0, 16) };
        stack.Children.Add(name);
        stack.Children.Add(SoundText("Color", 12));
        // Display names match SoundLibrary.Colors by position. An unknown clip color gives index
        // -1, which Save turns into the first color through Math.Max.
        var color = new ComboBox { ItemsSource = new[] { "Violeta", "Turquesa", "Cobre", "Rosa", "Azul", "Verde" }, SelectedIndex = Array.IndexOf(SoundLibrary.Colors, clip.Color), Margin = new Thickness(0, 8, 0, 16) };
        stack.Children.Add(color);
        stack.Children.Add(SoundText("Volumen de este sonido", 12));
        // Clip volume is stored as 0–1 and the slider shows 0–100, so 0.35 appears as 35.
        var volume = new Slider { Minimum = 0, Maximum = 100, Value = clip.Volume * 100, Margin = new Thickness(0, 10, 0, 16) };
        stack.Children.Add(volume);
        stack.Children.Add(SoundText("Atajo global", 12));
        var shortcutPanel = new WrapPanel { Margin = new Thickness(0, 10, 0, 10) };
        // These are the Win32 hotkey modifier bits: Alt 0x0001, Ctrl 0x0002, Shift 0x0004. There
        // is no checkbox for 0x0008, so saving drops that bit.
        var ctrl = new CheckBox { Content = "Ctrl", IsChecked = (clip.Shortcut.Modifiers & 0x0002) != 0, Foreground = B("#EDEAF5"), Margin = new Thickness(0, 0, 18, 0) };
        var alt = new CheckBox { Content = "Alt", IsChecked = (clip.Shortcut.Modifiers & 0x0001) != 0, Foreground = B("#EDEAF5"), Margin = new Thickness(0, 0, 18, 0) };
        var shift = new CheckBox { Content = "Shift", IsChecked = (clip.Shortcut.Modifiers & 0x0004) != 0, Foreground = B("#EDEAF5") };
        shortcutPanel.Children.Add(ctrl);
        shortcutPanel.Children.Add(alt);
        shortcutPanel.Children.Add(shift);
        stack.Children.Add(shortcutPanel);
        // Virtual-key codes: 0 means no shortcut, 65–90 are A–Z, 48–57 are the digits and 112–123
        // are F1–F12. That makes 49 entries in all, and a key outside them leaves the combo
        // unselected.
        var keys = new[] { 0 }.Concat(Enumerable.Range(65, 26)).Concat(Enumerable.Range(48, 10)).Concat(Enumerable.Range(112, 12)).ToArray();
        var key = new ComboBox
        {
            ItemsSource = keys.Select(k => k == 0 ? "Sin atajo" : KeyInterop.KeyFromVirtualKey(k).ToString()).ToArray(),
            SelectedIndex = Array.IndexOf(keys, (int)clip.Shortcut.Key),
            Margin = new Thickness(0, 0, 0, 14)
        };
        stack.Children.Add(key);
        // Local copies mean a replaced file reaches the clip only when Guardar succeeds. Closing
        // the dialog leaves the clip untouched.
        var file = clip.File;
        var hash = clip.Hash;
        var filename = SoundText(Path.GetFileName(file), 11, "#A99DB7");
        filename.Margin = new Thickness(0, 8, 0, 12);
        stack.Children.Add(filename);
        stack.Children.Add(Btn("Reemplazar audio", () =>
        {
            var open = new Microsoft.Win32.OpenFileDialog { Filter = "Audios MP3 o WAV|*.mp3;*.wav" };
            if (open.ShowDialog(dialog) != true) return;
            try
            {
                (file, hash) = soundLibrary.CopyAudio(open.FileName);
                filename.Text = Path.GetFileName(open.FileName);
            }
            catch (Exception ex)
            {
                StreamMessageBox.Show(dialog, ex.Message, "Sonidos");
            }
        }));
        var error = new TextBlock { Foreground = B("#FFBEA7"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 12) };
        stack.Children.Add(error);
        var actions = new WrapPanel();
        actions.Children.Add(SoundButton("Guardar", () =>
        {
            try
            {
                // Each validation failure throws, so every message ends up in the same catch and
                // is shown in the error text.
                if (string.IsNullOrWhiteSpace(name.Text)) throw new IOException("Escribí un nombre para el sonido.");
                var shortcut = new ShortcutBinding
                {
                    Key = key.SelectedIndex >= 0 ? (uint)keys[key.SelectedIndex] : 0,
                    Modifiers = (ctrl.IsChecked == true ? 0x0002u : 0u) | (alt.IsChecked == true ? 0x0001u : 0u) | (shift.IsChecked == true ? 0x0004u : 0u)
                };
                // Validate works on a dictionary, so the single candidate is wrapped under key 0.
                var candidate = new Dictionary<int, ShortcutBinding> { [0] = shortcut };
                ShortcutRules.Validate(candidate);
                // Only a real key is checked, and the clip itself is skipped. Modifiers must match
                // exactly, so Ctrl+A and Ctrl+Shift+A do not conflict.
                if (shortcut.Key != 0 && (soundBook.Clips.Any(c => c.Id != clip.Id && c.Shortcut.Key == shortcut.Key && c.Shortcut.Modifiers == shortcut.Modifiers) || registeredShortcuts.Values.Any(c => c.Key == shortcut.Key && c.Modifiers == shortcut.Modifiers)))
                    throw new IOException("Esa combinación ya se usa en Órbita Stream. Elegí otra.");
                // Stopping first means playback never continues with the old file or volume.
                StopSound(clip.Id);
                clip.Name = name.Text.Trim();
                clip.Color = SoundLibrary.Colors[Math.Max(0, color.SelectedIndex)];
                clip.Volume = volume.Value / 100.0;
                clip.Shortcut = shortcut;
                // Source is cleared only when the file path changed. This runs before File is
                // overwritten, because the comparison needs the old path.
                if (clip.File != file) clip.Source = "";
                clip.File = file;
                clip.Hash = hash;
                SaveSoundBook();
                // Hotkeys are re-registered after saving so the new combination takes effect right
                // away.
                RegisterSoundHotkeys();
                RenderSoundPads();
                dialog.Close();
            }
            catch (Exception ex) { error.Text = ex.Message; }
        }, true));
        actions.Children.Add(Btn("Quitar de la botonera", () =>
        {
            StopSound(clip.Id);
            // Only one removal is kept for undo, and a later removal overwrites it.
            soundUndo = clip;
            soundUndoIndex = soundBook.Clips.IndexOf(clip);
            soundBook.Clips.Remove(clip);
            SaveSoundBook();
            RegisterSoundHotkeys();
            RenderSoundPads();
            soundMessage.Text = "Sonido quitado. Podés recuperarlo con Deshacer última eliminación; el archivo de audio se conserva.";
            dialog.Close();
        }));
        stack.Children.Add(actions);
        dialog.ShowDialog();
    }

    private void InitializeSoundboard()
    {
        BuildSoundboard();
        // The HWND exists only after SourceInitialized, so the hook and the registration must wait
        // for it.
        SourceInitialized += (_, _) =>
        {
            hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            System.Windows.Interop.HwndSource.FromHwnd(hwnd)?.AddHook(SoundWindowMessage);
            RegisterSoundHotkeys();
        };
        Closed += (_, _) => CloseSoundboard();
    }

    private IntPtr SoundWindowMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // 0x0312 is WM_HOTKEY, and wParam carries the registered hotkey id. Setting handled stops
        // further processing only for ids that were recognised.
        if (message == 0x0312 && HandleSoundHotkey(wParam.ToInt32())) handled = true;
        return IntPtr.Zero;
    }

    private static string ShortcutText(ShortcutBinding value)
    {
        // Without a key the text is "Sin atajo", whatever modifiers are set. For example, Key 65
        // with Modifiers 0x0006 gives "Ctrl + Shift + A".
        if (value.Key == 0) return "Sin atajo";
        var parts = new List<string>();
        if ((value.Modifiers & 0x0002u) != 0) parts.Add("Ctrl");
        if ((value.Modifiers & 0x0001u) != 0) parts.Add("Alt");
        if ((value.Modifiers & 0x0004u) != 0) parts.Add("Shift");
        if ((value.Modifiers & 0x0008u) != 0) parts.Add("Windows");
        parts.Add(KeyInterop.KeyFromVirtualKey((int)value.Key).ToString());
        return string.Join(" + ", parts);
    }

    private static TextBlock SoundText(string text, double size = 14, string color = "#EDEAF5", bool bold = false) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = B(color),
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        Margin = new Thickness(0, 0, 0, 4)
    };

    private static Border SoundBox(UIElement child) => new()
    {
        Child = child,
        Background = B("#181C27"),
        BorderBrush = B("#2A2F40"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(16),
        Padding = new Thickness(20)
    };

    /// <summary>
    /// The primary flag only changes the background color of the button that Btn builds.
    /// </summary>
    private Button SoundButton(string text, Action action, bool primary = false)
    {
        var button = Btn(text, action);
        if (primary) button.Background = B("#8056DD");
        return button;
    }
}
