/*
 * Play does the mod loader's and the game's part for the tests. Start clears the plug-in's static
 * state and patches, gives each test a new temporary loader folder, screen and canvas, and then
 * loads the plug-in by adding its component. The other helpers make pictures, open conversations
 * or cards, run frames, type console commands and click panel controls, and some read back drawn
 * rects and text snapshots. The static Canvas, Log and Root fields hold the current test's scene,
 * its captured console output and its folder, so Start must run before any other helper.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The plug-in keeps static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Does the loader's and the game's part, as the example does.
static class Play
{
    public static Canvas Canvas;
    public static StringWriter Log;
    public static string Root;

    public static string CfgPath { get { return Path.Combine(Root, "config", "portraitfix.plugin.cfg"); } }
    public static string Cfg { get { return File.ReadAllText(CfgPath); } }

    // A new scene, screen and loader folder (with the cfg text given), then the plug-in loaded.
    public static void Start(string cfg = null, float scale = 1f)
    {
        FrameLoop.Reset();
        // Patches made under portraitfix.plugin in an earlier test are removed, and the static
        // flags cleared, before the plug-in is loaded again.
        new Harmony("portraitfix.plugin").UnpatchAll("portraitfix.plugin");
        PortraitFixPanel.Open = PortraitFixer.TestCard = PortraitFixer.ProbeArmed = EInput.haltInput = false;
        LayoutStats.Have = false;
        Screen.SetResolution(1920, 1080, true);
        // A new folder each time means no cfg from an earlier test is read. The loader's root
        // points at it, so CfgPath is where the cfg lands.
        Root = Path.Combine(Path.GetTempPath(), "portrait-tests", Guid.NewGuid().ToString("N"));
        BepInEx.Paths.BepInExRootPath = Root;
        // With cfg text given, the file exists before the plug-in loads and is read. With null,
        // the file is only there once the plug-in writes it.
        if (cfg != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CfgPath));
            File.WriteAllText(CfgPath, cfg);
        }
        Log = new StringWriter();
        // Console output goes into Log, which the tests search for the plug-in's log lines.
        Console.SetOut(Log);
        Canvas = GameUI.MakeCanvas(scale);
        GameUI.MakeSkins(3);
        // Adding the component is the load, so it comes last, after the canvas and skins exist.
        new GameObject("BepInEx_Manager").AddComponent<PortraitFixPlugin>();
    }

    // The pixels given, else every pixel its own colour.
    public static Sprite Picture(int w, int h, params Color32[] pixels)
    {
        Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
        if (pixels.Length == 0)
        {
            pixels = new Color32[w * h];
            // Red is the column, green the row and blue i × 7, each cut to a byte. For example,
            // pixel 241 of a 240-wide picture is (1, 1, 151, 255).
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32((byte)(i % w), (byte)(i / w), (byte)(i * 7), 255);
        }
        t.SetPixels32(pixels);
        return Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
    }

    public static Portrait Talk(Sprite s)
    {
        // Each call opens a new conversation window and sets the picture on its Portrait child,
        // tinted white.
        Portrait p = GameUI.OpenConversation(Canvas).transform.Find("Portrait").GetComponent<Portrait>();
        p.SetPortrait(true, s, null, Color.white, null);
        return p;
    }

    public static Portrait Card(string kind, Sprite s)
    {
        Portrait p = GameUI.MakeCard(Canvas, kind);
        p.SetPortrait(true, s, null, Color.white, null);
        return p;
    }

    public static void Frames(int n) { FrameLoop.Run(n); }
    public static string Type(string line) { return ReflexCLI.CommandRegistry.Run(line); }

    // Clicks the panel control of that text in the next frame.
    public static void Click(string control)
    {
        int i = GUI.Controls.IndexOf(control);
        // The test fails at once if no panel control has that text.
        Assert.True(i >= 0, control + " is not on the panel");
        GUI.Click(i + 1);
    }

    public static Rect Drawn(Portrait p) { return PortraitFixer.DrawnRect(p.portrait); }
    public static Image Frame(Portrait p, string name) { return p.transform.Find(name).GetComponent<Image>(); }
    public static Rect Block(Transform t, string name) { return PortraitFixer.WorldRect((RectTransform)t.Find(name)); }

    public static string Text(Rect r)
    {
        // Invariant culture and at most two decimals give text such as "510,452.5 225x300".
        return string.Format(CultureInfo.InvariantCulture, "{0:0.##},{1:0.##} {2:0.##}x{3:0.##}", r.x, r.y, r.width, r.height);
    }

    // What is drawn under t: each object's rect, and each image's sprite, material, colour and state.
    public static string Scene(Transform t)
    {
        // The tree is walked depth first, so two snapshots are equal only when every rect, sprite,
        // material, colour, state and group alpha is the same. A missing sprite shows as id 0.
        StringBuilder sb = new StringBuilder(t.name + " " + Text(PortraitFixer.WorldRect((RectTransform)t)));
        Image img = t.GetComponent<Image>();
        if (img != null)
            sb.Append(" " + (img.sprite == null ? 0 : img.sprite.GetInstanceID()) + " " + img.material.name + " " + img.color.r + "," + img.color.g + "," + img.color.b + "," + img.color.a +
                " " + img.enabled + " " + img.fillCenter + " " + Text(PortraitFixer.DrawnRect(img)));
        CanvasGroup g = t.GetComponent<CanvasGroup>();
        if (g != null) sb.Append(" alpha " + g.alpha);
        foreach (Transform child in t) sb.Append("\n" + Scene(child));
        return sb.ToString();
    }

    public static Texture2D Png(string path)
    {
        // LoadImage sizes the texture from the file, so the 1x1 start does not last.
        Texture2D t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        t.LoadImage(File.ReadAllBytes(path));
        return t;
    }
}
