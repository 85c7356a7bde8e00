using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

// Sits on the dialog portrait. Every LateUpdate it draws the picture at its own pixel
// size, lays the frames and the dialog around it, and puts the game's state back
// whenever it is switched off.

public class PortraitFixer : MonoBehaviour
{
    private Portrait owner;
    private CanvasGroup group;
    private RectTransform rt;

    private Vector3 gameScale;
    private Vector3 gamePos;
    private Vector3 setScale;
    private Vector3 setPos;
    private bool   haveGame;

    private float gameAlpha = 1f;
    private float setAlpha  = -1f;

    private int seenW;
    private int seenH;

    // What the game (or another mod) has put on each slot: its sprite and its material.
    private class Slot
    {
        public Image img;
        public Sprite original;    // last sprite the game gave us
        public Sprite replaced;    // what we put there ourselves
        public Material gameMat;
        public Material ourMat;
    }
    private Slot main, hair;

    // The sliced frame images under the portrait.
    //   img          the frame image
    //   rt           its RectTransform, a child of the portrait
    //   overlay      drawn on top of the portrait
    //   gameFill     fillCenter as the game last left it
    //   gameEnabled  enabled as the game last left it
    //   gScale       localScale as the game last left it
    //   gPos         anchoredPosition as the game last left it
    //   have         our state below is filled in
    //   setFill      fillCenter as we last left it
    //   setEnabled   enabled as we last left it
    //   sScale       localScale as we last left it
    //   sPos         anchoredPosition as we last left it
    private List<FrameState> frames = new List<FrameState>();
    private class FrameState
    {
        public Image img;
        public RectTransform rt;
        public bool overlay;
        public bool gameFill, gameEnabled, setFill, setEnabled;
        public bool have;
        public Sprite gameSprite, setSprite;
        public Color gameColor, setColor;
        public Vector3 gScale, sScale;
        public Vector2 gPos, gSize, sPos, sSize;
    }

    // The blocks under the portrait (or above it) and what we have moved them by.
    //   r  the RectTransform of the block
    //   gPos, gSize  the game's anchoredPosition and sizeDelta
    //   sPos, sSize  ours
    //   have         our state below is filled in
    private class Adj
    {
        public RectTransform r;
        public Vector2 gPos, gSize, sPos, sSize;
        public bool have;
    }
    private Dictionary<RectTransform, Adj> adjs = new Dictionary<RectTransform, Adj>();

    public static bool Bypass;          // leave the portrait alone
    public static bool ProbeArmed;      // probe the next picture we draw
    public static bool TestCard;        // draw a test card instead of the picture

    private const float RestAlpha  = 0.8f;  // what the game fades the window to

    private int settle = -1;
    private const int SettleFrames = 15;

    private const int CacheSoftLimit = 24;
    private const float CacheIdleSeconds = 20f;
    private const int CopiesPerFrame = 2;
    private static int budgetFrame = -1;  // the frame the copy budget counts for
    private static int budgetUsed;

    // Test cards, one per size.
    private static Dictionary<string, Sprite> testCards = new Dictionary<string, Sprite>();
    private static Sprite TestSprite(int w, int h, Sprite like)
    {
        string key = w + "x" + h;
        Sprite s;
        // The null check catches a card Unity has destroyed.
        if (testCards.TryGetValue(key, out s) && s != null) return s;
        Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
        Color32[] px = new Color32[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // One-pixel red edge and 8-pixel checks, point-filtered so the pixel grid stays
                // visible.
                bool edge = x == 0 || y == 0 || x == w - 1 || y == h - 1;
                byte c = (byte)(((x / 8 + y / 8) % 2 == 0) ? 90 : 150);
                px[y * w + x] = edge ? new Color32(255, 0, 0, 255)
                                     : new Color32(c, c, c, 255);
            }
        t.SetPixels32(px);
        t.filterMode = FilterMode.Point;
        t.wrapMode = TextureWrapMode.Clamp;
        t.Apply();
        // Pivot and pixels per unit follow the given sprite, so the card covers the same area.
        s = Sprite.Create(t, new Rect(0, 0, w, h),
                          new Vector2(like.pivot.x / like.rect.width,
                                      like.pivot.y / like.rect.height),
                          like.pixelsPerUnit * w / like.rect.width);
        testCards[key] = s;
        return s;
    }
    public static bool LayoutArmed;     // log the dialog layout once

    // A plain UI material in place of the game's portrait shader.
    public static Material CleanMat
    {
        get { if (clean == null) clean = CleanMaterial(); return clean; }
    }
    public static string MaterialOverride;  // for testing

    // Copies of the game's materials with sharpening off, one per material, so
    // switching this on and off does not keep making new ones.
    private static Dictionary<Material, Material> noSharpen = new Dictionary<Material, Material>();

    private void Awake()
    {
        owner = GetComponent<Portrait>();
        group = GetComponent<CanvasGroup>();
        rt    = (RectTransform)transform;
        main  = new Slot { img = owner.portrait };
        hair  = new Slot { img = owner.overlay };
    }

    // True when two vectors are equal up to rounding.
    private static bool Same(Vector3 a, Vector3 b)
    {
        // A squared tolerance of 1e-6 means about 0.001 units apart.
        return (a - b).sqrMagnitude < 0.000001f;
    }

    // A change of screen size puts everything back and waits SettleFrames frames
    // before laying out again.
    private void Update()
    {
        if (Screen.width == seenW && Screen.height == seenH) return;
        bool first = seenW == 0;
        seenW = Screen.width;
        seenH = Screen.height;
        // The first size seen is only recorded.
        if (first) return;
        try
        {
            RestoreAll();
            Forget();
            settle = 0;
            if (PortraitFixPlugin.LogDetails.Value)
                Debug.Log("PortraitFix: screen size changed to " + seenW + "x" + seenH + ", layout paused");
        }
        catch (Exception e) { Debug.Log("PortraitFix: " + e); }
    }

