/*
 * Each fact loads the plug-in afresh with Play.Start, then acts as the game and the player would.
 * It opens a conversation or a card with a test picture, types console commands, clicks the panel
 * or sets a setting's Value, and advances the frame loop. The plug-in's per-frame work shows only
 * after Play.Frames, so each check of drawn rects, sprites, materials or the cfg comes after the
 * frames it needs. All tests share Play's static fields and the plug-in's static state, which is
 * why they run one at a time.
 */
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// One test a job, each through the plug-in as the loader loads it and the game calls it.
public class JobTests
{
    [Fact]
    public void LoadBindsTheSettingsPatchesTheGameAndRegistersTheCommands()
    {
        Play.Start("[General]\nSize = 3x\n\n[Debug]\nLogDetails = true\n");
        // The twenty "Default value" lines show that loading rewrote the file with every setting.
        // The state line at the end still reports 3x, so the value written before load was kept
        // rather than reset to a default.
        Assert.Equal(20, Regex.Matches(Play.Cfg, "^# Default value: ", RegexOptions.Multiline).Count);
        Assert.Contains("## Master switch.\n# Default value: true\nEnabled = true\n", Play.Cfg);
        Assert.Contains("Portrait Fix: shader UI/Default available", Play.Log.ToString());
        Assert.Contains("Portrait Fix 1.0.3 loaded", Play.Log.ToString());
        Assert.NotNull(PortraitFixPlugin.Instance.GetComponent<PortraitFixPanel>());
        // The fixer is already on the portrait right after the game sets it, before any frame has
        // run.
        Assert.NotNull(Play.Talk(Play.Picture(240, 320)).GetComponent<PortraitFixer>());
        Assert.Matches("^Portrait Fix 1.0.3 on .*: size 3x,", Play.Type("pfix.state"));
    }

    [Fact]
    public void TheConversationPortraitIsDrawnAtTheSizeAskedOneTexelToAScreenPixel()
    {
        Play.Start(null, 1.25f);
        Sprite pic = Play.Picture(240, 320);
        Portrait p = Play.Talk(pic);
        // The canvas scale is 1.25, so before the first frame the game's 180x240 slot covers
        // 225x300 screen pixels. One frame later the 240x320 picture covers exactly 240x320
        // pixels.
        Assert.Equal("510,452.5 225x300", Play.Text(Play.Drawn(p)));
        Play.Frames(1);
        Assert.Equal("502,432 240x320", Play.Text(Play.Drawn(p)));
        // At native size no copy is made: the game's own sprite object stays in place.
        Assert.Same(pic, p.portrait.sprite);
        Assert.Equal(1f, p.GetComponent<CanvasGroup>().alpha);
        Play.Type("pfix.size 2x");
        Play.Type("pfix.offset 10 -5");
        Play.Frames(1);
        Assert.Equal("392,260 480x640", Play.Text(Play.Drawn(p)));
        // At 2x the sprite is swapped for a copy resampled to the drawn 480x640, as its rect
        // shows.
        Assert.Equal("(x:0.00, y:0.00, width:480.00, height:640.00)", p.portrait.sprite.rect.ToString());
    }

    [Fact]
    public void TheMaterialModesCleanOrKeepTheGamesPortraitMaterial()
    {
        Play.Start();
        Portrait p = Play.Talk(Play.Picture(240, 320));
        Play.Frames(1);
        // The default mode, clean, draws with UI/Default once a frame has run.
        Assert.Equal("UI/Default", p.portrait.material.shader.name);
        Play.Type("pfix.material nosharpen");
        Play.Frames(1);
        Material m = p.portrait.material;
        Assert.Equal("Custom/UI Blend", m.shader.name);
        Assert.False(m.IsKeywordEnabled("SHARPEN_ON"));
        Assert.Equal(0f, m.GetFloat("Sharpen"));
        // nosharpen gets its own material with sharpening off, while the game's shared portrait
        // material still has SHARPEN_ON, so that material is left as it was.
        Assert.True(GameUI.PortraitMaterial.IsKeywordEnabled("SHARPEN_ON"));
        Play.Type("pfix.material game");
        Play.Frames(1);
        // The game mode hands back the game's own material object, not a copy.
        Assert.Same(GameUI.PortraitMaterial, p.portrait.material);
    }

