/*
 * Replaces game sprite textures at runtime with PNG files from an activeTextures folder beside the
 * plugin. Awake prepares the folders and lists folder and zip packs from texturePacks; an IMGUI
 * window shows them, and choosing one empties activeTextures and copies that pack's files in under
 * translated names, optionally over a vanilla pack first. Textures collected by the setter patch
 * and by periodic scans go into RegisteredSprites, and Update reloads each flagged texture from
 * activeTextures.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace texturepack_loader;

[BepInPlugin(PLUGIN_GUID, PLUGIN_NAME, PLUGIN_VERSION)]
public class Plugin : BaseUnityPlugin
{
    public const string PLUGIN_GUID = "com.bravevio.texturepack_loader";
    public const string PLUGIN_NAME = "texturepack_loader";
    public const string PLUGIN_VERSION = "1.0.0";
    public static ManualLogSource logger;

    /// <summary>
    /// Rebuilt by RefreshTexturePacks; pack folders are added before zips, and that is the order of
    /// the window's buttons.
    /// </summary>
    private List<TexturePack> TexturePacks = new List<TexturePack>();

    /// <summary>
    /// Keyed by texture, so a texture shared by several sprites is processed once and keeps the
    /// name and UI flag of whichever sprite registered it first.
    /// </summary>
    private Dictionary<Texture2D, ProcessableSprite> RegisteredSprites = new Dictionary<Texture2D, ProcessableSprite>();

    public string PluginDirectory;

    private ConfigEntry<int> discoveryInterval;

    private ConfigEntry<bool> verbose;

    private ConfigEntry<bool> vanillaBasing;
        


    /// <summary>
    /// Set in Awake before patching, because the Harmony postfix and the path helpers reach the
    /// plugin only through this field.
    /// </summary>
    public static Plugin instance;

    private static uint frame;

    /// <summary>
    /// Order matters: PluginDirectory and instance are set before PatchAll, since a patched sprite
    /// assignment calls RegisterSprite through instance, and the folder helpers build every path
    /// from PluginDirectory.
    /// </summary>
    void Awake()
    {
        PluginDirectory = System.IO.Path.GetDirectoryName(this.Info.Location);
        instance = this;

        Harmony harmony = new Harmony(PLUGIN_GUID);
        harmony.PatchAll(typeof(Patches));
        discoveryInterval = Config.Bind("Texture Pack Loader", "DiscoveryInterval", 4, "Higher values are better for preformance but cause visual artifacting the first frame a texture is loaded.");
        verbose = Config.Bind("Texture Pack Loader Dev", "Verbose", false, "Enables \"additional\" logging. Useful for me developing this mod or for you creating your own texture pack.");
        vanillaBasing = Config.Bind("Texture Pack Loader", "Vanilla Base", true, "Loads vanilla textures as a base before applying the active texture pack, allowing packs to include only the textures they change. Disabling this may cause missing textures or unexpected results. Disable this option when developing a texture pack.");


        CharacterSelectHandler_online.clientSideMods_you_can_increment_this_to_enable_matchmaking_for_your_mods__please_dont_use_it_to_cheat_thats_really_cringe_especially_if_its_desyncing_others___you_didnt_even_win_on_your_opponents_screen___I_cannot_imagine_a_sadder_existence++;

        Logger.LogInfo($"Plugin {PLUGIN_GUID} is loaded!");
        logger = Logger;

        if (!Directory.Exists(activeTexturePath()))
        {
            Directory.CreateDirectory(activeTexturePath());
        }

        if (!Directory.Exists(texturePacksPath()))
        {
            Directory.CreateDirectory(texturePacksPath());
        }

        if (!Directory.Exists(unpackPath()))
        {
            Directory.CreateDirectory(unpackPath());
        }

        // A vanilla.zip shipped beside the plugin is moved into texturePacks so the scan below
        // lists it as the pack that vanilla basing looks up by name.
        string vanillaZipBesidePlugin = Path.Combine(PluginDirectory, "vanilla.zip");
        if(File.Exists(vanillaZipBesidePlugin))
        {
            File.Move(vanillaZipBesidePlugin, Path.Combine(texturePacksPath(), "vanilla.zip"));
        }

        RefreshTexturePacks();
    }
    bool showTextureLoader = true;
    bool hasHiddenBefore = false;
    void Update()
    {
        if (Keyboard.current[Key.G].wasPressedThisFrame)
        {
            showTextureLoader = !showTextureLoader;
            hasHiddenBefore = true;
        }
        frame = frame + 1;
        // Scans run when the counter is a multiple of the interval; with the default 4 that is
        // frames 4, 8, 12 and so on, so a sprite missed by the setter patch can show its old
        // texture for up to three frames.
        if (frame % discoveryInterval.Value == 0)
        {
            foreach (SpriteRenderer renderer in GameObject.FindObjectsOfType<SpriteRenderer>())
            {
                if (renderer == null || renderer.gameObject == null || renderer.sprite == null || renderer.sprite.texture == null)
                {
                    continue;
                }
                Texture2D tex = renderer.sprite.texture;

                RegisterSprite(renderer.sprite.name, tex, false);
            }

            foreach (Image image in GameObject.FindObjectsOfType<Image>())
            {
                if (image == null || image.sprite == null || image.sprite.texture == null)
                {
                    continue;
                }
                Texture2D tex = image.sprite.texture;

                RegisterSprite(image.sprite.name, tex, true);
            }
        }
        // Runs on every frame, not just scan frames, so textures registered by the setter patch or
        // re-flagged by ApplyPack are reloaded on the next Update.
        ApplyChangesToSprites();
    }

    /// <summary>
    /// Only the first registration of a texture counts; later calls with the same texture, even
    /// under another name or UI flag, are ignored. New entries start flagged, so each texture is
    /// loaded once when first seen.
    /// </summary>
    public void RegisterSprite(string name, Texture2D tex, bool ui)
    {
        if (!RegisteredSprites.ContainsKey(tex))
        {
            RegisteredSprites.Add(tex, new ProcessableSprite(name, tex, true, ui));
        }
    }

    private void ApplyChangesToSprites()
    {
            foreach (ProcessableSprite sprite in RegisteredSprites.Values)
            {
                if(sprite.NeedsToChange)
                {

                    // The flag is cleared before loading, so a texture with no matching file is
                    // not looked up again until ApplyPack re-flags it.
                    sprite.NeedsToChange = false;
                    processImage(sprite.Tex, sprite.Name, sprite.uiSpace);
                }
            }
    }
        

    /// <summary>
    /// LoadImage replaces the texture's pixels in place, so every sprite drawing from it changes.
    /// With no matching file the texture is left alone, so after a pack switch it keeps the
    /// previous pack's image unless a vanilla base supplied one.
    /// </summary>
    private void processImage(Texture2D tex, string spriteName, bool uiSpace = false)
    {
        if (tex == null)
        {
            return;
        }

        // Example: sprite name Mine_3 loses its numeric suffix to Mine, which maps to
        // FlammableObject3, so the file read is activeTextures/FlammableObject3.png. Only .png
        // names are looked up.
        string officialName = Translator.Translate(spriteName, uiSpace);
        string texturePath = Path.Combine(activeTexturePath(), officialName + ".png");
        if (File.Exists(texturePath))
        {
            byte[] data = File.ReadAllBytes(texturePath);
            tex.LoadImage(data);
            if (verbose.Value)
            {
                Logger.LogMessage($"[Verbose] [Name: {spriteName}] replaced with -> [Path: {texturePath}]");
            }
            return;
        }
        if (verbose.Value)
        {
            Logger.LogMessage($"[Verbose] [Name: {spriteName}] [Path: {texturePath}] was not found, so this texture has been skipped.");
        }


    }

    /// <summary>
    /// Caps the first line at maxLength characters so a huge version file cannot produce a huge
    /// string; a missing or blank file yields an empty string.
    /// </summary>
    public string GetFirstLineLimited(string filePath, int maxLength)
    {
        if (!File.Exists(filePath))
        {
            return string.Empty;
        }

        using (StreamReader reader = new StreamReader(filePath))
        {
            string firstLine = reader.ReadLine();

            if (string.IsNullOrEmpty(firstLine))
            {
                return string.Empty;
            }

            return firstLine.Length <= maxLength ? firstLine : firstLine.Substring(0, maxLength);
        }
    }

    /// <summary>
    /// Each subfolder needs a version file whose first line parses as an integer, and each .zip
    /// needs a version entry that does; anything else is logged and left out. A folder and a zip
    /// with the same name both appear as separate packs.
    /// </summary>
    private void RefreshTexturePacks()
    {
        TexturePacks.Clear();
        Logger.LogInfo("@Checking textures");

        if(!Directory.Exists(texturePacksPath()))
        {
            return;
        }

        string[] directories = Directory.GetDirectories(texturePacksPath());
        foreach (string directory in directories)
        {
            Logger.LogInfo(directory);
            string versionPath = Path.Combine(directory, "version");
            if (File.Exists(versionPath))
            {
                if (int.TryParse(GetFirstLineLimited(versionPath, 250), out int parsedVersion))
                {
                    TexturePacks.Add(new TexturePack(Path.GetFileName(directory), directory, false, parsedVersion));
                }
                else
                {
                    Logger.LogWarning($"Failed to parse version as a number. Pack [{directory}] rejected.");
                }
            }else
            {
                Logger.LogWarning($"No version file. Pack [{directory}] rejected.");
            }
        }

        string[] files = Directory.GetFiles(texturePacksPath());
        foreach (var file in files)
        {
            Logger.LogInfo("@" + file);
            if (Path.GetExtension(file).Equals(".zip", StringComparison.OrdinalIgnoreCase)) {

                try
                {
                    string versionText = "";
                    int version = 0;

                    using (var archive = ZipFile.Open(file, ZipArchiveMode.Read))
                        foreach (var entry in archive.Entries)
                        {
                                // entry.Name is only the last path segment, so a version file in
                                // any subfolder matches, and if the zip holds several, the last
                                // one read wins.
                                if (entry.Name == "version")
                                {
                                    // A version entry over 256 bytes rejects only this zip; the
                                    // zips listed after it are still read.
                                    if (entry.Length > 256)
                                    {
                                    Logger.LogError($"{file} was rejected. Entry length > 256");
                                    versionText = "";
                                    break;
                                    }
                                    using (var entryStream = entry.Open())
                                    using (var reader = new StreamReader(entryStream, Encoding.UTF8))
                                    {
                                        versionText = reader.ReadToEnd().Trim(); 
                                    }
                                }
                   
                        }
                    // A zip without a version entry leaves versionText empty, which fails to
                    // parse, so continue skips adding it.
                    if (int.TryParse(versionText, out int parsedVersion))
                    {
                        version = parsedVersion;
                    }
                    else
                    {
                        Logger.LogError($"Failed to parse version. {file} was rejected.");
                        notificationMessage += "\nFailed to parse version number. Check log for details.";
                        continue;
                    }
                    TexturePacks.Add(new TexturePack(Path.GetFileNameWithoutExtension(file), file, zipped: true, version));
                }catch (Exception ex)
                {
                    Logger.LogError($"Failed to parse. {file} was rejected. {ex}");
                    this.notificationMessage += "\nFailed to parse. Check log for details.";
                }
            }
        }
    }

    string notificationMessage = "";
    /// <summary>
    /// Unless NoDelete is set, first empties activeTextures and re-flags every registered texture,
    /// then optionally copies the vanilla pack in, then copies this pack over it. Zipped packs are
    /// copied from their extracted folder under unpacks.
    /// </summary>
    private void ApplyPack(TexturePack pack, bool NoDelete = false) {
        Logger.LogInfo("Preparing Textures Folder for pack: " + pack.Name);
        if (!NoDelete)
        {
            ClearFolder(activeTexturePath());
            foreach (ProcessableSprite sprite in RegisteredSprites.Values)
            {
                sprite.NeedsToChange = true;
            }
        }

        // The name check stops the vanilla pack from recursing into itself; the nested call passes
        // NoDelete so it does not empty the folder again, and its files land before this pack's
        // files overwrite them.
        if (vanillaBasing.Value == true && !pack.Name.Equals("vanilla", StringComparison.OrdinalIgnoreCase))
        {
            TexturePack vanillaPack = TexturePacks.FirstOrDefault(q => q.Name.Equals("vanilla", StringComparison.OrdinalIgnoreCase));
            // TexturePack is a struct, so when no pack is named vanilla FirstOrDefault returns a
            // default value with a null Name, which takes the else branch.
            if (!BepInEx.Utility.IsNullOrWhiteSpace(vanillaPack.Name))
            {
                this.ApplyPack(vanillaPack, true);
            } else
            {
                notificationMessage = "Couldn't find 'vanilla' texture pack. Hotswapping textures with a vanilla pack may cause overlap.";
            }
        }

        string activePath = pack.Path;
        if (pack.Zipped)
        {
            // Each zipped pack is extracted to unpacks/<pack name> and reused on later applies
            // while its cached version is current.
            string unpackSubPath = Path.Combine(unpackPath(), pack.Name);

            int cachedVersion = -1;
            string versionPath = Path.Combine(unpackSubPath, "version");
            // Only a version file at the root of the extracted folder is read; without one
            // cachedVersion stays -1, below any non-negative pack version, so the zip is extracted
            // again.
            if (File.Exists(versionPath))
            {
                if (int.TryParse(GetFirstLineLimited(versionPath, 250), out int parsedVersion))
                {
                    cachedVersion = parsedVersion;
                }
                else
                {
                    Logger.LogError($"Failed to parse version number for {pack.Name} | This pack was rejected.");
                    notificationMessage += "\nFailed to parse version number. Check log for details.";
                    // Returning here leaves activeTextures holding only what was copied before,
                    // such as the vanilla base, with every texture already re-flagged.
                    return;
                }

            }

            if (verbose.Value)
            {
                if (cachedVersion >= pack.Version)
                {
                    Logger.LogMessage($"[Verbose] The zip for {pack.Name}v{pack.Version} is not a higher version than {cachedVersion} so it will not be extracted.");
                }
                else
                {
                    Logger.LogMessage($"[Verbose] The zip for {pack.Name}v{pack.Version} is a higher version than {cachedVersion} so it will replace the cache.");
                }
            }

            // Example: a zip at version 4 over a cache at version 4 reuses the cache; the same zip
            // at version 5 clears and re-extracts it.
            if (Directory.Exists(unpackSubPath) && cachedVersion >= pack.Version)
            {
                activePath = unpackSubPath;
            }
            else
            {
                
                try
                {
                    // Emptied first because SafeZip does not overwrite existing files and would
                    // report PARTIAL for each file already there.
                    ClearFolder(unpackSubPath);
                    SafeZip.Code status = SafeZip.Extract(pack.Path, unpackSubPath);
                    // Any non-success code clears activePath, so nothing from a rejected or
                    // partial extraction is copied into the active folder, and empties the unpack,
                    // so it is not taken as a cache on the next click.
                    activePath = unpackSubPath;
                    if (status == SafeZip.Code.TOO_LARGE)
                    {                       
                        this.notificationMessage += "The pack's size exceeded an expected value.";
                        activePath = null;
                    }
                    if (status == SafeZip.Code.PARTIAL)
                    {
                        this.notificationMessage += "This pack has failed to load fully.";
                        activePath = null;
                    }
                    if (status == SafeZip.Code.SLIP)
                    {
                        activePath = null;
                    }
                    if (activePath == null)
                    {
                        ClearFolder(unpackSubPath);
                    }
                }catch (Exception ex)
                {
                    notificationMessage += ex.Message;
                    activePath = null;
                }
            }
        }

        if (activePath == null)
        {
            Logger.LogError("Failed to load a texturepack.");
            return;
        }

        // Files from every subfolder are copied flat into the root of activeTextures, so two files
        // with the same translated name overwrite each other in enumeration order.
        string[] files = Directory.GetFiles(activePath, "*.*", SearchOption.AllDirectories);
        for (int i = 0; i < files.Length; i++)
        {
            string fileName = Path.GetFileNameWithoutExtension(files[i]);
            string extension = Path.GetExtension(files[i]);
            // Names are translated with isUI false, so a pack file may be named after the sprite,
            // as Mine.png, or the mapped name, as FlammableObject3.png; both land as
            // FlammableObject3.png.
            string officialName = Translator.Translate(fileName, false);
            File.Copy(files[i], Path.Combine(activeTexturePath(), officialName + extension), true);
        }

        Logger.LogInfo($"Loaded texture pack {pack.Name} ({files.Length}/{files.Length})");
    }

    /// <summary>
    /// Deletes everything inside the folder but keeps the folder itself; a missing folder is left
    /// alone.
    /// </summary>
    private void ClearFolder(string folderName)
    {
        DirectoryInfo dir = new DirectoryInfo(folderName);

        if (!dir.Exists)
        {
            return;
        }

        FileInfo[] files = dir.GetFiles();
        foreach (FileInfo file in files)
        {
            file.Delete();
        }

        DirectoryInfo[] subDirs = dir.GetDirectories();
        foreach (DirectoryInfo subDir in subDirs)
        {
            ClearFolder(subDir.FullName);
            // The recursive call empties the subfolder first because DirectoryInfo.Delete()
            // without the recursive flag only removes empty folders.
            subDir.Delete();
        }
    }


    void OnGUI()
    {
        if (showTextureLoader)
        {
            TextureMenu.windowRect = GUI.Window(42069, TextureMenu.windowRect, TexturepackWin, "Texturepack Loader");
        }

        if (!BepInEx.Utility.IsNullOrWhiteSpace(this.notificationMessage))
        {
            // Width grows by 15 pixels per character of the whole message, newlines included; a
            // 40-character message gets a 600-pixel box.
            Rect notificationRect = new Rect(10f, 10f, 15 * notificationMessage.Length, 100f);

            GUI.Box(notificationRect, notificationMessage);

            // The close button sits 25 pixels in from the box's right edge; clearing the message
            // also stops the box being drawn.
            if (GUI.Button(new Rect(notificationRect.x + notificationRect.width - 25, notificationRect.y + 5, 20f, 20f), "X"))
            {
                this.notificationMessage = "";
            }
        }
    }
    private Vector2 scrollPosition;

    void TexturepackWin(int windowID)
    {
        scrollPosition = GUILayout.BeginScrollView(scrollPosition, GUILayout.Width(376f), GUILayout.Height(180f));

        for (int i = 0; i < TexturePacks.Count; i++)
        {
            TexturePack pack = TexturePacks[i];
            if (GUILayout.Button(pack.Name, GUILayout.Height(22f)))
            {
                // The pack is applied at once inside the GUI callback, including any zip
                // extraction, so a large pack holds up that frame.
                this.ApplyPack(pack);
            }
        }

        GUILayout.EndScrollView();

        GUILayout.BeginHorizontal();
        if (GUILayout.Button("REFRESH", GUILayout.Height(22f)))
        {
            this.RefreshTexturePacks();
        }

        if (GUILayout.Button("Open Pack Folder", GUILayout.Height(22f)))
        {
            if (Directory.Exists(texturePacksPath()))
            {
                System.Diagnostics.Process.Start(new ProcessStartInfo
                {
                    FileName = texturePacksPath(),
                    UseShellExecute = true,
                    Verb = "open"
                });
            }
        }
        GUILayout.EndHorizontal();

        if (!hasHiddenBefore)
        {
            GUILayout.Label("[G] Toggles Visibility", GUILayout.Height(22f));
        }
        GUI.DragWindow();
    }

    public static string textureloaderPath()
    {
        return Plugin.instance.PluginDirectory;
    }


    public static string unpackPath()
    {
        return Path.Combine(textureloaderPath(), "unpacks");
    }


    public static string activeTexturePath()
    {
        return Path.Combine(textureloaderPath() , "activeTextures");
    }
    
    public static string texturePacksPath()
    {
        return Path.Combine(textureloaderPath(), "texturePacks");
    }

    private class ProcessableSprite
    {
        public ProcessableSprite(string name, Texture2D tex, bool needsToChange, bool uispace)
        {
            this.Name = name;
            this.Tex = tex;    
            this.NeedsToChange = needsToChange;   
            this.uiSpace = uispace;   
        }
        public string Name { get; set; }
        public Texture2D Tex { get; set; }
        public bool NeedsToChange { get; set; }
        public bool uiSpace { get; set; }
    }


    public static class TextureMenu
    {
        public static Rect windowRect = new Rect(10f, 125f, 400f, 250f);
    }
}
