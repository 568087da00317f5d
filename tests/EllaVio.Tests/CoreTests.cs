/*
 * Exercises the app's core rules against per-test temporary files and scripted OBS endpoints. It
 * covers connecting to OBS and scaling a capture, saving the replay buffer, logging stream
 * moments, and filtering and deleting study captures. It also covers guided setup, licence
 * requests and tokens, shortcut validation, and the overlay data file. xUnit builds a new instance
 * for each test, so each test gets its own directory, which Dispose deletes with everything
 * inside. Tests that go through Store wrap their body in WithRoot, which points the process-wide
 * Store.Root at that directory for the duration of the test.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

// Store.Root is process-wide: every test class that sets it belongs in this collection.
[Collection("Store.Root")]
public sealed class CoreTests : IDisposable
{
    /// <summary>
    /// The GUID in "N" format has no hyphens, which keeps the folder name short and makes every
    /// test instance's directory unique.
    /// </summary>
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ellavio-" + Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() => Directory.Delete(dir, true);
    /// <summary>
    /// Round-trips any object through System.Text.Json so fakes and assertions can read it with
    /// GetProperty, the same way replies from OBS are read.
    /// </summary>
    static JsonElement J(object value) => JsonSerializer.SerializeToElement(value);
    /// <summary>
    /// Creates any missing parent folders, writes a one-character file and returns its full path,
    /// so captures point at files that really exist when deletion is checked.
    /// </summary>
    string F(params string[] parts) { var path = Path.Combine(dir, Path.Combine(parts)); Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, "x"); return path; }
    /// <summary>
    /// The finally restores the previous root even when the test throws, so later tests in the same
    /// collection see the value they expect.
    /// </summary>
    void WithRoot(Action test) { var old = Store.Root; Store.Root = dir; try { test(); } finally { Store.Root = old; } }

    /// <summary>
    /// Connects on port 4455 and returns both the mock and the connection, so a test can reassign
    /// the pair in one tuple.
    /// </summary>
    static async Task<(ObsMockSocket, ObsConnection)> Obs(ObsMockSocket mock, string password = "secret")
    { var obs = new ObsConnection(mock); await obs.Connect(4455, password); return (mock, obs); }

    [Fact]
    public async Task ObsConnectsWithThePasswordOnly()
    {
        // The default password is the one the mock accepts, so after the handshake the mock is
        // authenticated and the connection reports itself connected.
        var (mock, obs) = await Obs(new ObsMockSocket());
        Assert.True(mock.Authenticated && obs.Connected);
        var refused = new ObsMockSocket();
        // Any exception type is accepted here; what matters is that a wrong password leaves the
        // mock unauthenticated.
        await Assert.ThrowsAnyAsync<Exception>(() => new ObsConnection(refused).Connect(4455, "otra"));
        Assert.False(refused.Authenticated);
    }

    [Fact]
    public async Task FixedAreaScalesTheCaptureInPlace()
    {
        // the mock refuses a transform that is not scale-inner or that carries position or crop
        var (mock, obs) = await Obs(new ObsMockSocket { FixedArea = true, BoundsWidth = 1280, BoundsHeight = 720 });
        await ObsFixedArea.Apply(obs, "Mesa");
        // Apply sends exactly these five requests in this order: the program scene is read a
        // second time just before the single SetSceneItemTransform.
        Assert.Equal(new[] { "GetCurrentProgramScene", "GetSceneItemList", "GetSceneItemTransform", "GetCurrentProgramScene", "SetSceneItemTransform" }, mock.Requests);
        // The bounds stay at 1280x720, so Apply changes how the capture scales inside its box
        // rather than resizing the box.
        Assert.Equal((1280d, 720d), (mock.BoundsWidth, mock.BoundsHeight));
        // A source name that is not found fails with a message that mentions the current scene.
        Assert.Contains("escena actual", (await Assert.ThrowsAsync<IOException>(() => ObsFixedArea.Apply(obs, "Otra mesa"))).Message);
        (mock, obs) = await Obs(new ObsMockSocket()); // no size yet
        // With no bounds size set on the mock, Apply throws before it writes any transform.
        await Assert.ThrowsAsync<IOException>(() => ObsFixedArea.Apply(obs, "Mesa"));
        Assert.DoesNotContain("SetSceneItemTransform", mock.Requests);
        // Transform also works on a bare JSON element: the width of -640 becomes a bounds width of
        // 640, and the scaleX of -1 is carried over unchanged.
        var flipped = J(ObsFixedArea.Transform(J(new { boundsType = "OBS_BOUNDS_NONE", width = -640.0, height = 360.0, scaleX = -1.0 })));
        Assert.Equal((640d, -1), (flipped.GetProperty("boundsWidth").GetDouble(), flipped.GetProperty("scaleX").GetInt32()));
    }

    /// <summary>
    /// Scripted replay-buffer endpoint: it keeps a profile dictionary, the buffer state and a log
    /// of request types, and it throws on any request type it does not list.
    /// </summary>
    sealed class ReplayObs
    {
        /// <summary>
        /// Keys are "category/name" pairs built the same way as in Key; the replay time starts at
        /// 20 seconds.
        /// </summary>
        public Dictionary<string, string> Profile = new() { ["Output/Mode"] = "Simple", ["SimpleOutput/RecRBTime"] = "20" };
        /// <summary>
        /// Fail names one request type that throws. Last stays empty until SaveReplayBuffer sets it
        /// to Saved.
        /// </summary>
        public bool Active; public int Buffer = 20; public long Ms; public string Last = "", Fail = "", Saved = Path.Combine(Path.GetTempPath(), "mano.mkv");
        public readonly List<string> Log = new();
        object Start() { Active = true; Buffer = int.Parse(Profile["SimpleOutput/RecRBTime"]); return new { }; } // OBS reads the profile when the buffer starts
        string Key(JsonElement d) => d.GetProperty("parameterCategory").GetString() + "/" + d.GetProperty("parameterName").GetString();
        public Task<JsonElement> Request(string type, object data)
        {
            Log.Add(type);
            // The throw comes after Log.Add, so a failing request still shows up in the log.
            if (type == Fail) throw new InvalidOperationException("OBS rechazó " + type);
            // Null data becomes a default JsonElement; only the profile cases read d.
            var d = data == null ? default : J(data);
            // Assignment arms such as SetProfileParameter, StopReplayBuffer and SaveReplayBuffer
            // evaluate to the assigned value, and that value is serialised as the reply.
            object r = type switch
            {
                "GetOutputList" => new { outputs = new[] { new { outputKind = "replay_buffer", outputName = "Replay Buffer" } } },
                "GetOutputStatus" => new { outputActive = Active, outputDuration = Ms },
                "GetOutputSettings" => new { outputSettings = new { max_time_sec = Buffer } },
                "GetProfileList" => new { currentProfileName = "Stream" },
                "GetProfileParameter" => new { parameterValue = Profile[Key(d)] },
                "SetProfileParameter" => Profile[Key(d)] = d.GetProperty("parameterValue").GetString()!,
                "GetReplayBufferStatus" => new { outputActive = Active },
                "StartReplayBuffer" => Start(),
                "StopReplayBuffer" => Active = false,
                "GetLastReplayBufferReplay" => new { savedReplayPath = Last },
                "SaveReplayBuffer" => Last = Saved,
                _ => throw new InvalidOperationException(type)
            };
            return Task.FromResult(J(r));
        }
    }

    [Fact]
    public async Task HandVideoNeedsAFullBufferAndWaitsTheReaction()
    {
        var obs = new ReplayObs { Active = true, Ms = 10_000 };
        var waited = TimeSpan.Zero;
        // The delay callback adds each wait to the mock's output duration, so recorded time only
        // advances while HandReplay waits. 15 and 5 add up to 20 seconds, which matches the mock's
        // 20-second buffer.
        var hand = new HandReplay(obs.Request, (t, _) => { waited += t; obs.Ms += (long)t.TotalMilliseconds; return Task.CompletedTask; }, p => p == obs.Saved, 15, 5);
        // With 10 s of output, less than the 15 s needed, Save refuses with a "llenando" message
        // and never asks OBS to save.
        Assert.Contains("llenando", (await Assert.ThrowsAsync<IOException>(() => hand.Save())).Message);
        Assert.DoesNotContain("SaveReplayBuffer", obs.Log);
        // 16 s of output clears the 15 s threshold.
        obs.Ms = 16_000;
        var ticks = new List<int>();
        // Save reports a countdown from 5 to 0 through the callback and waits 5 s in total before
        // returning the saved path. The existence check accepts that path.
        Assert.Equal(obs.Saved, await hand.Save(ticks.Add));
        Assert.Equal(new[] { 5, 4, 3, 2, 1, 0 }, ticks);
        Assert.Equal(TimeSpan.FromSeconds(5), waited);
        // OBS now holds 30 s instead of the 20 s the constructor values add up to, so Save
        // refuses.
        obs.Buffer = 30; // OBS keeps another duration than Stream's
        await Assert.ThrowsAsync<IOException>(() => hand.Save());
    }

    [Fact]
    public async Task ApplyDurationWritesTheTotalAndRestoresOnFailure()
    {
        var obs = new ReplayObs { Active = true };
        var hand = new HandReplay(obs.Request, (_, _) => Task.CompletedTask, null, 120, 10);
        // ApplyDuration writes 120 + 10 = 130 into the profile. Because the buffer restarts, Start
        // copies the new value into Buffer.
        Assert.True(await hand.ApplyDuration()); // the running buffer was restarted with 130 s
        Assert.Equal(("130", 130, true), (obs.Profile["SimpleOutput/RecRBTime"], obs.Buffer, obs.Active));
        Assert.False(await hand.ApplyDuration()); // already applied: nothing changes
        // StartReplayBuffer now throws, so ApplyDuration must fail and put the previous value of
        // 20 back into the profile.
        obs = new ReplayObs { Fail = "StartReplayBuffer" };
        hand = new HandReplay(obs.Request, (_, _) => Task.CompletedTask, null, 120, 10);
        Assert.Contains("valor anterior", (await Assert.ThrowsAsync<IOException>(() => hand.ApplyDuration())).Message);
        Assert.Equal("20", obs.Profile["SimpleOutput/RecRBTime"]);
    }

    [Fact]
    public void MomentsKeepSegmentsOffsetAndSurviveSaveAndLoad()
    {
        var now = DateTimeOffset.UtcNow;
        // Builds a moment time from an active output of ms milliseconds, observed the given number
        // of seconds after now.
        StreamMomentTime At(long ms, int seconds) => StreamMomentRules.FromObs(J(new { outputActive = true, outputDuration = ms }), now.AddSeconds(seconds));
        var book = new StreamMomentBook { BeforeSeconds = 60 };
        var run = StreamMomentRules.Add(book, "OBS Studio", At(120_000, 0));
        // 120 s of output at t=0 and 150 s at t=30 both put the output start at now minus 120 s,
        // so both moments join the same run.
        Assert.Same(run, StreamMomentRules.Add(book, "OBS Studio", At(150_000, 30)));
        // 5 s of output at t=60 puts the start at now plus 55 s, which differs from the first run,
        // so a new run begins.
        var restarted = StreamMomentRules.Add(book, "OBS Studio", At(5_000, 60));
        Assert.NotSame(run, restarted);
        // 10 s at t=65 implies the same start as the restarted run, but the trailing true still
        // forces a new run.
        Assert.NotSame(restarted, StreamMomentRules.Add(book, "OBS Studio", At(10_000, 65), true));
        // An inactive output has no duration to convert, so FromObs throws.
        Assert.Throws<IOException>(() => StreamMomentRules.FromObs(J(new { outputActive = false }), now));
        run.OffsetSeconds = -5; run.Moments[0].Note = "All-in en el river";
        // With an offset of -5 s, the moment at 120 000 ms maps to 115 000 ms of video. Review
        // starts BeforeSeconds (60 s) earlier, at 55 000 ms.
        Assert.Equal((115_000L, 55_000L), (StreamMomentRules.Video(run, run.Moments[0]), StreamMomentRules.Review(run, run.Moments[0])));
        // Review does not go below zero: 5 000 ms minus 60 s would be negative, so it returns 0.
        Assert.Equal(0, StreamMomentRules.Review(restarted, restarted.Moments[0]));
        var text = StreamMomentRules.Export(run);
        Assert.Contains("Video 00:01:55 · Revisar desde 00:00:55 · Original 00:02:00", text);
        Assert.Contains("All-in en el river", text);
        var path = Path.Combine(dir, "Momentos", "moments.json");
        // Saving twice makes the second save keep the first file as path.previous.
        StreamMomentRules.Save(path, book); StreamMomentRules.Save(path, book);
        var loaded = StreamMomentRules.Load(path);
        // All three runs round-trip, together with the offset and the note.
        Assert.Equal((3, -5, "All-in en el river"), (loaded.Runs.Count, loaded.Runs[0].OffsetSeconds, loaded.Runs[0].Moments[0].Note));
        Assert.True(File.Exists(path + ".previous"));
        File.WriteAllText(path, "{\"BeforeSeconds\":900,\"Runs\":[]}");
        // A book with a BeforeSeconds of 900 is refused on load.
        Assert.Throws<IOException>(() => StreamMomentRules.Load(path));
    }

    [Fact]
    public void CapturesFilterTagAndDeleteOnlyTheirOwnFiles()
    {
        var png = new StudyCapture { File = F("mesa.png"), Room = "PokerStars", Title = "Mesa 1", SessionId = "s1" };
        // Only "River" is kept after both toggles, and tagging a capture also marks it.
        StudyRules.ToggleTag(png, "River"); StudyRules.ToggleTag(png, "Otra");
        Assert.Equal(new[] { "River" }, png.Tags); Assert.True(png.Marked);
        // The filters are tag, state, room and session. The lowercase room filter still matches
        // the stored room name.
        Assert.True(StudyRules.Matches(png, "River", "Marcadas", "pokerstars", "s1"));
        Assert.False(StudyRules.Matches(png, "River", "Revisadas", "", ""));
        // "Todas" lets every tag and state through, but a different session or room still excludes
        // the capture.
        Assert.False(StudyRules.Matches(png, "Todas", "Todas", "", "s2"));
        Assert.False(StudyRules.Matches(png, "Todas", "Todas", "GGPoker", ""));
        var video = new StudyCapture { File = F("Videos", "mano.mp4"), MediaKind = "video" };
        var outside = new StudyCapture { File = F("otra", "mano.mp4"), MediaKind = "video" };
        var text = new StudyCapture { File = F("notas.txt") };
        var ledger = Path.Combine(dir, "captures.json");
        var all = new List<StudyCapture> { png, video, outside, text };
        // A list that holds the same capture twice is refused before anything is recycled.
        Assert.Throws<IOException>(() => StudyDeletion.Delete(ledger, new() { png, png }, new HashSet<string> { png.Id }, _ => { }));
        var recycled = new List<string>();
        // The png and the video inside the Videos folder are recycled. The video outside Videos
        // and the text file each add an error, yet the ledger is still saved.
        var result = StudyDeletion.Delete(ledger, all, all.Select(x => x.Id).ToHashSet(), recycled.Add);
        Assert.Equal(new[] { png.File, video.File }, recycled);
        Assert.Equal((2, true), (result.Errors.Count, result.Saved));
        // The ledger keeps only the two captures whose files were not recycled.
        Assert.Equal(new[] { outside.Id, text.Id }, JsonSerializer.Deserialize<List<StudyCapture>>(File.ReadAllText(ledger))!.Select(x => x.Id));
        // The backup holds the ledger as it was before deletion, with all four captures.
        Assert.Equal(4, JsonSerializer.Deserialize<List<StudyCapture>>(File.ReadAllText(result.Backup))!.Count);
    }

    [Fact]
    public void GuidedSetupForNewUsersAndExistingInstallations() => WithRoot(() =>
    {
        var fresh = new Settings();
        // A new install with no saved file starts the guide at step 0, and Initialize reports a
        // change.
        Assert.True(GuidedSetupRules.Initialize(fresh, false));
        Assert.Equal((false, true, 0), (fresh.GuidedSetup.Completed, fresh.GuidedSetup.InProgress, fresh.GuidedSetup.Step));
        File.WriteAllText(Store.FilePath, "{\"Provider\":\"OBS Studio\",\"Port\":4455}"); // saved before guided setup existed
        var old = Store.Load();
        // Passing true because the file exists marks the old settings as migrated and completed
        // and leaves the step at 2, with the guide not in progress.
        Assert.True(GuidedSetupRules.Initialize(old, File.Exists(Store.FilePath)));
        var setup = old.GuidedSetup;
        Assert.Equal((true, true, false, 2), (setup.Completed, setup.Migrated, setup.InProgress, setup.Step));
        setup.DisplayMode = "grilla"; setup.MosaicCount = 9;
        // A second Initialize reports no change, but it still resets the display mode to "single"
        // and the mosaic count from 9 to 6.
        Assert.False(GuidedSetupRules.Initialize(old, true));
        Assert.Equal(("single", 6, true), (setup.DisplayMode, setup.MosaicCount, setup.Completed));
        GuidedSetupRules.Start(setup);
        Assert.Equal((true, 0), (setup.InProgress, setup.Step));
        // Complete ends the guide at step 2 and clears the migrated flag.
        GuidedSetupRules.Complete(setup);
        Assert.Equal((true, false, false, 2), (setup.Completed, setup.Migrated, setup.InProgress, setup.Step));
    });

    [Fact]
    public void LicenceRequestAndVerification()
    {
        // NormalizeMachine yields the machine code form that Parse returns.
        var machine = IxdezoLicensing.NormalizeMachine("ORSPC1" + new string('A', 40));
        // Format then Parse survives Windows line endings, and the discount comes back trimmed and
        // upper-cased.
        IxdezoLicenseRequest.Parse(IxdezoLicenseRequest.Format(machine, " promo ").Replace("\n", "\r\n"), out var pc, out var discount);
        Assert.Equal((machine, "PROMO"), (pc, discount));
        // A bare machine code parses with an empty discount.
        IxdezoLicenseRequest.Parse(machine, out pc, out discount);
        Assert.Equal((machine, ""), (pc, discount));
        // A discount with a line break, one that starts with '=', and one of 33 characters are
        // each refused.
        foreach (var bad in new[] { "PROMO\nOTRO", "=1+1", new string('A', 33) })
            Assert.Throws<ArgumentException>(() => IxdezoLicenseRequest.Format(machine, bad));
        Assert.Throws<ArgumentException>(() => IxdezoLicenseRequest.Parse("Solicitud de licencia Órbita Stream\nPC: " + machine, out _, out _));
        // A code that has the prefix but is too short is refused.
        Assert.Throws<ArgumentException>(() => IxdezoLicenseRequest.Parse("ORSPC1XYZ", out _, out _));

        long now = IxdezoLicensing.UnixNow();
        var payload = IxdezoLicensing.Payload(new IxdezoLicenseData { Version = 1, Product = IxdezoLicensing.Product, Id = Guid.NewGuid().ToString("N"), Machine = machine, Customer = "Prueba", Issued = now - 60 });
        using var foreign = RSA.Create(3072); // not the product's key
        // The token is the "ORS1" prefix, the Encode-d payload and the Encode-d signature joined
        // by dots, so only the signing key is wrong.
        var token = "ORS1." + IxdezoLicensing.Encode(payload) + "." + IxdezoLicensing.Encode(foreign.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        Assert.False(IxdezoLicensing.Verify(token, machine, out var license, out var error));
        // A failed verification leaves license null and sets an error that says the licence is not
        // valid.
        Assert.Null(license); Assert.Contains("no es válida", error);
        Assert.False(IxdezoLicensing.Verify("ORS1.e30.AAAA", machine, out _, out _));

        // A version-2 licence issued in the past that expires after now is valid.
        Assert.True(IxdezoLicensing.ValidatePeriod(new() { Version = 2, Issued = now - 1000, Expires = now + 1000 }, now, out _));
        // Expiring exactly at now already counts as expired and fails with "venció".
        Assert.False(IxdezoLicensing.ValidatePeriod(new() { Version = 2, Issued = now - 1000, Expires = now }, now, out error));
        Assert.Contains("venció", error);
        // A licence issued in the future is refused.
        Assert.False(IxdezoLicensing.ValidatePeriod(new() { Version = 2, Issued = now + 1000, Expires = now + 2000 }, now, out _));
        // A version-1 licence is refused even with dates that would otherwise pass.
        Assert.False(IxdezoLicensing.ValidatePeriod(new() { Version = 1, Issued = now, Expires = now + 10 }, now, out _));
    }

    [Fact]
    public void ShortcutsNeedAModifierAndAreUnique()
    {
        // The default shortcuts must pass validation without throwing.
        ShortcutRules.Validate(ShortcutRules.Defaults());
        // the sound editor validates Shift + M alone
        Assert.Contains("Ctrl, Alt o Windows", Assert.Throws<IOException>(() => ShortcutRules.Validate(new() { [0] = new() { Modifiers = 4, Key = 0x4d } })).Message);
        var values = ShortcutRules.Defaults();
        // Copy gives action 2 the same combination as action 1, which validation refuses.
        values[2] = values[1].Copy();
        Assert.Contains("misma combinación", Assert.Throws<IOException>(() => ShortcutRules.Validate(values)).Message);
        values[1].Key = values[2].Key = 0; // two actions without a shortcut do not collide
        ShortcutRules.Validate(values);
    }

    [Fact]
    public void OverlayDataAndRotation() => WithRoot(() =>
    {
        // With 10 s of summary and 20 s of grid, one cycle here runs 0-10 summary, 10-30 grid and
        // 30-40 final table.
        var s = new Settings { OverlayAlternate = true, OverlaySummarySeconds = 10, OverlayGridSeconds = 20, FinalTableEnabled = true, FinalTableName = "Domingo" };
        s.FinalTableSession = s.CurrentSessionId;
        s.FinalTablePrizes.Add(new() { Place = 1, Prize = 1000 });
        Tournament T(string status, decimal buyIn, decimal cash = 0) => new() { SessionId = s.CurrentSessionId, Status = status, BuyIn = buyIn, Cash = cash };
        // The three current-session tournaments that are not "Por abrir" are counted, investing 10
        // + 20 + 5 = 35. The last one belongs to another session.
        s.Tournaments.AddRange(new[] { T("Cobré", 10, 55), T("Afuera", 20), T("Jugando", 5), T("Por abrir", 100), new Tournament { SessionId = "history-2024-01-01", Status = "Cobré", BuyIn = 1, Cash = 9 } });
        // Saving the settings also writes overlay-data.js into the root folder.
        Store.Save(s);
        var js = File.ReadAllText(Path.Combine(dir, "overlay-data.js"));
        Assert.StartsWith("window.STREAM_DATA=", js);
        // Strips the assignment prefix and the last character so only the JSON object is parsed.
        var data = JsonDocument.Parse(js["window.STREAM_DATA=".Length..^1]).RootElement;
        var summary = data.GetProperty("summary");
        // Finished covers "Cobré" and "Afuera". Net 25 is 55 minus those two buy-ins (10 + 20),
        // and the tournament still "Jugando" makes the summary partial.
        Assert.Equal((3, 2, 1, 35m, 55m, 25m, true), (summary.GetProperty("Tournaments").GetInt32(), summary.GetProperty("Finished").GetInt32(), summary.GetProperty("Paid").GetInt32(),
            summary.GetProperty("Invested").GetDecimal(), summary.GetProperty("Cash").GetDecimal(), summary.GetProperty("Net").GetDecimal(), summary.GetProperty("Partial").GetBoolean()));
        var final = data.GetProperty("finalTable");
        // The final table shows its name, one player for the single prize entry, and the 1000
        // prize.
        Assert.Equal((true, "Domingo", 1, 1000m), (final.GetProperty("show").GetBoolean(), final.GetProperty("name").GetString(), final.GetProperty("players").GetInt32(), final.GetProperty("prizes")[0].GetProperty("Prize").GetDecimal()));
        Assert.True(File.Exists(Store.FilePath));

        Assert.Equal(new[] { 0, 0, 1, 1, 2, 2, 0 }, new[] { 0, 9.9, 10, 29.9, 30, 39.9, 40 }.Select(t => OverlayCycle.Phase(s, t)));
        s.FinalTableSession = "otra"; // a final table of another session is not shown
        // Without the final table the cycle lasts 30 s, so t=30 wraps back to phase 0.
        Assert.Equal(new[] { 1, 0 }, new[] { 29.9, 30 }.Select(t => OverlayCycle.Phase(s, t)));
        s.OverlayAlternate = false;
        // Phase -1 means the overlay does not rotate when alternation is off.
        Assert.Equal(-1, OverlayCycle.Phase(s, 12));
    });
}