    [Fact]
    public void TheFramesLieFlushAroundTheDrawnPicture()
    {
        Play.Start();
        Portrait p = Play.Talk(Play.Picture(240, 320));
        Play.Type("pfix.size 2x");
        Play.Type("pfix.overlay border");
        Play.Type("pfix.frame 1 2 3 4");
        Play.Frames(1);
        Rect d = Play.Drawn(p);
        Image back = Play.Frame(p, "Frame"), top = Play.Frame(p, "FrameTop");
        // The placeholder frame is transparent for 4 pixels; the margins go left, right, top, bottom.
        Assert.Equal(Play.Text(Rect.MinMaxRect(d.xMin - 5, d.yMin - 8, d.xMax + 6, d.yMax + 7)), Play.Text(PortraitFixer.WorldRect(back.rectTransform)));
        Assert.True(top.enabled);
        // The border overlay draws the top frame without its centre, so the picture under it stays
        // visible.
        Assert.False(top.fillCenter);
        Play.Type("pfix.overlay off");
        Play.Type("pfix.skin 1");
        Play.Frames(1);
        Assert.False(top.enabled);
        // Skin 1's margin and line reach 7 pixels in, and it has no margins of its own yet.
        SkinAsset_BG skin = SkinManager.Instance.skinSets[0].bgs[1];
        Assert.Same(skin.sprite, back.sprite);
        // The colour is compared with the approximate ==, not exactly.
        Assert.True(skin.color == back.color);
        Assert.Equal(Play.Text(Rect.MinMaxRect(d.xMin - 7, d.yMin - 7, d.xMax + 7, d.yMax + 7)), Play.Text(PortraitFixer.WorldRect(back.rectTransform)));
        Play.Type("pfix.skin -1");
        Play.Type("pfix.backdrop game");
        Play.Frames(1);
        // With the game's frame and backdrop, the frame's width grows with the drawn height over
        // the 240-high slot: 188 × 640 / 240 ≈ 501.33, checked to three places.
        Assert.Equal(188f * 640f / 240f, PortraitFixer.WorldRect(back.rectTransform).width, 3);
    }

    [Fact]
    public void ABiggerPictureWidensTheWindowAndMovesTheBlocksOutOfItsWay()
    {
        Play.Start();
        Portrait p = Play.Talk(Play.Picture(240, 320));
        Transform win = p.transform.parent;
        Rect bg0 = Play.Block(win, "BG"), text0 = Play.Block(win, "Text"), info0 = Play.Block(win, "Info");
        Play.Type("pfix.size 2x");
        Play.Frames(1);
        Rect bg = Play.Block(win, "BG"), info = Play.Block(win, "Info");
        // The slot is 180x240 and the picture 480x640: 300 wider, half of it to each side.
        Assert.Equal(bg0.width + 300f, bg.width, 3);
        Assert.Equal(bg0.center.x, bg.center.x, 3);
        // The text block moves right by 150, the half of the 300 extra that falls on its side.
        Assert.Equal(text0.x + 150f, Play.Block(win, "Text").x, 3);
        // Info's top is at or under the picture's bottom edge, so the block sits wholly below the
        // picture.
        Assert.True(info.yMax <= Play.Drawn(p).yMin);
        // Room is kept for the hidden hobby and rank lines: 4 + 3 x 20 + 2 x 2 + 4, and 16 below.
        Assert.Equal(info.yMax - 88f, bg.yMin, 3);
        // The sizes listing gives each choice with its picture size and the window it needs,
        // judged against the 1920x1080 screen set in Start.
        Assert.Contains("\n  2x (480x640): 1092 x 788  fits\n", Play.Type("pfix.sizes"));
        // Turning Relayout off puts all three blocks back at their exact game rects within one
        // frame.
        PortraitFixPlugin.Relayout.Value = false;
        Play.Frames(1);
        Assert.Equal(Play.Text(bg0), Play.Text(Play.Block(win, "BG")));
        Assert.Equal(Play.Text(text0), Play.Text(Play.Block(win, "Text")));
        Assert.Equal(Play.Text(info0), Play.Text(Play.Block(win, "Info")));
    }

    [Fact]
    public void SwitchingOffPutsBackWhatTheGameLeftAndANewScreenLaysOutAgain()
    {
        Play.Start();
        Portrait p = Play.Talk(Play.Picture(240, 320));
        Transform win = p.transform.parent;
        // The snapshot is taken before the plug-in has run a frame, so it is what the game drew.
        string game = Play.Scene(win);
        Play.Type("pfix.size 2x");
        Play.Type("pfix.skin 2");
        Play.Type("pfix.overlay border");
        // Two frames let the size, skin and overlay all take effect.
        Play.Frames(2);
        Assert.NotEqual(game, Play.Scene(win));
        Play.Type("pfix.set all off");
        Play.Frames(1);
        Assert.Equal(game, Play.Scene(win));
        Play.Type("pfix.set all on");
        Play.Frames(1);
        Screen.SetResolution(1280, 720, true);
        // After the screen change, 14 frames still show the game's 240-high slot, and only the
        // next frame lays out again. The 720-line screen then leaves 720 − 148 = 572 by the rows
        // RuleTests counts, below the 640 of 2x, hence the check for more than 500.
        Play.Frames(14);
        Assert.Equal(240f, Play.Drawn(p).height, 3);
        Play.Frames(1);
        Assert.True(Play.Drawn(p).height > 500f);
    }

