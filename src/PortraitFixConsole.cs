/*
 * Console commands under the "pfix" prefix that read and change the mod's settings held on
 * PortraitFixPlugin. Commands that change a config value save the config and reply with the State
 * summary, so the user sees the result at once. The test card, probe, layout and panel commands
 * only flip static flags on PortraitFixer or PortraitFixPanel and save nothing. LayoutStats holds
 * window measurements filled in elsewhere, and Sizes uses them to estimate the screen needed for
 * portraits one to four times the standard height.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ReflexCLI.Attributes;

/// <summary>The mod's console commands: pfix.state pfix.size pfix.material pfix.overlay pfix.frame pfix.set
/// pfix.skin pfix.skins pfix.sizes pfix.panel pfix.reload pfix.maxheight pfix.testcard pfix.backdrop pfix.offset
/// pfix.probe pfix.layout.</summary>
[ConsoleCommandClassCustomizer("pfix")]
public static class PortraitFixConsole {
    [ConsoleCommand("state")]
    public static string State() {
        // Frame margins are printed in the order SetExtras receives them from pfix.frame: left,
        // right, top, bottom.
        return "Portrait Fix " + PortraitFixPlugin.Version + " " + (PortraitFixPlugin.Enabled.Value ? "on" : "off") + " (" + PortraitFixer.CachedCopies + " portrait copies cached): size " + PortraitFixPlugin.Size.Value +
            ", material " + PortraitFixPlugin.MaterialMode.Value + ", overlay " + PortraitFixPlugin.Overlay.Value + ", backdrop " + PortraitFixPlugin.Backdrop.Value +
            " frame margins " + string.Join(",", Array.ConvertAll(PortraitFixPlugin.Extras, delegate(int x) { return x.ToString(); })) + ", max height " + PortraitFixPlugin.MaxHeight.Value +
            ", skin " + PortraitFixPlugin.Skin.Value + ", reserve info " + PortraitFixPlugin.ReserveInfo.Value +
            ", other screens " + PortraitFixPlugin.OtherScreens.Value + ", opaque " + PortraitFixPlugin.Opaque.Value + ", pixel snap " + PortraitFixPlugin.PixelSnap.Value +
            ", offset " + PortraitFixPlugin.OffsetX.Value + "," + PortraitFixPlugin.OffsetY.Value;
    }

    [ConsoleCommand("size")]
    public static string SetSize(string v) { PortraitFixPlugin.Size.Value = (v ?? "native").Trim().ToLowerInvariant(); PortraitFixPlugin.Cfg.Save(); return State(); }

    [ConsoleCommand("set")]
    public static string Set(string what, string onOff) {
        // Only "on", after trimming and ignoring case, turns a switch on. Null, "yes", "1" or
        // anything else turns it off.
        bool b = (onOff ?? "").Trim().ToLowerInvariant() == "on";
        switch ((what ?? "").Trim().ToLowerInvariant()) {
        case "all": PortraitFixPlugin.Enabled.Value = b; break;
        case "opaque": PortraitFixPlugin.Opaque.Value = b; break;
        case "snap": PortraitFixPlugin.PixelSnap.Value = b; break;
        // An unknown target returns the usage text before the save, so nothing is changed or
        // written.
        default: return "Usage: pfix.set all|opaque|snap on|off";
        }
        PortraitFixPlugin.Cfg.Save(); return State();
    }

    [ConsoleCommand("material")]
    public static string SetMaterial(string v) {
        string m = (v ?? "").Trim().ToLowerInvariant();
        // Input is checked against the three accepted names before storing, so a typo leaves the
        // current mode in place.
        if (m != "clean" && m != "nosharpen" && m != "game") return "Usage: pfix.material clean | nosharpen | game";
        PortraitFixPlugin.MaterialMode.Value = m; PortraitFixPlugin.Cfg.Save(); return State();
    }

    [ConsoleCommand("overlay")]
    public static string SetOverlay(string v) {
        string m = (v ?? "").Trim().ToLowerInvariant();
        if (m != "off" && m != "border" && m != "full") return "Usage: pfix.overlay off | border | full";
        PortraitFixPlugin.Overlay.Value = m; PortraitFixPlugin.Cfg.Save(); return State();
    }

    [ConsoleCommand("frame")]
    public static string SetFrameExtra(int left, int right, int top, int bottom) {
        // The four margins are handed to SetExtras in left, right, top, bottom order, which is the
        // order State prints them back.
        PortraitFixPlugin.SetExtras(new int[] { left, right, top, bottom }); PortraitFixPlugin.Cfg.Save(); return State();
    }

    [ConsoleCommand("skin")]
    public static string SetSkin(int i) { PortraitFixPlugin.Skin.Value = i; PortraitFixPlugin.Cfg.Save(); return State(); }

    [ConsoleCommand("skins")]
    public static string Skins() {
        // Guards against the skin manager not existing yet or having no sets, since the next line
        // indexes the first set.
        if (SkinManager.Instance == null || SkinManager.Instance.skinSets == null || SkinManager.Instance.skinSets.Count == 0)
            return "No skins loaded.";
        // The range is taken from the first skin set's backgrounds only. For example, 12
        // backgrounds give "Window skins 0-11".
        int n = SkinManager.Instance.skinSets[0].bgs.Count;
        return "Window skins 0-" + (n - 1) + " (pfix.skin <n>; -1 = the game's portrait frame). Now: " + PortraitFixPlugin.Skin.Value;
    }

    [ConsoleCommand("sizes")]
    public static string Sizes() {
        // Have stays false until other code records a conversation's layout, so the numbers below
        // would otherwise all be zero-based guesses.
        if (!LayoutStats.Have) return "Open a conversation first (with Size bigger than the game's), then run pfix.sizes.";
        List<string> l = new List<string>();
        l.Add("Screen needed for the whole dialogue window to fit (this layout, current UI scale):");
        for (int k = 1; k <= 4; k++) {
            // h is k times the standard height. The label's width is h times 0.75, rounded, so a
            // portrait 400 high is labelled 300x400.
            int h = PortraitFixPlugin.StandardHeight * k;
            // "fits" is added only when both the needed width and the needed height are within the
            // current screen.
            l.Add("  " + k + "x (" + (int)Math.Round(h * 0.75f) + "x" + h + "): " + LayoutStats.NeedW(h) + " x " + LayoutStats.NeedH(h) +
                (LayoutStats.NeedH(h) <= Screen.height && LayoutStats.NeedW(h) <= Screen.width ? "  fits" : ""));
        }
        l.Add("Your screen: " + Screen.width + " x " + Screen.height + ".");
        return string.Join("\n", l.ToArray());
    }

    [ConsoleCommand("panel")]
    public static string Panel() { PortraitFixPanel.Open = !PortraitFixPanel.Open; return "Settings panel " + (PortraitFixPanel.Open ? "open" : "closed") + " (" + PortraitFixPlugin.PanelKey.Value + " toggles it)."; }

    [ConsoleCommand("reload")]
    public static string Reload() { PortraitFixPlugin.Cfg.Reload(); return "Config reloaded. " + State(); }

    [ConsoleCommand("maxheight")]
    public static string SetMaxHeight(int px) { PortraitFixPlugin.MaxHeight.Value = px; PortraitFixPlugin.Cfg.Save(); return State(); }

    /// <summary>
    /// The test card lives only on a static field, so it is not saved and resets when the game
    /// restarts.
    /// </summary>
    [ConsoleCommand("testcard")]
    public static string SetTestCard(string onOff) { PortraitFixer.TestCard = (onOff ?? "").Trim().ToLowerInvariant() == "on"; return "Test card " + (PortraitFixer.TestCard ? "on: dialogue portraits show a checker with a red 1px edge (pfix.testcard off to stop)." : "off."); }

    [ConsoleCommand("backdrop")]
    public static string SetBackdrop(string v) {
        string m = (v ?? "").Trim().ToLowerInvariant();
        if (m != "crisp" && m != "game") return "Usage: pfix.backdrop crisp | game";
        PortraitFixPlugin.Backdrop.Value = m; PortraitFixPlugin.Cfg.Save(); return State();
    }

    [ConsoleCommand("offset")]
    public static string SetOffset(int x, int y) { PortraitFixPlugin.OffsetX.Value = x; PortraitFixPlugin.OffsetY.Value = y; PortraitFixPlugin.Cfg.Save(); return State(); }

    /// <summary>
    /// This only arms a flag; the capture itself runs when PortraitFixer next sees a conversation
    /// portrait.
    /// </summary>
    [ConsoleCommand("probe")]
    public static string Probe() { PortraitFixer.ProbeArmed = true; return "Probe armed: open a conversation and keep it open for 3 seconds. Files go to BepInEx\\portraitfix_probe."; }

    [ConsoleCommand("layout")]
    public static string Layout() { PortraitFixer.LayoutArmed = true; return "The next conversation's layout goes to Player.log (PortraitFix layout:)."; }
}

/// <summary>The game window's layout at the current UI scale, so 'pfix.sizes' can say what a
/// conversation (and a speaker frame) needs and whether it fits.</summary>
public static class LayoutStats {
    /// <summary>
    /// False until a conversation's layout has been measured; Sizes refuses to answer before then.
    /// </summary>
    public static bool Have;
    /// <summary>
    /// Above and Below are the window's height outside the portrait frame, and BlockW/BlockH the
    /// frame block's current size, used to scale it to a new portrait height.
    /// </summary>
    public static float GameWinW, GameWinH, Above, Below, BlockW, BlockH;
    /// <summary>Screen height for the window with the speaker's frame (h = the portrait's height) to fit.</summary>
    public static int NeedH(int h) { return (int)Math.Ceiling(Math.Max(GameWinH, Above + h + Below)) + 32; }
    /// <summary>Screen width: the window plus however much the frame block grows beyond its current width.</summary>
    public static int NeedW(int h) {
        // This scales the block's width to height h at the block's own aspect ratio, or at 0.8 if
        // its height is unknown. For example, BlockW 300, BlockH 400 and h 800 give 600.
        float blockExtra = BlockH > 0 ? h * BlockW / BlockH : h * 0.8f;
        // Max(0, ...) keeps a smaller portrait from lowering the width needed. Continuing the
        // example with GameWinW 1000 gives 1000 + 300 + 32 = 1332.
        return (int)Math.Ceiling(GameWinW + Math.Max(0, blockExtra - BlockW)) + 32;
    }
}
