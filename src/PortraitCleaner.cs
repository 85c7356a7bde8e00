using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Attached to a portrait card. It fixes rendering only: each image gets a copy resampled
/// to the size it is drawn at, the game's blend material is swapped for a clean one
/// (PortraitFixer.CleanMat), and the image can be snapped to whole pixels. Everything is
/// put back when the fix is off or the image is not drawn on a screen-space overlay canvas.
/// </summary>
public class PortraitCleaner : MonoBehaviour
{
	public bool IsPortrait;

	Portrait owner;

	// the last drawn size of a party widget portrait, and its image size
	private static int rosterW, rosterH, rosterIW, rosterIH;
	int inRoster;         // 0 = not decided yet, 1 = yes, -1 = no

	CanvasGroup group;                        // the card's fade
	List<Image> overlays;

	public static string LastRoster = "";              // shown in the panel
	private static bool loggedRoster;                  // the portrait tree is written once per session
	private static readonly HashSet<string> dumped = new HashSet<string>();

		// one image on the card: the portrait or its overlay
		class Slot
		{
			public Image img;
			public Sprite original, replaced;
			public Material gameMat, ourMat;
			public Vector2 gPos, sPos;
			public bool havePos;
			public int lastW, lastH, stable;     // drawn size, and how long it has held steady
			public int appliedW, appliedH;       // the size the resampled sprite was made at
			public int trips, held;              // something sizes this image from its sprite — stop resampling it
			public bool noResample;
		}

		Slot main, hair;

		void Awake()
		{
			owner = GetComponent<Portrait>();
			main = new Slot { img = owner.portrait };     // the illustration
			hair = new Slot { img = owner.overlay };      // the overlay image
		}

		int seenW, seenH;                 // to notice a change of screen size
		float gameAlpha = 1f, setAlpha = -1f;   // the alpha the game set, and the one set here (-1 = none)

		void LateUpdate()
		{
			try
			{
				// A new screen size changes every drawn size, so each image goes back to its
				// original and its drawn size is measured afresh before any resampling.
				if (Screen.width != seenW || Screen.height != seenH)
				{
					seenW = Screen.width;
					seenH = Screen.height;

					// the screen size changed: put the originals back and measure again
					foreach (var s in new[] { main, hair })
					{
						if (s.img != null) Restore(s);
						s.havePos = false;
						s.lastW = 0;
						s.stable = 0;
						s.trips = 0;
					}
				}

				// The fix is on only when the plugin is enabled, the other-screens setting is on,
				// the card is flagged as a portrait and it is drawn on an overlay canvas.
				Canvas cv = main.img != null ? main.img.canvas : null;
				bool on = PortraitFixPlugin.Enabled.Value && PortraitFixPlugin.OtherScreens.Value && IsPortrait
					&& cv != null && cv.renderMode == RenderMode.ScreenSpaceOverlay;

				Fix(main, on);
				Fix(hair, on);
				Extras(on);
			}
			catch (System.Exception e)
			{
				// A fault here must never reach the game's UI: turn this card's patch off
				Debug.Log("PortraitFix (other screen): " + e);
				foreach (var s in new[] { main, hair })
				{
					try { if (s != null && s.img != null) Restore(s); } catch (System.Exception) { }
				}

				try { Extras(false); } catch (System.Exception) { }

				// Turning the component off stops LateUpdate for this card only; other cards carry
				// on.
				enabled = false;
			}
		}

