/*
 * Each fact checks a rule under the jobs: how settings are read, how pictures are resampled and
 * capped, when the plug-in steps back to the game's own sprite or screen, and how the panel and
 * commands treat keys and bad input. As in JobTests, each fact starts from Play.Start, changes a
 * setting's Value or types a command, and runs frames where the plug-in's per-frame work is
 * needed. Some results, such as TargetHeight and Extras, are read straight after a value is set,
 * without any frame.
 */
using System.IO;
using UnityEngine;
using Xunit;

// The rules the jobs rest on.
public class RuleTests
{
    [Fact]
    public void TheSizeSettingReadsAsAHeight()
    {
        Play.Start();
        // 0 = the game's size, -1 = native, -2 = fit.
        foreach ((string size, int height) in new[] { ("native", -1), ("game", 0), (" FIT ", -2), ("2x", 640), ("5x", -1), ("500", 500), ("5000", 4096), ("15", -1) })
        {
            PortraitFixPlugin.Size.Value = size;
            Assert.Equal(height, PortraitFixPlugin.TargetHeight);
        }
    }

    [Fact]
    public void TheResampleWeighsByAlphaGoingDownAndKeepsSquarePixelsGoingUp()
    {
        Play.Start();
        // A transparent pixel's colour does not bleed into its opaque neighbour.
        Sprite pair = Play.Picture(2, 1, new Color32(255, 0, 0, 255), new Color32(0, 255, 0, 0));
        // The transparent green pixel adds nothing to the colour, so red stays 255 and green 0.
        // Alpha is the plain mean: (255 + 0) / 2 = 127.5, shown as 128.
        Assert.Equal(new Color32(255, 0, 0, 128), PortraitFixer.Resampled(pair, 1, 1).texture.GetPixels32()[0]);
        Sprite four = Play.Picture(2, 2);
        // Going from 2x2 to 4x4 copies each source pixel into a 2x2 block. For example, output x
        // 3, y 1 is source px[0 × 2 + 1].
        Color32[] px = four.texture.GetPixels32(), up = PortraitFixer.Resampled(four, 4, 4).texture.GetPixels32();
        for (int y = 0; y < 4; y++)
            for (int x = 0; x < 4; x++)
                Assert.Equal(px[y / 2 * 2 + x / 2], up[y * 4 + x]);
    }

    [Fact]
    public void FrameMarginsGoToTheSkinSelected()
    {
        // The entries are a good one for skin 2, one with a bad skin number, and one for skin 0
        // with a bad second number.
        Play.Start("[Frame]\nSkinExtra = 2:1,1,1,1;x:9,9,9,9;0:5,x\n");
        PortraitFixPlugin.Skin.Value = 0;
        // Skin 0's bad and missing numbers read as 0.
        Assert.Equal(new[] { 5, 0, 0, 0 }, PortraitFixPlugin.Extras);
        PortraitFixPlugin.Skin.Value = 1;
        // A skin with no entry gets four zero margins.
        Assert.Equal(new int[4], PortraitFixPlugin.Extras);
        Play.Type("pfix.frame -3 -3 -2 -4");
        // Writing skin 1's margins rewrites the string in skin order. Skin 0's entry is kept as
        // typed, and the one with a bad skin number is dropped.
        Assert.Equal("0:5,x;1:-3,-3,-2,-4;2:1,1,1,1", PortraitFixPlugin.SkinExtra.Value);
        Play.Type("pfix.frame 0 0 0 0");
        // All-zero margins remove the skin's entry, and the cfg file is saved.
        Assert.Equal("0:5,x;2:1,1,1,1", PortraitFixPlugin.SkinExtra.Value);
        Assert.Contains("\nSkinExtra = 0:5,x;2:1,1,1,1\n", Play.Cfg);
        // With a skin selected, pfix.frame leaves FrameExtra at zeros.
        Assert.Equal("0,0,0,0", PortraitFixPlugin.FrameExtra.Value);
    }