    [Fact]
    public void ACardIsCleanedAtTheSizeItIsDrawnOnceThatSizeHolds()
    {
        Play.Start();
        Sprite pic = Play.Picture(240, 320);
        Portrait card = Play.Card("roster", pic), editor = Play.Card("editor", pic);
        string gameCard = Play.Scene(card.transform), gameEditor = Play.Scene(editor.transform);
        // Three frames at one drawn size still leave the game's sprite; the fourth replaces it
        // with a copy at the drawn height of 160.
        Play.Frames(3);
        Assert.Same(pic, card.portrait.sprite);
        Play.Frames(1);
        Assert.Equal("200,760 120x160", Play.Text(Play.Drawn(card)));
        Assert.Equal(160f, card.portrait.sprite.rect.height);
        Assert.Equal("UI/Default", card.portrait.material.shader.name);
        Assert.Equal(0.786f, card.GetComponent<CanvasGroup>().alpha, 3);
        Assert.False(Play.Frame(card, "FrameTop").enabled);
        // LastRoster records the drawn size and the size of the image it came from.
        Assert.Equal("120x160 (image 240x320)", PortraitCleaner.LastRoster);
        // The editor card is left exactly as the game drew it, while the roster card was changed.
        Assert.Equal(gameEditor, Play.Scene(editor.transform));
        // Turning OtherScreens off returns the roster card to its game snapshot within one frame.
        PortraitFixPlugin.OtherScreens.Value = false;
        Play.Frames(1);
        Assert.Equal(gameCard, Play.Scene(card.transform));
    }

    [Fact]
    public void ThePartyWidgetOffersWidthsUpToTheSettingButNeverUnder160()
    {
        Play.Start();
        WidgetRoster widget = GameUI.PartyWidget(Play.Canvas);
        foreach (int max in new[] { 400, 100, 600 })
        {
            // 400 gives 400, 100 gives 160 and 600 gives 600. OnSetContextMenu is called directly
            // so the value is applied as the game would apply it.
            PortraitFixPlugin.RosterMax.Value = max;
            widget.OnSetContextMenu();
            Assert.Equal(Mathf.Max(160, max), widget.widthMax);
        }
    }

    [Fact]
    public void ThePanelKeyOpensThePanelAndAClickChangesTheSettingAndThePortrait()
    {
        Play.Start();
        Portrait p = Play.Talk(Play.Picture(240, 320));
        // The key press is read in the next frame, so the panel shows as open only after
        // Frames(1).
        Input.Press(KeyCode.F8);
        Play.Frames(1);
        Assert.True(PortraitFixPanel.Open);
        // Control texts carry their current state, here "[off]".
        Play.Click("Toggle 2x [off]");
        // Two frames are needed: one in which the click is taken, and one in which the fixer lays
        // out at 2x, 640 high. The new size is saved to the cfg as well.
        Play.Frames(2);
        Assert.Contains("\nSize = 2x\n", Play.Cfg);
        Assert.Equal(640f, Play.Drawn(p).height, 3);
        Input.Press(KeyCode.F8);
        Play.Frames(1);
        Assert.False(PortraitFixPanel.Open);
    }

    [Fact]
    public void TypedCommandsAnswerAndSaveTheirSettings()
    {
        Play.Start();
        // "2X" is accepted regardless of case, and it is reported and saved as "2x".
        Assert.Contains("size 2x, material clean", Play.Type("pfix.size 2X"));
        // A bool shows in replies as True or False but is saved as lowercase false.
        Assert.Contains("pixel snap False, offset 3,-4", Play.Type("pfix.set snap off") + Play.Type("pfix.offset 3 -4"));
        Assert.Contains("\nSize = 2x\n", Play.Cfg);
        Assert.Contains("\nPixelSnap = false\n", Play.Cfg);
        Assert.Contains("\nOffsetY = -4\n", Play.Cfg);
        // The range 0-2 comes from the three skins made in Start; -1 is the default.
        Assert.Equal("Window skins 0-2 (pfix.skin <n>; -1 = the game's portrait frame). Now: -1", Play.Type("pfix.skins"));
        Assert.StartsWith("Open a conversation first", Play.Type("pfix.sizes"));
        Assert.Equal("Unknown command: pfix.nosuch", Play.Type("pfix.nosuch"));
        Assert.Equal("Usage: pfix.offset <x> <y>", Play.Type("pfix.offset 3"));
        // A value that fails to convert is named in the reply, along with the command's usage.
        Assert.Equal("'x' does not convert to Int32. Usage: pfix.skin <i>", Play.Type("pfix.skin x"));
        Assert.Equal("Settings panel open (F8 toggles it).", Play.Type("pfix.panel"));
    }