    // Quietly drop everything we have stashed: the game's own state, which after a
    // resize it will reassert itself, and our memory of what we set it to.
    private void Forget()
    {
        haveGame = false;
        setAlpha = -1f;
        adjs.Clear();
        foreach (FrameState f in frames) f.have = false;
    }

    private void LateUpdate()
    {
        try
        {
            // Counting the frame the resize was seen in, Fix runs again on the SettleFrames-th
            // frame.
            if (settle >= 0 && ++settle < SettleFrames) return;
            settle = -1;
            Fix();
        }
        catch (Exception e)
        {
            Debug.Log("PortraitFix: " + e);
            // If something here throws every frame, stop rather than flood the log and
            // leave the window in an unknown state.
            try { RestoreAll(); }
            catch (Exception) { }
            // Disabling stops both Update and LateUpdate until something enables this again.
            enabled = false;
        }
    }

    private void Fix()
    {
        // Change detection: a value that no longer matches what we wrote last frame was written by
        // the game, so it becomes the game's value. After Forget, haveGame is false and both
        // values are re-read unconditionally.
        if (!haveGame || !Same(transform.localScale, setScale)) gameScale = transform.localScale;
        if (!haveGame || !Same(transform.localPosition, setPos)) gamePos = transform.localPosition;
        haveGame = true;

        // setAlpha is -1 while we are not driving the alpha, so any alpha seen then counts as the
        // game's.
        if (group != null && Math.Abs(group.alpha - setAlpha) > 0.0001f) gameAlpha = group.alpha;

        TrackSprite(main);
        TrackSprite(hair);

        // Only while the portrait is showing, and only on an overlay canvas.
        bool apply = PortraitFixPlugin.Enabled.Value && !Bypass && main.img != null
                     && main.img.enabled && main.original != null
                     && main.img.gameObject.activeInHierarchy;
        Canvas canvas = main.img != null ? main.img.canvas : null;
        // Only an overlay canvas has world units equal to screen pixels, which the pixel-height
        // and snapping maths relies on.
        if (canvas == null || canvas.renderMode != RenderMode.ScreenSpaceOverlay) apply = false;

        if (!apply)
        {
            RestoreAll();
            return;
        }

        if (LayoutArmed)
        {
            LayoutArmed = false;
            PortraitFixTools.DumpLayout(main.img);
        }

        // The portrait need not wait for the window's fade once it is showing.
        if (group != null)
        {
            if (PortraitFixPlugin.Opaque.Value)
            {
                // Full opacity from RestAlpha up, scaled below it. Example: a game alpha of 0.4
                // gives 0.5.
                float fade = gameAlpha >= RestAlpha ? 1f
                                                    : Math.Min(1f, gameAlpha / RestAlpha);
                group.alpha = fade;
                setAlpha = fade;
            }
            else if (setAlpha >= 0f)
            {
                group.alpha = gameAlpha;
                setAlpha = -1f;
            }
        }

        ApplyMaterial(main);
        ApplyMaterial(hair);

        // Game's values back, so our writes are recognised when they come around again.
        transform.localScale = gameScale;
        transform.localPosition = gamePos;

        // Measured at the size the game actually draws at, before we touch anything.
        Rect block = WorldRect(rt);
        Rect src = main.original.rect;
        int target = PortraitFixPlugin.TargetHeight;
        if (target != 0)
        {
            // -1 means the art's own height and -2 means fit to the room. Any other value is a
            // fixed height. int.MaxValue marks "no height yet" for the fallback below.
            int art = target == -1 ? (int)src.height
                    : target == -2 ? int.MaxValue
                    : target;

            int maxPx = MaxPictureHeight(block, DrawnRect(main.img, main.original).height);
            if (target == -2)
            {
                // The largest multiple of 320, up to four, that fits.
                art = (int)src.height;
                if (maxPx > 0)
                {
                    art = maxPx;
                    // Example: maxPx 1000 gives 960 (3 x 320). Below 320, maxPx itself is used.
                    for (int d = 4; d >= 1; d--)
                        if (PortraitFixPlugin.StandardHeight * d <= maxPx) { art = PortraitFixPlugin.StandardHeight * d; break; }
                }
            }
            if (maxPx > 0) art = Math.Min(art, maxPx);
            // When nothing limits the fit, or the result is under 16 pixels, the source height is
            // used.
            if (art == int.MaxValue || art < 16) art = (int)src.height;
            art = Math.Min(art, PortraitFixPlugin.MaxDrawnHeight);   // the texture limit

            // Width keeps the source aspect. Example: a 640x960 source at art 480 gives artW 320.
            int artW = Math.Max(1, (int)Math.Round(src.width * art / src.height));
            // A native size uses the game's sprite itself (null below), so no copy is made.
            bool native = art == (int)src.height && artW == (int)src.width;

            UseSprite(main, TestCard ? TestSprite(artW, art, main.original)
                            : native ? null : Resampled(main.original, artW, art));
            if (hair.original != null)
                UseSprite(hair, native ? null : Resampled(hair.original, artW, art));

            // Scale so the picture is drawn at its own pixel height, one texel to a
            // screen pixel.
            float after = DrawnRect(main.img).height;
            // Example: art 480 and a drawn height of 600 give a scale of 0.8 times the game's
            // scale, so 480 texels cover 480 screen pixels.
            if (after > 1f) transform.localScale = gameScale * (art / after);
        }
        else
        {
            UseSprite(main, TestCard ? TestSprite((int)src.width, (int)src.height, main.original)
                            : null);
            UseSprite(hair, null);
        }

        // How far our size moved the block: pin it back to the game's top left corner,
        // centred on the old place when the dialog is laid out around it.
        Rect resized = WorldRect(rt);
        float dx = resized.width - block.width;
        float dy = resized.height - block.height;
        bool relay = PortraitFixPlugin.Relayout.Value && (dx > 0.5f || dy > 0.5f);
        // Half the growth goes left, so a wider portrait stays centred on its old place. Without
        // relayout it grows rightwards from the pinned corner.
        float shift = relay ? -dx / 2f : 0f;
        Vector3 offset = new Vector3(block.xMin - resized.xMin + shift + PortraitFixPlugin.OffsetX.Value,
                                     block.yMax - resized.yMax + PortraitFixPlugin.OffsetY.Value, 0f);
        // blockBottom is where the portrait's bottom lands once its top stays at the game's top.
        if (relay) offset.y += Relayout(block, dx, dy, block.yMax - resized.height);
        else RestoreLayout();
        if (PortraitFixPlugin.PixelSnap.Value)
        {
            Rect drawn = DrawnRect(main.img);
            float sx = drawn.x + offset.x, sy = drawn.y + offset.y;
            // Moves the drawn picture's corner onto a whole pixel. Example: sx 100.4 takes 0.4 off
            // the offset.
            offset.x -= sx - (float)Math.Round(sx);
            offset.y -= sy - (float)Math.Round(sy);
        }
        // The offset is in world units, so it goes through the parent's inverse transform. A zero
        // offset skips that round trip.
        if (offset != Vector3.zero)
        {
            Transform parent = transform.parent;
            Vector3 at = transform.position + offset;
            transform.localPosition = parent != null ? parent.InverseTransformPoint(at) : at;
        }
        // Recorded after all our writes, so next frame's comparison treats these values as ours
        // and not as the game's.
        setScale = transform.localScale;
        ApplyFrames();
        setPos = transform.localPosition;

        if (ProbeArmed)
        {
            ProbeArmed = false;
            if (PortraitFixPlugin.Instance != null)
                PortraitFixPlugin.Instance.StartCoroutine(PortraitFixTools.Probe(main.img,
                    main.original.name));
        }
    }