    [Fact]
    public void TheHeightIsCappedByTheScreenOrByMaxHeight()
    {
        Play.Start("[General]\nSize = fit\n");
        Portrait p = Play.Talk(Play.Picture(240, 320));
        Play.Frames(2);
        Assert.Equal(640f, Play.Drawn(p).height, 3);
        // The window's rows above and below the picture leave 1080 - 32 - 20 - 96 for it.
        PortraitFixPlugin.Size.Value = "4x";
        Play.Frames(1);
        // 4x asks for 1280, more than the 932 the screen leaves.
        Assert.Equal(932f, Play.Drawn(p).height, 3);
        PortraitFixPlugin.MaxHeight.Value = 0;
        Play.Frames(1);
        // MaxHeight 0 lifts the cap, giving the full 1280.
        Assert.Equal(1280f, Play.Drawn(p).height, 3);
        PortraitFixPlugin.MaxHeight.Value = 700;
        Play.Frames(1);
        // A cap of 700 gives a copy of 700 × 3 / 4 = 525 by 700.
        Assert.Equal("(x:0.00, y:0.00, width:525.00, height:700.00)", p.portrait.sprite.rect.ToString());
        // A cap whose 3:4 width rounds up holds from frame to frame.
        PortraitFixPlugin.MaxHeight.Value = -1;
        Screen.SetResolution(1920, 1081, true);
        Play.Frames(20);
        // After the 20 frames the resolution change waits for, the cap is 1081 − 148 = 933. Its
        // 3:4 width, 699.75, rounds up to 700, and the height still reads 933 on the next frame.
        Assert.Equal(933f, Play.Drawn(p).height, 3);
        Play.Frames(1);
        Assert.Equal(933f, Play.Drawn(p).height, 3);
    }

    [Fact]
    public void AFreedCopyGivesWayToTheOriginal()
    {
        Play.Start();
        Sprite pic = Play.Picture(240, 320);
        Portrait p = Play.Talk(pic);
        Play.Type("pfix.size 2x");
        Play.Frames(1);
        // The 2x copy is destroyed before switching off, and the game's own sprite comes back in
        // its place.
        Object.Destroy(p.portrait.sprite);
        Play.Type("pfix.set all off");
        Play.Frames(1);
        Assert.Same(pic, p.portrait.sprite);
    }

    [Fact]
    public void ACardSizedFromItsSpriteStopsBeingResampledAfterTwoTrips()
    {
        Play.Start();
        Sprite pic = Play.Picture(240, 320);
        Portrait card = Play.Card("sheet", pic);
        // The game sizes this image at half its sprite's pixels, so a copy at the drawn size shrinks it.
        RectTransform rt = card.portrait.rectTransform;
        for (int f = 0; f < 40; f++)
        {
            // Each frame the game sets the rect to half the current sprite, so each copy would
            // shrink the next. From frame 20 on, every frame still shows the game's own sprite.
            rt.sizeDelta = new Vector2(card.portrait.sprite.rect.width / 2f, card.portrait.sprite.rect.height / 2f);
            Play.Frames(1);
            if (f >= 20) Assert.Same(pic, card.portrait.sprite);
        }
        // A drawn size that is not whole is no trip: the copy's rounded shape does not count.
        Play.Start(scale: 1.25f);
        card = Play.Card("sheet", pic);
        Play.Frames(20);
        Assert.Equal("(x:0.00, y:0.00, width:188.00, height:250.00)", card.portrait.sprite.rect.ToString());
    }

    [Fact]
    public void ACardOffAnOverlayCanvasIsLeftAlone()
    {
        Play.Start();
        // On a world-space canvas, five frames leave the card's snapshot unchanged.
        Play.Canvas.renderMode = RenderMode.WorldSpace;
        Portrait card = Play.Card("sheet", Play.Picture(240, 320));
        string game = Play.Scene(card.transform);
        Play.Frames(5);
        Assert.Equal(game, Play.Scene(card.transform));
    }

