using System;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;

/// <summary>Other screens that show a Portrait outside the conversation window get a PortraitCleaner that
/// knows whether the game shows a portrait.</summary>
[HarmonyPatch(typeof(Portrait), "SetPortrait", new Type[] { typeof(bool), typeof(Sprite), typeof(Sprite), typeof(Color), typeof(Sprite) })]
internal static class PatchPortraitElsewhere {
    // Runs after every SetPortrait. An existing cleaner is reused, so repeated calls don't stack
    // components. Errors are logged and never reach the game's call.
    static void Postfix(Portrait __instance, bool isPortrait) {
        try {
            if (__instance.portrait == null) return;
            if (__instance.GetComponentInParent<DialogDrama>() != null) return;   // the conversation is cleaned by PortraitFixer
            if (__instance.GetComponentInParent<LayerEditPortrait>() != null) return;   // the portrait editor is left alone
            PortraitCleaner pc = __instance.GetComponent<PortraitCleaner>();
            if (pc == null) pc = __instance.gameObject.AddComponent<PortraitCleaner>();
            pc.IsPortrait = isPortrait;
        } catch (Exception ex) {
            Debug.Log("PortraitFix: attach (other screen) failed: " + ex.Message);
        }
    }
}
