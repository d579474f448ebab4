/*
 * Builds a temporary pack folder of generated WAV and image files plus given text files, routes
 * Console.Out into a buffer, then starts a Host on that folder. Run feeds command lines to the
 * host and returns only what was printed during that call. Dispose stops the host, restores the
 * console and deletes the folder. Test parallelism is disabled for the whole assembly because the
 * console redirect is process-wide.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using CFChallenge.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CFChallenge.Tests;

/// <summary>A host with a pack of small WAVs and PNG headers in a new folder; Run returns what the stand-ins print.</summary>
internal sealed class Harness : IDisposable
{
    public const string Pack = "plugins/CFFeedback/Default/";
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _output = new();

    public Harness(string[] clips, params (string Path, string Text)[] files)
    {
        // Names ending in .png get the fixed byte array; every other name gets a generated WAV.
        foreach (var clip in clips)
            if (clip.EndsWith(".png")) Write(Pack + clip, [137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 1, 0, 0, 0, 0, 128]);
            else WriteWav(Pack + clip);
        foreach (var (path, text) in files) Write(path, Encoding.UTF8.GetBytes(text));
        // The redirect happens after the files exist and before the Host is built, so start-up
        // logging lands in the buffer.
        Console.SetOut(_output);
        Host = new Host(Folder);
    }

    /// <summary>
    /// Property initializers run before the constructor body, so the folder exists before anything
    /// is written into it.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("cf").FullName;
    public Host Host { get; }
    public string Output => _output.ToString();

    public string Run(params string[] lines)
    {
        // The buffer length is recorded first, so the returned slice leaves out everything printed
        // by earlier calls.
        var start = _output.GetStringBuilder().Length;
        foreach (var line in lines) Host.Run(line);
        return _output.ToString()[start..];
    }

    /// <summary>The lines that contain the text.</summary>
    public static string[] Lines(string output, string text) => output.Split('\n').Where(line => line.Contains(text)).Select(line => line.Trim()).ToArray();

    /// <summary>
    /// Writes a mono 8000 Hz header followed by 64 zero bytes, with the RIFF size set to 36 plus
    /// the data length. Byte rate (8000 * bits / 8) and block align (bits / 8) assume one channel,
    /// and format and bits can be changed to make variants the loader rejects.
    /// </summary>
    public void WriteWav(string path, short format = 1, short bits = 16)
    {
        var data = new byte[64];
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(36 + data.Length); writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        writer.Write(16); writer.Write(format); writer.Write((short)1); writer.Write(8000); writer.Write(8000 * bits / 8); writer.Write((short)(bits / 8)); writer.Write(bits);
        writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(data.Length); writer.Write(data);
        Write(path, stream.ToArray());
    }

    public void Write(string path, byte[] bytes)
    {
        var full = Path.Combine(Folder, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, bytes);
    }

    public void Dispose()
    {
        // The host is stopped while output is still redirected, so its shutdown messages stay
        // readable through Output after Dispose.
        Host.Stop();
        Console.SetOut(_console);
        Directory.Delete(Folder, true);
    }
}
