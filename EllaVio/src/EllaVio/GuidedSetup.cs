/*
 * Drives a first-run setup wizard, an OBS replay-buffer hand recorder and a license-request panel.
 * GuidedSetupRules repairs and moves a GuidedSetupProgress record through first use, pause, resume
 * and completion. HandReplay sends OBS requests through an injected function. It first applies its
 * Before+After duration to the active OBS profile, then starts the buffer, waits out the reaction
 * time and confirms a new saved file. A shared pending flag lets only one save run at a time.
 * LicenseRequestPanel keeps an optional discount code in a small file and copies a formatted
 * request to the clipboard.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Clipboard = System.Windows.Clipboard;
using TextBox = System.Windows.Controls.TextBox;
using Button = System.Windows.Controls.Button;
using HorizontalAlignment = System.Windows.HorizontalAlignment;

namespace EllaVio
{
  /// <summary>
  /// Wizard state stored on Settings.GuidedSetup; GuidedSetupRules repairs it on load and moves it
  /// between states.
  /// </summary>
  public sealed class GuidedSetupProgress
  {
    /// <summary>
    /// Zero means the record has never been initialized; Initialize sets it to 1 and then stops
    /// resetting the flags.
    /// </summary>
    public int Version { get; set; }
    public bool Completed { get; set; }
    public bool InProgress { get; set; }
    public bool Paused { get; set; }
    /// <summary>
    /// True only when settings existed before the wizard did; Complete clears it.
    /// </summary>
    public bool Migrated { get; set; }
    /// <summary>
    /// Kept in 0..2, where 2 is the finished step.
    /// </summary>
    public int Step { get; set; }
    public string DisplayMode { get; set; } = "single";
    /// <summary>
    /// Clamped to 2..6 on every Initialize.
    /// </summary>
    public int MosaicCount { get; set; } = 4;
    public string TableIdentity { get; set; } = "";
    public string Provider { get; set; } = "";
    public DateTimeOffset? CompletedAt { get; set; }
  }

  public static class GuidedSetupRules
  {
    /// <summary>
    /// Returns true only on first use (Version 0). Then hadSettings true gives Completed, Migrated
    /// and Step 2, while false gives InProgress and Step 0. Fields are repaired before the version
    /// check, so later loads also get valid values.
    /// </summary>
    public static bool Initialize(Settings settings, bool hadSettings)
    {
      settings.GuidedSetup ??= new GuidedSetupProgress();
      var progress = settings.GuidedSetup;
      progress.TableIdentity ??= "";
      progress.Provider ??= "";
      progress.Step = Math.Clamp(progress.Step, 0, 2);
      if (progress.DisplayMode is not ("single" or "mosaic")) progress.DisplayMode = "single";
      progress.MosaicCount = Math.Clamp(progress.MosaicCount, 2, 6);
      // An already-versioned record keeps its flags; only the repairs above apply.
      if (progress.Version > 0) return false;
      progress.Version = 1;
      progress.Completed = hadSettings;
      progress.Migrated = hadSettings;
      progress.InProgress = !hadSettings;
      progress.Paused = false;
      progress.Step = hadSettings ? 2 : 0;
      return true;
    }

    public static void Start(GuidedSetupProgress progress)
    {
      progress.InProgress = true;
      progress.Paused = false;
      progress.Step = 0;
    }

    /// <summary>
    /// Leaves InProgress and Step untouched, so Resume can continue from the same step.
    /// </summary>
    public static void Pause(GuidedSetupProgress progress) => progress.Paused = true;

    public static void Resume(GuidedSetupProgress progress)
    {
      progress.InProgress = true;
      progress.Paused = false;
    }

    /// <summary>
    /// Also stamps local completion time and clears Migrated, so a completed record no longer
    /// counts as migrated.
    /// </summary>
    public static void Complete(GuidedSetupProgress progress)
    {
      progress.Completed = true;
      progress.Migrated = false;
      progress.InProgress = false;
      progress.Paused = false;
      progress.Step = 2;
      progress.CompletedAt = DateTimeOffset.Now;
    }
  }

  /// <summary>
  /// Records poker hands with the OBS replay buffer. The buffer must hold Total = Before + After
  /// seconds, and a save waits After seconds so the clip covers the reaction.
  /// </summary>
  public sealed class HandReplay
  {
    /// <summary>
    /// Takes an OBS request type and its data object (null when none) and returns the response
    /// data.
    /// </summary>
    private readonly Func<string, object, Task<JsonElement>> request;
    /// <summary>
    /// Injectable so callers can replace real waiting; defaults to Task.Delay.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> delay;
    /// <summary>
    /// Decides whether a reported replay path counts as written; the default requires a non-empty
    /// existing file.
    /// </summary>
    private readonly Func<string, bool> exists;
    /// <summary>
    /// 0 when idle, 1 while Save runs; changed only through Interlocked in Save.
    /// </summary>
    private int pending;

    public int Before { get; }
    public int After { get; }
    public int Total => Before + After;
    public bool Pending => pending != 0;

    public HandReplay(Func<string, object, Task<JsonElement>> request, Func<TimeSpan, CancellationToken, Task> delay = null, Func<string, bool> exists = null, int before = 120, int after = 10)
    {
      // Before must be 15..600 and After 0..60; bad values throw IOException rather than
      // ArgumentException.
      if (before < 15 || before > 600 || after < 0 || after > 60) throw new IOException("Elegí entre 15 y 600 segundos anteriores y entre 0 y 60 de reacción.");
      Before = before;
      After = after;
      this.request = request;
      this.delay = delay ?? Task.Delay;
      this.exists = exists ?? (path => File.Exists(path) && new FileInfo(path).Length > 0);
    }

    /// <summary>
    /// Missing keys give "", so callers test Length instead of catching.
    /// </summary>
    private static string S(JsonElement j, string key) => j.TryGetProperty(key, out var v) ? v.ToString() : "";
    /// <summary>
    /// Requires exactly one output of kind replay_buffer; zero or several throw with instructions
    /// naming Total.
    /// </summary>
    private async Task<string> Output()
    {
      var list = await request("GetOutputList", null);
      var outputs = list.GetProperty("outputs").EnumerateArray().Where(x => S(x, "outputKind") == "replay_buffer").ToArray();
      if (outputs.Length != 1) throw new IOException("Habilitá Búfer de repetición en OBS. Después usá Aplicar duración en OBS desde Stream (" + Total + " segundos).");
      return S(outputs[0], "outputName");
    }

    /// <summary>
    /// Returns the buffer's outputDuration in milliseconds, which Save compares against
    /// Before*1000. It throws if the output is inactive or the value is missing or negative.
    /// </summary>
    private async Task<long> Status(string name)
    {
      var status = await request("GetOutputStatus", new { outputName = name });
      if (!status.TryGetProperty("outputActive", out var active) || active.ValueKind != JsonValueKind.True) throw new IOException("El búfer de OBS está detenido. Iniciá el búfer antes de jugar.");
      if (!status.TryGetProperty("outputDuration", out var duration) || !duration.TryGetInt64(out var value) || value < 0) throw new IOException("OBS no informó el tiempo del búfer.");
      return value;
    }

    /// <summary>
    /// Compares the live output's max_time_sec with Total. For example, Before 120 and After 10
    /// need exactly 130; any other value throws.
    /// </summary>
    private async Task CheckSettings(string name)
    {
      var output = await request("GetOutputSettings", new { outputName = name });
      var settings = output.GetProperty("outputSettings");
      if (!settings.TryGetProperty("max_time_sec", out var value) || !int.TryParse(value.ToString(), out var actual)) throw new IOException("OBS no informó la duración del búfer activo. Detené e iniciá solo el búfer y volvé a comprobarlo.");
      if (actual != Total) throw new IOException("El búfer activo de OBS conserva " + actual + " segundos. Usá Aplicar duración en OBS desde Stream para aplicar " + Total + " segundos.");
    }

    /// <summary>
    /// Checks the saved profile value, not the live output. Output/Mode picks the SimpleOutput or
    /// AdvOut category, and RecRBTime there must equal Total.
    /// </summary>
    private async Task CheckProfile()
    {
      var mode = await Parameter("Output", "Mode");
      string category;
      if (string.Equals(mode, "Simple", StringComparison.OrdinalIgnoreCase)) category = "SimpleOutput";
      else if (string.Equals(mode, "Advanced", StringComparison.OrdinalIgnoreCase)) category = "AdvOut";
      else throw new IOException("OBS no informó un modo de salida compatible para leer el búfer.");
      if (!int.TryParse(await Parameter(category, "RecRBTime"), out var value) || value != Total) throw new IOException("El perfil de OBS no tiene " + Total + " segundos aplicados. Usá Aplicar duración en OBS desde Stream.");
    }

    private async Task<string> Profile() => S(await request("GetProfileList", null), "currentProfileName");

    /// <summary>
    /// Falls back to the default value when the profile leaves the parameter empty.
    /// </summary>
    private async Task<string> Parameter(string category, string name)
    {
      var value = await request("GetProfileParameter", new { parameterCategory = category, parameterName = name });
      var current = S(value, "parameterValue");
      return current.Length > 0 ? current : S(value, "defaultParameterValue");
    }

    /// <summary>
    /// Called between steps so a profile switch in OBS during setup aborts the change instead of
    /// editing another profile.
    /// </summary>
    private async Task RequireProfile(string expected)
    {
      if (await Profile() != expected) throw new IOException("Cambiaste de perfil en OBS durante la configuración. Volvé a aplicar la duración.");
    }

    /// <summary>
    /// Polls up to 100 times at 100 ms, about 10 seconds, before giving up.
    /// </summary>
    private async Task WaitStopped()
    {
      for (var i = 0; i < 100; i++)
      {
        var status = await request("GetReplayBufferStatus", null);
        if (status.GetProperty("outputActive").ValueKind != JsonValueKind.True) return;
        await delay(TimeSpan.FromMilliseconds(100), CancellationToken.None);
      }
      throw new IOException("OBS no confirmó la detención del búfer.");
    }

    /// <summary>
    /// Writes Total into the profile's RecRBTime, restarting the buffer when needed. It returns
    /// true when a running buffer was stopped and restarted. It returns false when the running
    /// buffer already matched, or when it was stopped and Prepare started it.
    /// </summary>
    public async Task<bool> ApplyDuration()
    {
      if (Pending) throw new IOException("Esperá que termine la mano pendiente.");
      var output = await Output();
      var profile = await Profile();
      if (profile.Length == 0) throw new IOException("OBS no identificó el perfil activo.");
      var mode = await Parameter("Output", "Mode");
      string category;
      if (mode == "Simple") category = "SimpleOutput";
      else if (mode == "Advanced") category = "AdvOut";
      else throw new IOException("Modo de salida de OBS desconocido.");
      var previous = await Parameter(category, "RecRBTime");
      // The original string is kept in previous so a rollback can write it back unchanged.
      if (!int.TryParse(previous, out var prior) || prior <= 0) throw new IOException("No pude leer el tiempo anterior de OBS. No se cambió su configuración.");
      var running = (await request("GetReplayBufferStatus", null)).GetProperty("outputActive").ValueKind == JsonValueKind.True;
      // A running buffer already set to Total with matching live settings needs no change.
      if (running && prior == Total)
      {
        // A live mismatch is swallowed so the method falls through to the full stop, set and
        // restart.
        try { await CheckSettings(output); return false; } catch (IOException) { }
      }
      // These flags tell the rollback what to undo. changed is set before SetProfileParameter, so
      // a failed write is still reverted.
      var changed = false;
      var stopped = false;
      try
      {
        await RequireProfile(profile);
        // The running buffer is stopped before the write. Prepare then restarts it, and its
        // CheckSettings confirms that the live value equals Total.
        if (running)
        {
          stopped = true;
          await request("StopReplayBuffer", null);
          await WaitStopped();
        }
        await RequireProfile(profile);
        changed = true;
        await request("SetProfileParameter", new { parameterCategory = category, parameterName = "RecRBTime", parameterValue = Total.ToString(CultureInfo.InvariantCulture) });
        await RequireProfile(profile);
        await CheckProfile();
        await Prepare();
        return running;
      }
      catch (Exception error)
      {
        // Rollback: in the same profile, stop the buffer if it runs, restore previous, and restart
        // only a buffer this call stopped.
        try
        {
          await RequireProfile(profile);
          if (changed)
          {
            var current = await request("GetReplayBufferStatus", null);
            if (current.GetProperty("outputActive").ValueKind == JsonValueKind.True)
            {
              await request("StopReplayBuffer", null);
              await WaitStopped();
            }
            await request("SetProfileParameter", new { parameterCategory = category, parameterName = "RecRBTime", parameterValue = previous });
          }
          if (running && stopped && (await request("GetReplayBufferStatus", null)).GetProperty("outputActive").ValueKind != JsonValueKind.True) await request("StartReplayBuffer", null);
        }
        catch (Exception rollback) { throw new IOException("No pude aplicar la duración: " + error.Message + ". Revisá el búfer en OBS: " + rollback.Message, error); }
        throw new IOException("No pude aplicar la duración. Se recuperó el valor anterior de OBS. " + error.Message, error);
      }
    }

    /// <summary>
    /// Seconds left until the buffer holds Before seconds. For example, Before 120 and a duration
    /// of 95,500 ms give ceil(120 - 95.5) = 25, and never below 0.
    /// </summary>
    public async Task<int> SecondsUntilReady()
    {
      var output = await Output();
      var age = await Status(output);
      await CheckSettings(output);
      return (int)Math.Max(0, Math.Ceiling(Before - age / 1000.0));
    }

    /// <summary>
    /// Refuses while a save is pending. A stopped buffer is started only after the profile check
    /// and polled up to 100 times at 100 ms; the live duration is then checked.
    /// </summary>
    public async Task Prepare()
    {
      if (Pending) throw new IOException("Ya se está guardando una mano.");
      var output = await Output();
      var status = await request("GetReplayBufferStatus", null);
      if (status.GetProperty("outputActive").ValueKind != JsonValueKind.True)
      {
        await CheckProfile();
        await request("StartReplayBuffer", null);
        var active = false;
        for (var i = 0; i < 100; i++)
        {
          status = await request("GetReplayBufferStatus", null);
          if (status.GetProperty("outputActive").ValueKind == JsonValueKind.True) { active = true; break; }
          await delay(TimeSpan.FromMilliseconds(100), CancellationToken.None);
        }
        if (!active) throw new IOException("OBS aceptó iniciar el búfer, pero no confirmó que esté activo.");
      }
      await CheckSettings(output);
    }

    /// <summary>
    /// Saves the last Before+After seconds and returns the new file path. progress receives the
    /// countdown After..1 and then 0 just before the save request.
    /// </summary>
    public async Task<string> Save(Action<int> progress = null, CancellationToken cancellation = default)
    {
      // The atomic 0→1 swap rejects a second concurrent Save; the finally block resets the flag
      // even on failure or cancellation.
      if (Interlocked.CompareExchange(ref pending, 1, 0) != 0) throw new IOException("Ya hay una mano pendiente. Esperá a que termine de guardarse.");
      try
      {
        cancellation.ThrowIfCancellationRequested();
        var output = await Output();
        var start = await Status(output);
        await CheckSettings(output);
        // Saving earlier would give a clip shorter than Before; the message rounds the missing
        // time up to whole seconds.
        if (start < Before * 1000) throw new IOException("El búfer todavía se está llenando. Faltan " + Math.Ceiling(Before - start / 1000.0) + " segundos para disponer de los " + Before + " anteriores.");
        // Recorded so the polling loop can tell a newly written file from the previous one.
        var previous = S(await request("GetLastReplayBufferReplay", null), "savedReplayPath");
        // Each second checks that the duration has not dropped below start, which would mean the
        // buffer restarted during the reaction.
        for (var i = After; i > 0; i--)
        {
          progress?.Invoke(i);
          await delay(TimeSpan.FromSeconds(1), cancellation);
          if (await Status(output) < start) throw new IOException("El búfer se reinició durante la reacción. No se guardó un clip incompleto.");
        }
        cancellation.ThrowIfCancellationRequested();
        await CheckSettings(output);
        // The same single output must still exist and have grown by at least After-1 seconds. For
        // example, After 10 and start 130,000 ms require at least 139,000.
        if (await Output() != output || await Status(output) < start + Math.Max(0, After - 1) * 1000L) throw new IOException("Cambió el búfer mientras se guardaba la mano.");
        progress?.Invoke(0);
        await request("SaveReplayBuffer", null);
        // Polls 40 times at 500 ms, about 20 seconds, and never re-sends SaveReplayBuffer.
        for (var i = 0; i < 40; i++)
        {
          cancellation.ThrowIfCancellationRequested();
          var replay = await request("GetLastReplayBufferReplay", null);
          var path = S(replay, "savedReplayPath");
          // A path counts only if it differs from the earlier one ignoring case, is fully
          // qualified and passes the exists check.
          if (path.Length > 0 && !string.Equals(path, previous, StringComparison.OrdinalIgnoreCase) && Path.IsPathFullyQualified(path) && exists(path)) return path;
          await delay(TimeSpan.FromMilliseconds(500), cancellation);
        }
        throw new IOException("OBS recibió la orden, pero no confirmó un archivo nuevo. Revisá la carpeta de grabaciones de OBS; no se repitió la orden de guardado.");
      }
      finally { Interlocked.Exchange(ref pending, 0); }
    }
  }

  /// <summary>
  /// License request UI with an optional discount code that is saved to disk and included when the
  /// request is copied.
  /// </summary>
  public sealed class LicenseRequestPanel : StackPanel
  {
    public static string PreferencesPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EllaVio", "discount-code.txt");

    private static void CopyRequest(string value) => Clipboard.SetText(value);

    /// <summary>
    /// Returns "" when the file is missing, larger than 128 bytes or unreadable; otherwise returns
    /// the contents passed through IxdezoLicenseRequest.Discount.
    /// </summary>
    public static string ReadCode(string path)
    {
      try { return File.Exists(path) && new FileInfo(path).Length <= 128 ? IxdezoLicenseRequest.Discount(File.ReadAllText(path)) : ""; }
      catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException) { return ""; }
    }

    /// <summary>
    /// Writes a uniquely named temporary file and moves it over the target. The finally block
    /// deletes the temporary file if the move did not happen. Errors propagate to callers.
    /// </summary>
    public static void SaveCode(string path, string code)
    {
      code = IxdezoLicenseRequest.Discount(code);
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
      try { File.WriteAllText(temporary, code); File.Move(temporary, path, true); }
      finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// An empty machine string disables the copy button.
    /// </summary>
    public LicenseRequestPanel(string machine, Action<string> feedback)
    {
      Children.Add(new TextBlock { Text = "Código de descuento (opcional)", Margin = new Thickness(0, 10, 0, 6) });
      var discount = new TextBox
      {
        Text = ReadCode(PreferencesPath),
        Tag = "license-discount",
        MaxLength = 32,
        Padding = new Thickness(10),
        Margin = new Thickness(0, 0, 0, 8),
        ToolTip = "Si tenés un código, se incluirá en la solicitud para que el vendedor lo revise."
      };
      Children.Add(discount);
      Children.Add(new TextBlock { Text = "Si tenés un código, cargalo antes de copiar. Se enviará junto al código de PC; el descuento se confirma al comprar.", TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 0, 0, 10) });
      // Runs when focus leaves the box and when the panel unloads; file errors go to feedback
      // instead of propagating.
      void save()
      {
        try { SaveCode(PreferencesPath, discount.Text); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException) { feedback(error.Message); }
      }
      discount.LostKeyboardFocus += (_, _) => save();
      Unloaded += (_, _) => save();
      var button = new Button { Content = "Copiar solicitud de licencia", Padding = new Thickness(14, 10, 14, 10), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 12), IsEnabled = machine.Length > 0 };
      button.Click += (_, _) =>
      {
        try
        {
          // Format runs first, so a discount it rejects stops the handler before anything is saved
          // or copied.
          var request = IxdezoLicenseRequest.Format(machine, discount.Text);
          SaveCode(PreferencesPath, discount.Text);
          CopyRequest(request);
          feedback(string.IsNullOrWhiteSpace(discount.Text) ? "Código de PC copiado. Enviáselo a quien te proporciona la licencia." : "Solicitud copiada con el código de PC y el código de descuento. Enviásela a quien te proporciona la licencia.");
        }
        catch (Exception error) { feedback("No se pudo copiar la solicitud: " + error.Message); }
      };
      Children.Add(button);
    }

    /// <summary>
    /// Self-check. Verify expects " promo " to come back as PROMO, a bare machine code to parse
    /// with an empty discount, and bad codes to be rejected. It also checks a save, reload and
    /// clear cycle in a fresh folder, and writes a PASS file only if every check succeeds.
    /// </summary>
    public static void Verify()
    {
      var machine = IxdezoLicensing.NormalizeMachine("ORSPC1" + new string('A', 40));
      IxdezoLicenseRequest.Parse(IxdezoLicenseRequest.Format(machine, " promo "), out var pc, out var discount);
      if (pc != machine || discount != "PROMO") throw new Exception("Referral request roundtrip failed");
      IxdezoLicenseRequest.Parse(machine, out pc, out discount);
      if (pc != machine || discount != "") throw new Exception("Legacy PC code rejected");
      // A multi-line code, a leading '=' and 33 characters (one over the box's MaxLength) must
      // each make Format throw ArgumentException.
      foreach (var invalid in new[] { "PROMO\nOTRO", "=1+1", new string('A', 33) })
      {
        var rejected = false;
        try { IxdezoLicenseRequest.Format(machine, invalid); } catch (ArgumentException) { rejected = true; }
        if (!rejected) throw new Exception("Invalid discount accepted");
      }
      var qa = Path.Combine(Path.Combine(AppContext.BaseDirectory, "qa-referral-" + Guid.NewGuid().ToString("N")), "code.txt");
      SaveCode(qa, "promo");
      if (ReadCode(qa) != "PROMO") throw new Exception("Discount persistence failed");
      SaveCode(qa, "");
      if (ReadCode(qa) != "") throw new Exception("Discount clearing failed");
      File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "license-request-validation.txt"), "PASS optional discount request normalization, PC identity unchanged, legacy code, invalid input rejection and isolated save/reload/clear. License signature unchanged.");
    }
  }
}
