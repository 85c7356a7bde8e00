// The start: it does the loader's part and the game's. It sets the screen, the UI scale and the
// loader's folder, makes the game's skins, loads the plug-in as the loader does, then runs one
// command a line from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

public static class Program
{
    private static Canvas canvas;
    private static DialogDrama dialog;
    private static readonly Dictionary<string, Portrait> cards = new Dictionary<string, Portrait>();

    public static void Main(string[] args)
    {
        // With no flags, the screen is 1920x1080, the UI scale is 1 and the loader folder is
        // BepInEx, taken relative to the working directory.
        int w = 1920, h = 1080;
        float scale = 1f;
        string root = "BepInEx";
        // Flags are read as name and value pairs. A last word with no value is never read, and an
        // unknown name skips its value too. For example, --screen 1280x720 --scale 1.5 gives w
        // 1280, h 720 and scale 1.5.
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--screen")
            {
                string[] s = args[i + 1].Split('x');
                w = int.Parse(s[0]);
                h = int.Parse(s[1]);
            }
            else if (args[i] == "--scale") scale = float.Parse(args[i + 1], CultureInfo.InvariantCulture);
            else if (args[i] == "--root") root = args[i + 1];
        }
        Screen.SetResolution(w, h, true);
        // The path is set before the plug-in is added because its Awake runs inside AddComponent,
        // so anything it reads there must already be in place.
        BepInEx.Paths.BepInExRootPath = Path.GetFullPath(root);
        canvas = GameUI.MakeCanvas(scale);
        GameUI.MakeSkins(3);
        // The plug-in is added after the canvas and the skins, so both already exist when it
        // wakes.
        new GameObject("BepInEx_Manager").AddComponent<PortraitFixPlugin>();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are skipped without an echo. Every other line
            // is echoed first, so each command's output follows it.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            // A failing command, such as one missing a word, prints its message and the loop reads
            // on.
            try
            {
                Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries), line);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message);
            }
        }
    }

    // Typed commands run no frames; "frames" does.
    private static void Run(string[] w, string line)
    {
        // The trimmed line is never empty here, so w[0] always exists; runs of spaces count as one
        // break.
        switch (w[0])
        {
            case "talk":
                // One conversation is opened on first use and reused until close. The first path
                // fills the first slot and an optional second path fills the next.
                if (dialog == null) dialog = GameUI.OpenConversation(canvas);
                Shown(dialog).SetPortrait(true, Load(w[1]), w.Length > 2 ? Load(w[2]) : null, Color.white, null);
                break;
            case "card":
                Portrait card;
                // Cards are keyed by their name, the second word; the first word is the image
                // path. Using the same name again reuses the card.
                if (!cards.TryGetValue(w[2], out card)) cards[w[2]] = card = GameUI.MakeCard(canvas, w[2]);
                card.SetPortrait(true, Load(w[1]), null, Color.white, null);
                break;
            case "menu":
                WidgetRoster roster = GameUI.PartyWidget(canvas);
                roster.OnSetContextMenu();
                Console.WriteLine("party widget width: " + roster.widthMin + " to " + roster.widthMax);
                break;
            case "close":
                // Destroy acts at once here, and clearing the field makes the next talk open a new
                // conversation.
                if (dialog != null) UnityEngine.Object.Destroy(dialog.gameObject);
                dialog = null;
                break;
            case "frames":
                // Without a count, one frame runs.
                FrameLoop.Run(w.Length > 1 ? int.Parse(w[1]) : 1);
                break;
            case "key":
                // The key name is matched without regard to case; an unknown name throws and is
                // printed as an error.
                Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true));
                break;
            case "mouse":
                Input.mousePosition = new Vector3(float.Parse(w[1], CultureInfo.InvariantCulture), float.Parse(w[2], CultureInfo.InvariantCulture), 0f);
                break;
            case "click":
                GUI.Click(int.Parse(w[1]));
                break;
            case "screen":
                Screen.SetResolution(int.Parse(w[1]), int.Parse(w[2]), true);
                break;
            case "lang":
                // Any word other than jp sets isJP to false.
                Lang.isJP = w[1] == "jp";
                break;
            case "show":
                Show();
                break;
            default:
                // Any other first word goes, as the whole line, to ReflexCLI's registry, and its
                // reply is printed.
                Console.WriteLine(ReflexCLI.CommandRegistry.Run(line));
                break;
        }
    }

    /// <summary>
    /// Only a direct child named Portrait is found; without one, the call fails and the command
    /// prints an error.
    /// </summary>
    private static Portrait Shown(DialogDrama d) { return d.transform.Find("Portrait").GetComponent<Portrait>(); }

    // The game's portraits load unreadable, as the game's own textures may be.
    private static Sprite Load(string path)
    {
        // The 2x2 size is only a start: LoadImage resizes the texture to the file's size and marks
        // it unreadable afterwards.
        Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        t.LoadImage(File.ReadAllBytes(path), true);
        // The sprite covers the whole image with a centred pivot at 100 pixels per unit. Its name
        // drops the folder and extension, so cards/hero.png becomes hero.
        Sprite s = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
        s.name = Path.GetFileNameWithoutExtension(path);
        return s;
    }

    private static void Show()
    {
        if (dialog != null)
        {
            Portrait p = Shown(dialog);
            ShowPortrait("conversation", p);
            // Every child of the conversation except the portrait is printed as a block with its
            // world rect.
            foreach (Transform t in dialog.transform)
                if (t != p.transform) Console.WriteLine("  block " + t.name + ": " + Text(PortraitFixer.WorldRect((RectTransform)t)));
        }
        foreach (KeyValuePair<string, Portrait> c in cards) ShowPortrait(c.Key, c.Value);
        Console.WriteLine("game input " + (EInput.haltInput ? "halted" : "free"));
        // The numbered list starts at 1 and appears only while the panel is open.
        if (PortraitFixPanel.Open)
            for (int i = 0; i < GUI.Controls.Count; i++) Console.WriteLine("  #" + (i + 1) + " " + GUI.Controls[i]);
    }

    // The drawn rect, the pixel size of the sprite shown, its material and alpha; then each frame.
    private static void ShowPortrait(string label, Portrait p)
    {
        Image img = p.portrait;
        Console.WriteLine(label + ": drawn " + Text(PortraitFixer.DrawnRect(img)) + ", sprite " + img.sprite.rect.width + "x" + img.sprite.rect.height +
            ", material " + img.material.name + ", alpha " + F(p.GetComponent<CanvasGroup>().alpha));
        // A few of the sprite's pixels along its bottom rows: the test card's edge and checks show in them.
        Color32[] px = PortraitFixTools.Read(img.sprite);
        int w = (int)img.sprite.rect.width;
        Console.WriteLine("  pixels at 0,0 1,1 9,1: " + Px(px[0]) + " " + Px(px[w + 1]) + " " + Px(px[w + 9]));
        foreach (Transform t in p.transform)
        {
            Image f = t.GetComponent<Image>();
            // Only sliced images among the portrait's children count as frames; other children are
            // skipped.
            if (f == null || f.type != Image.Type.Sliced) continue;
            Console.WriteLine("  frame " + t.name + ": " + Text(PortraitFixer.WorldRect(f.rectTransform)) + (f.enabled ? ", shown" : ", hidden") +
                (f.fillCenter ? ", filled" : ", centre clear") + ", sprite " + f.sprite.name + ", colour " + F(f.color.r) + "," + F(f.color.g) + "," + F(f.color.b) + "," + F(f.color.a));
        }
    }

    private static string Text(Rect r) { return F(r.x) + "," + F(r.y) + " " + F(r.width) + "x" + F(r.height); }
    private static string Px(Color32 c) { return c.r + "," + c.g + "," + c.b + "," + c.a; }
    /// <summary>
    /// Prints up to three decimals with trailing zeros dropped and a point in every locale: 0.5
    /// gives 0.5, 1/3 gives 0.333 and 2 gives 2.
    /// </summary>
    private static string F(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
}
