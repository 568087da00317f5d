/*
 * Builds the Mesa principal page and drives a mosaic of poker tables through an OBS or Streamlabs
 * connection: one main slot taken from MosaicRules.Order plus the remaining tables. PrepareFocus
 * checks the area and the chosen tables, returns any other showing mosaic, and has MosaicDriver
 * build the captures. It then records a FocusBinding with each table's process id. ShowFocus and
 * PromoteFocusWindow rely on those bindings and on focusLiveProfile and focusConnection still
 * matching the current profile and connection. ShowOnlyTable puts the scene back on the single
 * table capture.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

public partial class StreamApp : Window
{
    void FocusPage()
    {
        BeginWorkspacePage("Mesa principal", "Principal y miniaturas", "Una mesa grande y las demás como miniaturas, en el lugar de tu captura de mesas. Stream crea sus propias capturas y conserva tu escena, tu cámara y tus overlays.");
        // While this flag is set, FocusCountChanged ignores the selection changes that filling the
        // controls causes. The finally clears it even if building throws.
        focusLoading = true;
        try
        {
            // Removing the handler before adding it keeps exactly one handler on focusCount,
            // however often the page is rebuilt.
            focusCount.SelectionChanged -= FocusCountChanged; focusCount.SelectionChanged += FocusCountChanged;
            // The first index from MosaicRules.Order is the main slot, which gets the PRINCIPAL
            // label below.
            var profile = FocusProfile(); RefreshFocusChoices(); int main = MosaicRules.Order(profile)[0];
            // Act runs a task through RunFocus and rebuilds this page afterwards only if the user
            // is still on it.
            Button Act(string label, Func<Task> task) => Btn(label, () => RunFocus(async () => { await task(); if (activePage == "Mesa principal") FocusPage(); }));
            var tables = new StackPanel(); tables.Children.Add(Field("CANTIDAD DE MESAS", focusCount)); tables.Children.Add(Field("CAPTURA DE MESAS EN " + settings.Provider.ToUpperInvariant(), source));
            for (int i = 0; i < profile.Count; i++) tables.Children.Add(Field("MESA " + (i + 1) + (i == main ? " · PRINCIPAL" : ""), focusChoices[i]));
            var choose = new WrapPanel(); choose.Children.Add(Btn("Completar con mesas abiertas", FillOpenMosaicTables)); var apply = Act("Aplicar y mostrar miniaturas", ApplyMosaicTables); apply.Background = B("#8054E6"); choose.Children.Add(apply); tables.Children.Add(choose);
            tables.Children.Add(T(!profile.Prepared ? "Todavía no hay una distribución de " + profile.Count + " mesas. Elegí las mesas y pulsá Aplicar y mostrar miniaturas." : FocusActive && ReferenceEquals(focusLiveProfile, profile) ? "Mosaico visible en la escena «" + profile.TargetScene + "». Mostrar Mesa en la botonera pasa esa mesa a principal." : "Distribución guardada en la escena «" + profile.TargetScene + "». Aplicar cambia solo las mesas y conserva posiciones y tamaños.", 13));
            body.Children.Add(Card("Elegí las mesas", "No hace falta elegir ventanas en OBS ni en Streamlabs: Stream las asigna a sus capturas.", tables));
            var area = new WrapPanel(); var names = new[] { "X", "Y", "ANCHO", "ALTO", "SEPARACIÓN" }; var values = new[] { profile.X, profile.Y, profile.Width, profile.Height, profile.Gap };
            // The focusArea boxes map by index to X, Y, width, height and gap, and PrepareFocus
            // reads them back in the same order.
            for (int i = 0; i < focusArea.Length; i++) { focusArea[i].Text = values[i].ToString(); var box = (FrameworkElement)Field(names[i], focusArea[i]); box.Margin = new(0, 0, 12, 16); area.Children.Add(box); }
            var layout = new StackPanel(); layout.Children.Add(area); layout.Children.Add(T("Con X, Y, ancho y alto en 0, el mosaico ocupa el lugar y el tamaño de tu captura de mesas. Preparar / actualizar vuelve a crear y acomodar las capturas.", 12));
            var actions = new WrapPanel(); actions.Children.Add(Act("Preparar / actualizar", PrepareFocus)); actions.Children.Add(Act("Mostrar mosaico", ShowFocus)); actions.Children.Add(Act("Mostrar solo la principal", ShowOnlyMain)); actions.Children.Add(Act("Copiar diagnóstico", CopyFocusDiagnostic)); layout.Children.Add(actions);
            body.Children.Add(Card("Área del mosaico", "En píxeles del lienzo. La principal ocupa la parte superior y las miniaturas, una fila debajo.", layout));
        }
        finally { focusLoading = false; }
    }
    void FocusCountChanged(object sender, SelectionChangedEventArgs e) { if (!focusLoading && activePage == "Mesa principal") FocusPage(); }
    /// <summary>
    /// Offers every non-minimized poker table, sorted by title. A slot with a current selection
    /// keeps it only while that window is still listed. A slot without one falls back to the
    /// profile's saved window, but only when MatchFocusWindow finds exactly one match; an ambiguous
    /// match leaves the slot empty. The choice is read before the list is replaced.
    /// </summary>
    void RefreshFocusChoices()
    {
        var profile = FocusProfile(); var tables = Native.Windows().Where(Native.IsPokerTable).Where(t => !Native.IsIconic(t.Handle)).OrderBy(t => t.Title).ToArray();
        for (int i = 0; i < focusChoices.Length; i++)
        {
            var chosen = focusChoices[i].SelectedItem as StreamWindow ?? (i < profile.Windows.Length && MatchFocusWindow(tables, profile.Windows[i]) is { Length: 1 } match ? match[0] : null);
            focusChoices[i].ItemsSource = tables.ToList(); focusChoices[i].SelectedItem = tables.FirstOrDefault(t => t.Handle == chosen?.Handle);
        }
    }
    void RequireFocusConnection() { if (obs?.Connected != true) throw new IOException("Conectá " + settings.Provider + " desde Conexión para mostrar tus mesas."); }
    /// <summary>
    /// Returns every profile marked Showing except keep, and reports whether there were any.
    /// ShowOnlyTable uses that result to decide whether to restore the individual capture.
    /// </summary>
    async Task<bool> ReturnFocusMosaics(MosaicDriver driver, StreamMosaicProfile keep = null)
    {
        var showing = FocusSettings().Profiles.Where(p => p.Showing && p != keep).ToArray();
        foreach (var p in showing) await driver.Return(p);
        return showing.Length > 0;
    }
    async Task PrepareFocus()
    {
        RequireFocusConnection(); if (!ConfirmSetupMosaicRebuild()) return;
        var profile = FocusProfile(); var area = new int[focusArea.Length];
        // The gap (index 4) allows 0–200 and the other four values allow 0–16384. IntInRange
        // writes the parsed value into area[i].
        for (int i = 0; i < area.Length; i++) if (!IntInRange(focusArea[i].Text, 0, i == 4 ? 200 : 16384, out area[i])) throw new IOException("Revisá el área: X, Y, ancho, alto y separación son números enteros. Usá 0 para ocupar la captura de mesas.");
        var individual = source.SelectedItem as string ?? throw new IOException("Elegí la captura de mesas de " + settings.Provider + ".");
        // Only the first profile.Count slots are read, and an empty slot aborts before OBS is
        // touched.
        var tables = focusChoices.Take(profile.Count).Select(c => c.SelectedItem as StreamWindow ?? throw new IOException("Elegí una mesa abierta para cada lugar o usá Completar con mesas abiertas.")).ToArray();
        IdentifyFocusTables(tables); ValidateFocusTables(tables);
        // Identities are taken once here. The first callback given to Prepare recomputes them and
        // aborts if any table changed in the meantime.
        var identities = tables.Select(Native.ObsIdentity).ToArray(); var driver = new MosaicDriver(obs);
        await ReturnFocusMosaics(driver, profile);
        (profile.X, profile.Y, profile.Width, profile.Height, profile.Gap) = (area[0], area[1], area[2], area[3], area[4]);
        // The second callback gives the live size of table i from its window bounds: Left 100 and
        // Right 1380 give a width of 1280.
        await driver.Prepare(profile, identities, individual, () => { ValidateFocusTables(tables); if (!tables.Select(Native.ObsIdentity).SequenceEqual(identities)) throw new IOException("Cambió una mesa mientras se preparaba el mosaico. Volvé a intentar."); },
            i => { var r = Native.Bounds(tables[i].Handle); return (r.Right - r.Left, r.Bottom - r.Top); });
        // Each binding keeps its table's process id from prepare time. ValidateFocusBindings
        // compares it later to notice that a handle now belongs to another process.
        focusBindings.Clear(); foreach (var table in tables) { Native.GetWindowThreadProcessId(table.Handle, out uint pid); focusBindings.Add(new FocusBinding { Table = table, Pid = pid }); }
        // focusLiveProfile and focusConnection record which profile and connection the live mosaic
        // belongs to, and ShowFocus compares them by reference.
        focusLiveProfile = profile; focusConnection = obs; focusProvider = settings.Provider; SaveFocus(); await RefreshLiveTable();
        feedback.Text = "Mosaico de " + profile.Count + " mesas preparado en la escena «" + profile.TargetScene + "». Pulsá Mostrar mosaico para verlo.";
    }
    async Task ShowFocus()
    {
        RequireFocusConnection(); var profile = FocusProfile(); var driver = new MosaicDriver(obs);
        if (!profile.Prepared) throw new IOException("Primero elegí las mesas y pulsá Preparar / actualizar.");
        await ReturnFocusMosaics(driver, profile);
        // When the live mosaic belongs to another profile or connection, RecoverFocusMosaic(true)
        // tries to restore it. The next check throws if that did not make this profile live.
        if (!ReferenceEquals(focusLiveProfile, profile) || !ReferenceEquals(focusConnection, obs)) await RecoverFocusMosaic(true);
        if (!ReferenceEquals(focusLiveProfile, profile)) throw new IOException("Prepará el mosaico en la escena que estás usando.");
        await driver.Show(profile);
        // Slots whose binding is marked Hidden are hidden again after the mosaic is shown.
        for (int i = 0; i < focusBindings.Count; i++) if (focusBindings[i].Hidden) await driver.Hide(profile, i);
        focusLiveProfile = profile; focusConnection = obs; focusProvider = settings.Provider; SaveFocus(); await RefreshLiveTable();
        feedback.Text = "Mosaico visible con " + profile.Count + " mesas. Mostrar Mesa en la botonera pasa una miniatura a principal.";
    }
    async Task PromoteFocusWindow(StreamWindow win)
    {
        int slot = focusBindings.FindIndex(b => b.Table.Handle == win.Handle);
        if (slot < 0) throw new IOException("Esa mesa no está en el mosaico. Usá Solo mesa o cambiá las mesas en Mesa principal.");
        if (focusBindings[slot].Hidden || Native.IsIconic(win.Handle)) throw new IOException("Restaurá la mesa antes de pasarla a principal.");
        // ValidateFocusBindings is handed to the driver as the check it runs during promotion.
        await new MosaicDriver(obs).Promote(focusLiveProfile, slot, ValidateFocusBindings);
        SaveFocus(); await RefreshLiveTable(); feedback.Text = "Mesa principal: " + win.Title;
    }
    async Task ShowOnlyTable(StreamWindow table)
    {
        RequireFocusConnection(); var driver = new MosaicDriver(obs); var scene = await driver.Current();
        // The non-short-circuit | evaluates both sides. The individual capture is restored when a
        // mosaic was returned or when an enabled mosaic source is still in the current scene.
        if (await ReturnFocusMosaics(driver) | (await driver.SceneItems(scene)).Any(x => MosaicRules.IsSource(x.GetProperty("sourceName").GetString()) && x.GetProperty("sceneItemEnabled").GetBoolean()))
        { SaveFocus(); await driver.ShowIndividual(scene, source.SelectedItem as string ?? settings.Source); }
        await ShowObsWindow(table);
        feedback.Text = "Solo mesa: " + table.Title + ". El mosaico conserva su acomodo; volvé con Principal y miniaturas.";
    }
    async Task ShowOnlyMain()
    {
        StreamWindow main;
        // With a recovered live mosaic, the main slot's table is used. Otherwise the table with
        // liveHandle is used, then the one selected in windows.
        if (await RecoverFocusMosaic(false))
        {
            var binding = focusBindings[MosaicRules.Order(focusLiveProfile)[0]];
            if (binding.Hidden) throw new IOException("La mesa principal está cerrada o minimizada. Restaurala o usá Solo mesa en otra.");
            main = binding.Table;
        }
        else main = Native.Windows().FirstOrDefault(t => t.Handle == liveHandle) ?? windows.SelectedItem as StreamWindow ?? throw new IOException("Elegí una mesa con Mostrar Mesa en su botonera o desde Conexión.");
        await ShowOnlyTable(main);
    }
    void ValidateFocusTables(StreamWindow[] tables)
    {
        // The same window in two slots is refused.
        if (tables.Select(t => t.Handle).Distinct().Count() != tables.Length) throw new IOException("Elegí una mesa diferente para cada lugar.");
        foreach (var table in tables) if (!Native.IsWindow(table.Handle) || Native.IsIconic(table.Handle) || !Native.IsPokerTable(table)) throw new IOException("La mesa " + table.Title + " se cerró o está minimizada. Restaurala o elegí otra.");
    }
    void IdentifyFocusTables(StreamWindow[] tables)
    {
        // Streamlabs connections skip this step.
        if (obs is StreamlabsConnection) return;
        // Collects the handles of every open window whose title, ignoring case, is shared with
        // another window. Chosen tables in that set, or already in focusCaptureTitles, are passed
        // to Ensure.
        var repeated = Native.Windows().GroupBy(w => w.Title, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).SelectMany(g => g).Select(w => w.Handle).ToHashSet();
        foreach (var table in tables) if (repeated.Contains(table.Handle) || focusCaptureTitles.Contains(table.Handle)) focusCaptureTitles.Ensure(table.Handle);
    }
    void ValidateFocusBindings()
    {
        // One binding per slot with distinct handles is required. Hidden bindings skip the window
        // and process id check.
        var profile = focusLiveProfile ?? throw new IOException("Primero prepará el mosaico desde Mesa principal.");
        if (focusBindings.Count != profile.Count || focusBindings.Select(b => b.Table.Handle).Distinct().Count() != profile.Count) throw new IOException("Las mesas del mosaico no coinciden con sus capturas. Pulsá Preparar / actualizar.");
        foreach (var binding in focusBindings.Where(b => !b.Hidden)) { Native.GetWindowThreadProcessId(binding.Table.Handle, out uint pid); if (!Native.IsWindow(binding.Table.Handle) || pid != binding.Pid) throw new IOException("Una mesa del mosaico se cerró. Pulsá Preparar / actualizar."); }
    }
}
