// The example host: plays the loader's and the game's part through the stand-ins of stubs/,
// loading the plug-in into a game folder and running its frames, sprites, keys and clicks.
using System;
using System.IO;
using BepInEx;
using texturepack_loader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

const string Commands = "commands: sprite NAME | image NAME | key G | click LABEL | frame [N] | gui | scene";
if (args.Length != 1)
{
    Console.WriteLine("usage: example GAME_FOLDER");
    return 1;
}
// Directory.CreateDirectory also returns a folder that already exists, so the host accepts an
// existing game folder or a new one, and FullName makes every later path absolute.
string game = Directory.CreateDirectory(args[0]).FullName;
// Loading adds the plug-in's component to the scene and runs its Awake before returning; the frame
// command then drives its Update and OnGUI.
Loader.Load(game, typeof(Plugin).Assembly);
Console.WriteLine($"plug-in: {Plugin.textureloaderPath()}");
Console.WriteLine($"packs: {Plugin.texturePacksPath()}");
Console.WriteLine($"settings: {Path.Combine(game, "BepInEx", "config", Plugin.PLUGIN_GUID + ".cfg")}");
Console.WriteLine(Commands);

string line;
while ((line = Console.ReadLine()) != null)
{
    // A split count of 2 keeps everything after the first space as one argument, so a name or
    // label may hold spaces: "click Load pack" gives "click" and "Load pack".
    string[] words = line.Trim().Split(' ', 2);
    string rest = words.Length > 1 ? words[1].Trim() : "";
    int count = 1;
    if (words[0] == "sprite" && rest != "")
    {
        // Each sprite starts on a 1x1 texture with no data, which the scene command reports as the
        // original until an image is loaded into it.
        new GameObject(rest).AddComponent<SpriteRenderer>().sprite = new Sprite(rest, new Texture2D(1, 1));
        Console.WriteLine($"a SpriteRenderer shows {rest}");
    }
    else if (words[0] == "image" && rest != "")
    {
        new GameObject(rest).AddComponent<Image>().sprite = new Sprite(rest, new Texture2D(1, 1));
        Console.WriteLine($"a UI Image shows {rest}");
    }
    else if (words[0] == "key" && Enum.TryParse(rest, true, out Key key))
    {
        // The press is only queued; Scene.Frame clears it after the next frame, so the key counts
        // for that one frame.
        Keyboard.current.Press(key);
        Console.WriteLine($"{key} is pressed on the next frame");
    }
    else if (words[0] == "click" && rest != "")
    {
        GUI.Click(rest);
        Console.WriteLine($"{rest} is clicked on the next frame");
    }
    else if (words[0] == "frame" && (rest == "" || int.TryParse(rest, out count)))
    {
        // count stays 1 when no number follows; "frame 0" runs nothing and prints "ran 0
        // frame(s)", while a word that is not a number falls through to the usage line.
        for (int i = 0; i < count; i++)
        {
            Scene.Frame();
        }
        Console.WriteLine($"ran {count} frame(s)");
    }
    else if (words[0] == "gui")
    {
        // GUI.Drawn holds only what the latest frame drew, because Scene.Frame clears it before
        // calling OnGUI.
        Console.WriteLine(GUI.Drawn.Count == 0 ? "nothing drawn" : string.Join(Environment.NewLine, GUI.Drawn));
    }
    else if (words[0] == "scene")
    {
        foreach (SpriteRenderer renderer in UnityEngine.Object.FindObjectsOfType<SpriteRenderer>())
        {
            Console.WriteLine($"sprite {renderer.sprite.name}: {Describe(renderer.sprite.texture)}");
        }
        foreach (Image image in UnityEngine.Object.FindObjectsOfType<Image>())
        {
            Console.WriteLine($"image {image.sprite.name}: {Describe(image.sprite.texture)}");
        }
    }
    else
    {
        Console.WriteLine(Commands);
    }
}
return 0;

static string Describe(Texture2D texture)
{
    // Null data means no PNG was ever loaded into the texture; otherwise the size is the one
    // LoadImage read from the PNG header.
    return texture.data == null ? "the original" : $"{texture.width}x{texture.height}, {texture.data.Length} bytes";
}
