// Stand-in for the game's windows, built in code on an overlay canvas whose scale is the UI scale:
// the conversation window, portraits on other screens, the party widget and the window skins.
// The game's art is missing, so every sprite is a placeholder: a transparent margin, a line and
// a fill, so that the frame measurements find an edge.
using System;
using UnityEngine;
using UnityEngine.UI;

public static class GameUI
{
    // The portrait frame's transparent margin in pixels; the game lays its frames out by it.
    private const int FrameMargin = 4;
    private static Material material;

    // The game's portrait material: its blend shader, with sharpening on.
    public static Material PortraitMaterial
    {
        get
        {
            if (material == null)
            {
                material = new Material(Shader.Find("Custom/UI Blend")) { name = "Portrait (UI Blend)" };
                material.EnableKeyword("SHARPEN_ON");
                material.SetFloat("Sharpen", 1f);
            }
            return material;
        }
    }

    public static Canvas MakeCanvas(float scale)
    {
        Canvas c = new GameObject("Canvas").AddComponent<Canvas>();
        c.renderMode = RenderMode.ScreenSpaceOverlay;
        c.scaleFactor = scale;
        return c;
    }

    // The window skins that the widgets' "change BG" offers, each with its own margin, line and tint.
    public static void MakeSkins(int count)
    {
        SkinSet set = new SkinSet();
        for (int i = 0; i < count; i++)
            set.bgs.Add(new SkinAsset_BG
            {
                sprite = Placeholder("skin" + i, 48, 2 + 2 * i, 2 + i, 16, new Color32((byte)(60 + 50 * i), 50, 40, 255), new Color32(220, (byte)(200 - 30 * i), 180, 255)),
                color = new Color(1f, 1f - 0.1f * i, 0.9f, 1f),
            });
        SkinManager.Instance = new SkinManager();
        SkinManager.Instance.skinSets.Add(set);
    }

    // The conversation window: BG, the portrait block, the text and the choices to its right, and
    // the info column under the portrait. The portrait slot is smaller than 240x320.
    public static DialogDrama OpenConversation(Canvas canvas)
    {
        RectTransform win = Node("DialogDrama", canvas.transform, 0f, 0f, 760f, 380f);
        Picture("BG", win, 760f, 380f, Placeholder("window", 48, 3, 3, 16, new Color32(70, 60, 50, 255), new Color32(240, 235, 220, 255)), Color.white);
        Block(win, -270f, 50f, 180f, 240f, true, 0.24f, 0.8f);
        Node("Text", win, 100f, 60f, 520f, 220f);
        Node("Choices", win, 100f, -120f, 520f, 110f);
        // The hobby and rank lines stay hidden until the player learns them, and the column fits
        // the lines shown.
        RectTransform info = Node("Info", win, -270f, -92f, 180f, 28f);
        VerticalLayoutGroup column = info.gameObject.AddComponent<VerticalLayoutGroup>();
        column.padding.top = 4;
        column.padding.bottom = 4;
        column.spacing = 2f;
        string[] lines = { "Name", "Hobby", "Rank" };
        for (int i = 0; i < lines.Length; i++) Node(lines[i], info, 0f, -22f * i, 172f, 20f).gameObject.SetActive(i == 0);
        return win.gameObject.AddComponent<DialogDrama>();
    }

    // Made the first time it is asked for.
    public static WidgetRoster PartyWidget(Canvas canvas)
    {
        Transform t = canvas.transform.Find("WidgetRoster");
        if (t != null) return t.GetComponent<WidgetRoster>();
        return Node("WidgetRoster", canvas.transform, -700.5f, 300.25f, 130f, 170f).gameObject.AddComponent<WidgetRoster>();
    }

    // A portrait on another screen, drawn smaller than its image: roster (the party widget's),
    // sheet (the character sheet's) or editor (the portrait editor's).
    public static Portrait MakeCard(Canvas canvas, string kind)
    {
        switch (kind)
        {
            case "roster":
                RectTransform button = Node("ButtonRoster", PartyWidget(canvas).transform, 0f, 0f, 130f, 170f);
                button.gameObject.AddComponent<ButtonRoster>();
                return Block(button, 0f, 0f, 120f, 160f, false, 0.3f, 0.7f);
            case "sheet":
                return Block(Node("LayerChara", canvas.transform, 600.5f, 200.5f, 160f, 210f), 0f, 0f, 150f, 200f, false, 0.3f, 0.7f);
            case "editor":
                RectTransform editor = Node("LayerEditPortrait", canvas.transform, 600f, -250f, 190f, 250f);
                editor.gameObject.AddComponent<LayerEditPortrait>();
                return Block(editor, 0f, 0f, 180f, 240f, false, 0.3f, 0.7f);
        }
        throw new ArgumentException("no such card: " + kind);
    }

    // A portrait block faded to alpha: a sliced backdrop frame when asked for, the picture, the
    // overlay image, and a translucent sliced frame on top. The frames lie flush around the slot.
    private static Portrait Block(Transform parent, float x, float y, float w, float h, bool backdrop, float topAlpha, float alpha)
    {
        Sprite frame = Placeholder("portrait_frame", 32, FrameMargin, 2, 10, new Color32(90, 70, 50, 255), new Color32(235, 225, 200, 255));
        RectTransform rt = Node("Portrait", parent, x, y, w, h);
        float fw = w + 2 * FrameMargin, fh = h + 2 * FrameMargin;
        if (backdrop) Picture("Frame", rt, fw, fh, frame, Color.white);
        Image picture = Picture("Image", rt, w, h, null, Color.white);
        Image overlay = Picture("Overlay", rt, w, h, null, Color.white);
        Picture("FrameTop", rt, fw, fh, frame, new Color(1f, 1f, 1f, topAlpha));
        rt.gameObject.AddComponent<CanvasGroup>().alpha = alpha;
        Portrait p = rt.gameObject.AddComponent<Portrait>();
        p.portrait = picture;
        p.overlay = overlay;
        return p;
    }

    private static RectTransform Node(string name, Transform parent, float x, float y, float w, float h)
    {
        RectTransform rt = (RectTransform)new GameObject(name).transform;
        rt.SetParent(parent, false);
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(w, h);
        return rt;
    }

    // A sliced frame with the sprite given, else a picture with the game's portrait material.
    private static Image Picture(string name, Transform parent, float w, float h, Sprite sliced, Color color)
    {
        Image img = Node(name, parent, 0f, 0f, w, h).gameObject.AddComponent<Image>();
        img.color = color;
        if (sliced != null)
        {
            img.sprite = sliced;
            img.type = Image.Type.Sliced;
        }
        else
        {
            img.preserveAspect = true;
            img.material = PortraitMaterial;
        }
        return img;
    }

    private static Sprite Placeholder(string name, int size, int margin, int line, int border, Color32 lineColor, Color32 fill)
    {
        Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false);
        Color32[] px = new Color32[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                int d = Math.Min(Math.Min(x, y), Math.Min(size - 1 - x, size - 1 - y));
                px[y * size + x] = d < margin ? new Color32(0, 0, 0, 0) : d < margin + line ? lineColor : fill;
            }
        t.SetPixels32(px);
        t.Apply();
        Sprite s = Sprite.Create(t, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
        s.name = name;
        return s;
    }
}
