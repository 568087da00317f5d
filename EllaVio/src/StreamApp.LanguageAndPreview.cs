/*
 * Lets the user pick Spanish, English or Portuguese, saves the choice, and rewrites the visible
 * text of every open window into that language. It also opens a single preview window for OBS. The
 * translation pass walks each window's visual and logical trees and replaces strings on
 * text-bearing controls. It keeps each element's original text in languageRecords, so a later pass
 * translates from that original and not from the previous translation. The preview window's
 * buttons, checkbox and 250 ms timer all feed one OverlayPreviewLoop object, which holds the
 * preview's state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Linq;
using System.Net.WebSockets;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows.Threading;

public partial class StreamApp : Window
{
    private UIElement BuildStreamLanguageSettings()
    {
        // Language codes map to indexes as "en" to 1, "pt" to 2, and anything else to 0 (Spanish).
        // The "UserText" tag makes the translation walk skip this combo, so the language names are
        // never rewritten.
        ComboBox choices = new() { ItemsSource = new[] { "Español", "English", "Português" }, SelectedIndex = settings.Language == "en" ? 1 : settings.Language == "pt" ? 2 : 0, Width = 220, HorizontalAlignment = HorizontalAlignment.Left, Tag = "UserText" };
        StackPanel panel = new();
        panel.Children.Add(choices);
        Button save = Btn("Aplicar idioma", () =>
        {
            // Pending schedule edits are saved first, and only then are the settings written.
            if (scheduleEditors.Count > 0) SaveGrid();
            settings.Language = choices.SelectedIndex == 1 ? "en" : choices.SelectedIndex == 2 ? "pt" : "es";
            Save();
            // The new code is set before the translation pass, so StreamLanguage.T already uses it
            // in that pass and in the feedback message.
            StreamLanguage.Set(settings.Language);
            TranslateStreamPresentation();
            feedback.Text = StreamLanguage.T("Idioma guardado. Se conserva al volver a abrir Stream.");
        });
        save.HorizontalAlignment = HorizontalAlignment.Left;
        save.Margin = new(0, 10, 0, 0);
        panel.Children.Add(save);
        return Card("Idioma / Language", "Elegí Español, English o Português. El cambio se aplica a la interfaz y se guarda en esta PC.", panel);
    }

    private void InitializeStreamLanguage()
    {
        // The window's XmlLanguage is chosen only here, from the language saved at startup.
        // Choosing a new language later does not update it.
        Language = System.Windows.Markup.XmlLanguage.GetLanguage(settings.Language == "en" ? "en-GB" : settings.Language == "pt" ? "pt-BR" : "es-AR");
        Loaded += (_, _) => TranslateStreamPresentation();
        // The periodic pass catches controls created after the last translation. It does nothing
        // while the language is Spanish.
        languageTimer.Tick += (_, _) => { if (StreamLanguage.Code != "es") TranslateStreamPresentation(); };
        languageTimer.Start();
        Closed += (_, _) => languageTimer.Stop();
        TranslateStreamPresentation();
    }

    private void TranslateStreamPresentation()
    {
        // Each element and property gets a record of the original text and the text last shown. If
        // the current value differs from Shown, the code has set new text, so that value becomes
        // the original. For example, "Guardar" is shown as "Save". On the next pass the value
        // "Save" equals Shown, so "Guardar" is translated again, and switching to Portuguese
        // starts from the Spanish text.
        string TranslateSemanticText(DependencyObject obj, string key, string value)
        {
            var values = languageRecords.GetOrCreateValue(obj);
            if (!values.TryGetValue(key, out var record)) { record = new(); values[key] = record; }
            if (value != record.Shown) record.Original = value;
            return record.Shown = StreamLanguage.T(record.Original);
        }
        breadcrumb.Tag = "UserText";
        // The last segment is added only when the active page is not its own parent. The
        // breadcrumb is tagged "UserText", so the walk below does not translate its text a second
        // time.
        breadcrumb.Text = StreamLanguage.T("ESTUDIO") + "  /  " + StreamLanguage.T(NavigationLabel(ParentNavigation(activePage))).ToUpperInvariant() + (ParentNavigation(activePage) == activePage ? "" : "  /  " + StreamLanguage.T(activePage).ToUpperInvariant());
        // A node can be reached through the visual tree, the logical tree and context menus, so
        // the visited set makes sure each node is handled once.
        var visited = new HashSet<DependencyObject>();
        void Visit(DependencyObject node)
        {
            if (!visited.Add(node)) return;
            // Returning here skips the node's whole subtree, not just the node itself.
            if (node is FrameworkElement fe && Equals(fe.Tag, "UserText")) return;
            if (node is TextBox or PasswordBox or DataGrid || node == source || node == windows) return;
            // A combo box bound to anything other than a string array holds data items, so it is
            // left alone. Unbound combos and string-array combos are still translated.
            if (node is ComboBox box && box.ItemsSource is not string[] && box.ItemsSource != null) return;
            // SetCurrentValue changes the shown text without replacing any binding or local value
            // set on the property.
            if (node is TextBlock text) text.SetCurrentValue(TextBlock.TextProperty, TranslateSemanticText(node, nameof(TextBlock.Text), text.Text));
            if (node is ContentControl content && content.Content is string contentText) content.Content = TranslateSemanticText(node, nameof(ContentControl.Content), contentText);
            if (node is HeaderedItemsControl groupHeader && groupHeader.Header is string itemsHeader) groupHeader.Header = TranslateSemanticText(node, nameof(HeaderedItemsControl.Header), itemsHeader);
            if (node is HeaderedContentControl contentGroup && contentGroup.Header is string header) contentGroup.Header = TranslateSemanticText(node, nameof(HeaderedContentControl.Header), header);
            if (node is Window window) window.Title = TranslateSemanticText(node, nameof(Window.Title), window.Title);
            if (node is FrameworkElement element && element.ToolTip is string tooltip) element.ToolTip = TranslateSemanticText(node, nameof(ToolTip), tooltip);
            if (node is FrameworkElement menuOwner && menuOwner.ContextMenu != null) Visit(menuOwner.ContextMenu);
            if (node is Visual or Visual3D) for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++) Visit(VisualTreeHelper.GetChild(node, i));
            if (node is FrameworkElement framework) foreach (DependencyObject child in LogicalTreeHelper.GetChildren(framework).OfType<DependencyObject>()) Visit(child);
            // A combo box's dropdown items sit in a popup that is not reached through the combo's
            // own children, so the popup content is visited explicitly.
            if (node is ComboBox cb && cb.Template?.FindName("PART_Popup", cb) is Popup popup && popup.Child != null) Visit(popup.Child);
        }
        // All of the application's windows are translated, not only this one.
        foreach (Window w in Application.Current.Windows) Visit(w);
    }

    private void OpenStreamPreview()
    {
        // Only one preview window exists at a time. A second request just brings the open one to
        // the front.
        if (streamPreview != null) { streamPreview.Activate(); return; }
        streamPreview = BuildStreamPreview();
        // Clearing the field on close lets the next call build a new window.
        streamPreview.Closed += (_, _) => streamPreview = null;
        streamPreview.Show();
    }

    internal Window BuildStreamPreview()
    {
        Window w = Dialog("Órbita Stream · Vista para OBS", 960, 900);
        w.FontSize = 16;
        w.MinWidth = 780;
        w.MinHeight = 550;
        var root = new DockPanel { Margin = new Thickness(20) };
        w.Content = root;
        var info = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(info, Dock.Top);
        root.Children.Add(info);
        // The loop object receives all its controls and the timer at the line below, before any
        // handler is attached or the timer is started.
        var loop = new OverlayPreviewLoop { owner = this, signature = "", clock = Stopwatch.StartNew(), oldPhase = -2, dataKey = "" };
        var copy = Btn("Copiar ruta para OBS", loop.CopyOverlayPath);
        DockPanel.SetDock(copy, Dock.Right);
        info.Children.Add(copy);
        info.Children.Add(new TextBlock { Text = "VISTA PREVIA · SESIÓN ACTUAL", FontSize = 12, Foreground = B("#BBA9CE"), VerticalAlignment = VerticalAlignment.Center });
        var settingsBar = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(settingsBar, Dock.Top);
        root.Children.Add(settingsBar);
        var alternate = new CheckBox { Content = "Alternar resumen, grilla y mesa final", IsChecked = settings.OverlayAlternate, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 18, 8) };
        settingsBar.Children.Add(alternate);
        settingsBar.Children.Add(new TextBlock { Text = "Resumen (s)", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 8) });
        // The text boxes show the stored durations after they pass through OverlayCycle.Seconds.
        var summaryTime = new TextBox { Text = OverlayCycle.Seconds(settings.OverlaySummarySeconds).ToString(), Width = 65, Margin = new Thickness(0, 0, 14, 8) };
        settingsBar.Children.Add(summaryTime);
        settingsBar.Children.Add(new TextBlock { Text = "Grilla (s)", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 8) });
        var gridTime = new TextBox { Text = OverlayCycle.Seconds(settings.OverlayGridSeconds).ToString(), Width = 65, Margin = new Thickness(0, 0, 12, 8) };
        settingsBar.Children.Add(gridTime);
        var notice = new TextBlock { FontSize = 11, Foreground = B("#AF9AC5"), MaxWidth = 220, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        settingsBar.Children.Add(notice);
        var host = new StackPanel();
        var scroll = new ScrollViewer { Content = host, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        root.Children.Add(scroll);
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        loop.host = host; loop.scroll = scroll; loop.summaryTime = summaryTime; loop.gridTime = gridTime; loop.notice = notice; loop.alternate = alternate; loop.timer = timer;
        alternate.Click += loop.OnAlternateClick;
        var apply = new Button { Content = "Aplicar" };
        apply.Click += loop.OnApplyClick;
        settingsBar.Children.Add(apply);
        settingsBar.Children.Add(Btn("Editar mesa final", loop.OpenFinalTable));
        settingsBar.Children.Add(Btn("Ver mesa final", loop.ShowFinalPhase));
        settingsBar.Children.Add(Btn("Reanudar alternancia", loop.ResumeRotation));
        settingsBar.Children.Add(Btn("Actualizar vista en OBS", loop.RefreshObs));
        timer.Tick += loop.OnTick;
        w.Closed += loop.OnClosed;
        // The content is refreshed once before the timer starts, so the window is filled straight
        // away instead of after the first 250 ms tick.
        loop.Refresh();
        timer.Start();
        return w;
    }

    /// <summary>
    /// Amounts are always formatted with en-US currency rules, whatever the interface language. For
    /// example, 1234.5m becomes "$1,234.50".
    /// </summary>
    private string Dollars(decimal amount) => amount.ToString("C2", CultureInfo.GetCultureInfo("en-US"));
}
