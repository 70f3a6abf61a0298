/*
 * Sets up one plug-in run in a fresh temporary folder for a test. The constructor empties the
 * shared scene, sends console output into Log and can write the plug-in's .cfg, all before Load
 * creates the plug-in. Pack and Zip build texture packs under the plug-in's texturePacks folder,
 * while Click and Frame drive frames and return what was drawn. Dispose restores the console and
 * deletes the folder, and because the scene and console are static, two Game objects alive
 * together would share them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using BepInEx;
using texturepack_loader;
using UnityEngine;

/// <summary>
/// A temporary game folder into which the loader stand-in loads the plug-in; the log is captured.
/// </summary>
internal sealed class Game : IDisposable
{
    public readonly string Folder = Directory.CreateTempSubdirectory("game").FullName;
    public readonly StringWriter Log = new StringWriter();
    private readonly TextWriter console = Console.Out;

    public Game(string cfg = null)
    {
        // Scene.Clear also empties GUI.Drawn, so components and drawings from an earlier test do
        // not leak into this one.
        Scene.Clear();
        Console.SetOut(Log);
        if (cfg != null)
        {
            Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
            // The file must exist before Load, because the plug-in's ConfigFile reads it once,
            // when the plug-in is created.
            File.WriteAllText(Path.Combine(Folder, "BepInEx", "config", Plugin.PLUGIN_GUID + ".cfg"), cfg);
        }
    }

    public string PluginFolder => Path.Combine(Folder, "BepInEx", "plugins", Plugin.PLUGIN_NAME);
    public string Packs => Path.Combine(PluginFolder, "texturePacks");
    public string Active => Path.Combine(PluginFolder, "activeTextures");
    public string Unpacks => Path.Combine(PluginFolder, "unpacks");

    public void Load() => Loader.Load(Folder, typeof(Plugin).Assembly);

    /// <summary>Runs the frames and returns what the last one drew.</summary>
    public List<string> Frame(int count = 1)
    {
        for (int i = 0; i < count; i++)
        {
            Scene.Frame();
        }
        return GUI.Drawn.ToList();
    }

    public List<string> Click(string label)
    {
        GUI.Click(label);
        return Frame();
    }

    /// <summary>
    /// Only file names, sorted, so a test can compare them with a fixed array whatever order the
    /// file system lists them in.
    /// </summary>
    public string[] ActiveFiles() => Directory.GetFiles(Active).Select(Path.GetFileName).OrderBy(f => f).ToArray();

    public static (string, byte[]) Version(string version) => ("version", Encoding.ASCII.GetBytes(version));

    public static (string, byte[]) Png(string name, int width, int height) => (name + ".png", PngBytes(width, height));

    public static byte[] PngBytes(int width, int height)
    {
        // Only 29 bytes, enough for LoadImage, which checks the first 8 against its signature and
        // reads width and height as big-endian ints at 16 and 20.
        byte[] png = { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 0, 0, 0, 0, 0, 8, 6, 0, 0, 0 };
        // On a little-endian machine BitConverter gives the low byte first, so reversing yields
        // big-endian order: width 300 becomes 0, 0, 1, 44.
        BitConverter.GetBytes(width).Reverse().ToArray().CopyTo(png, 16);
        BitConverter.GetBytes(height).Reverse().ToArray().CopyTo(png, 20);
        return png;
    }

    public string Pack(string name, params (string Name, byte[] Data)[] files)
    {
        string folder = Directory.CreateDirectory(Path.Combine(Packs, name)).FullName;
        foreach ((string file, byte[] data) in files)
        {
            File.WriteAllBytes(Path.Combine(folder, file), data);
        }
        return folder;
    }

    public string Zip(string name, params (string Name, byte[] Data)[] entries)
    {
        string path = Path.Combine(Directory.CreateDirectory(Packs).FullName, name + ".zip");
        // ZipFile.Open in Create mode fails when the file already exists, so a zip of the same
        // name is removed first; File.Delete does nothing when there is none.
        File.Delete(path);
        using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            foreach ((string entry, byte[] data) in entries)
            {
                using (Stream stream = archive.CreateEntry(entry).Open())
                {
                    stream.Write(data);
                }
            }
        }
        return path;
    }

    public void Dispose()
    {
        // Puts back the console saved at construction, so later output is no longer written into
        // this Log.
        Console.SetOut(console);
        Directory.Delete(Folder, true);
    }
}
