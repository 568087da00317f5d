using System.Text.Json;

public class TorneosTests
{
    static object W(string text, double x, double y, double width = 40) => new { Text = text, X = x, Y = y, Width = width, Height = 16 };

    // A schedule screenshot as the Windows OCR script returns it: header, time, name, price columns.
    static JsonElement Screenshot(bool prices)
    {
        var words = new List<object> { W("Hora", 10, -20), W("Torneo", 100, -20, 60) };
        if (prices) words.Add(W("Buy-in", 400, -20));
        (string Time, string A, string B, string Price)[] rows = [("18:30", "Bounty", "Builder", "$22"), ("20:00", "Sunday", "Million", "$1,050"), ("21:15", "Turbo", "Knockout", "$5.50"), ("22:00", "Mystery", "Bounty", "")];
        for (int i = 0; i < rows.Length; i++)
        {
            words.Add(W(rows[i].Time, 10, 10 + 30 * i)); words.Add(W(rows[i].A, 100, 10 + 30 * i, 60)); words.Add(W(rows[i].B, 165, 10 + 30 * i, 60));
            if (prices && rows[i].Price.Length > 0) words.Add(W(rows[i].Price, 400, 10 + 30 * i, 30));
        }
        return JsonSerializer.SerializeToElement(new { width = 500, words });
    }

    static (string, string, decimal, string)[] Rows(List<Tournament> list) => list.Select(t => (t.Time, t.Name, t.BuyIn, t.ImportWarning)).ToArray();

    [Fact]
    public void PastedScheduleBecomesRows()
    {
        // Plain text: each time opens a row; the trailing amount (with or without $) is the buy-in; text before the first time is not a row.
        var plain = Store.Parse("Torneos de hoy $5\n18:30 Bounty Builder $22\n9:05 Hyper Turbo 21,60\n20.00 Main Event $1,250");
        Assert.Equal(new[] { ("18:30", "Bounty Builder", 22m, ""), ("09:05", "Hyper Turbo", 21.6m, ""), ("20:00", "Main Event", 1250m, "") }, Rows(plain));
        Assert.Empty(Store.Parse("Sin hora $5"));
        // Tab columns (what the OCR and column picker produce): the time may be empty; a bad time, a nameless row are dropped; an unreadable buy-in is kept at 0 with a warning.
        var columns = Store.Parse("18:30\tBounty Builder\t$22\n\tTurbo\t1.250\t\n25:00\tLate\t5\n7:00\t123\t5\n\tFreeroll?\tgratis");
        Assert.Equal(new[] { ("18:30", "Bounty Builder", 22m, ""), ("", "Turbo", 1250m, ""), ("", "Freeroll?", 0m, "Revisar buy-in") }, Rows(columns));
    }

    [Fact]
    public void OcrWordsBecomeRows()
    {
        // A price column found by itself: header skipped, the time column kept, a row with nothing in the price column dropped.
        var text = ScheduleImport.OcrText(Screenshot(true));
        Assert.Equal(new[] { ("18:30", "Bounty Builder", 22m, ""), ("20:00", "Sunday Million", 1050m, ""), ("21:15", "Turbo Knockout", 5.5m, "") }, Rows(Store.Parse(text)));
        // Chosen columns (fractions of the image width): every row is kept; without a time column each says so; with one, the time is read from it.
        var noTime = ScheduleImport.ReadColumns(Screenshot(true), new ImportColumns { NameLeft = .18, NameRight = .6, BuyLeft = .78, BuyRight = .9 });
        var chosen = Rows(Store.Parse(noTime!));
        Assert.Equal(4, chosen.Length);
        Assert.Equal(("", "Sunday Million", 1050m, "Sin hora en la imagen"), chosen[1]);
        Assert.Equal(("", "Mystery Bounty", 0m, "Sin hora en la imagen · Revisar buy-in: no se pudo leer"), chosen[3]);
        // The range 0–0.12 is 0–60 px, which covers the times at x = 10.
        var withTime = ScheduleImport.ReadColumns(Screenshot(true), new ImportColumns { NameLeft = .18, NameRight = .6, BuyLeft = .78, BuyRight = .9, TimeLeft = 0, TimeRight = .12 });
        Assert.Equal(new[] { "18:30", "20:00", "21:15", "22:00" }, Store.Parse(withTime!).Select(t => t.Time));
        // A name read better from the row words keeps winning on a row that also has a time.
        var rowWords = JsonSerializer.SerializeToElement(new { width = 500, words = Screenshot(true).GetProperty("words").EnumerateArray().Select(w => w.GetProperty("Text").GetString() switch { "Sunday" => W("5und4y", 100, 40, 60), "Million" => W("M1ll10n", 165, 40, 60), _ => (object)w }), rowWords = new[] { W("Sunday", 100, 40, 60), W("Million", 165, 40, 60) } });
        Assert.Equal(("20:00", "Sunday Million", 1050m, ""), Rows(Store.Parse(ScheduleImport.OcrText(rowWords)))[1]);
        // No price column: plain lines anchored on the times, read as pasted text.
        Assert.Equal(new[] { ("18:30", "Bounty Builder", 0m, ""), ("20:00", "Sunday Million", 0m, "") }, Rows(Store.Parse(ScheduleImport.OcrText(Screenshot(false)))).Take(2));
    }

