/*
 * Translates the app's source strings into English or Portuguese; with code "es" they come back
 * unchanged. The static constructor loads two JSON catalogs embedded in the assembly. Each catalog
 * holds exact matches plus templates whose {n} placeholders are compiled into anchored regexes
 * with named groups. T tries the exact table, then a per-language cache, then the templates in
 * order, and caches what it gets. Set switches language and empties that cache, and LoadPreference
 * calls it with the "Language" value from the settings file. StreamMessageBox passes every message
 * box text and title through T.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using MessageBoxImage=System.Windows.MessageBoxImage;
namespace EllaVio;

public static class StreamLanguage
{
    /// <summary>
    /// Set stores only "en", "pt" or "es", so the catalog and pattern lookups below only ever see
    /// these three codes.
    /// </summary>
    public static string Code { get; private set; } = "es";
    static readonly Dictionary<string, Catalog> catalogs = new();
    static readonly Dictionary<string, (Regex Source, string Target)[]> patternSets = new();
    /// <summary>
    /// Any code other than "pt" maps to the English set; T returns before using it when Code is
    /// "es".
    /// </summary>
    static Catalog catalog => catalogs[Code == "pt" ? "pt" : "en"];
    static (Regex Source, string Target)[] patterns => patternSets[Code == "pt" ? "pt" : "en"];
    /// <summary>
    /// Holds pattern results keyed by the source text; exact-table hits are never stored here.
    /// </summary>
    static readonly Dictionary<string, string> cache = new();

    static StreamLanguage()
    {
        foreach (string code in new[] { "en", "pt" })
        {
            string name = code == "en" ? "English.json" : "Portuguese.json";
            using var stream = typeof(StreamLanguage).Assembly.GetManifestResourceStream("EllaVio." + name)!;
            var loaded = JsonSerializer.Deserialize<Catalog>(stream)!;
            catalogs[code] = loaded;
            // Example: the source "Hola {0}" escapes to "Hola\ \{0}", the inner replace turns
            // "\{0}" into the lazy group (?<p0>.+?), and \A…\z anchors the whole string, so "Hola
            // Ana" captures p0 = "Ana"; a match running past 30 ms throws instead of hanging.
            patternSets[code] = loaded.Patterns.Select(p => (new Regex("\\A" + Regex.Replace(Regex.Escape(p.Source), @"\\\{(\d+)\}", m => "(?<p" + m.Groups[1].Value + ">.+?)") + "\\z", RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(30)), p.Target)).ToArray();
        }
    }
    public static void Set(string? code)
    {
        Code = code is "en" or "pt" ? code : "es";
        // Cached entries belong to the previous language, so they must not survive the switch.
        cache.Clear();
    }
    public static string T(string? source)
    {
        if (source == null) return "";
        // Spanish text and strings over 16000 characters skip both translation and caching.
        if (Code == "es" || source.Length > 16000) return source;
        if (catalog.Exact.TryGetValue(source, out string? exact)) return exact;
        if (cache.TryGetValue(source, out var cached)) return cached;
        string result = source;
        // The first template that matches wins, so catalog order decides overlaps; if none
        // matches, the source itself is cached as the result.
        foreach (var pattern in patterns)
        {
            var match = pattern.Source.Match(source);
            if (!match.Success) continue;
            // Example: target "Hello {0}" with p0 = "Ana" yields "Hello Ana"; a {n} with no
            // matching group in the source becomes an empty string.
            result = Regex.Replace(pattern.Target, @"\{(\d+)\}", m => match.Groups["p" + m.Groups[1].Value].Value);
            break;
        }
        // Emptying the whole cache keeps it at no more than about 4001 entries.
        if (cache.Count > 4000) cache.Clear();
        cache[source] = result;
        return result;
    }
    public static void LoadPreference()
    {
        // A missing file, bad JSON or a non-string value is swallowed and leaves the language as
        // it was; a JSON null gives Set(null), which selects "es".
        try { using var document = JsonDocument.Parse(File.ReadAllText(Store.FilePath)); if (document.RootElement.TryGetProperty("Language", out var language)) Set(language.GetString()); }
        catch { }
    }
    /// <summary>
    /// Deserialized from the embedded JSON, whose property names must match Exact and Patterns.
    /// </summary>
    public sealed class Catalog
    {
        public Dictionary<string, string> Exact { get; set; } = new();
        public Pattern[] Patterns { get; set; } = Array.Empty<Pattern>();
    }
    public sealed class Pattern
    {
        public string Source { get; set; } = "";
        public string Target { get; set; } = "";
    }
}

public static class StreamMessageBox
{
    /// <summary>
    /// Each overload translates text and title before passing them to the WPF message box.
    /// </summary>
    public static MessageBoxResult Show(string text, string title) => System.Windows.MessageBox.Show(StreamLanguage.T(text), StreamLanguage.T(title));
    public static MessageBoxResult Show(string text, string title, MessageBoxButton buttons) => System.Windows.MessageBox.Show(StreamLanguage.T(text), StreamLanguage.T(title), buttons);
    public static MessageBoxResult Show(string text, string title, MessageBoxButton buttons, MessageBoxImage image) => System.Windows.MessageBox.Show(StreamLanguage.T(text), StreamLanguage.T(title), buttons, image);
    public static MessageBoxResult Show(Window owner, string text, string title) => System.Windows.MessageBox.Show(owner, StreamLanguage.T(text), StreamLanguage.T(title));
    public static MessageBoxResult Show(Window owner, string text, string title, MessageBoxButton buttons) => System.Windows.MessageBox.Show(owner, StreamLanguage.T(text), StreamLanguage.T(title), buttons);
    public static MessageBoxResult Show(Window owner, string text, string title, MessageBoxButton buttons, MessageBoxImage image) => System.Windows.MessageBox.Show(owner, StreamLanguage.T(text), StreamLanguage.T(title), buttons, image);
    public static MessageBoxResult Show(Window owner, string text, string title, MessageBoxButton buttons, MessageBoxImage image, MessageBoxResult initial)
        => System.Windows.MessageBox.Show(owner, StreamLanguage.T(text), StreamLanguage.T(title), buttons, image, initial);
}