    private void TrackSprite(Slot s)
    {
        if (s.img == null) return;
        // Unity's == treats a destroyed object as null while ReferenceEquals does not, so this
        // catches a copy that FreeIdle destroyed while the slot still held it. The slot then shows
        // the game's sprite again.
        if (!ReferenceEquals(s.replaced, null) && s.replaced == null) { s.replaced = null; if (s.original != null) s.img.sprite = s.original; }
        // A sprite that is neither our copy nor the last original was put there by the game, so it
        // becomes the new original and our copy is dropped.
        if (s.img.sprite != s.replaced && s.img.sprite != s.original)
        { s.original = s.img.sprite; s.replaced = null; }
        if (s.img.material != s.ourMat) s.gameMat = s.img.material;
    }

    private void UseSprite(Slot s, Sprite sp)
    {
        if (s.img == null || s.original == null) return;
        // A null sprite means the game's own one.
        Sprite want = sp ?? s.original;
        s.replaced = sp;
        if (s.img.sprite != want)
            s.img.sprite = want;
    }

    private void ApplyMaterial(Slot s)
    {
        if (s.img == null || s.gameMat == null) return;
        Material want = s.gameMat;
        // An override is used as given. Only the configured mode is trimmed and lowercased.
        string mode = (MaterialOverride ?? (PortraitFixPlugin.MaterialMode.Value ?? "")
                       .Trim().ToLowerInvariant());
        // Only materials with this shader are replaced. Every other material passes through
        // unchanged.
        bool ours = s.gameMat.shader != null && s.gameMat.shader.name == "Custom/UI Blend";
        if (mode == "clean" && ours)
        {
            if (clean == null) clean = CleanMaterial();
            want = clean;
        }
        else if (mode == "nosharpen")
        {
            if (ours)
            {
                Material each;
                // One copy per game material, remade only if it was destroyed.
                if (!noSharpen.TryGetValue(s.gameMat, out each) || each == null)
                {
                    each = new Material(s.gameMat);
                    each.name = s.gameMat.name + " (no sharpen)";
                    each.DisableKeyword("SHARPEN_ON");
                    if (each.HasProperty("Sharpen")) each.SetFloat("Sharpen", 0f);
                    if (each.HasProperty("_Sharpen")) each.SetVector("_Sharpen", Vector4.zero);
                    noSharpen[s.gameMat] = each;
                }
                want = each;
            }
        }
        // ourMat stays null while the game's own material is shown, so TrackSprite and RestoreAll
        // leave it alone.
        s.ourMat = want == s.gameMat ? null : want;
        if (s.img.material != want)
            s.img.material = want;
    }

    private static Material clean;

    // The first supported of UI/Default and Sprites/Default, else a copy of the
    // canvas default.
    private static Material CleanMaterial()
    {
        for (int a = 0; a < 2; a++)
        {
            Shader shader = Shader.Find(a == 0 ? "UI/Default" : "Sprites/Default");
            if (shader != null && shader.isSupported)
            {
                Material m = new Material(shader);
                m.name = "PortraitFix clean (" + (a == 0 ? "UI/Default" : "Sprites/Default") + ")";
                if (PortraitFixPlugin.LogDetails.Value)
                    Debug.Log("PortraitFix: clean material uses " + (a == 0 ? "UI/Default" : "Sprites/Default"));
                return m;
            }
        }
        Material fallback = Canvas.GetDefaultCanvasMaterial();
        Debug.Log("PortraitFix: no neutral UI shader found, using " +
                  (fallback.shader != null ? fallback.shader.name : "?"));
        return new Material(fallback);
    }