    [Fact]
    public void ThePanelKeyCanBeReboundAndEscapeKeepsIt()
    {
        Play.Start();
        PortraitFixPanel.Open = true;
        Play.Frames(1);
        Play.Click("Button Change");
        Play.Frames(1);
        // Escape while waiting for a key keeps F8.
        Input.Press(KeyCode.Escape);
        Play.Frames(1);
        Assert.Equal(KeyCode.F8, PortraitFixPlugin.PanelKey.Value);
        Play.Click("Button Change");
        Play.Frames(1);
        // F9 pressed while waiting becomes the key and is saved. The panel stays open, and F8 no
        // longer toggles it.
        Input.Press(KeyCode.F9);
        Play.Frames(1);
        Assert.True(PortraitFixPanel.Open);
        Assert.Contains("\nPanelKey = F9\n", Play.Cfg);
        Input.Press(KeyCode.F8);
        Play.Frames(1);
        Assert.True(PortraitFixPanel.Open);
        Input.Press(KeyCode.F9);
        Play.Frames(1);
        Assert.False(PortraitFixPanel.Open);
        // Closing the panel ends the wait: a key pressed after it is not bound.
        Input.Press(KeyCode.F9);
        Play.Frames(1);
        Play.Click("Button Change");
        Play.Frames(2);
        Play.Click("Button Close");
        Play.Frames(1);
        // W pressed after Close is not bound, so F9 still opens the panel.
        Input.Press(KeyCode.W);
        Play.Frames(1);
        Input.Press(KeyCode.F9);
        Play.Frames(1);
        Assert.True(PortraitFixPanel.Open);
        Assert.Equal(KeyCode.F9, PortraitFixPlugin.PanelKey.Value);
    }

    [Fact]
    public void TheGamesInputHaltIsGivenBackWhenTheMouseLeavesThePanel()
    {
        Play.Start();
        PortraitFixPanel.Open = true;
        foreach (bool game in new[] { false, true })
        {
            // Whatever the game had set before is what comes back when the mouse leaves.
            EInput.haltInput = game;
            // Screen pixels from the bottom: 180 from the top lies in the panel.
            Input.mousePosition = new Vector3(100f, 900f, 0f);
            // Two frames with the mouse over the panel set the game's input halt.
            Play.Frames(2);
            Assert.True(EInput.haltInput);
            Input.mousePosition = new Vector3(1000f, 900f, 0f);
            Play.Frames(1);
            Assert.Equal(game, EInput.haltInput);
        }
    }

    [Fact]
    public void TheSkinButtonsWrapBetweenTheGamesFrameAndTheLastSkin()
    {
        Play.Start();
        PortraitFixPanel.Open = true;
        Play.Frames(1);
        // From -1, the back button wraps to 2, the last of the three skins; forward from 2 wraps
        // back to -1.
        Play.Click("Button <");
        Play.Frames(1);
        Assert.Equal(2, PortraitFixPlugin.Skin.Value);
        Play.Click("Button >");
        Play.Frames(1);
        Assert.Equal(-1, PortraitFixPlugin.Skin.Value);
    }

    [Fact]
    public void ABadValueGetsTheUsageAndChangesNothing()
    {
        Play.Start();
        string cfg = Play.Cfg;
        foreach (string line in new[] { "pfix.material shiny", "pfix.overlay x", "pfix.backdrop x", "pfix.set nothing on" })
            Assert.StartsWith("Usage: ", Play.Type(line));
        Assert.Equal(cfg, Play.Cfg);
        Assert.Contains("material clean, overlay off, backdrop crisp", Play.Type("pfix.state"));
    }

    [Fact]
    public void ReloadTakesTheFileAsEdited()
    {
        Play.Start();
        // After Start the cfg holds Size = native; once that line is edited on disk, reload reads
        // 3x.
        File.WriteAllText(Play.CfgPath, Play.Cfg.Replace("\nSize = native\n", "\nSize = 3x\n"));
        Assert.Contains("size 3x", Play.Type("pfix.reload"));
    }

    [Fact]
    public void ReadTakesTheSpritesPixelsFromAnUnreadableTexture()
    {
        Play.Start();
        Sprite whole = Play.Picture(8, 6);
        Color32[] all = whole.texture.GetPixels32();
        // Apply with its second argument true makes the texture no longer readable from script.
        whole.texture.Apply(false, true);
        // The part covers columns 2 to 5 and rows 1 to 3: 12 pixels, the first at row 1, column 2
        // and the last at row 3, column 5.
        Sprite part = Sprite.Create(whole.texture, new Rect(2, 1, 4, 3), new Vector2(0.5f, 0.5f), 100f);
        Color32[] got = PortraitFixTools.Read(part);
        Assert.Equal(12, got.Length);
        Assert.Equal(all[1 * 8 + 2], got[0]);
        Assert.Equal(all[3 * 8 + 5], got[11]);
        // Read leaves no render texture active.
        Assert.Null(RenderTexture.active);
    }
}