    [Fact]
    public void TheTestCardShowsACheckerWithARedEdgeAtTheDrawnSize()
    {
        Play.Start();
        Portrait p = Play.Talk(Play.Picture(240, 320));
        Play.Type("pfix.size 2x");
        Play.Type("pfix.testcard on");
        Play.Frames(1);
        // The test card replaces the picture with an image at the drawn 480x640.
        Color32[] px = p.portrait.sprite.texture.GetPixels32();
        Assert.Equal(480 * 640, px.Length);
        Assert.Equal(new Color32(255, 0, 0, 255), px[0]);
        Assert.Equal(new Color32(255, 0, 0, 255), px[px.Length - 1]);
        // Pixel 481 is row 1, column 1, just inside the red corner, so the edge is one pixel wide
        // there. Pixel 489 is column 9 of that row and shows the other checker shade.
        Assert.Equal(new Color32(90, 90, 90, 255), px[480 + 1]);
        Assert.Equal(new Color32(150, 150, 150, 255), px[480 + 9]);
    }

    [Fact]
    public void TheProbeWritesACaptureOfEachModeThenPutsTheModesBack()
    {
        Play.Start();
        Sprite pic = Play.Picture(240, 320);
        pic.name = "face";
        // The probe is armed before the conversation opens, and the 200 frames give it time to
        // capture every mode.
        Play.Type("pfix.probe");
        Portrait p = Play.Talk(pic);
        Play.Frames(200);
        string dir = Path.Combine(Play.Root, "portraitfix_probe");
        foreach (string mode in new[] { "clean", "nosharpen", "gamematerial" })
            Assert.Equal(248, Play.Png(Path.Combine(dir, "face_" + mode + ".png")).width);
        Assert.Equal(248, Play.Png(Path.Combine(dir, "face_game.png")).height);
        // The expected capture holds exactly the source picture's pixels.
        Assert.Equal(pic.texture.GetPixels32(), Play.Png(Path.Combine(dir, "face_expected.png")).GetPixels32());
        Assert.True(File.Exists(Path.Combine(dir, "face_clean_window.png")));
        Assert.True(File.Exists(Path.Combine(dir, "face_game_window.png")));
        Assert.Contains("PortraitFix probe: done", Play.Log.ToString());
        // Once the probe is done the mode is back to clean, as UI/Default shows.
        Assert.Equal("UI/Default", p.portrait.material.shader.name);
    }

    [Fact]
    public void TheLayoutDumpWritesTheWindowsTreeToTheLog()
    {
        Play.Start();
        // The dump is asked for before the conversation opens; it is logged once the portrait
        // exists and a frame has run.
        Play.Type("pfix.layout");
        Play.Talk(Play.Picture(240, 320));
        Play.Frames(1);
        Assert.Contains("PortraitFix layout: screen 1920x1080, dialog DialogDrama\n", Play.Log.ToString());
        Assert.Contains("PortraitFix layout:   Portrait [600,470 180x240] CanvasGroup,Portrait,PortraitFixer\n", Play.Log.ToString());
        // Inactive objects are marked "(off)"; this one lists no components after its rect.
        Assert.Contains("PortraitFix layout:     Hobby (off) [604,416 172x20] \n", Play.Log.ToString());
        PortraitFixPlugin.LogDetails.Value = true;
        Play.Card("roster", Play.Picture(240, 320));
        Play.Talk(Play.Picture(240, 320));
        Play.Frames(8);
        // With LogDetails on over 8 frames, the party widget portrait line is logged only once,
        // not every frame.
        Assert.Single(Regex.Matches(Play.Log.ToString(), "party widget portrait Portrait"));
        Assert.Contains("PortraitFix: frame sprite portrait_frame 32x32 border (10.0, 10.0, 10.0, 10.0) padding l4 b4 r4 t4", Play.Log.ToString());
    }
}
