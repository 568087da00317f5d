/*
 * Keeps a sound book as JSON in one folder and copies chosen MP3 or WAV files into an audio
 * subfolder named by their SHA-256 hash, so identical audio is stored once. Both the book and each
 * audio copy are written to a .tmp file first and then moved over the target.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace EllaVio;

public sealed class SoundLibrary
{
    public static readonly string[] Colors = { "#8056DD", "#1F8F8C", "#B4623A", "#C2457F", "#3A6BD0", "#2E8B57" };
    private readonly string folder;
    public SoundLibrary(string folder) => this.folder = Path.GetFullPath(folder);
    private string BookPath => Path.Combine(folder, "sonidos.json");

    public SoundBook Load() => File.Exists(BookPath) ? JsonSerializer.Deserialize<SoundBook>(File.ReadAllText(BookPath)) ?? new SoundBook() : new SoundBook();

    public void Save(SoundBook book)
    {
        Directory.CreateDirectory(folder);
        var temp = BookPath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(book, new JsonSerializerOptions { WriteIndented = true }));
        // Moving the finished temp file with overwrite replaces the book only after the whole JSON
        // is written, so a failed write leaves the previous sonidos.json as it was.
        File.Move(temp, BookPath, true);
    }

    public (string, string) CopyAudio(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension != ".mp3" && extension != ".wav") throw new IOException("Elegí un audio MP3 o WAV.");
        string hash;
        using (var stream = File.OpenRead(path)) hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        var file = "audio/" + hash + extension;
        var target = AudioPath(file);
        // Existing content with the same hash is reused without copying. Callers store the
        // returned relative path and later resolve it through AudioPath.
        if (!File.Exists(target))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(path, target + ".tmp", true);
            File.Move(target + ".tmp", target, true);
        }
        return (file, hash);
    }

    public string AudioPath(string file)
    {
        var full = Path.GetFullPath(Path.Combine(folder, file));
        // Appending the separator before comparing rejects sibling folders that share the prefix
        // and paths that climb out with ..; the library folder itself also fails.
        if (!full.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("El audio está fuera de la biblioteca de sonidos.");
        return full;
    }
}