		void Fix(Slot s, bool on)
		{
			var img = s.img;
			if (img == null) return;

			// the resampled copy was destroyed: go back to the original
			if (!ReferenceEquals(s.replaced, null) && s.replaced == null)
			{
				// Unity's == treats a destroyed object as null, while ReferenceEquals still sees
				// the old reference, so this tells a destroyed copy apart from never having had
				// one.
				s.replaced = null; s.lastW = 0; s.stable = 0;
				if (s.original != null) img.sprite = s.original;
			}

			// the game set a new sprite: remember it as the original
			if (img.sprite != s.replaced && img.sprite != s.original)
			{
				// The sprite is compared with both the copy and the original, so the copy set here
				// is never taken for a new sprite from the game.
				s.original = img.sprite;
				s.replaced = null;
				s.lastW = 0;
				s.stable = 0;
			}

			// the game's own material, unless it is ours
			if (img.material != s.ourMat) s.gameMat = img.material;

			// the game's own position, unless it is the one set here
			RectTransform t = img.rectTransform;
			// A position is taken as the game's only when it differs from the one left here last
			// frame, so the snap shift is never stored as the game's own.
			if (!s.havePos || t.anchoredPosition != s.sPos)
			{
				s.gPos = t.anchoredPosition;
				s.havePos = true;
			}

			Canvas cv = img.canvas;
			if (!on || s.original == null || !img.enabled || !img.gameObject.activeInHierarchy || cv == null
				|| cv.renderMode != RenderMode.ScreenSpaceOverlay)
			{
				Restore(s);
				return;
			}

			// Only the "Custom/UI Blend" material is swapped; any other material the game uses is
			// left in place.
			if (s.gameMat != null && s.gameMat.shader != null && s.gameMat.shader.name == "Custom/UI Blend")
			{
				s.ourMat = PortraitFixer.CleanMat;
				if (img.material != s.ourMat) img.material = s.ourMat;
			}

			// Starting from the game's position each frame keeps snap shifts from adding up.
			t.anchoredPosition = s.gPos;

			// --- the sprite: resampled to the size it is drawn at ---
			var r = PortraitFixer.DrawnRect(img, s.original);
			var og = s.original.rect;
			int bw = (int)System.Math.Round(r.width), bh = (int)System.Math.Round(r.height);

			// If the drawn size changes while our copy is shown, something sizes this image
			// from its sprite: go back to the original, and after two such trips stop
			// resampling this image. A size that holds for 30 frames clears the count.
			if (!s.noResample && s.replaced != null && img.sprite == s.replaced && s.appliedW > 0)
			{
				// The held counter clears trips only after 30 frames at the applied size, so a
				// size that flips back and forth still reaches two trips.
				if (s.appliedW != bw || s.appliedH != bh)
				{
					s.replaced = null;
					s.appliedW = 0; s.held = 0; s.lastW = 0; s.stable = 0;
					img.sprite = s.original;
					if (++s.trips >= 2)
					{
						s.noResample = true;
						if (PortraitFixPlugin.LogDetails.Value)
							Debug.Log("PortraitFix: " + PortraitFixTools.PathOf(transform) + " is sized from its image; not resizing it");
					}
				}
				else if (s.trips > 0 && ++s.held >= 30) s.trips = 0;
			}

			// resample only once the drawn size has held steady for a few frames
			if (bw >= 8 && bh >= 8 && !s.noResample)
			{
				if (bw != s.lastW || bh != s.lastH) { s.lastW = bw; s.lastH = bh; s.stable = 0; }
				else if (s.stable < 3) s.stable++;

				// A size is used once it has been the same on four frames in a row: it is set on
				// the first, and stable counts up to 3 over the next three.
				if (s.stable >= 3)
				{
					// At the sprite's own size no copy is made, and appliedW is set to 0, so the
					// trip check above is skipped.
					bool natural = bw == (int)og.width && bh == (int)og.height;
					var sp = natural ? null : PortraitFixer.Resampled(s.original, bw, bh, true);
					// If Resampled returns null, nothing changes and the attempt is repeated on
					// the next frame, because stable stays at 3.
					if (natural || sp != null)
					{
						s.replaced = sp;
						if (sp != null) { if (s.appliedW != bw || s.appliedH != bh) s.held = 0; s.appliedW = bw; s.appliedH = bh; }
						else s.appliedW = 0;

						Sprite want = sp ?? s.original;
						if (img.sprite != want) img.sprite = want;
					}
				}
			}

			// move the image so that it starts on whole pixels
			if (PortraitFixPlugin.PixelSnap.Value)
			{
				var q = PortraitFixer.DrawnRect(img);
				// For example, x = 100.4 gives dx = 0.4, so the image moves 0.4 left. On an
				// overlay canvas, world position is in screen pixels.
				float dx = q.x - Mathf.Round(q.x), dy = q.y - Mathf.Round(q.y);
				if (Mathf.Abs(dx) > 0.01f || Mathf.Abs(dy) > 0.01f)
					t.position -= new Vector3(dx, dy, 0f);
			}

			// This is recorded after snapping, so the check above recognises it next frame.
			s.sPos = t.anchoredPosition;
		}

