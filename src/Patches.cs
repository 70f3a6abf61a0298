/*
 * A Harmony postfix on the SpriteRenderer sprite setter hands each newly assigned sprite that has
 * a texture to the plugin as non-UI, without waiting for the periodic scans.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace texturepack_loader;

internal class Patches
{
    [HarmonyPatch(typeof(SpriteRenderer), "set_sprite")]
    private class SpriteRendererSetSpritePatch 
    {
        private static void Postfix(SpriteRenderer __instance, Sprite value)
        {
            if (__instance == null || value == null || value.texture == null)
            {
                return; 
            }
            Plugin.instance.RegisterSprite(value.name, value.texture, false);
        }
    }
}