    // Lays the frame images back around the picture at the size it is drawn, so a
    // frame keeps its border width when the portrait is scaled.
    private void ApplyFrames()
    {
        // Collected once: direct children with sliced images, other than the portrait and hair.
        // Those after the portrait in sibling order draw on top.
        if (frames.Count == 0)
        {
            int mainIndex = main.img.transform.GetSiblingIndex();
            foreach (Transform child in transform)
            {
                Image img = child.GetComponent<Image>();
                if (img != null && img != main.img && img != hair.img && img.type == Image.Type.Sliced)
                    frames.Add(new FrameState { img = img, rt = (RectTransform)child,
                                                overlay = child.GetSiblingIndex() > mainIndex });
            }
        }

        string overlayMode = (PortraitFixPlugin.Overlay.Value ?? "").Trim().ToLowerInvariant();
        bool backdrop = (PortraitFixPlugin.Backdrop.Value ?? "").Trim().ToLowerInvariant() != "game";
        // Our scale over the game's. Example: 1.5 when the portrait was scaled from 1 to 1.5.
        float ratio = gameScale.x != 0f ? transform.localScale.x / gameScale.x : 1f;
        Rect drawn = DrawnRect(main.img);

        foreach (FrameState f in frames)
        {
            if (f.img == null) continue;
            if (!f.have || f.img.fillCenter != f.setFill) f.gameFill = f.img.fillCenter;
            if (!f.have || f.img.enabled != f.setEnabled) f.gameEnabled = f.img.enabled;
            if (!f.have || f.rt.localScale != f.sScale) f.gScale = f.rt.localScale;
            if (!f.have || f.rt.anchoredPosition != f.sPos) f.gPos = f.rt.anchoredPosition;
            if (!f.have || f.rt.sizeDelta != f.sSize) f.gSize = f.rt.sizeDelta;
            if (!f.have || f.img.sprite != f.setSprite) f.gameSprite = f.img.sprite;
            if (!f.have || f.img.color != f.setColor) f.gameColor = f.img.color;
            f.have = true;

            SkinAsset_BG skin = f.overlay ? null : PortraitFixPlugin.FrameSkin;
            bool skinned = skin != null && skin.sprite != null;
            Sprite sprite = skinned ? skin.sprite : f.gameSprite;
            Color color = skinned ? skin.color : f.gameColor;
            if (f.img.sprite != sprite) f.img.sprite = sprite;
            if (f.img.color != color) f.img.color = color;
            f.setSprite = sprite;
            f.setColor = color;

            // "border" clears the overlay frame's centre, and "off" hides it. Neither turns on
            // what the game turned off.
            bool fill = (!f.overlay || overlayMode != "border") && f.gameFill;
            bool on = (!f.overlay || overlayMode != "off") && f.gameEnabled;
            if (f.img.fillCenter != fill) f.img.fillCenter = fill;
            if (f.img.enabled != on) f.img.enabled = on;
            f.setFill = fill;
            f.setEnabled = on;

            // Every frame starts again from the game's layout before our resize, so nothing
            // accumulates.
            f.rt.localScale = f.gScale;
            f.rt.sizeDelta = f.gSize;
            f.rt.anchoredPosition = f.gPos;

            // Backdrop frames are resized unless Backdrop is "game". A skinned frame is always
            // resized.
            bool shown = f.overlay ? on : backdrop;
            if (ratio > 0.0001f && (skinned || (shown && Math.Abs(ratio - 1f) > 0.001f)))
            {
                Vector4 pad = skinned ? SkinInset(f.img.sprite) : FramePadding(f.img.sprite);
                int[] extras = PortraitFixPlugin.Extras;
                Vector3 ps = f.rt.parent != null ? f.rt.parent.lossyScale : Vector3.one;
                // World units per sprite pixel at the game's frame scale. ps already carries our
                // ratio, so dividing by it keeps the border width as the game draws it.
                float ux = ps.x * f.gScale.x / ratio / f.img.pixelsPerUnit;
                float uy = ps.y * f.gScale.y / ratio / f.img.pixelsPerUnit;
                // extras order: left, right, top, bottom.
                Rect box = Rect.MinMaxRect(
                    (float)Math.Round(drawn.xMin - pad.x * ux) - extras[0],
                    (float)Math.Round(drawn.yMin - pad.y * uy) - extras[3],
                    (float)Math.Round(drawn.xMax + pad.z * ux) + extras[1],
                    (float)Math.Round(drawn.yMax + pad.w * uy) + extras[2]);
                // Undoes the portrait's extra scale on the frame, so its sliced border keeps the
                // game's pixel size.
                f.rt.localScale = f.gScale / ratio;
                Vector3 ls = f.rt.lossyScale;
                f.rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, box.width / ls.x);
                f.rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, box.height / ls.y);
                Vector2 pivot = f.rt.pivot;
                Vector3 at = f.rt.position;
                // Placed by its pivot inside the target box.
                f.rt.position = new Vector3(box.xMin + pivot.x * box.width,
                                            box.yMin + pivot.y * box.height, at.z);
            }

