using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

public partial class StreamApp : Window
{
  private sealed partial class ImportDialog
  {
    public StreamApp asb;
    public TextBox input;
    public StackPanel preview;
    public TextBlock count;
    public Expander advanced;
    public Window dialog;
    public string imagePath;
    public JsonElement? imageWords;
  }
}
