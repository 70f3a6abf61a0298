using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using texturepack_loader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using static Game;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests
{
    [Fact]
    public void Load_MakesFoldersMovesVanillaZipAndListsPacks()
    {
        using Game game = new Game();
        Directory.CreateDirectory(game.PluginFolder);
        // A vanilla.zip in the plug-in folder is moved into texturePacks on load.
        File.Move(game.Zip("vanilla", Version("1")), Path.Combine(game.PluginFolder, "vanilla.zip"));
        // Read before loading, so the check holds whatever other tests added.
        int mods = CharacterSelectHandler_online.clientSideMods_you_can_increment_this_to_enable_matchmaking_for_your_mods__please_dont_use_it_to_cheat_thats_really_cringe_especially_if_its_desyncing_others___you_didnt_even_win_on_your_opponents_screen___I_cannot_imagine_a_sadder_existence;

        game.Load();

        Assert.True(Directory.Exists(game.Active) && Directory.Exists(game.Unpacks));
        Assert.True(File.Exists(Path.Combine(game.Packs, "vanilla.zip")));
        Assert.Equal(mods + 1, CharacterSelectHandler_online.clientSideMods_you_can_increment_this_to_enable_matchmaking_for_your_mods__please_dont_use_it_to_cheat_thats_really_cringe_especially_if_its_desyncing_others___you_didnt_even_win_on_your_opponents_screen___I_cannot_imagine_a_sadder_existence);
        Assert.Contains("button: vanilla", game.Frame());
    }

    [Fact]
    public void List_KeepsValidPacksOnlyAndRefreshListsAgain()
    {
        using Game game = new Game();
        game.Pack("good", Version("1"));
        game.Pack("noversion", Png("a", 1, 1));
        game.Pack("badversion", Version("one"));
        string good = game.Zip("zgood", Version("2"));
        game.Zip("znoversion", Png("a", 1, 1));
        File.WriteAllText(Path.Combine(game.Packs, "broken.zip"), "not a zip");
        // A zip whose version is too long is listed before a good zip, whatever the file system.
        string tooLong = game.Zip("long0", Version(new string('1', 300)));
        for (int i = 1; Array.IndexOf(Directory.GetFiles(game.Packs), tooLong) > Array.IndexOf(Directory.GetFiles(game.Packs), good); i++)
        {
            // The old path is read as the first argument before tooLong takes the new one.
            File.Move(tooLong, tooLong = Path.Combine(game.Packs, "long" + i + ".zip"));
        }

        game.Load();

        string[] buttons = game.Frame().Where(d => d.StartsWith("button: ")).ToArray();
        Assert.Equal(new[] { "button: good", "button: zgood", "button: REFRESH", "button: Open Pack Folder", "button: X" }, buttons);
        string log = game.Log.ToString();
        Assert.Contains("No version file. Pack [" + Path.Combine(game.Packs, "noversion"), log);
        Assert.Contains("Failed to parse version as a number. Pack [" + Path.Combine(game.Packs, "badversion"), log);
        Assert.Contains("Failed to parse version. " + Path.Combine(game.Packs, "znoversion.zip"), log);
        Assert.Contains("Failed to parse. " + Path.Combine(game.Packs, "broken.zip"), log);
        Assert.Contains(tooLong + " was rejected. Entry length > 256", log);

        game.Pack("later", Version("1"));
        game.Click("REFRESH");
        Assert.Contains("button: later", game.Frame());
    }

    [Fact]
    public void ApplyFolderPack_ReplacesActiveFilesAndReloadsRegisteredTextures()
    {
        using Game game = new Game();
        game.Pack("p", Version("1"), Png("Mine", 2, 2), Png("UIcircle", 3, 3));
        game.Load();
        File.WriteAllText(Path.Combine(game.Active, "old.png"), "");
        Texture2D mine = new Texture2D(1, 1), circle = new Texture2D(1, 1);
        new GameObject("mine").AddComponent<SpriteRenderer>().sprite = new Sprite("Mine_7", mine);
        new GameObject("circle").AddComponent<Image>().sprite = new Sprite("circle", circle);
        game.Frame(4);

        game.Click("p");
        game.Frame();

        // The pack's Mine.png is placed as FlammableObject3.png, and old.png is gone.
        Assert.Equal(new[] { "FlammableObject3.png", "UIcircle.png", "version" }, game.ActiveFiles());
        Assert.Equal((2, 3), (mine.width, circle.width));
    }

    [Fact]
    public void ApplyZipPack_ExtractsReusesTheUnpackUntilAHigherVersionAndRejectsABadCache()
    {
        using Game game = new Game();
        game.Zip("z", Version("1"), Png("a", 2, 2));
        game.Load();
        string active = Path.Combine(game.Active, "a.png"), unpacked = Path.Combine(game.Unpacks, "z", "a.png");

        game.Click("z");
        Assert.Equal(PngBytes(2, 2), File.ReadAllBytes(unpacked));
        Assert.Equal(PngBytes(2, 2), File.ReadAllBytes(active));

        // Same version: the existing unpack is reused, so the edited copy reaches activeTextures.
        File.WriteAllBytes(unpacked, PngBytes(7, 7));
        game.Click("z");
        Assert.Equal(PngBytes(7, 7), File.ReadAllBytes(active));

        game.Zip("z", Version("2"), Png("a", 4, 4));
        game.Click("REFRESH");
        game.Click("z");
        Assert.Equal(PngBytes(4, 4), File.ReadAllBytes(active));

        // A cached version that doesn't parse rejects the pack and leaves nothing active.
        File.WriteAllText(Path.Combine(game.Unpacks, "z", "version"), "two");
        game.Click("z");
        Assert.Empty(game.ActiveFiles());
        Assert.Contains("Failed to parse version number for z | This pack was rejected.", game.Log.ToString());

        Directory.Delete(Path.Combine(game.Unpacks, "z"), true);
        // With no cache the zip itself is read, and a broken one fails.
        File.WriteAllText(Path.Combine(game.Packs, "z.zip"), "not a zip");
        game.Click("z");
        Assert.Empty(game.ActiveFiles());
        Assert.Contains("Failed to load a texturepack.", game.Log.ToString());
    }

    [Fact]
    public void ApplyZipPack_FailedExtractionIsNotAppliedOnAnyClick()
    {
        using Game game = new Game();
        // An entry that climbs out of the unpack folder; the end of the test checks that nothing
        // was written outside.
        game.Zip("slip", Version("1"), Png("a", 2, 2), ("../evil.png", PngBytes(1, 1)));
        // The same entry twice makes the extraction incomplete.
        game.Zip("partial", Version("1"), Png("a", 2, 2), Png("a", 2, 2));
        string large = game.Zip("large", Version("1"), Png("a", 2, 2));
        // Declares the last entry 2 GB large in the zip's central directory.
        byte[] zip = File.ReadAllBytes(large);
        // The last central directory header belongs to the last entry; its uncompressed size field
        // is 24 bytes in.
        int last = Enumerable.Range(0, zip.Length - 4).Last(i => BitConverter.ToInt32(zip, i) == 0x02014b50);
        BitConverter.GetBytes(int.MaxValue).CopyTo(zip, last + 24);
        File.WriteAllBytes(large, zip);
        game.Load();

        foreach ((string pack, string notification) in new[] { ("slip", ""), ("partial", "This pack has failed to load fully."), ("large", "The pack's size exceeded an expected value.") })
        {
            // Clicked twice, so whatever the first failure left on disk is not applied by the
            // second.
            for (int click = 0; click < 2; click++)
            {
                // X closes the previous notification first.
                game.Click("X");
                game.Click(pack);
                Assert.Empty(game.ActiveFiles());
                // With no vanilla pack the box opens with the vanilla warning, followed by the
                // pack's own notice; slip adds none.
                Assert.Contains("box: Couldn't find 'vanilla' texture pack. Hotswapping textures with a vanilla pack may cause overlap." + notification, game.Frame());
            }
        }
        Assert.False(File.Exists(Path.Combine(game.Unpacks, "evil.png")));
    }

    [Fact]
    public void VanillaBase_LaysVanillaFirstOrSaysItIsMissingOrIsTurnedOff()
    {
        using (Game game = new Game())
        {
            string vanilla = game.Pack("vanilla", Version("1"), Png("a", 1, 1), Png("b", 1, 1));
            game.Pack("p", Version("1"), Png("b", 2, 2));
            game.Load();
            game.Click("p");
            Assert.Equal(PngBytes(1, 1), File.ReadAllBytes(Path.Combine(game.Active, "a.png")));
            Assert.Equal(PngBytes(2, 2), File.ReadAllBytes(Path.Combine(game.Active, "b.png")));

            Directory.Delete(vanilla, true);
            game.Click("REFRESH");
            game.Click("p");
            Assert.Contains("box: Couldn't find 'vanilla' texture pack. Hotswapping textures with a vanilla pack may cause overlap.", game.Frame());
        }
        using (Game game = new Game("[Texture Pack Loader]\nVanilla Base = false\n"))
        {
            game.Pack("vanilla", Version("1"), Png("a", 1, 1));
            game.Pack("p", Version("1"), Png("b", 2, 2));
            game.Load();
            game.Click("p");
            Assert.Equal(new[] { "b.png", "version" }, game.ActiveFiles());
        }
    }

    [Fact]
    public void ReplaceTextures_PatchRegistersAssignedSpritesAndVerboseLogs()
    {
        using Game game = new Game("[Texture Pack Loader]\nDiscoveryInterval = 1000000\n[Texture Pack Loader Dev]\nVerbose = true\n");
        game.Pack("vanilla", Version("1"), Png("circle", 5, 5), Png("other", 6, 6));
        game.Load();
        game.Click("vanilla");
        Texture2D world = new Texture2D(1, 1), missing = new Texture2D(1, 1), ui = new Texture2D(1, 1);
        new GameObject("ui").AddComponent<Image>().sprite = new Sprite("other", ui);
        // circle_2 is matched to circle.png, as the verbose log shows.
        new GameObject("world").AddComponent<SpriteRenderer>().sprite = new Sprite("circle_2", world);
        new GameObject("missing").AddComponent<SpriteRenderer>().sprite = new Sprite("ghost", missing);

        game.Frame(2);

        Assert.Equal((5, 5), (world.width, world.height));
        // A sprite with no file keeps its original texture.
        Assert.Null(missing.data);
        // other.png exists, yet the UI texture stays the original within these frames.
        Assert.Null(ui.data);
        string log = game.Log.ToString();
        Assert.Contains("[Verbose] [Name: circle_2] replaced with -> [Path: " + Path.Combine(game.Active, "circle.png"), log);
        Assert.Contains("[Verbose] [Name: ghost] [Path: " + Path.Combine(game.Active, "ghost.png") + "] was not found", log);
    }

    [Fact]
    public void Window_GTogglesOpenPackFolderAndNotificationX()
    {
        using Game game = new Game();
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(game.Packs).FullName, "broken.zip"), "not a zip");
        game.Load();
        Assert.Contains("label: [G] Toggles Visibility", game.Frame());

        // A press counts on the next frame only; this first press hides the window.
        Keyboard.current.Press(Key.G);
        Assert.DoesNotContain("window: Texturepack Loader", game.Frame());
        Keyboard.current.Press(Key.G);
        Assert.Contains("window: Texturepack Loader", game.Frame());
        Assert.DoesNotContain("label: [G] Toggles Visibility", game.Frame());

        // The parse failure of broken.zip from loading shows as a notification until X is clicked.
        Assert.Contains("box: \nFailed to parse. Check log for details.", game.Frame());
        game.Click("X");
        Assert.DoesNotContain("button: X", game.Frame());

        string bin = Directory.CreateDirectory(Path.Combine(game.Folder, "bin")).FullName, opened = Path.Combine(bin, "opened");
        // A fake xdg-open records its argument; writing a .tmp and moving it makes the file appear
        // whole to the poll below.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" > \"" + opened + ".tmp\"\nmv \"" + opened + ".tmp\" \"" + opened + "\"\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        string path = Environment.GetEnvironmentVariable("PATH");
        // Put first on PATH only around the click, while the plug-in starts the opener.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        game.Click("Open Pack Folder");
        Environment.SetEnvironmentVariable("PATH", path);
        Stopwatch waited = Stopwatch.StartNew();
        // The opener runs as its own process, so the test polls for up to 10 seconds.
        while (!File.Exists(opened) && waited.Elapsed.TotalSeconds < 10)
        {
            System.Threading.Thread.Sleep(50);
        }
        // echo ends the path with a newline.
        Assert.Equal(game.Packs + "\n", File.ReadAllText(opened));
    }
}
