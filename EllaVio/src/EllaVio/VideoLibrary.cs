/*
 * Copies video files into a Videos folder under a given root, and saves as PNG the cover image
 * that the Windows shell produces for a file. Import streams the source into a uniquely named .tmp
 * file. It then renames that file to the first free name among name, name (2), name (3) and so on,
 * and the finally block removes the temp if the copy was cancelled or failed. Thumbnail goes
 * through the shell COM interface IShellItemImageFactory and GDI, and releases the bitmap and the
 * COM object afterwards.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace EllaVio;

public static class VideoLibrary
{
    private static readonly string[] Extensions = { ".mp4", ".mkv", ".mov", ".webm", ".flv", ".ts", ".avi", ".m4v" };
    /// <summary>
    /// Matching ignores case, so .MP4 counts; a path with no extension fails.
    /// </summary>
    public static bool Supported(string path) => Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    public static async Task<string> Import(string root, string source, CancellationToken token)
    {
        var folder = Path.Combine(root, "Videos");
        Directory.CreateDirectory(folder);
        var temp = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // The source share flags let it be read while another process still holds it open for
            // writing or deletion.
            await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920, true))
            await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                await input.CopyToAsync(output, token);
            for (int n = 1; ; n++)
            {
                var target = Path.Combine(folder, n == 1 ? Path.GetFileName(source) : $"{Path.GetFileNameWithoutExtension(source)} ({n}){Path.GetExtension(source)}");
                if (File.Exists(target)) continue;
                // If another process creates the same target between the check and the move, the
                // IOException is swallowed and the loop tries the next number. Any other
                // IOException propagates, and the finally deletes the temp.
                try { File.Move(temp, target); return target; }
                catch (IOException) when (File.Exists(target)) { }
            }
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    // Portada: la miniatura que Windows ya genera para el archivo, guardada en Videos\Miniaturas (fuera de las carpetas que lee LoadCaptures).
    public static string Thumbnail(string video)
    {
        video = Path.GetFullPath(video);
        // A non-zero HRESULT means no cover: callers get an empty string, not an exception.
        if (SHCreateItemFromParsingName(video, IntPtr.Zero, typeof(IShellItemImageFactory).GUID, out var item) != 0) return "";
        IntPtr bitmap = IntPtr.Zero;
        try
        {
            // A failed GetImage also returns an empty string, and the finally still releases the
            // COM item.
            if (item.GetImage(new ShellSize { Width = 320, Height = 320 }, 0x8, out bitmap) != 0) return "";
            var folder = Path.Combine(Path.GetDirectoryName(video)!, "Miniaturas");
            Directory.CreateDirectory(folder);
            // The full file name is kept before .png, so clip.mp4 gives Miniaturas\clip.mp4.png
            // and clip.mkv gets its own cover.
            var png = Path.Combine(folder, Path.GetFileName(video) + ".png");
            using (var image = System.Drawing.Image.FromHbitmap(bitmap)) image.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            return png;
        }
        finally { if (bitmap != IntPtr.Zero) DeleteObject(bitmap); Marshal.ReleaseComObject(item); }
    }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory { [PreserveSig] int GetImage(ShellSize size, int flags, out IntPtr bitmap); }
    private struct ShellSize { public int Width, Height; }
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern int SHCreateItemFromParsingName(string path, IntPtr bind, [MarshalAs(UnmanagedType.LPStruct)] Guid iid, out IShellItemImageFactory item);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr handle);
}
