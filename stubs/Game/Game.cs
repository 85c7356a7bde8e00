// Stand-in for the game's own types that the plug-in touches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

// A portrait on screen: the picture and an overlay image drawn over it.
public class Portrait : MonoBehaviour
{
    public Image portrait, overlay;

    // Without a portrait the game shows the character's fallback sprite. Not inlined, so that
    // patches on it run.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPortrait(bool isPortrait, Sprite sprite, Sprite spriteOverlay, Color overlayColor, Sprite fallback)
    {
        portrait.sprite = isPortrait ? sprite : fallback;
        portrait.enabled = portrait.sprite != null;
        overlay.sprite = spriteOverlay;
        overlay.color = overlayColor;
        overlay.enabled = spriteOverlay != null;
    }
}

// The conversation window.
public class DialogDrama : MonoBehaviour { }

// The portrait editor.
public class LayerEditPortrait : MonoBehaviour { }

// A member's button in the party widget.
public class ButtonRoster : MonoBehaviour { }

// The party widget.
public class WidgetRoster : MonoBehaviour
{
    // The range of widths that the last context menu offered.
    public float widthMin, widthMax;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSetContextMenu()
    {
        widthMin = 80f;
        widthMax = 160f;
    }
}

public class SkinAsset_BG
{
    public Sprite sprite;
    public Color color = Color.white;
}

public class SkinSet
{
    public List<SkinAsset_BG> bgs = new List<SkinAsset_BG>();
}

public class SkinManager
{
    public static SkinManager Instance;

    public List<SkinSet> skinSets = new List<SkinSet>();
}

// A widget's choice of window skin.
public class SkinConfig
{
    public int bg;

    public SkinAsset_BG BG { get { return SkinManager.Instance.skinSets[0].bgs[bg]; } }
}

public static class EInput
{
    // While set, the game ignores the player's input.
    public static bool haltInput;
}

public static class Lang
{
    public static bool isJP;
}
