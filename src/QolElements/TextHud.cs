/*
 * Manages one text element on the game HUD. DoHooks must be installed so the static hud field
 * follows the HUD's Awake and OnDisable and raises the two events. Each instance subscribes in its
 * constructor: on awake it moves its existing object under the new HUD, and on disable it destroys
 * that object. The object is created lazily by the first UpdateText. After destruction, Unity's
 * null check treats it as null, so the next update rebuilds it.
 */
using RoR2;
using RoR2.UI;
using UnityEngine;
using TMPro;

namespace QolElements
{
	public class TextHud
	{
		internal static HUD hud;
		GameObject objhud;
		string objname;
		TextMeshProUGUI textMesh;
		Vector2 position;
		Vector2 rectSize = new Vector2(200, 200);
		int fontSize;
		public static void DoHooks()
		{
			On.RoR2.UI.HUD.Awake += (orig, self) =>
			{
				orig(self);
				hud = self;
				onAwake?.Invoke();
			};
			On.RoR2.UI.HUD.OnDisable += (orig, self) =>
			{
				orig(self);
				hud = null;
				onOnDisable?.Invoke();
			};
		}
		public static event System.Action onAwake;
		public static event System.Action onOnDisable;
		public TextHud(Vector2 position, int fontsize, string name)
		{
			this.position = position;
			this.fontSize = fontsize;
			this.objname = name;
			onAwake += () =>
				{
					if (this.objhud) this.objhud.transform.SetParent(hud.mainContainer.transform, false);	
				};
			onOnDisable += () => Object.Destroy(this.objhud);
		}
		public TextHud(Vector2 position, int fontsize, string name, Vector2 rectsize) : this(position, fontsize, name)
		{
			this.rectSize = rectsize;
		}
		public void UpdateText (string text)
		{
			if (this.objhud == null) InitHud();
			this.textMesh.SetText(text, true);
		}
		public void UpdateText (System.Text.StringBuilder text)
		{
			if (this.objhud == null) InitHud();
			this.textMesh.SetText(text);
		}
		public void Reconfigure(Vector2 position)
		{
			Reconfigure(position, this.fontSize);
		}
		/// <summary>
		/// Stored values are applied immediately only if the object exists; otherwise InitHud uses
		/// them later. A negative font size leaves the text component's size untouched.
		/// </summary>
		public void Reconfigure(Vector2 position, int fontsize)
		{
			this.position = position;
			this.fontSize = fontsize;
			if (this.objhud)
			{
				RectTransform rt = this.objhud.GetComponent<RectTransform>();
				rt.anchoredPosition = position;
				if (this.fontSize >= 0) this.textMesh.fontSize = this.fontSize;
			}
		}
		public void Reconfigure(int fontsize)
		{
			this.fontSize = fontsize;
			if (this.objhud)
				if (this.fontSize >= 0) this.textMesh.fontSize = this.fontSize;
		}
		void InitHud()
		{
			this.objhud = new GameObject(this.objname);
			// With no HUD yet, the object stays unparented until the next HUD Awake moves it.
			if (hud)
				this.objhud.transform.SetParent(hud.mainContainer.transform, false);	
			RectTransform rectTransform = this.objhud.AddComponent<RectTransform>();
			// Both anchors at zero pin the rectangle to the container's lower-left corner, so the
			// position is an offset from there.
			rectTransform.anchorMin = Vector2.zero;
			rectTransform.anchorMax = Vector2.zero;
			rectTransform.sizeDelta = rectSize;
			rectTransform.anchoredPosition = position;
			textMesh = this.objhud.AddComponent<HGTextMeshProUGUI>();
			this.textMesh.outlineColor = Color.black;
			this.textMesh.fontSizeMin = 6;
			if (this.fontSize >= 0) this.textMesh.fontSize = this.fontSize;
			log.info("Started " + this.objname);
		}
	}
}