		// the card's fade and its translucent overlays; the party widget's size for the panel
		void Extras(bool on)
		{
			if (group == null) group = GetComponent<CanvasGroup>();

			// The game's alpha is taken again whenever it differs from the one set here;
			// it is raised to fully opaque above 0.85 and eased between 0.5 and 0.85.
			if (group != null)
			{
				// When setAlpha is -1, any alpha counts as the game's.
				if (System.Math.Abs(group.alpha - setAlpha) > 0.0001f) gameAlpha = group.alpha;

				if (on && PortraitFixPlugin.Opaque.Value && main.img != null && main.img.gameObject.activeInHierarchy)
				{
					// For example, 0.5 stays 0.5, 0.7 becomes about 0.786, and 0.85 or above
					// becomes 1. The eased range meets both ends, so there is no jump.
					float a = gameAlpha >= 0.85f ? 1f
						: gameAlpha <= 0.5f ? gameAlpha
						: 0.5f + (gameAlpha - 0.5f) * (0.5f / 0.35f);
					group.alpha = a;
					setAlpha = a;
				}
				else if (setAlpha >= 0f)
				{
					// The game's alpha is written back only once after this code has set one;
					// after that, setAlpha is -1.
					group.alpha = gameAlpha;
					setAlpha = -1f;
				}
			}

			// The list is built once: sliced images below 0.5 alpha that come after the portrait
			// among its siblings, so they draw above it. It is never rebuilt.
			if (overlays == null && main.img != null)
			{
				overlays = new List<Image>();
				int bi = main.img.transform.GetSiblingIndex();
				foreach (Transform c in transform)
				{
					var im = c.GetComponent<Image>();
					if (im == null || im == main.img || im == hair.img) continue;
					if (c.GetSiblingIndex() <= bi) continue;
					if (im.type == Image.Type.Sliced && im.color.a < 0.5f) overlays.Add(im);
				}
			}

			string ov = (PortraitFixPlugin.Overlay.Value ?? "").Trim().ToLowerInvariant();
			foreach (var im in overlays)
			{
				if (im == null) continue;
				// With the fix off, every overlay is shown and filled.
				bool wantOn = !on || ov != "off";
				bool wantFill = !on || ov != "border";
				if (im.enabled != wantOn) im.enabled = wantOn;
				if (im.fillCenter != wantFill) im.fillCenter = wantFill;
			}

			// The search up the parents happens once per card.
			if (inRoster == 0) inRoster = GetComponentInParent<ButtonRoster>() != null ? 1 : -1;

			if (on && inRoster > 0 && main.img != null && main.img.gameObject.activeInHierarchy)
			{
				var r = PortraitFixer.DrawnRect(main.img);
				int w = (int)System.Math.Round(r.width), h = (int)System.Math.Round(r.height);
				int iw = main.original != null ? (int)main.original.rect.width : 0;
				int ih = main.original != null ? (int)main.original.rect.height : 0;

				// the size for the panel, taken again when it changes
				if (w != rosterW || h != rosterH || iw != rosterIW || ih != rosterIH)
				{
					rosterW = w; rosterH = h; rosterIW = iw; rosterIH = ih;
					LastRoster = w + "x" + h + (iw > 0 ? " (image " + iw + "x" + ih + ")" : "");
				}

				// the portrait tree, written once per session
				if (!loggedRoster && PortraitFixPlugin.LogDetails.Value)
				{
					loggedRoster = true;
					PortraitFixTools.DumpTree(transform, "party widget portrait");
				}
			}
		}

		void Restore(Slot s)
		{
			var img = s.img;
			// The original is put back only while the copy is still shown; a sprite the game set
			// since then is kept.
			if (s.replaced != null && img.sprite == s.replaced) img.sprite = s.original;

			s.replaced = null;

			if (s.ourMat != null && img.material == s.ourMat && s.gameMat != null)
				img.material = s.gameMat;
			// else: it has changed again — leave it alone

			s.ourMat = null;

			// The game's position is restored only if the current one is still the one set here.
			if (s.havePos && img.rectTransform.anchoredPosition == s.sPos) img.rectTransform.anchoredPosition = s.gPos;
			s.sPos = img.rectTransform.anchoredPosition;
		}
}