            f.sScale = f.rt.localScale;
            f.sPos   = f.rt.anchoredPosition;
            f.sSize  = f.rt.sizeDelta;
        }
    }

    private void RestoreLayout()
    {
        foreach (Adj adj in adjs.Values)
        {
            if (adj.r == null || !adj.have) continue;
            // Restored only if still as we left it. A value the game has changed since is left
            // alone.
            if (adj.r.anchoredPosition == adj.sPos) adj.r.anchoredPosition = adj.gPos;
            if (adj.r.sizeDelta == adj.sSize) adj.r.sizeDelta = adj.gSize;
            adj.sPos = adj.r.anchoredPosition;
            adj.sSize = adj.r.sizeDelta;
        }
    }

    private void RestoreFrames()
    {
        foreach (FrameState f in frames)
        {
            if (f.img == null || !f.have) continue;
            if (f.img.fillCenter == f.setFill) f.img.fillCenter = f.gameFill;
            if (f.img.enabled == f.setEnabled) f.img.enabled = f.gameEnabled;
            if (f.rt.localScale == f.sScale) f.rt.localScale = f.gScale;
            if (f.rt.anchoredPosition == f.sPos) f.rt.anchoredPosition = f.gPos;
            if (f.rt.sizeDelta == f.sSize) f.rt.sizeDelta = f.gSize;
            if (f.img.sprite == f.setSprite) f.img.sprite = f.gameSprite;
            if (f.img.color == f.setColor) f.img.color = f.gameColor;
            // Our own settings from the last frame, now back in place: record them,
            // or the change-detection above keeps fighting an unchanged original.
            f.setFill    = f.img.fillCenter;
            f.setEnabled = f.img.enabled;
            f.sScale     = f.rt.localScale;
            f.sPos       = f.rt.anchoredPosition;
            f.sSize      = f.rt.sizeDelta;
            f.setSprite  = f.img.sprite;
            f.setColor   = f.img.color;
        }
    }

    private void RestoreAll()
    {
        RestoreFrames();
        foreach (Slot s in new[] { main, hair })
        {
            if (s.img == null) continue;
            // Only put back while our copy is still showing.
            if (s.replaced != null && s.img.sprite == s.replaced) s.img.sprite = s.original;
            s.replaced = null;
            if (s.ourMat != null && s.img.material == s.ourMat && s.gameMat != null)
                s.img.material = s.gameMat;
            s.ourMat = null;
        }

        RestoreLayout();

        // After Forget, haveGame is false and the transform is left to the game.
        if (haveGame)
        {
            transform.localScale = gameScale;
            transform.localPosition = gamePos;
            setScale = gameScale;
            setPos = gamePos;
        }
        if (group != null && setAlpha >= 0f)
        {
            group.alpha = gameAlpha;
            setAlpha = -1f;
        }
    }

    private Adj Track(RectTransform r)
    {
        Adj a;
        if (!adjs.TryGetValue(r, out a))
        {
            a = new Adj { r = r };
            adjs[r] = a;
        }
        if (!a.have || r.anchoredPosition != a.sPos) a.gPos = r.anchoredPosition;
        if (!a.have || r.sizeDelta != a.sSize) a.gSize = r.sizeDelta;
        a.have = true;
        return a;
    }

    private static Vector2 ParentScale(RectTransform r)
    {
        Vector3 s = r.parent != null ? r.parent.lossyScale : Vector3.one;
        // A zero scale counts as 1 so Apply and GameRect never divide by zero.
        return new Vector2(s.x != 0f ? s.x : 1f, s.y != 0f ? s.y : 1f);
    }

    /// <summary>
    /// Moves a block's min corner by dMin and its max corner by dMax, in world units. It always
    /// starts from the game's values, so calling it again replaces the last move rather than adding
    /// to it. Example: dMin.y -10, dMax.y 0, pivot 0.5 and a parent scale of 1 give sizeDelta.y +10
    /// and anchoredPosition.y -5.
    /// </summary>
    private static void Apply(Adj a, Vector2 dMin, Vector2 dMax)
    {
        Vector2 parentScale = ParentScale(a.r);
        Vector2 world = new Vector2(dMax.x - dMin.x, dMax.y - dMin.y);
        Vector2 local = new Vector2(world.x / parentScale.x, world.y / parentScale.y);

        Vector2 pivot = a.r.pivot;
        Vector2 offset = new Vector2(dMin.x / parentScale.x + pivot.x * local.x,
                                     dMin.y / parentScale.y + pivot.y * local.y);

        a.r.sizeDelta = a.gSize + local;
        a.r.anchoredPosition = a.gPos + offset;
        a.sPos = a.r.anchoredPosition;
        a.sSize = a.r.sizeDelta;
    }

    // Where a block would sit without our adjustments.
    private static Rect GameRect(Adj a)
    {
        // Undoes what Apply added, so a block's side and the fit limit do not drift with our own
        // moves.
        Rect r = WorldRect(a.r);
        Vector2 ps = ParentScale(a.r);
        Vector2 dSize = Vector2.Scale(a.r.sizeDelta - a.gSize, ps);
        Vector2 dPos  = Vector2.Scale(a.r.anchoredPosition - a.gPos, ps);
        Vector2 pivot = a.r.pivot;
        float left = dPos.x - pivot.x * dSize.x;
        float bottom = dPos.y - pivot.y * dSize.y;
        return new Rect(r.xMin - left, r.yMin - bottom,
                        r.width - dSize.x, r.height - dSize.y);
    }

    /// <summary>
    /// Shared scratch for WorldRect and DrawnRect, read before the next call.
    /// </summary>
    private static readonly Vector3[] corners = new Vector3[4];
    private static readonly List<RectTransform> kids = new List<RectTransform>();

    private float Relayout(Rect block, float dx, float dy, float blockBottom)
    {
        DialogDrama dialog = GetComponentInParent<DialogDrama>();
        // Only a portrait that is a direct child of the dialog takes part. Otherwise nothing is
        // moved and the offset is zero.
        if (dialog == null || transform.parent != dialog.transform) return 0f;

        Transform parent = dialog.transform;
        float half = -dx / 2f;

        Adj bg = null;
        List<Adj> right = new List<Adj>();
        List<Adj> left = new List<Adj>();
        for (int i = 0; i < parent.childCount; i++)
        {
            RectTransform child = parent.GetChild(i) as RectTransform;
            if (child == null || child == rt) continue;
            Adj a = Track(child);
            if (child.name == "BG") { bg = a; continue; }

            // Blocks right of the portrait go with its right edge, the rest with its left.
            Rect gr = GameRect(a);
            // Sorted by the game's rect, so the side a block falls on does not change with our
            // earlier moves.
            if (gr.center.x > block.xMax) right.Add(a); else left.Add(a);
        }

        // The lowest point the left blocks reach once moved down with the picture.
        float bottomNow = blockBottom;
        foreach (Adj a in left)
        {
            // First pass: moved down with the picture only to measure how low the left blocks
            // reach. The pass below replaces it.
            Apply(a, new Vector2(half, -dy), new Vector2(half, -dy));
            a.r.GetComponentsInChildren<RectTransform>(false, kids);
            foreach (RectTransform k in kids)
                bottomNow = Math.Min(bottomNow, WorldRect(k).yMin);
            if (PortraitFixPlugin.ReserveInfo.Value) bottomNow = Math.Min(bottomNow, ReservedBottom(a.r));
        }

        float bgBottom = 0f;
        if (bg != null)
        {
            Rect wb = GameRect(bg);
            // How far the BG must grow downward to keep a 16-pixel margin under the lowest
            // content. It is zero when there is already room.
            bgBottom = Math.Max(0f, wb.yMin + 16f - bottomNow);
            LayoutStats.Have = true;
            LayoutStats.GameWinW = wb.width;
            LayoutStats.GameWinH = wb.height;
            LayoutStats.Above = wb.yMax - block.yMax;
            LayoutStats.Below = blockBottom - bottomNow + 16f;
            LayoutStats.BlockW = block.width;
            LayoutStats.BlockH = block.height;
        }

        // Half the extra height below, in whole pixels.
        float pinY = (float)Math.Round(bgBottom / 2f);

        foreach (Adj a in right)
            Apply(a, new Vector2(half + dx, pinY), new Vector2(half + dx, pinY));
        foreach (Adj a in left)
            Apply(a, new Vector2(half, -dy + pinY), new Vector2(half, -dy + pinY));
        if (bg != null)
            Apply(bg, new Vector2(half, -bgBottom + pinY), new Vector2(half + dx, pinY));
        // Added to the portrait's offset, so the portrait rises with the other blocks.
        return pinY;
    }

    // The bottom of a vertical layout column's content as its layout reserves it:
    // top padding, the heights of the children it lays out, spacing, bottom padding.
    private static float ReservedBottom(RectTransform col)
    {
        VerticalLayoutGroup vlg = col.GetComponent<VerticalLayoutGroup>();
        // float.MaxValue leaves the caller's Math.Min unchanged.
        if (vlg == null) return float.MaxValue;   // nothing reserves this column
        float ppu = col.lossyScale.y;
        float bottom = WorldRect(col).yMax - vlg.padding.top * ppu;
        int kidsSeen = 0;
        foreach (Transform t in col)
        {
            RectTransform r = t as RectTransform;
            if (r == null) continue;
            LayoutElement le = t.GetComponent<LayoutElement>();
            if (le != null && le.ignoreLayout) continue;
            bottom -= r.rect.height * r.lossyScale.y;
            kidsSeen++;
        }
        // Spacing counts only between children, and there is none for zero or one child.
        bottom -= (vlg.spacing * Math.Max(0, kidsSeen - 1) + vlg.padding.bottom) * ppu;
        return bottom;
    }

    private int MaxPictureHeight(Rect block, float drawnHeight)
    {
        int limit = PortraitFixPlugin.MaxHeight.Value;
        // A positive setting is a fixed height, and 0 means no limit. Any other value fits to the
        // screen. A result of 0 means no limit to the caller.
        if (limit > 0) return limit;
        if (limit == 0 || drawnHeight < 1f || block.height < 1f) return 0;

        DialogDrama dialog = GetComponentInParent<DialogDrama>();
        if (dialog == null) return 0;

        // The dialog and its background as the game lays them out.
        Rect union = WorldRect((RectTransform)dialog.transform);
        Transform bgT = dialog.transform.Find("BG");
        if (bgT != null)
        {
            // The game's BG rect is used once tracked, so our widening does not feed back into the
            // limit.
            Adj bg; Rect gr = adjs.TryGetValue((RectTransform)bgT, out bg) && bg.have
                ? GameRect(bg) : WorldRect((RectTransform)bgT);
            union = Rect.MinMaxRect(Math.Min(union.xMin, gr.xMin), Math.Min(union.yMin, gr.yMin),
                                    Math.Max(union.xMax, gr.xMax), Math.Max(union.yMax, gr.yMax));
        }

        // The screen height left over once the dialog is on it.
        float above = Screen.height - 32f - union.height;

        // Once the layout has been measured, the room the screen leaves above and
        // beside the rest of the dialog.
        float height = block.height + Math.Max(0f, above);
        if (LayoutStats.Have && LayoutStats.BlockH > 0f)
        {
            float below = Screen.height - 32f - LayoutStats.Above - LayoutStats.Below;
            // The width left for the block, turned into a height by the block's aspect.
            float byWidth = (Screen.width - 32f - LayoutStats.GameWinW
                             + LayoutStats.BlockW) * LayoutStats.BlockH / LayoutStats.BlockW;
            height = Math.Max(block.height, Math.Min(below, byWidth));
        }
        // The drawn height scaled by room over block height. Example: 300 drawn, block 400, room
        // 800 gives 600. Never under 16.
        return Math.Max(16, (int)Math.Floor(drawnHeight * height / block.height));
    }

    public static Rect WorldRect(RectTransform r)
    {
        r.GetWorldCorners(corners);
        return Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
    }

    // Where the image will actually be drawn, pixels included. GetWorldCorners
    // already has the scale factor in it; preserveAspect then cuts the cell down
    // to one that keeps the picture's shape, anchored where the pivot says. The shape is
    // the given sprite's (the original, so a copy's rounding does not count), else the shown one.
    public static Rect DrawnRect(Image img, Sprite shape = null)
    {
        RectTransform rt = img.rectTransform;
        if (shape == null) shape = img.sprite;
        Vector3[] c = corners;
        rt.GetWorldCorners(c);
        float w = c[2].x - c[0].x, h = c[2].y - c[0].y;
        float x = c[0].x, y = c[0].y;
        float dw = w, dh = h;
        if (img.preserveAspect && shape != null)
        {
            Rect s = shape.rect;
            // Example: a 200x300 cell with a 100x100 sprite gives f 2, a 200x200 drawn rect, and
            // 100 spare height split by pivot.y.
            float f = Math.Min(w / s.width, h / s.height);
            dw = s.width * f;
            dh = s.height * f;
            Vector2 pivot = rt.pivot;
            x += (w - dw) * pivot.x;
            y += (h - dh) * pivot.y;
        }
        return new Rect(x, y, dw, dh);
    }

    // Scratch buffers, kept between copies up to BufKeep floats each.
    private const int BufKeep = 2097152;
    private static float[] bufPre, bufH, bufB;
    private static Color32[] bufOut;
    private static float[] Buf(ref float[] b, int n) { if (b == null || b.Length < n) b = new float[n]; return b; }
    private static Dictionary<string, Sprite> resampled = new Dictionary<string, Sprite>();
    private static Dictionary<string, float> lastUse = new Dictionary<string, float>();
    private static Dictionary<int, Vector4> padCache = new Dictionary<int, Vector4>();
    private static Dictionary<int, Vector4> insetCache = new Dictionary<int, Vector4>();

    // The same picture downsampled to tw by th, cached per texture, rect and size.
    // Separable (horizontal pass into a scratch, vertical pass out) and alpha-weighted,
    // so a transparent pixel's colour does not bleed into its neighbours.
    // With wait set, returns null once CopiesPerFrame copies were made this frame.
    public static Sprite Resampled(Sprite s, int tw, int th, bool wait = false)
    {
        string key = s.texture.GetInstanceID() + "/" + s.rect + "/" + tw + "x" + th;
        Sprite c;
        float now = Time.realtimeSinceStartup;
        if (resampled.TryGetValue(key, out c) && c != null)
        {
            lastUse[key] = now;
            return c;
        }

        // Budget: CopiesPerFrame per frame for callers that can wait.
        if (budgetFrame != Time.frameCount) { budgetFrame = Time.frameCount; budgetUsed = 0; }
        if (wait && budgetUsed >= CopiesPerFrame) return null;
        budgetUsed++;

        int sw = (int)s.rect.width, sh = (int)s.rect.height;
        Color32[] src = PortraitFixTools.Read(s);
        // The scratch buffers may be longer than needed, and only the first n floats are used.
        float[] pre = Buf(ref bufPre, sw * sh * 4);
        for (int i = 0; i < src.Length; i++)
        {
            // Premultiplied, with colour scaled by alpha in 0..1 and alpha kept in 0..255, so
            // transparent pixels add nothing to the averages.
            float a = src[i].a / 255f;
            pre[i * 4] = src[i].r * a;
            pre[i * 4 + 1] = src[i].g * a;
            pre[i * 4 + 2] = src[i].b * a;
            pre[i * 4 + 3] = src[i].a;
        }

        float[] mid = Buf(ref bufH, tw * sh * 4);
        // Horizontal pass first, sw to tw across sh rows. Then vertical, sh to th across tw
        // columns of the row-major mid buffer.
        Axis(pre, mid, sw, tw, sh, true);
        float[] outF = Buf(ref bufB, tw * th * 4);
        Axis(mid, outF, sh, th, tw, false);

        // SetPixels32 needs exactly tw*th pixels, so this buffer is remade on any change of size,
        // not only on growth.
        if (bufOut == null || bufOut.Length != tw * th) bufOut = new Color32[tw * th];
        Color32[] outC = bufOut;
        for (int i = 0; i < outC.Length; i++)
        {
            float a = outF[i * 4 + 3];
            // Undoes the premultiply. Colour times (a/255) times (255/a) gives the colour back. A
            // pixel that ends up almost fully transparent comes out as transparent black.
            float f = a > 0.001f ? 255f / a : 0f;
            outC[i] = new Color32(Clamp(outF[i * 4] * f), Clamp(outF[i * 4 + 1] * f),
                                  Clamp(outF[i * 4 + 2] * f), Clamp(a));
        }
        Texture2D t = new Texture2D(tw, th, TextureFormat.RGBA32, false);
        t.wrapMode = TextureWrapMode.Clamp;
        t.filterMode = FilterMode.Bilinear;
        t.SetPixels32(outC);
        // Kept readable.
        t.Apply(false, false);
        Vector2 pivot = new Vector2(s.pivot.x / sw, s.pivot.y / sh);
        // Pixels per unit scale with the width, so the copy covers the same world size. Example:
        // 640 to 320 at 100 ppu gives 50.
        c = Sprite.Create(t, new Rect(0, 0, tw, th), pivot, s.pixelsPerUnit * tw / sw);
        resampled[key] = c;
        lastUse[key] = now;
        // Let oversized scratch go again.
        if (bufB.Length > BufKeep || bufH.Length > BufKeep || bufPre.Length > BufKeep)
        { bufB = null; bufH = null; bufPre = null; bufOut = null; }
        // Only copies idle for CacheIdleSeconds are freed, so the cache can stay above the soft
        // limit.
        if (resampled.Count > CacheSoftLimit) FreeIdle(now);
        return c;
    }

    // Drop the copies that have not been used for CacheIdleSeconds.
    private static void FreeIdle(float now)
    {
        List<string> gone = new List<string>();
        foreach (var kv in lastUse)
            if (now - kv.Value > CacheIdleSeconds) gone.Add(kv.Key);
        foreach (string k in gone)
        {
            Sprite c;
            if (resampled.TryGetValue(k, out c) && c != null)
            {
                Texture2D t = c.texture;
                // A slot still holding this copy sees it as destroyed in TrackSprite and falls
                // back to its original.
                UnityEngine.Object.Destroy(c);
                if (t != null) UnityEngine.Object.Destroy(t);
            }
            resampled.Remove(k);
            lastUse.Remove(k);
        }
        if (PortraitFixPlugin.LogDetails.Value && gone.Count > 0)
            Debug.Log("PortraitFix: freed " + gone.Count + " portrait copies, " +
                      resampled.Count + " kept");
    }

    // The copies currently kept.
    public static int CachedCopies { get { return resampled.Count; } }

    private static byte Clamp(float v) { return (byte)(v < 0 ? 0 : v > 255 ? 255 : (int)(v + 0.5f)); }

    // One axis of the box downsample: n samples to m, over `lines` other lines.
    private static void Axis(float[] src, float[] dst, int n, int m, int lines, bool horizontal)
    {
        // Box filter: each output sample averages the input span [i*step, (i+1)*step), with partly
        // covered pixels weighted. Example: 5 to 2 gives step 2.5, so output 0 takes pixels 0, 1
        // and 2 with weights 1, 1 and 0.5, divided by 2.5.
        float step = (float)n / m;
        for (int i = 0; i < m; i++)
        {
            float lo = i * step, hi = (i + 1) * step;
            int first = (int)lo;
            // The clamp keeps float rounding in hi from reading one past the line.
            int last = Math.Min(n - 1, (int)Math.Ceiling(hi) - 1);
            for (int line = 0; line < lines; line++)
            {
                float r = 0, g = 0, b = 0, a = 0;
                for (int k = first; k <= last; k++)
                {
                    float w = Math.Min(hi, k + 1f) - Math.Max(lo, k);
                    if (w <= 0) continue;
                    int o = horizontal ? (line * n + k) * 4 : (k * lines + line) * 4;
                    r += src[o] * w; g += src[o + 1] * w; b += src[o + 2] * w; a += src[o + 3] * w;
                }
                int d = horizontal ? (line * m + i) * 4 : (i * lines + line) * 4;
                dst[d] = r / step; dst[d + 1] = g / step; dst[d + 2] = b / step; dst[d + 3] = a / step;
            }
        }
    }

    // How far in from each edge the frame sprite's opaque part starts, measured along
    // the middle row and column; cached per sprite.
    static Vector4 FramePadding(Sprite sp)
    {
        if (sp == null) return Vector4.zero;
        Vector4 have;
        if (padCache.TryGetValue(sp.GetInstanceID(), out have)) return have;
        int w = (int)sp.rect.width, h = (int)sp.rect.height;
        Color32[] px = PortraitFixTools.Read(sp);
        int cy = h / 2, cx = w / 2;
        Vector4 b = sp.border;
        List<string> prof = new List<string>();
        int l = Edge(px, w, cy * w,             1, (int)b.x, "left", prof);
        int r = Edge(px, w, cy * w + w - 1,    -1, (int)b.z, "right", prof);
        int bt= Edge(px, w, cx,                 w, (int)b.y, "bottom", prof);
        int t = Edge(px, w, (h - 1) * w + cx,  -w, (int)b.w, "top", prof);
        Vector4 p = new Vector4(l, bt, r, t);
        padCache[sp.GetInstanceID()] = p;
        if (PortraitFixPlugin.LogDetails.Value)
            Debug.Log("PortraitFix: frame sprite " + sp.name + " " + w + "x" + h +
                      " border " + sp.border + " padding l" + l + " b" + bt + " r" + r + " t" + t +
                      " | alpha from each edge: " + String.Join("; ", prof.ToArray()));
        return p;
    }

    // How far in from each edge a skin sprite's border reaches before its colour
    // matches the middle; cached per sprite.
    static Vector4 SkinInset(Sprite sp)
    {
        if (sp == null) return Vector4.zero;
        Vector4 have;
        if (insetCache.TryGetValue(sp.GetInstanceID(), out have)) return have;
        int w = (int)sp.rect.width, h = (int)sp.rect.height;
        Color32[] px = PortraitFixTools.Read(sp);
        int cy = h / 2, cx = w / 2;
        Color32 mid = px[cy * w + cx];
        Vector4 b = sp.border;
        int l = Inner(px, cy * w,             1, (int)b.x, w / 2, mid);
        int r = Inner(px, cy * w + w - 1,    -1, (int)b.z, w / 2, mid);
        int bt= Inner(px, cx,                 w, (int)b.y, h / 2, mid);
        int t = Inner(px, (h - 1) * w + cx,  -w, (int)b.w, h / 2, mid);
        Vector4 p = new Vector4(l, bt, r, t);
        insetCache[sp.GetInstanceID()] = p;
        if (PortraitFixPlugin.LogDetails.Value)
            Debug.Log("PortraitFix: skin sprite " + sp.name + " " + w + "x" + h +
                      " border " + sp.border + " inner edge l" + l + " b" + bt + " r" + r + " t" + t);
        return p;
    }

    // One past the last pixel, within border+2 of the edge, whose colour differs from
    // the middle's by more than 40.
    static int Inner(Color32[] px, int start, int step, int border, int half, Color32 mid)
    {
        // Never more than half the side, so it cannot run past the middle.
        int n = Math.Min(half, Math.Max(1, border + 2));
        int last = -1;
        for (int i = 0; i < n; i++)
        {
            Color32 c = px[start + i * step];
            int d = Math.Abs(c.r - mid.r) + Math.Abs(c.g - mid.g) + Math.Abs(c.b - mid.b) + Math.Abs(c.a - mid.a);
            if (d > 40) last = i;
        }
        return last + 1;
    }

    // The first pixel from the edge whose alpha is at least half the highest alpha
    // within limit+2 pixels; 0 when they are all nearly transparent.
    static int Edge(Color32[] px, int w, int start, int step, int limit, string name, List<string> prof)
    {
        // Scans up to limit+2 pixels and stops at the array's end. Example: alphas 0, 0, 40, 255
        // give 3. Under 8 overall gives 0.
        int n = Math.Max(1, limit + 2);
        int sample = 0;
        List<string> got = new List<string>();
        for (int i = 0; i < n; i++)
        {
            int j = start + i * step;
            if (j < 0 || j >= px.Length) { n = i; break; }
            sample = Math.Max(sample, px[j].a);
            got.Add(px[j].a.ToString());
        }
        prof.Add(name + " " + String.Join(",", got.ToArray()));
        if (sample < 8) return 0;
        for (int i = 0; i < n; i++)
            if (px[start + i * step].a * 2 >= sample) return i;
        return 0;
    }
}
