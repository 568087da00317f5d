/*
 * Turns OCR word boxes (JSON objects with Text, X, Y, optional Width and Height) into tournament
 * schedule rows, and parses those rows or free text into Tournament objects. OcrText first tries
 * ReadColumns. ReadColumns finds a buy-in column by clustering price-like tokens by horizontal
 * center, groups words into rows by vertical center, takes each name from a horizontal band, and
 * emits one tab-separated line of time, name, amount and warning per row. When that yields null,
 * PlainOcrText joins words into lines anchored on times or on vertical proximity. Parse sends
 * tabbed text to ParseColumns and other text to a splitter on time markers, and both read amounts
 * through Money.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

public static class ScheduleImport
{
    /// <summary>
    /// Accepts an optional currency prefix, then digits in groups split by '.' or ',' of one to
    /// three digits, such as "1.250" or "$55"; it only detects candidates, and Money decides the
    /// value.
    /// </summary>
    static readonly Regex PriceToken = new("^(?:T?\\$|[€£¥￥₮])?\\s*\\d+(?:[.,]\\d{1,3})*$", RegexOptions.Compiled);
    /// <summary>
    /// The first branch finds H:MM anywhere unless it touches a digit or currency sign, and lets
    /// hour and minute reach 99, so callers reject out-of-range values; the second finds H.MM only
    /// at line start, with a valid hour and minute and text after it, so a price like 12.50 inside
    /// a line is not taken as a time.
    /// </summary>
    static readonly Regex TimeMarker = new("(?<![\\d$€£])(?<h>\\d{1,2})\\s*:\\s*(?<m>\\d{2})(?!\\d)|(?m)^\\s*(?<h>[01]?\\d|2[0-3])\\.(?<m>[0-5]\\d)(?=\\s+\\S)", RegexOptions.Compiled);

    private static List<Token> Tokens(JsonElement json)
    {
        // Anything other than an array yields no tokens, which makes ReadColumns return null.
        if (json.ValueKind != JsonValueKind.Array) return new List<Token>();
        // Width defaults to 12 when absent; Text, X, Y and Height are read with GetProperty, which
        // throws when one is missing.
        return json.EnumerateArray().Select(w => new Token(w.GetProperty("Text").GetString() ?? "", w.GetProperty("X").GetDouble(), w.GetProperty("Y").GetDouble(), w.TryGetProperty("Width", out var width) ? width.GetDouble() : 12, w.GetProperty("Height").GetDouble())).ToList();
    }

    private static double FindNameLeft(List<Token> words, double buyLeft, double extent)
    {
        // Tracks the rightmost edge covered so far, so overlapping words don't open a false gap.
        double previousRight = 0;
        // Only words left of 72% of the buy-in column's left edge are scanned, keeping price words
        // out of the search.
        foreach (var item in words.Where(w => w.X < buyLeft * 0.72).OrderBy(w => w.X))
        {
            double gap = item.X - previousRight;
            // The first gap of at least 14 found once the covered edge passes 4% of the extent
            // splits a left column from the names; with extent 1000, words ending at 60 and the
            // next word at 90 give a boundary of 75. Returning 0 lets every word count as name.
            if (previousRight > extent * .04 && gap >= 14) return (previousRight + item.X) / 2;
            previousRight = Math.Max(previousRight, item.X + item.Width);
        }
        return 0;
    }

    static bool ColumnMoney(string value, out decimal amount)
    {
        // Strips the wider set of currency prefixes, T$ included, that PriceToken allows, since
        // Money itself only trims $, € and £.
        value = Regex.Replace(value, @"^(?:T?\$|[€£¥￥₮])\s*", "");
        return Money(value, out amount);
    }

    static bool HasLetters(string text) => text.Any(char.IsLetter);

    static string CleanName(string text)
    {
        // Removes late-registration notes in Spanish or English together with a following
        // parenthesised note or clock time.
        text = Regex.Replace(text, @"\b(?:reg(?:istro)?\.?\s*tard[ií]o|late\s*reg(?:istration)?\.?|reg(?:istration)?\.?\s*ends?)\s*(?:\([^)]*\)|\d{1,2}:\d{2}(?::\d{2})?)?", "", RegexOptions.IgnoreCase);
        // Then removes any remaining clock time, with or without parentheses.
        text = Regex.Replace(text, @"\(?\b\d{1,2}:\d{2}(?::\d{2})?\b\)?", "");
        return Regex.Replace(text, @"\s+", " ").Trim();
    }

    // Number of distinct rows a group of tokens spans.
    private static int RowCount(List<Token> group)
    {
        var centers = new List<double>();
        foreach (var w in group)
        {
            // A token joins a row if its center lies within 6 of that row's first center; centers
            // 100, 104 and 112 count as 2 rows.
            if (!centers.Any(y => Math.Abs(y - w.Center) < 6)) centers.Add(w.Center);
        }
        return centers.Count;
    }

    private static string NameText(List<Token> words) => CleanName(string.Join(" ", words.OrderBy(w => w.X).Select(w => w.Text)));

    private record Token(string Text, double X, double Y, double Width, double Height)
    {
        public double Center => Y + Height / 2;
        public double MidX => X + Width / 2;
    }

    private record Word(string Text, double X, double Y, double Height)
    {
        public double Center => Y + Height / 2;
    }

    public static string? ReadColumns(JsonElement input, ImportColumns? mapping = null, double sourceWidth = 0)
    {
        // An object input must carry "words"; "enhancedWords" and "rowWords" are optional extra
        // OCR passes that vote on prices and names.
        var original = Tokens(input.ValueKind == JsonValueKind.Object ? input.GetProperty("words") : input);
        var enhanced = input.ValueKind == JsonValueKind.Object && input.TryGetProperty("enhancedWords", out var e) ? Tokens(e) : new List<Token>();
        var enhancedRows = input.ValueKind == JsonValueKind.Object && input.TryGetProperty("rowWords", out var er) ? Tokens(er) : new List<Token>();
        if (original.Count == 0) return null;
        // extent is the right edge of the widest word and serves as page width in the proportional
        // thresholds below.
        double extent = original.Max(w => w.X + w.Width);
        // Only price-like tokens right of 35% of the extent are column candidates.
        var prices = original.Concat(enhanced).Where(w => PriceToken.IsMatch(w.Text) && w.MidX > extent * .35).OrderBy(w => w.MidX).ToList();
        var groups = new List<List<Token>>();
        foreach (var w in prices)
        {
            // Tokens are sorted by MidX, so each joins the first group whose mean center is within
            // 22, building columns left to right.
            var existing = groups.FirstOrDefault(g => Math.Abs(g.Average(x => x.MidX) - w.MidX) < 22);
            if (existing is null) groups.Add([w]); else existing.Add(w);
        }
        int max = groups.Select(RowCount).DefaultIfEmpty(0).Max();
        // Fewer than two price rows means no column layout, and the null makes OcrText fall back
        // to plain text; a mapping bypasses this.
        if (max < 2 && mapping is null) return null;
        // A column must span at least 2 rows and 75% of the best column's rows; with a best of 8
        // rows, 6 are needed.
        var candidates = groups.Where(g => RowCount(g) >= Math.Max(2, max * .75)).ToList();
        // Columns where at least half the rows show a currency sign are preferred over bare
        // numbers.
        var recognizedPrices = candidates.Where(g => RowCount(g.Where(w => Regex.IsMatch(w.Text, "^(?:T?\\$|[€£¥￥₮])")).ToList()) >= RowCount(g) * .5).ToList();
        // The leftmost qualifying column wins; the placeholder at 75% of the extent is reached
        // only when a mapping is given, and the mapping overwrites it.
        var priceGroup = (recognizedPrices.Count > 0 ? recognizedPrices : candidates).OrderBy(g => g.Average(w => w.MidX)).FirstOrDefault() ?? [new Token("", extent * .75, 0, 1, 1)];
        double priceX = priceGroup.Average(w => w.MidX);
        double left = priceGroup.Min(w => w.X) - 8, right = priceGroup.Max(w => w.X + w.Width) + 8;
        // width only scales mapping fractions: the caller's value first, then the JSON "width",
        // then extent.
        double width = sourceWidth > 0 ? sourceWidth : input.ValueKind == JsonValueKind.Object && input.TryGetProperty("width", out var sw) ? sw.GetDouble() : extent;
        var structuralWords = original.Concat(enhanced).ToList();
        double nameLeft = FindNameLeft(structuralWords, left, extent), nameRight = priceX - 12;
        if (mapping is not null)
        {
            nameLeft = mapping.NameLeft * width;
            nameRight = mapping.NameRight * width;
            left = mapping.BuyLeft * width;
            right = mapping.BuyRight * width;
            // Mapping values are fractions of width, so 0.6 with width 1000 puts a boundary at
            // 600.
            priceX = (left + right) / 2;
        }
        var times = original.Where(w => w.X < left && Regex.IsMatch(w.Text, "^(?:[01]?\\d|2[0-3]):[0-5]\\d$")).OrderBy(w => w.Center).ToList();
        // A time column is ordered like the schedule, increasing towards midnight and never wrapping.
        bool timesOrdered = times.Count >= 2 && times.All(w => int.Parse(w.Text.Split(':')[0]) >= 6) && times.Zip(times.Skip(1), (a, b) => TimeSpan.Parse(a.Text) <= TimeSpan.Parse(b.Text)).All(v => v);
        // Numeric columns left of the price that span at least 3 rows and where at least 70% of
        // tokens sit more than 24 past the nearest word to their left on the same line are kept as
        // separate columns, and InName drops tokens within 22 of their centers. A token with no
        // left neighbour gets a gap of 0 and does not count.
        var auxiliaryColumns = groups.Where(g => RowCount(g) >= Math.Max(3, max * .75) && g.Average(w => w.MidX) < left && g.All(w => Regex.IsMatch(w.Text, "^\\d+(?:[.,]\\d+)?$")) && g.Count(w => w.X - original.Where(t => Math.Abs(t.Center - w.Center) < 6 && t.X + t.Width < w.X).Select(t => t.X + t.Width).DefaultIfEmpty(w.X).Max() > 24) >= g.Count * .7).Select(g => g.Average(w => w.MidX)).ToList();
        bool InName(Token token) => token.MidX >= nameLeft && token.X + token.Width <= nameRight && !auxiliaryColumns.Any(x => Math.Abs(token.MidX - x) < 22);
        var rowTokens = original.OrderBy(w => w.Center).ToList();
        var rows = new List<List<Token>>();
        foreach(var word in rowTokens)
        {
            var row = rows.LastOrDefault();
            // A word starts a new row when its center is more than max(5, 55% of its height) from
            // the running average of the last row; only the last row is compared.
            if (row is null || Math.Abs(row.Average(t => t.Center) - word.Center) > Math.Max(5, word.Height * .55)) rows.Add([word]);
            else row.Add(word);
        }
        var lines = new List<string>();
        foreach (var line in rows)
        {
            // height is the median token height (the upper middle for even counts), so one tall or
            // tiny token does not skew the tolerance.
            double y = line.Average(w => w.Center), height = line.Select(w => w.Height).OrderBy(h => h).ElementAt(line.Count / 2);
            var rowWordsLine = enhancedRows.Where(w => Math.Abs(w.Center - y) <= Math.Max(5, height * .55)).ToList();
            var enhancedRow = enhanced.Where(w => Math.Abs(w.Center - y) <= Math.Max(5, height * .55)).ToList();
            var all = line.Concat(enhancedRow).Concat(rowWordsLine);
            // The price is chosen by vote across all three passes: tokens in the band are grouped
            // by parsed amount, unparseable ones as -1, the most frequent amount wins with ties
            // going to the earliest group, and the token nearest the column center is kept.
            var priceWord = all.Where(w => w.MidX >= left && w.MidX <= right && PriceToken.IsMatch(w.Text)).ToList()
                .GroupBy(w => ColumnMoney(w.Text, out var a) ? a : -1m)
                .OrderByDescending(g => g.Count())
                .FirstOrDefault()?
                .OrderBy(w => Math.Abs(w.MidX - priceX))
                .FirstOrDefault();
            var nameWords = line.Where(InName).ToList();
            var enhancedNameWords = enhancedRow.Where(InName).ToList();
            string name = NameText(nameWords), enhancedName = NameText(enhancedNameWords), rowWordsName = NameText(rowWordsLine.Where(InName).ToList());
            bool usedEnhancedName = false;
            // An alternate pass replaces the name only when it has more than 3 extra letters;
            // "Mxd" (3) yields to "Mixed Game" (9).
            if (Score(enhancedName) > Score(name) + 3)
            {
                name = enhancedName;
                usedEnhancedName = true;
            }
            if (Score(rowWordsName) > Score(name) + 3) name = rowWordsName;
            // Accept real shortened names (>=3 letters), not just a pair of letters, and skip header lines.
            if (Score(name) >= 3 && !Regex.IsMatch(name, @"^(?:name|tournament name|nombre del torneo|nombre|torneo|tournament|evento|event|buy.?in|entrada|registro tard[ií]o|late registration)\s*$", RegexOptions.IgnoreCase))
            {
                // Section headings such as sit & go or cash games are kept only when the row also
                // has a price.
                bool isCashLine = Regex.IsMatch(name, @"^(?:flip\s*&?\s*go|sit\s*&?\s*go|cash games?|torneos|tournaments?)\b", RegexOptions.IgnoreCase);
                if (priceWord != null || !isCashLine)
                {
                    string time = "";
                    var timeWord = times.FirstOrDefault(w => Math.Abs(w.Center - y) < Math.Max(6d, height * .6));
                    if (timeWord is not null)
                    {
                        // The time is kept only if the time column is ordered and no mapping is
                        // used; otherwise the row is emitted without time and warned.
                        time = timesOrdered && mapping is null ? timeWord.Text : "";
                        // Time words are removed and the names rebuilt; in the enhanced pass only
                        // words with a colon within 12 of the time word are removed.
                        nameWords.RemoveAll(w => Regex.IsMatch(w.Text, @"^\d{1,2}:\d{2}(?::\d{2})?$"));
                        enhancedNameWords.RemoveAll(w => Math.Abs(w.X - timeWord.X) < 12 && w.Text.Contains(':'));
                        name = NameText(nameWords); enhancedName = NameText(enhancedNameWords);
                        if (Score(enhancedName) > Score(name) + 3) name = enhancedName;
                        if (Score(rowWordsName) > Score(name) + 3) name = rowWordsName;
                    }
                    if (mapping is not null)
                    {
                        time = "";
                        // With a mapping the time comes only from its time band; a negative
                        // TimeLeft means no time column, so the time stays empty.
                        if (mapping.TimeLeft >= 0) time = line.Where(w => w.MidX >= mapping.TimeLeft * width && w.MidX <= mapping.TimeRight * width).FirstOrDefault(w => Regex.IsMatch(w.Text, "^(?:[01]?\\d|2[0-3]):[0-5]\\d$"))?.Text ?? "";
                    }
                    name = Regex.Replace(name, @"(?<!\d)\d{1,2}:\d{2}(?::\d{2})?(?!\d)", "").Trim();
                    // Strip stray time fragments and late-registration notes left in the name.
                    name = Regex.Replace(name, @"^\s*(?:\d{1,2}:\d{2}(?::\d{2})?|\d+\s*(?:min|m|h|s))\s+", "", RegexOptions.IgnoreCase).Trim();
                    name = Regex.Replace(name, @"\b(?:reg(?:istro)?\.?\s*tard[ií]o|late\s*reg(?:istration)?\.?|reg(?:istration)?\.?\s*ends?)\s*(?:\([^)]*\)|\d{1,2}:\d{2}(?::\d{2})?)?", "", RegexOptions.IgnoreCase).Trim();
                    // Cleanup may leave fewer than 3 letters, so the name and cash-line checks run
                    // again.
                    if (Score(name) >= 3)
                    {
                        isCashLine = Regex.IsMatch(name, @"^(?:flip\s*&?\s*go|sit\s*&?\s*go|cash games?|torneos|tournaments?)\b", RegexOptions.IgnoreCase);
                        if (priceWord != null || !isCashLine)
                        {
                        decimal amount = 0;
                        bool buyInRead = priceWord is not null && ColumnMoney(priceWord.Text, out amount);
                        // Without a mapping, a priceless row lying wholly left of the price column
                        // is skipped rather than emitted with a warning.
                        if (mapping is null && !buyInRead && priceWord is null && line.All(w => w.X < left)) continue;
                        var warning = time.Length == 0 ? "Sin hora en la imagen" : "";
                        if (usedEnhancedName) warning += (warning.Length > 0 ? " · " : "") + "Nombre recuperado con contraste: revisar";
                        if (!buyInRead) warning += (warning.Length > 0 ? " · " : "") + "Revisar buy-in: no se pudo leer";
                        // Every line has four tab-separated fields; tabs in the name become
                        // spaces, and the amount uses invariant "0.##", so 55.00 prints as "55"
                        // and 1250.5 as "1250.5".
                        lines.Add(time + "\t" + name.Replace('\t', ' ') + "\t" + (buyInRead ? amount.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "") + "\t" + warning);
                    }
                }
                }
            }
        }
        // Score counts letters and drives every name comparison above.
        int Score(string text) => text.Count(char.IsLetter);
        // null signals that no row qualified.
        return lines.Count > 0 ? string.Join(Environment.NewLine, lines) : null;
    }
    private static List<Tournament> ParseColumns(string text)
    {
        var result = new List<Tournament>();
        foreach (var line in text.Replace("\r", "").Split('\n'))
        {
            var columns = line.Split('\t');
            // A line needs at least time, name and buy-in fields and a name containing letters.
            if (columns.Length < 3 || !HasLetters(columns[1])) continue;
            var time = columns[0].Trim();
            // An empty time is accepted; a non-empty one must parse as a TimeSpan below 24 hours,
            // so a day-prefixed value like "1.02:00" is dropped.
            if (time.Length > 0 && (!TimeSpan.TryParse(time, out var parsedTime) || parsedTime.TotalHours >= 24 || parsedTime.TotalHours < 0)) continue;
            bool ok = ColumnMoney(columns[2], out var amount);
            // An unreadable buy-in becomes 0; a fourth field, when present, is the warning,
            // otherwise a buy-in warning is set only on failure.
            result.Add(new() { Time = time, Name = columns[1].Trim(), BuyIn = ok ? amount : 0, ImportWarning = columns.Length > 3 ? columns[3] : !ok ? "Revisar buy-in" : "" });
        }
        return result;
    }

    public static bool Money(string text, out decimal value)
    {
        value = 0;
        // Spaces and non-breaking spaces are removed, so "1 250" reads as 1250.
        string candidate = Regex.Replace(text.Trim().TrimStart('$', '€', '£'), @"[\s\u00a0]", "");
        if (!Regex.IsMatch(candidate, @"^\d+(?:[.,]\d+)*$")) return false;
        int lastDot = candidate.LastIndexOf('.'), lastComma = candidate.LastIndexOf(',');
        // Mixed separators are unambiguous: '.' is decimal when it appears after ','
        // and ',' is decimal when it appears after '.'.
        if (lastDot >= 0 && lastComma >= 0)
        {
            // In "1.250,50" the last ',' follows the last '.', so ',' is decimal and the result is
            // 1250.50.
            char decimalSeparator = lastDot > lastComma ? '.' : ',';
            char thousandsSeparator = decimalSeparator == '.' ? ',' : '.';
            // Mixed forms need strict groups of three and then one or two decimals; "1,2.5" fails.
            if (!Regex.IsMatch(candidate, @"^\d{1,3}(?:" + Regex.Escape(thousandsSeparator.ToString()) + @"\d{3})+" +
                Regex.Escape(decimalSeparator.ToString()) + @"\d{1,2}$")) return false;
            candidate = candidate.Replace(thousandsSeparator.ToString(), "").Replace(decimalSeparator, '.');
        }
        else if (lastDot >= 0 || lastComma >= 0)
        {
            char separator = lastDot >= 0 ? '.' : ',';
            // With one separator kind, groups of exactly three digits read as thousands, so
            // "12.500" is 12500 and "1.250.000" is 1250000, while "12.5" or "1.25" fall through as
            // decimals and "1.2345" fails.
            if (Regex.IsMatch(candidate, @"^\d{1,3}(?:" + Regex.Escape(separator.ToString()) + @"\d{3})+$"))
                candidate = candidate.Replace(separator.ToString(), ""); // thousands, e.g. 1.250 / 1,250
            else if (Regex.IsMatch(candidate, @"^\d+" + Regex.Escape(separator.ToString()) + @"\d{1,2}$"))
                candidate = candidate.Replace(separator, '.'); // decimal, max two digits
            else return false;
        }
        return decimal.TryParse(candidate, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out value) && value >= 0;
    }
    public static List<Tournament> Parse(string text)
    {
        // Tab-separated text is the ReadColumns format and goes to ParseColumns.
        if (text.Contains('\t')) return ParseColumns(text);
        // Literal JSON escapes may still be present when this path is called raw.
        text = text.Replace("\\r\\n", "\n").Replace("\\n", "\n").Replace('\r', '\n');
        var markers = TimeMarker.Matches(text);
        var result = new List<Tournament>();
        for (int index = 0; index < markers.Count; index++)
        {
            var marker = markers[index];
            int hour = int.Parse(marker.Groups["h"].Value), minute = int.Parse(marker.Groups["m"].Value);
            if (hour > 23 || minute > 59) continue;
            // Each marker's text runs from its end to the next marker's start, or to the end of
            // the text.
            int start = marker.Index + marker.Length;
            int end = index + 1 < markers.Count ? markers[index + 1].Index : text.Length;
            string chunk = text[start..end];
            // Whitespace is collapsed and | ; • are trimmed from both ends.
            string line = Regex.Replace(chunk, @"\s+", " ").Trim(' ', '|', ';', '•');
            // Trailing runs of icon glyphs, a lone x or a bare $ are dropped.
            line = Regex.Replace(line, @"(?:\s+(?:▶|►|▷|×|✕|✖|🗑|⧉|x|\$))+$", "", RegexOptions.IgnoreCase).Trim();
            decimal amount = 0;
            // A single trailing buy-in marker (the template's last column) wins over any earlier $ in the name.
            var trailing = Regex.Match(line, @"\s+(?:[$€£]\s*)?(?<n>\d+(?:[.,]\d{1,3})*)\s*$");
            // "Bounty $5 Turbo 22" yields 22 and the name "Bounty $5 Turbo"; when the trailing
            // number fails Money, the first currency amount in the line is used and the name stays
            // whole, with amount 0 if none parses.
            if (trailing.Success && Money(trailing.Groups["n"].Value, out amount)) line = line[..trailing.Index].Trim();
            else { var match = Regex.Match(line, @"[$€£]\s*(\d+(?:[.,]\d{1,3})*)"); if (match.Success) Money(match.Groups[1].Value, out amount); }
            // Names under 3 characters are dropped; the time is zero padded, so "9.30" becomes
            // "09:30".
            if (line.Length >= 3) result.Add(new() { Time = $"{int.Parse(marker.Groups["h"].Value):00}:{int.Parse(marker.Groups["m"].Value):00}", Name = line, BuyIn = amount });
        }
        return result;
    }

    // Returns OCR text as tab-separated rows when a buy-in column is found, otherwise as plain lines.
    public static string OcrText(JsonElement json)
    {
        var columns = ReadColumns(json);
        if (columns is not null) return columns;
        // An object input is unwrapped to its words array for the plain path.
        if (json.ValueKind == JsonValueKind.Object) json = json.GetProperty("words");
        return PlainOcrText(json);
    }

    private static string PlainOcrText(JsonElement json)
    {
        // Word has no Width, so left-to-right order here uses X only.
        var words = json.EnumerateArray().Select(w => new Word((w.GetProperty("Text").GetString() ?? ""), w.GetProperty("X").GetDouble(), w.GetProperty("Y").GetDouble(), w.GetProperty("Height").GetDouble())).OrderBy(w => w.Center).ToList();
        if (words.Count == 0) return "";
        // Times in the most populated time column define the rows.
        var anchors = words.Where(w => Regex.IsMatch(w.Text, @"^\s*(?:[01]?\d|2[0-3]):[0-5]\d\s*$")).ToList();
        if (anchors.Count >= 2)
        {
            var timeColumns = new List<List<Word>>();
            foreach (var anchor in anchors)
            {
                // Times join a column when within 24 of the X of its first member.
                var column = timeColumns.FirstOrDefault(g => Math.Abs(g[0].X - anchor.X) < 24);
                if (column is null) timeColumns.Add([anchor]);
                else column.Add(anchor);
            }
            // The column with the most times wins, ties going to the leftmost first member, and
            // its times sorted top to bottom become the anchors.
            anchors = timeColumns.OrderByDescending(g => g.Count).ThenBy(g => g[0].X).First().OrderBy(w => w.Center).ToList();
        }
        // If that column holds a single time, grouping falls back to proximity lines.
        if (anchors.Count >= 2)
        {
            var rows = anchors.Select(_ => new List<Word>()).ToList();
            // gap is the median positive spacing between anchors; centers 100, 140, 185 and 220
            // give spacings 40, 45 and 35 and a gap of 40.
            double gap = anchors.Zip(anchors.Skip(1), (a, b) => b.Center - a.Center).Where(g => g > 0).DefaultIfEmpty(40).OrderBy(g => g).ElementAt((anchors.Count - 2) / 2);
            foreach (var word in words)
            {
                int index = Enumerable.Range(0, anchors.Count).OrderBy(i => Math.Abs(word.Center - anchors[i].Center)).First();
                // Each word joins its nearest anchor, but only within 0.55 gap above the first or
                // below the last anchor; with the numbers above, words centered outside 78 to 242
                // are dropped.
                if (word.Center >= anchors[0].Center - gap * .55 && word.Center <= anchors[^1].Center + gap * .55) rows[index].Add(word);
            }
            return string.Join(Environment.NewLine, rows.Select(row => string.Join(" ", row.OrderBy(w => w.X).ThenBy(w => w.Center).Select(w => w.Text))));
        }
        var lines = new List<List<Word>>();
        foreach (var w in words)
        {
            var line = lines.LastOrDefault();
            // Without anchors, a word starts a new line when more than max(6, 65% of its height)
            // from the last line's average center.
            if (line is null || Math.Abs(line.Average(x => x.Center) - w.Center) > Math.Max(6, w.Height * .65)) lines.Add([w]);
            else line.Add(w);
        }
        return string.Join(Environment.NewLine, lines.Select(row => string.Join(" ", row.OrderBy(w => w.X).Select(w => w.Text))));
    }
}
