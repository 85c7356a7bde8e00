/*
 * Diagnostic helpers for the portrait fix. Read gets a sprite's own pixels even from an unreadable
 * atlas. DumpTree and DumpLayout log a UI hierarchy through the recursive Walk with line and depth
 * limits. Probe is a coroutine: for each material mode it sets PortraitFixer's static Bypass and
 * MaterialOverride flags, waits for the change to render, and screenshots the drawn portrait and
 * its window into PNGs under the BepInEx root. Probe's finally block calls Done to clear those
 * flags once the coroutine finishes or stops through yield break.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Diagnostics: what the portrait materials do to the shown (and captured) pixels, and the game's
/// conversation layout.</summary>
public static class PortraitFixTools {
    /// <summary>
    /// Builds a slash-separated path from the top ancestor down to t.
    /// </summary>
    public static string PathOf(Transform t) {
        string p = t.name;
        // The length is checked before each prepend, so the path stops growing once it reaches 200
        // characters, though the last ancestor added can carry it past that.
        for (Transform a = t.parent; a != null && p.Length < 200; a = a.parent) p = a.name + "/" + p;
        return p;
    }

    /// <summary>The sprite's own pixels - without the atlas border (the frame's transparent outer part).</summary>
    public static Color32[] Read(Sprite s) {
        Texture2D tex = s.texture;
        Rect r = s.rect;
        // The sprite's rect is in texture pixels, with y counted from the bottom; the casts
        // truncate any fraction.
        int x0 = (int)r.x, y0 = (int)r.y, w = (int)r.width, h = (int)r.height;
        // For a readable texture, each sprite row is copied out of the whole texture's pixel
        // array. Rows stay bottom-up, matching GetPixels32's order.
        if (tex.isReadable) {
            Color32[] all = tex.GetPixels32();
            Color32[] outp = new Color32[w * h];
            for (int row = 0; row < h; row++)
                Array.Copy(all, (y0 + row) * tex.width + x0, outp, row * w, w);
            return outp;
        }
        // For an unreadable texture, the whole texture is blitted into a temporary sRGB render
        // texture and only the sprite's rectangle is read back.
        RenderTexture rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        RenderTexture prev = RenderTexture.active;
        Graphics.Blit(tex, rt);
        // ReadPixels reads from the active render texture, so the probe's target is made active
        // and the previous one is restored right after.
        RenderTexture.active = rt;
        Texture2D readBack = new Texture2D(w, h, TextureFormat.RGBA32, false);
        readBack.ReadPixels(new Rect(x0, y0, w, h), 0, 0);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        Color32[] result = readBack.GetPixels32();
        UnityEngine.Object.Destroy(readBack);
        return result;
    }

    /// <summary>How many lines and how deep a layout dump of the game's conversation box goes: every child's
    /// position, size, components and name.</summary>
    static int WalkLimit = 120, WalkDepth = 5;

    static string ScreenRect(RectTransform r) {
        Vector3[] c = new Vector3[4];
        r.GetWorldCorners(c);
        // Corner 0 is bottom-left and corner 2 is top-right, so this prints the bottom-left
        // position and the size.
        return c[0].x.ToString("0.#") + "," + c[0].y.ToString("0.#") + " " + (c[2].x - c[0].x).ToString("0.#") + "x" + (c[2].y - c[0].y).ToString("0.#");
    }

    public static void DumpTree(Transform root, string what) {
        // The limits are raised only for this dump and restored before logging.
        WalkLimit = 400; WalkDepth = 8;
        List<string> lines = new List<string>();
        lines.Add("PortraitFix layout: screen " + Screen.width + "x" + Screen.height + ", " + what + " " + root.name);
        Walk(root, 0, lines);
        WalkLimit = 120; WalkDepth = 5;
        foreach (string l in lines) Debug.Log(l);
    }

    public static void DumpLayout(Image img) {
        DialogDrama d = img.GetComponentInParent<DialogDrama>();
        // The dump falls back to the image's scene root when the portrait is not inside a
        // conversation.
        Transform root = d != null ? d.transform : img.transform.root;
        List<string> lines = new List<string>();
        lines.Add("PortraitFix layout: screen " + Screen.width + "x" + Screen.height + ", dialog " + root.name);
        Walk(root, 0, lines);
        foreach (string l in lines) Debug.Log(l);
    }

    private static void Walk(Transform t, int depth, List<string> lines) {
        // The check uses ">", so up to WalkLimit + 1 lines are kept, header included. Depths 0
        // through WalkDepth are logged.
        if (lines.Count > WalkLimit || depth > WalkDepth) return;
        RectTransform rt = t as RectTransform;
        List<string> comps = new List<string>();
        foreach (Component c in t.GetComponents<Component>()) {
            // Null entries (components whose script is missing) and the always-present Transform
            // and CanvasRenderer are left out of the list.
            if (c == null || c is Transform || c is CanvasRenderer) continue;
            comps.Add(c.GetType().Name);
        }
        lines.Add("PortraitFix layout: " + new string(' ', depth * 2) + t.name + (t.gameObject.activeInHierarchy ? "" : " (off)") +
            (rt != null ? " [" + ScreenRect(rt) + "]" : "") + " " + string.Join(",", comps.ToArray()));
        for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), depth + 1, lines);
    }

    /// <summary>Captures the drawn portrait once per mode: clean, nosharpen, the game's material and the game's
    /// own drawing. Reading the screen needs the back buffer intact, so this waits until the frame has drawn.</summary>
    public static IEnumerator Probe(Image img, string id) {
        try {
            // The first wait uses real time, so a paused or slowed game clock does not stretch it.
            float until = Time.realtimeSinceStartup + 2f;
            while (Time.realtimeSinceStartup < until) yield return null;
            if (img == null || !img.isActiveAndEnabled) { Debug.Log("PortraitFix probe: the conversation closed, nothing captured"); yield break; }
            string dir = Path.Combine(BepInEx.Paths.BepInExRootPath, "portraitfix_probe");
            Directory.CreateDirectory(dir);
            id = string.IsNullOrEmpty(id) ? "portrait" : id;
            // Characters that are invalid in file names are replaced with '_' so the id can be
            // used in a file name.
            foreach (char b in Path.GetInvalidFileNameChars()) id = id.Replace(b, '_');
            // The sprite is taken once before the modes change, so the expected image matches what
            // was shown at the start.
            Sprite sprite = img.sprite;
            string[] modes = new string[] { "clean", "nosharpen", "gamematerial", "game" };
            for (int i = 0; i < modes.Length; i++) {
                // The four modes map as follows: clean and nosharpen set MaterialOverride to their
                // own name; gamematerial sets MaterialOverride to "game"; game sets Bypass and
                // clears the override, so the game draws on its own.
                PortraitFixer.Bypass = (modes[i] == "game");
                PortraitFixer.MaterialOverride = modes[i] == "gamematerial" ? "game" : modes[i] == "game" ? null : modes[i];
                // Four frames let the new mode take effect, and WaitForEndOfFrame makes the
                // capture happen after rendering, while the back buffer still holds the frame.
                for (int f = 0; f < 4; f++) yield return null;
                yield return new WaitForEndOfFrame();
                if (img == null || !img.isActiveAndEnabled) { Debug.Log("PortraitFix probe: the conversation closed, stopped"); yield break; }
                Rect r = PortraitFixer.DrawnRect(img);
                Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
                // The capture is padded by 4 pixels on each side and clamped to the screenshot.
                // For example, r.x = 100.6 floors to 100 and starts at 96.
                int x0 = Math.Max(0, (int)Math.Floor(r.x) - 4), y0 = Math.Max(0, (int)Math.Floor(r.y) - 4);
                int x1 = Math.Min(shot.width, (int)Math.Ceiling(r.xMax) + 4), y1 = Math.Min(shot.height, (int)Math.Ceiling(r.yMax) + 4);
                // A rect lying entirely off-screen leaves an empty range, and nothing is written
                // for that mode.
                if (x1 - x0 >= 1 && y1 - y0 >= 1) {
                    Texture2D crop = new Texture2D(x1 - x0, y1 - y0, TextureFormat.RGBA32, false);
                    crop.SetPixels(shot.GetPixels(x0, y0, x1 - x0, y1 - y0));
                    crop.Apply();
                    string tag = id + "_" + modes[i];
                    File.WriteAllBytes(Path.Combine(dir, tag + ".png"), crop.EncodeToPNG());
                    Debug.Log("PortraitFix probe: " + tag + ": drawn at " + r.x.ToString("0.###") + "," + r.y.ToString("0.###") + " size " +
                        r.width.ToString("0.###") + "x" + r.height.ToString("0.###") + ", capture from " + x0 + "," + y0 + " " + crop.width + "x" + crop.height +
                        ", sprite " + (img.sprite != null ? img.sprite.rect.width + "x" + img.sprite.rect.height : "none") + ", material " + (img.material != null ? img.material.name : "none"));
                    // The expected image is written only once, on the first mode.
                    if (i == 0 && sprite != null) {
                        Texture2D exp = new Texture2D((int)sprite.rect.width, (int)sprite.rect.height, TextureFormat.RGBA32, false);
                        exp.SetPixels32(Read(sprite));
                        exp.Apply();
                        File.WriteAllBytes(Path.Combine(dir, id + "_expected.png"), exp.EncodeToPNG());
                        UnityEngine.Object.Destroy(exp);
                    }
                    // The window region: the dialog together with its BG.
                    DialogDrama d = img.GetComponentInParent<DialogDrama>();
                    // Window captures are taken only for the clean mode and the game's own
                    // drawing, for side-by-side comparison.
                    if (d != null && (modes[i] == "clean" || modes[i] == "game")) {
                        Rect win = PortraitFixer.WorldRect(d.transform as RectTransform);
                        Transform bg = d.transform.Find("BG");
                        if (bg != null) {
                            Rect bgRect = PortraitFixer.WorldRect(bg as RectTransform);
                            win = Rect.MinMaxRect(Math.Min(win.xMin, bgRect.xMin), Math.Min(win.yMin, bgRect.yMin), Math.Max(win.xMax, bgRect.xMax), Math.Max(win.yMax, bgRect.yMax));
                        }
                        // The window capture gets an 8-pixel margin, clamped to the screenshot
                        // like the portrait crop.
                        int wx0 = Math.Max(0, (int)win.xMin - 8), wy0 = Math.Max(0, (int)win.yMin - 8);
                        int wx1 = Math.Min(shot.width, (int)win.xMax + 8), wy1 = Math.Min(shot.height, (int)win.yMax + 8);
                        if (wx1 - wx0 > 0 && wy1 - wy0 > 0) {
                            Texture2D wtex = new Texture2D(wx1 - wx0, wy1 - wy0, TextureFormat.RGBA32, false);
                            wtex.SetPixels(shot.GetPixels(wx0, wy0, wx1 - wx0, wy1 - wy0));
                            wtex.Apply();
                            File.WriteAllBytes(Path.Combine(dir, tag + "_window.png"), wtex.EncodeToPNG());
                            UnityEngine.Object.Destroy(wtex);
                        }
                    }
                    UnityEngine.Object.Destroy(crop);
                }
                // The screenshot is released every mode, whether or not a crop was saved.
                UnityEngine.Object.Destroy(shot);
            }
            Debug.Log("PortraitFix probe: done, files in " + dir);
        } finally {
            Done();
        }
    }

    private static void Done() {
        // This clears both flags so portraits go back to the configured behaviour after the probe.
        PortraitFixer.Bypass = false;
        PortraitFixer.MaterialOverride = null;
    }
}
