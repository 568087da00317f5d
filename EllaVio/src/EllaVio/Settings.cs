/*
 * Declares the settings object graph (tournaments, import column profiles, final-table prizes and
 * overlay, hand and wizard options) with defaults for fresh installs. System.Text.Json attributes
 * mark what is not persisted. Vault wraps Windows DPAPI to turn strings into Base64 protected
 * blobs for the current user and back.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using Color = System.Windows.Media.Color;
using Clipboard = System.Windows.Clipboard;
using CheckBox = System.Windows.Controls.CheckBox;
using ColorConverter = System.Windows.Media.ColorConverter;
using MessageBox = System.Windows.MessageBox;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using UserControl = System.Windows.Controls.UserControl;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;
using RichTextBox = System.Windows.Controls.RichTextBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace EllaVio
{
  /// <summary>
  /// Id defaults to a new hyphen-free GUID, so each new tournament gets a distinct key.
  /// </summary>
  public class Tournament
  {
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime Date { get; set; } = DateTime.Today;
    public string Time { get; set; } = "13:00";
    public string Name { get; set; } = "Nuevo torneo";
    public int Entries { get; set; } = 1;
    public string Status { get; set; } = "Por abrir";
    public DateTime? StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public decimal BuyIn { get; set; }
    public decimal Cash { get; set; }
    public int Place { get; set; }
    public string SessionId { get; set; } = "";
    /// <summary>
    /// Excluded from JSON, so import warnings last only in memory.
    /// </summary>
    [JsonIgnore] public string ImportWarning { get; set; } = "";
  }

  public class ImportColumns
  {
    public double NameLeft { get; set; }
    public double NameRight { get; set; }
    public double BuyLeft { get; set; }
    public double BuyRight { get; set; }
    /// <summary>
    /// -1 is the default for both time-column edges, unlike the other bounds, which default to 0.
    /// </summary>
    public double TimeLeft { get; set; } = -1;
    public double TimeRight { get; set; } = -1;
    /// <summary>
    /// A memberwise copy is a full copy here because every property is a double.
    /// </summary>
    public ImportColumns Copy() => (ImportColumns)MemberwiseClone();
  }

  public class FinalTablePrize
  {
    public int Place { get; set; }
    public decimal Prize { get; set; }
    public string Bounty { get; set; } = "";
  }

  public class Settings
  {
    public string Provider { get; set; } = "OBS Studio";
    public string Language { get; set; } = "es";
    public GuidedSetupProgress GuidedSetup { get; set; } = new();
    /// <summary>
    /// 4455 is the default obs-websocket port.
    /// </summary>
    public int Port { get; set; } = 4455;
    public string Source { get; set; } = "";
    public bool Remember { get; set; }
    public string Secret { get; set; } = "";
    public List<Tournament> Tournaments { get; set; } = new();
    public int OverlaySummarySeconds { get; set; } = 10;
    public int OverlayGridSeconds { get; set; } = 10;
    public Dictionary<string, ImportColumns> ImportProfiles { get; set; } = new();
    public string CurrentSessionId { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime SessionStarted { get; set; } = DateTime.Now;
    public bool TableButtons { get; set; } = true;
    public double TableBarOpacity { get; set; } = 75;
    /// <summary>
    /// These defaults equal HandReplay's constructor defaults, and HandReplay accepts 15..600 and
    /// 0..60.
    /// </summary>
    public int HandBeforeSeconds { get; set; } = 120;
    public int HandReactionSeconds { get; set; } = 10;
    public string FinalTableName { get; set; } = "";
    public bool OverlayAlternate { get; set; }
    public bool FinalTableEnabled { get; set; }
    public int FinalTableRemaining { get; set; }
    public string FinalTableSession { get; set; } = "";
    public List<FinalTablePrize> FinalTablePrizes { get; set; } = new();
  }

  public static class Vault
  {
    /// <summary>
    /// Mirrors the DPAPI DATA_BLOB layout of a byte count followed by a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct Blob { public int Length; public IntPtr Data; }
    [DllImport("crypt32.dll", SetLastError=true, CharSet=CharSet.Unicode)] private static extern bool CryptProtectData(ref Blob input, string description, IntPtr entropy, IntPtr reserved, IntPtr prompt, uint flags, out Blob output);
    [DllImport("crypt32.dll", SetLastError=true)] private static extern bool CryptUnprotectData(ref Blob input, IntPtr description, IntPtr entropy, IntPtr reserved, IntPtr prompt, uint flags, out Blob output);
    [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr pointer);
    /// <summary>
    /// Copies the bytes into unmanaged memory and calls CryptProtectData or CryptUnprotectData. It
    /// then copies the result back. Input memory is released with FreeHGlobal; the output buffer,
    /// allocated by DPAPI, is released with LocalFree.
    /// </summary>
    private static byte[] Transform(byte[] bytes, bool encrypt)
    {
      var input = new Blob { Length = bytes.Length, Data = Marshal.AllocHGlobal(bytes.Length) };
      var output = new Blob();
      try
      {
        Marshal.Copy(bytes, 0, input.Data, bytes.Length);
        // A false return from either call becomes a CryptographicException.
        if (!(encrypt ? CryptProtectData(ref input, "EllaVio OBS", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1u, out output) : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1u, out output))) throw new CryptographicException("Windows no pudo abrir la contraseña guardada.");
        var result = new byte[output.Length];
        Marshal.Copy(output.Data, result, 0, result.Length);
        return result;
      }
      finally
      {
        Marshal.FreeHGlobal(input.Data);
        // Data stays zero when the call failed, so LocalFree runs only on a returned buffer.
        if (output.Data != IntPtr.Zero) LocalFree(output.Data);
      }
    }
    /// <summary>
    /// Encrypt is UTF-8, then DPAPI, then Base64. Decrypt reverses it and throws FormatException
    /// for text that is not Base64.
    /// </summary>
    public static string Encrypt(string value) => Convert.ToBase64String(Transform(Encoding.UTF8.GetBytes(value), true));
    public static string Decrypt(string value) => Encoding.UTF8.GetString(Transform(Convert.FromBase64String(value), false));
  }
}
