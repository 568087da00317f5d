/*
 * Holds the import dialog's state, along with the row reader ReadRow that turns a row's three text
 * boxes into a checked time, name and buy-in.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

public partial class StreamApp : Window
{
  private sealed partial class ImportDialog
  {
    public StreamApp owner;
    public TextBox input;
    public StackPanel preview;
    public TextBlock count;
    public Expander advanced;
    public Window dialog;
    public string imagePath;
    public JsonElement? imageWords;
    // One row read back from its boxes; SaveGrid uses it too, so the grid and the import refuse the same rows.
    internal static (Tournament Item, string Time, string Name, decimal BuyIn) ReadRow(RowFields f)
    {
      var name = f.Name.Text.Trim(); var time = f.Time.Text.Trim();
      if (name.Length == 0) throw new System.Exception("Hay un torneo sin nombre. Escribí su nombre antes de guardar.");
      // Accepts 9:05 or 09:05 and normalizes to HH:mm, so 9:05 becomes 09:05. An empty time stays
      // empty.
      if (time.Length > 0) time = System.DateTime.TryParseExact(time, new[] { "H:mm", "HH:mm" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var at) ? at.ToString("HH:mm") : throw new System.Exception($"Revisá la hora de «{name}»: usá el formato 18:30 o dejala vacía.");
      // Amount parsing is left to ScheduleImport.Money. The first failing field rejects the whole
      // row.
      if (!ScheduleImport.Money(f.BuyIn.Text, out var buyIn)) throw new System.Exception($"Revisá el buy-in de «{name}»: escribí un importe como 11, 21,60 o 1.250.");
      return (f.Item, time, name, buyIn);
    }
  }
}