    [Fact]
    public void MoneyFormats()
    {
        // "1.250" and "1,250" both read 1250. A separator followed by three digits groups
        // thousands, two digits make decimals, and when both appear the last one is the decimal.
        foreach (var (text, value) in new[] { ("1,250", 1250m), ("1.250", 1250m), ("21,60", 21.6m), ("$8.88", 8.88m), ("1.250,50", 1250.5m) })
        {
            Assert.True(ScheduleImport.Money(text, out var amount), text);
            Assert.Equal(value, amount);
        }
        // Four decimals, uneven grouping and trailing currency words are rejected, not truncated.
        foreach (var text in new[] { "12,3456", "1,25,0", "5 USD" }) Assert.False(ScheduleImport.Money(text, out _), text);
    }

    [Fact]
    public void SessionSummaryCountsFinishedTournaments()
    {
        var settings = new Settings { CurrentSessionId = "hoy", SessionStarted = new DateTime(2026, 5, 1, 10, 0, 0) };
        settings.Tournaments.AddRange([
            new Tournament { SessionId = "hoy", Status = "Cobré", BuyIn = 10, Entries = 2, Cash = 50, Place = 3, FinishedAt = new DateTime(2026, 5, 1, 12, 0, 0) },
            new Tournament { SessionId = "hoy", Status = "Afuera", BuyIn = 20, FinishedAt = new DateTime(2026, 5, 1, 11, 0, 0) },
            new Tournament { SessionId = "hoy", Status = "Jugando", BuyIn = 5 },
            new Tournament { SessionId = "hoy", Status = "Por abrir", BuyIn = 100 },
            new Tournament { SessionId = "ayer", Status = "Cobré", BuyIn = 1, Cash = 1000 }]);
        var s = SessionSummary.Calculate(settings);
        // Only the three started "hoy" rows count. Invested is 10×2 entries + 20 + 5 = 45,
        // finished is 20 + 20 = 40, and net is 50 − 40 = 10. The session is partial because one
        // row is still playing.
        Assert.Equal((3, 2, 1, 45m, 40m, 50m, 50m, 10m, true), (s.Tournaments, s.Finished, s.Paid, s.Invested, s.FinishedInvested, s.Cash, s.BestCash, s.Net, s.Partial));
        // ROI is net over finished investment: 10 / 40 = 25%.
        Assert.Equal(25m, s.Roi);
        // One paid out of two finished gives 50%.
        Assert.Equal(50m, s.Itm);
        Assert.Equal(new[] { 0m, -20m, 10m }, s.Curve); // the curve follows FinishedAt, not the list order
        var empty = SessionSummary.Calculate(new Settings());
        // With nothing finished, ROI and ITM are null instead of a division by zero, and the curve
        // still starts at 0.
        Assert.Equal((null, null, false), (empty.Roi, empty.Itm, empty.Partial));
        Assert.Equal(new[] { 0m }, empty.Curve);
    }
}
