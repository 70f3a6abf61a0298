/*
 * Turns a sprite name into the file name a pack uses for it. A trailing underscore and integer are
 * dropped, then the TextureMappings table is consulted, and for UI names circle becomes UIcircle;
 * any other name is returned as it is.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UIElements;

namespace texturepack_loader
{
    internal static class Translator
    {
        internal static string Translate(string key, bool isUI){
            if (key.Contains("_"))
            {
                int index = key.LastIndexOf("_");
                string prefix = key.Substring(0, index);
                // Example: SpikeAttack_12 becomes SpikeAttack and maps to SpikeSpriteLongRounded,
                // while foo_bar keeps its suffix because bar is not a number.
                if(int.TryParse(key.Substring(index + 1), out int _))
                {
                    key = prefix;
                }
            }
            if(TextureMappings.TryGetValue(key, out string name))
            {
                return name;
            }
            else if (isUI){
                if (key.Equals("circle"))
                {
                    return "UIcircle";
                }
            }
            return key;
        }
        internal static readonly Dictionary<string, string> TextureMappings = new Dictionary<string, string>
        {
            { "Mine", "FlammableObject3" },
            { "SpikeAttack", "SpikeSpriteLongRounded" },
            { "MagnetGun", "Timeline 1_0010" },
            { "duplicatorTransform", "Timeline 1_0014" },
            { "MachoThrow3", "Throw" }
        };


    }
}
