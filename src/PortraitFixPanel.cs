/*
 * An in-game settings window, opened and closed with a configurable key, that writes each choice
 * straight into the plugin's config entries as it is pressed. Update handles the toggle key and,
 * while waitingKey is set, captures the next keyboard key as the new panel key. LateUpdate halts
 * the game's input while the cursor is inside the window rectangle and gives back the game's own
 * value afterwards. OnGUI draws the window through Draw, and every label is picked in English or
 * Japanese through JP.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

/// <summary>
/// An on-screen panel to change the settings while the game is running. While the
/// mouse is over it, the game's input is halted (so clicking a button does not press
/// the game's own buttons behind it), and it is given back when the mouse leaves.
/// </summary>
public class PortraitFixPanel : MonoBehaviour
{
	public static bool Open;

	/// <summary>
	/// The height of 10 is only a start, because GUILayout.Window sizes the window to its contents;
	/// win is reassigned on every OnGUI, so it holds the dragged position and real size that
	/// LateUpdate tests the mouse against.
	/// </summary>
	Rect win = new Rect(20f, 60f, 330f, 10f);
	/// <summary>
	/// halted records that haltInput was set here, and haltBefore is the game's own value saved at
	/// that moment.
	/// </summary>
	bool halted, haltBefore, waitingKey;

	void Update()
	{
		// Any exception is swallowed, so a bad key or config value cannot break the game's frame.
		try
		{
			// the wait for a new key ends when the panel closes
			if (!Open) waitingKey = false;
			if (waitingKey)
			{
				foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
				{
					// Codes from Mouse0 upward (mouse and joystick buttons) are skipped, so only
					// keyboard keys can become the panel key.
					if (k == KeyCode.None || k >= KeyCode.Mouse0) continue;
					if (!Input.GetKeyDown(k)) continue;
					if (k != KeyCode.Escape) PortraitFixPlugin.PanelKey.Value = k;   // Escape cancels without changing it
					waitingKey = false;
					break;
				}

				// Returning here stops the key just captured from also toggling the panel on the
				// same frame.
				return;
			}

			if (Input.GetKeyDown(PortraitFixPlugin.PanelKey.Value)) Open = !Open;
		}
		catch (Exception)
		{
		}
	}

	// While the mouse is over the panel, the game's input is halted; the game's own
	// setting is put back when the mouse leaves.
	void LateUpdate()
	{
		Vector2 m = Input.mousePosition;
		// Input.mousePosition counts y from the bottom while GUI rectangles count from the top, so
		// y is flipped: on a 1080-high screen, mouse y 1000 becomes 80, which is inside the
		// window's top at 60.
		bool over = Open && win.Contains(new Vector2(m.x, Screen.height - m.y));

		if (over)
		{
			// The game's value is saved only on the first frame over the window, since later
			// frames would read the true set here.
			if (!halted) haltBefore = EInput.haltInput;
			EInput.haltInput = true;
			halted = true;
		}
		else if (halted)
		{
			// Closing the panel also makes over false, so input is given back then too.
			EInput.haltInput = haltBefore;
			halted = false;
		}
	}

	void OnGUI()
	{
		if (!Open) return;

		// A fixed window id lets IMGUI treat it as the same window from frame to frame.
		win = GUILayout.Window(0x5046, win, Draw, "Portrait Fix (" + PortraitFixPlugin.PanelKey.Value + ")", GUILayout.Width(330f));
	}

	// What the choices are called. The game decides the language (Lang.isJP); the
	// Language setting overrides that.
	static bool JP
	{
		get
		{
			string pick = (PortraitFixPlugin.Language.Value ?? "").Trim().ToUpperInvariant();
			// Any other value, such as "auto", falls back to the game's language.
			return pick == "JP" ? true : pick == "EN" ? false : Lang.isJP;
		}
	}

	static string T(string en, string jp) { return JP ? jp : en; }

	static string Name(string v)
	{
		// In Japanese, values with no entry here, such as "1x" or "EN", are shown as they are.
		if (!JP) return v;
		switch (v)
		{
			case "native":  return "原寸";
			case "fit":     return "画面に合わせる";
			case "game":    return "ゲーム標準";
			case "clean":   return "ファイルどおり";
			case "nosharpen": return "シャープなし";
			case "off":     return "なし";
			case "border":  return "枠のみ";
			case "full":    return "ゲーム標準";
			case "crisp":   return "くっきり";
			default:        return v;
		}
	}

	// a row of choices; returns the chosen one
	static string Choice(string label, string current, string[] options)
	{
		GUILayout.BeginHorizontal();
		GUILayout.Label(label, GUILayout.Width(JP ? 96f : 78f));

		string res = current;
		foreach (string o in options)
		{
			// The comparison ignores case, so "Native" in the config still lights "native";
			// clicking the lit button changes nothing, and a value matching no option lights none
			// and is kept.
			bool on = string.Equals(current, o, StringComparison.OrdinalIgnoreCase);
			if (GUILayout.Toggle(on, Name(o), "Button") && !on) res = o;
		}

		GUILayout.EndHorizontal();
		return res;
	}

	static bool Check(ConfigEntry<bool> e, string label)
	{
		bool now = GUILayout.Toggle(e.Value, " " + label);
		if (now != e.Value)
		{
			e.Value = now;
			return true;
		}

		return false;
	}

	static int Stepper(string label, int value, int step, float width)
	{
		GUILayout.BeginHorizontal();
		GUILayout.Label(label, GUILayout.Width(width));
		if (GUILayout.Button("-", GUILayout.Width(24f))) value -= step;
		GUILayout.Label("" + value, GUILayout.Width(40f));
		if (GUILayout.Button("+", GUILayout.Width(24f))) value += step;
		GUILayout.EndHorizontal();
		return value;
	}

	void Draw(int id)
	{
		try
		{
			Check(PortraitFixPlugin.Enabled, T("Enabled", "有効"));

			PortraitFixPlugin.Language.Value = Choice(T("Language", "言語"), PortraitFixPlugin.Language.Value,
				new[] { "auto", "EN", "JP" });

			GUILayout.Space(4f);
			PortraitFixPlugin.Size.Value = Choice(T("Size", "サイズ"), PortraitFixPlugin.Size.Value,
				new[] { "native", "1x", "2x", "3x", "4x", "fit", "game" });

			// -1 = shrink to fit the window, 0 = unbounded
			GUILayout.BeginHorizontal();
			GUILayout.Label(T("Max height", "最大の高さ"), GUILayout.Width(JP ? 96f : 78f));
			// Only -1 and 0 can be picked here; any other value lights neither button and is left
			// as it is.
			bool fit = PortraitFixPlugin.MaxHeight.Value == -1;
			if (GUILayout.Toggle(fit, T("fit screen", "画面に収める"), "Button") && !fit) PortraitFixPlugin.MaxHeight.Value = -1;
			bool none = PortraitFixPlugin.MaxHeight.Value == 0;
			if (GUILayout.Toggle(none, T("none", "制限なし"), "Button") && !none) PortraitFixPlugin.MaxHeight.Value = 0;
			GUILayout.EndHorizontal();

			PortraitFixPlugin.MaterialMode.Value = Choice(T("Material", "描画"), PortraitFixPlugin.MaterialMode.Value,
				new[] { "clean", "nosharpen", "game" });

			Check(PortraitFixPlugin.Opaque, T("Fully opaque", "不透明にする"));
			Check(PortraitFixPlugin.PixelSnap, T("Whole pixels", "ピクセル単位に揃える"));

			GUILayout.Space(4f);
			GUILayout.Label(T("Frame", "枠"));
			PortraitFixPlugin.Overlay.Value = Choice(T("Overlay", "上の枠"), PortraitFixPlugin.Overlay.Value, new[] { "off", "border", "full" });
			PortraitFixPlugin.Backdrop.Value = Choice(T("Backdrop", "背景の枠"), PortraitFixPlugin.Backdrop.Value, new[] { "crisp", "game" });

			// the skin of the window's border; negative = the game's own frame
			int skins = SkinManager.Instance != null && SkinManager.Instance.skinSets != null && SkinManager.Instance.skinSets.Count > 0
				? SkinManager.Instance.skinSets[0].bgs.Count : 0;

			GUILayout.BeginHorizontal();
			GUILayout.Label(T("Skin", "スキン"), GUILayout.Width(JP ? 96f : 78f));
			int sk = PortraitFixPlugin.Skin.Value;
			// The buttons wrap: with 3 skins, "<" from -1 gives 2 and ">" from 2 gives -1; with no
			// skins both stay at -1.
			if (GUILayout.Button("<", GUILayout.Width(24f))) sk = sk <= -1 ? skins - 1 : sk - 1;
			GUILayout.Label(sk < 0 ? T("game frame", "ゲームの枠") : sk + " / " + (skins - 1), GUILayout.Width(80f));
			if (GUILayout.Button(">", GUILayout.Width(24f))) sk = sk >= skins - 1 ? -1 : sk + 1;
			if (GUILayout.Button(T("game", "標準"), GUILayout.Width(50f))) sk = -1;
			GUILayout.EndHorizontal();
			if (sk != PortraitFixPlugin.Skin.Value) PortraitFixPlugin.Skin.Value = sk;

			GUILayout.Label(sk < 0 ? T("Margins (game frame):", "余白（ゲームの枠）：")
				: T("Margins (skin ", "余白（スキン ") + sk + T("):", "）："));
			// The margins are rebuilt from the stored values on every frame and written through
			// SetExtras only when a button changed one of them.
			int[] ex = PortraitFixPlugin.Extras;
			int[] margins = new int[4];
			margins[0] = Stepper(T("  left", "  左"), ex[0], 1, 60f);
			margins[1] = Stepper(T("  right", "  右"), ex[1], 1, 60f);
			margins[2] = Stepper(T("  top", "  上"), ex[2], 1, 60f);
			margins[3] = Stepper(T("  bottom", "  下"), ex[3], 1, 60f);
			// all four at once
			GUILayout.BeginHorizontal();
			// Starting from 0 on every frame, this returns -1, 0 or 1, the step just pressed.
			int all = Stepper(T("  all", "  全体"), 0, 1, 60f);
			GUILayout.EndHorizontal();
			if (all != 0)
				for (int k = 0; k < 4; k++) margins[k] += all;
			// Reset is applied after the "all" step, so it wins if both are pressed.
			if (GUILayout.Button(T("Reset margins", "余白をリセット")))
				margins = new int[4];
			if (margins[0] != ex[0] || margins[1] != ex[1] || margins[2] != ex[2] || margins[3] != ex[3])
				PortraitFixPlugin.SetExtras(margins);

			GUILayout.Space(4f);
			GUILayout.Label(T("Layout", "レイアウト"));
			Check(PortraitFixPlugin.Relayout, T("Make room in the window", "ウィンドウに場所を空ける"));
			Check(PortraitFixPlugin.ReserveInfo, T("Keep room for hobby/rank", "趣味・ランク欄の場所を確保"));
			PortraitFixPlugin.OffsetX.Value = Stepper(T("Offset X", "位置 X"), PortraitFixPlugin.OffsetX.Value, 1, JP ? 96f : 78f);
			PortraitFixPlugin.OffsetY.Value = Stepper(T("Offset Y", "位置 Y"), PortraitFixPlugin.OffsetY.Value, 1, JP ? 96f : 78f);
			Check(PortraitFixPlugin.OtherScreens, T("Clean portraits on other screens", "他の画面の肖像も補正する"));
			if (PortraitCleaner.LastRoster != "")
				GUILayout.Label(T("Party widget portraits: ", "パーティー表示の肖像：") + PortraitCleaner.LastRoster);

			GUILayout.Space(4f);
			// The test card is a static flag, not a config entry.
			PortraitFixer.TestCard = GUILayout.Toggle(PortraitFixer.TestCard,
				T(" Test card", " テストカード"));

			GUILayout.BeginHorizontal();
			GUILayout.Label(T("Panel key: ", "パネルのキー：") + (waitingKey ? T("press a key (Esc = cancel)", "キーを押してください（Escで取消）") : PortraitFixPlugin.PanelKey.Value.ToString()));
			// The key itself is read in Update on later frames.
			if (!waitingKey && GUILayout.Button(T("Change", "変更"), GUILayout.Width(70f))) waitingKey = true;
			GUILayout.EndHorizontal();

			if (GUILayout.Button(T("Close", "閉じる"))) Open = false;
		}
		catch (Exception e)
		{
			// a fault while drawing shows its message; the window can still be dragged
			GUILayout.Label(T("Error: ", "エラー：") + e.Message);
		}

		// DragWindow runs after the catch, so the window can be dragged even when drawing faulted.
		GUI.DragWindow();
	}
}
