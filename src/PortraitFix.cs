/*
 * Sets up a BepInEx plugin that binds every setting to the config file in Awake, applies this
 * assembly's Harmony patches, adds the settings panel and registers the pfix console commands with
 * ReflexCLI. The static properties turn raw setting strings into usable values: the chosen frame
 * skin, the four frame margins for that frame, and the drawn portrait height that Size asks for.
 * Because these properties read the static config entries, they only work after Awake has bound
 * them. The Harmony postfix then hooks Portrait.SetPortrait and gives each portrait inside a
 * DialogDrama a PortraitFixer component.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;

/// <summary>
/// Makes Elin dialogue portraits as sharp as they are on disk.
/// </summary>
[BepInPlugin("portraitfix.plugin", "Portrait Fix", Version)]
public class PortraitFixPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Also used in the BepInPlugin attribute and in the load message.
    /// </summary>
    public const string Version = "1.0.3";
    /// <summary>
    /// Base for the 1x to 4x Size values in TargetHeight, so 3x asks for 320 * 3 = 960 pixels.
    /// </summary>
    public const int StandardHeight = 320; // the standard portrait is 240x320
    /// <summary>
    /// Upper limit for a numeric Size, so 5000 becomes 4096.
    /// </summary>
    public const int MaxDrawnHeight = 4096;

    /// <summary>
    /// Assigned in Awake. All the static entries below stay null until then.
    /// </summary>
    public static PortraitFixPlugin Instance;
    public static ConfigFile Cfg;
    public static ConfigEntry<bool> Enabled;
    public static ConfigEntry<string> Size;
    public static ConfigEntry<string> MaterialMode;
    public static ConfigEntry<bool> Opaque;
    public static ConfigEntry<bool> PixelSnap;
    public static ConfigEntry<int> OffsetX, OffsetY;
    public static ConfigEntry<bool> Relayout;
    public static ConfigEntry<int> MaxHeight;
    public static ConfigEntry<int> Skin;
    public static ConfigEntry<string> SkinExtra;
    public static ConfigEntry<KeyCode> PanelKey;
    public static ConfigEntry<bool> ReserveInfo;
    public static ConfigEntry<bool> OtherScreens;
    public static ConfigEntry<int> RosterMax;
    public static ConfigEntry<bool> LogDetails;
    public static ConfigEntry<string> Language;
    public static ConfigEntry<string> Overlay, Backdrop, FrameExtra;

    private void Awake()
    {
        Instance = this;
        Cfg = Config;
        Enabled = Config.Bind("General", "Enabled", true, "Master switch.");
        Size = Config.Bind("General", "Size", "native",
            "Drawn size of dialogue portraits. native = the image's own pixel size (a 240x320 portrait is drawn 240x320). " +
            "1x, 2x, 3x, 4x = that multiple of the standard 240x320 (a 240x320 portrait at 2x is drawn 480x640 with crisp square pixels). " +
            "A number = that height in screen pixels (at most 4096). Any image is resampled to exactly the size, so it is drawn 1:1. " +
            "fit = the largest whole scale that fits the screen (see MaxHeight). game = the game's size. pfix.sizes shows the screen size each scale needs.");
        MaterialMode = Config.Bind("General", "Material", "clean",
            "clean = draw the portrait with Unity's standard UI material, so its pixels show unchanged. " +
            "nosharpen = Elin's portrait material with only its sharpening off (keeps its tone curve). game = Elin's material as is (sharpening halos).");
        Opaque = Config.Bind("General", "Opaque", true, "Show the portrait fully opaque (the game leaves it slightly see-through).");
        PixelSnap = Config.Bind("General", "PixelSnap", true, "Align the portrait to whole screen pixels (avoids a half-pixel blur).");
        OffsetX = Config.Bind("Layout", "OffsetX", 0, "Moves dialogue portraits right (screen pixels, negative = left).");
        OffsetY = Config.Bind("Layout", "OffsetY", 0, "Moves dialogue portraits up (screen pixels, negative = down).");
        Overlay = Config.Bind("Frame", "Overlay", "off",
            "The dialog draws a copy of the portrait frame OVER the picture at 24% opacity (dims it about 4%, lightens its edges). off = hidden; " +
            "border = only its centre removed; full = as the game.");
        FrameExtra = Config.Bind("Frame", "Extra", "0,0,0,0",
            "The crisp frame is placed flush with the picture automatically (from the frame sprite's own padding). " +
            "Extra screen pixels on top of that: left,right,top,bottom (negative = tighter).");
        Backdrop = Config.Bind("Frame", "Backdrop", "crisp",
            "The frame behind the picture (paper and frame line). crisp = drawn at its own thickness, " +
            "flush around the picture at any size; game = scaled up with the picture (softer, thicker line).");
        MaxHeight = Config.Bind("General", "MaxHeight", -1,
            "Tallest the portrait may be drawn, in screen pixels. -1 = as tall as keeps the dialogue window on screen, 0 = no limit. " +
            "Larger portraits are resampled down to it cleanly.");
        Skin = Config.Bind("Frame", "Skin", -1,
            "Frame skin behind the dialogue portrait: -1 = the game's portrait frame, 0 and up = one of the game's window skins " +
            "(the list the widgets' 'change BG' uses; pfix.skins shows how many). A skin's border goes around the picture.");
        SkinExtra = Config.Bind("Frame", "SkinExtra", "",
            "Frame margins per skin, as skin:left,right,top,bottom separated by ; (e.g. 20:-3,-3,-2,-4). Set them from the " +
            "settings panel or with pfix.frame while that skin is selected. Skins not listed use 0,0,0,0 (automatic fit).");
        PanelKey = Config.Bind("General", "PanelKey", KeyCode.F8, "Key that opens and closes the settings panel (changes show at once in an open dialogue).");
        ReserveInfo = Config.Bind("Layout", "ReserveInfo", true, "Keep room under the portrait for the hobby/favourite and rank lines even before you learn them, so the window doesn't change size later.");
        OtherScreens = Config.Bind("General", "OtherScreens", true, "Also draw portraits cleanly on other screens (character sheet, party widget, lists...): the game's shader off, resampled to exactly the size they're shown at, on whole pixels. Their size and frames stay as the game has them.");
        Language = Config.Bind("General", "Language", "auto", "Language of the settings panel: auto (the game's), EN or JP.");
        LogDetails = Config.Bind("Debug", "LogDetails", false,
            "Write layout dumps and frame measurements to Player.log (for troubleshooting a window that looks wrong). pfix.layout and pfix.probe work either way.");
        RosterMax = Config.Bind("Layout", "PartyWidgetMaxWidth", 400,
            "Highest value of the party widget's 'width' setting (the game's is 160). A width of 326 shows a standard 240x320 portrait at full size; the panel shows the size the widget's portraits are drawn at.");
        Relayout = Config.Bind("Layout", "Relayout", true, "When the portrait is bigger than the game's slot, widen the dialogue window and move the text, name, choices and interest/affinity info out of its way (the window stays centred).");

        // PatchAll applies every Harmony patch class in this assembly, including PatchPortraitSet
        // below.
        new Harmony("portraitfix.plugin").PatchAll(typeof(PortraitFixPlugin).Assembly);
        gameObject.AddComponent<PortraitFixPanel>();

        // Let ReflexCLI pick up the pfix.* commands. Rebuild only if
        // ReflexCLI already grabbed its assembly list before we got here.
        bool reflexAlreadyBuilt = ReflexCLI.CommandRegistry.assemblies.Count > 0;
        ReflexCLI.CommandRegistry.assemblies.Add(typeof(PortraitFixPlugin).Assembly);
        // The flag has to be read before the Add, because afterwards the list always holds at
        // least one assembly.
        if (reflexAlreadyBuilt) ReflexCLI.CommandRegistry.Rebuild();

        // Arm the layout measurement now when logging details is already on.
        PortraitFixer.LayoutArmed = LogDetails.Value;

        // Shader availability diagnostics.
        if (LogDetails.Value)
        {
            foreach (string name in new[] { "UI/Default", "Sprites/Default" })
            {
                Shader s = Shader.Find(name);
                // Reports one of three states per shader: missing, present but unsupported, or
                // available.
                Logger.LogInfo("Portrait Fix: shader " + name + (s == null ? " not found" : (s.isSupported ? " available" : " not supported")));
            }
        }
        Logger.LogInfo("Portrait Fix " + Version + " loaded");
    }

    /// <summary>The frame skin picked in the settings (the game's window skins, the list the
    /// widgets' "change BG" uses), or null for the game's own portrait frame.</summary>
    public static SkinAsset_BG FrameSkin
    {
        get
        {
            // Any negative Skin, such as the default -1, selects the game's own portrait frame.
            int i = Skin.Value;
            if (i < 0 || SkinManager.Instance == null || SkinManager.Instance.skinSets == null || SkinManager.Instance.skinSets.Count == 0) return null;
            // The upper bound is checked against the first skin set's bgs list, so an index past
            // its end also falls back to null.
            if (i >= SkinManager.Instance.skinSets[0].bgs.Count) return null;
            // The BG property of a SkinConfig built with that index supplies the asset.
            return new SkinConfig { bg = i }.BG;
        }
    }

    /// <summary>The outward frame margins (left,right,top,bottom screen pixels) for the
    /// selected frame: the picked skin's entry in SkinExtra, or FrameExtra for the game's frame.</summary>
    public static int[] Extras
    {
        get
        {
            if (Skin.Value >= 0)
            {
                string v;
                // A skin with no SkinExtra entry gets zero margins, which leaves the frame at its
                // automatic fit.
                return SkinExtras().TryGetValue(Skin.Value, out v) ? ParseFour(v) : new int[] { 0, 0, 0, 0 };
            }
            return ParseFour(FrameExtra.Value);
        }
    }

    /// <summary>
    /// Stores the four margins where Extras will read them: in the selected skin's SkinExtra entry,
    /// or in FrameExtra for the game's frame. The array needs at least four elements.
    /// </summary>
    public static void SetExtras(int[] e)
    {
        string s = e[0] + "," + e[1] + "," + e[2] + "," + e[3];
        if (Skin.Value >= 0)
        {
            Dictionary<int, string> d = SkinExtras();
            // An all-zero entry is removed instead of stored, since a missing key already reads as
            // 0,0,0,0 and this keeps the setting short.
            if (e[0] == 0 && e[1] == 0 && e[2] == 0 && e[3] == 0) d.Remove(Skin.Value); else d[Skin.Value] = s;
            List<string> parts = new List<string>();
            List<int> keys = new List<int>(d.Keys);
            // Sorting the keys keeps the written string in a stable order. With {20:"-3,-3,-2,-4"}
            // already stored, setting skin 5 to 1,1,0,0 writes "5:1,1,0,0;20:-3,-3,-2,-4".
            keys.Sort();
            foreach (int k in keys) parts.Add(k + ":" + d[k]);
            SkinExtra.Value = string.Join(";", parts.ToArray());
        }
        else FrameExtra.Value = s;
    }

    /// <summary>
    /// Always returns four ints. Any missing or unparsable position stays 0, because a failed
    /// TryParse writes 0, and fields after the fourth are ignored. For example, "1, x,3" gives
    /// [1,0,3,0].
    /// </summary>
    private static int[] ParseFour(string v)
    {
        int[] r = new int[4];
        string[] bits = (v ?? "").Split(',');
        for (int i = 0; i < 4 && i < bits.Length; i++) Int32.TryParse(bits[i].Trim(), out r[i]);
        return r;
    }

    /// <summary>
    /// Reads SkinExtra into a map from skin index to its margin text. The margin text is only
    /// parsed later by ParseFour.
    /// </summary>
    private static Dictionary<int, string> SkinExtras()
    {
        Dictionary<int, string> d = new Dictionary<int, string>();
        string[] parts = (SkinExtra.Value ?? "").Split(';');
        foreach (string p in parts)
        {
            int colon = p.IndexOf(':');
            int key;
            // A part is skipped if it has no colon, starts with a colon, or has a key that is not
            // an integer. If a key appears twice, the later part wins.
            if (colon > 0 && Int32.TryParse(p.Substring(0, colon).Trim(), out key)) d[key] = p.Substring(colon + 1).Trim();
        }
        return d;
    }

    /// <summary>What the "Size" setting asks for as a drawn height in pixels.
    /// 0 = the game's own size, -1 = the native size, -2 = fitted to the screen.</summary>
    public static int TargetHeight
    {
        get
        {
            // Checks are made in order: game, fit, then a multiple, then a plain number. Anything
            // left over falls through to native.
            string s = (Size.Value ?? "").Trim().ToLowerInvariant();
            if (s == "game") return 0;
            if (s == "fit") return -2; // largest whole scale that fits the screen
            // Only 1x to 4x count as multiples. "5x" fails the range check, then fails the
            // plain-number parse as well, so it ends up as native (-1).
            if (s.EndsWith("x") && int.TryParse(s.Substring(0, s.Length - 1), out int mult) && mult >= 1 && mult <= 4)
                return StandardHeight * mult;
            int h;
            // A number below 16 is not taken as a height and also ends up as native. Larger
            // numbers are capped, so "5000" becomes 4096.
            if (int.TryParse(s, out h) && h >= 16) return Math.Min(h, MaxDrawnHeight);
            return -1; // native
        }
    }
}

/// <summary>
/// Attach a PortraitFixer to every portrait a dialogue window uses, right where it is set up.
/// </summary>
[HarmonyPatch(typeof(Portrait), "SetPortrait", new Type[] { typeof(bool), typeof(Sprite), typeof(Sprite), typeof(Color), typeof(Sprite) })]
static class PatchPortraitSet
{
    // Runs after the five-parameter overload of Portrait.SetPortrait named in the attribute.
    static void Postfix(Portrait __instance)
    {
        // A failure is only logged and not rethrown, so an error here does not leave the game's
        // SetPortrait call.
        try
        {
            // Only those inside a dialogue window.
            if (__instance.portrait == null || __instance.GetComponentInParent<DialogDrama>() == null) return;
            // SetPortrait can run again on the same portrait, and this check keeps it to a single
            // PortraitFixer.
            if (__instance.GetComponent<PortraitFixer>() == null)
                __instance.gameObject.AddComponent<PortraitFixer>();
        }
        catch (Exception e) { Debug.Log("PortraitFix: attach failed: " + e.Message); }
    }
}
