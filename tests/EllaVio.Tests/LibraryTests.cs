/*
 * Checks the sound and video libraries against real files under a fresh temporary folder, which
 * each test deletes in its finally block. Sound audio is copied into the library by content, and
 * the book is saved, reloaded and left alone when it is corrupt. Video import copies supported
 * files into a Videos folder and never overwrites an earlier copy.
 */
using System.IO;

public class LibraryTests
{
    [Fact]
    public void SoundLibraryCopiesByContentSavesAndKeepsAnUnreadableBook()
    {
        var root = Path.Combine(Path.GetTempPath(), "ellavio-sonidos-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(root);
            var library = new SoundLibrary(Path.Combine(root, "Sonidos"));
            // A library with no saved book loads with no clips.
            Assert.Empty(library.Load().Clips);
            var first = Path.Combine(root, "risa.mp3"); File.WriteAllBytes(first, new byte[] { 0xFF, 0xFB, 1, 2, 3 });
            var again = Path.Combine(root, "otra risa.MP3"); File.Copy(first, again);
            var (file, hash) = library.CopyAudio(first);
            // The same bytes under another name and with upper-case extension yield the same
            // stored file and hash, so duplicate audio is stored once.
            Assert.Equal((file, hash), library.CopyAudio(again));
            Assert.StartsWith("audio/", file);
            Assert.Equal(File.ReadAllBytes(first), File.ReadAllBytes(library.AudioPath(file)));
            var other = Path.Combine(root, "bocina.wav"); File.WriteAllBytes(other, new byte[] { 9, 9 });
            // Different bytes give a different hash.
            Assert.NotEqual(hash, library.CopyAudio(other).Item2);
            File.WriteAllText(Path.Combine(root, "tema.ogg"), "x");
            // This .ogg file, which holds a single character, is refused.
            Assert.Throws<IOException>(() => library.CopyAudio(Path.Combine(root, "tema.ogg")));

            var book = library.Load();
            book.Clips.Add(new SoundClip { Name = "Risa", File = file, Hash = hash });
            book.Clips[0].Color = SoundLibrary.Colors[2];
            library.Save(book);
            var loaded = new SoundLibrary(Path.Combine(root, "Sonidos")).Load();
            Assert.Equal(("Risa", file, SoundLibrary.Colors[2]), (loaded.Clips[0].Name, loaded.Clips[0].File, loaded.Clips[0].Color));
            // A new clip defaults to the first palette colour, and all six palette colours are
            // distinct.
            Assert.Equal(new SoundClip().Color, SoundLibrary.Colors[0]);
            Assert.Equal(6, SoundLibrary.Colors.Distinct().Count());

            // AudioPath resolves only names inside the library: a relative path climbing out of it
            // and an absolute path both throw.
            Assert.Throws<IOException>(() => library.AudioPath("../stream.json"));
            Assert.Throws<IOException>(() => library.AudioPath(first));

            var json = Directory.GetFiles(Path.Combine(root, "Sonidos"), "*.json").Single();
            File.WriteAllText(json, "{ \"Clips\": [ roto");
            // A corrupt book makes Load throw, and the file keeps its exact content.
            Assert.ThrowsAny<Exception>(() => library.Load());
            Assert.Equal("{ \"Clips\": [ roto", File.ReadAllText(json));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public async Task VideoLibraryImportsCopiesIntoVideosWithoutOverwriting()
    {
        var root = Path.Combine(Path.GetTempPath(), "ellavio-videos-" + Guid.NewGuid().ToString("N"));
        try
        {
            foreach (var ext in new[] { ".mp4", ".MKV", ".mov", ".webm", ".flv", ".ts", ".avi", ".m4v" }) Assert.True(VideoLibrary.Supported("mano" + ext));
            Assert.False(VideoLibrary.Supported("mano.png") || VideoLibrary.Supported("mano.json") || VideoLibrary.Supported(""));
            var obs = Directory.CreateDirectory(Path.Combine(root, "obs")).FullName;
            var other = Directory.CreateDirectory(Path.Combine(root, "otra")).FullName;
            File.WriteAllText(Path.Combine(obs, "mano.mp4"), "primera");
            File.WriteAllText(Path.Combine(other, "mano.mp4"), "segunda");

            // Import copies into root/Videos under the same name, and the source keeps its
            // content.
            var copy = await VideoLibrary.Import(root, Path.Combine(obs, "mano.mp4"), CancellationToken.None);
            Assert.Equal(Path.Combine(root, "Videos", "mano.mp4"), copy);
            Assert.Equal("primera", File.ReadAllText(Path.Combine(obs, "mano.mp4")));
            // A file with the same name from another folder lands in Videos under a different name
            // that keeps a supported extension, so the first copy is not overwritten.
            var second = await VideoLibrary.Import(root, Path.Combine(other, "mano.mp4"), CancellationToken.None);
            Assert.NotEqual(copy, second);
            Assert.Equal(Path.Combine(root, "Videos"), Path.GetDirectoryName(second));
            Assert.True(VideoLibrary.Supported(second));
            Assert.Equal(("primera", "segunda"), (File.ReadAllText(copy), File.ReadAllText(second)));

            // An already cancelled token stops the import before a third file appears.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => VideoLibrary.Import(root, Path.Combine(obs, "mano.mp4"), new CancellationToken(true)));
            Assert.Equal(2, Directory.GetFiles(Path.Combine(root, "Videos")).Length);
        }
        finally { Directory.Delete(root, true); }
    }
}
