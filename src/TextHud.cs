/*
 * Manages one text label placed on the game HUD, with optional config entries for toggle, position
 * and font size. StartTextHud hooks the HUD's Awake and OnDisable to track the current HUD
 * instance and raise static events. Each label subscribes to the Awake event in its constructor,
 * so an existing label object is moved under a newly created HUD. A label's game object is created
 * on the first UpdateText while enabled, and config reloads afterwards move it, resize its font or
 * destroy it.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Text;
using TMPro;
using UnityEngine;
using RoR2.UI;

public class TextHud {
    /// <summary>
    /// The most recently awakened HUD, shared by all labels; it is set to null when a HUD is
    /// disabled.
    /// </summary>
    public static HUD hud;

    private GameObject objhud;
    private string hudName;
    private HGTextMeshProUGUI textMesh;
    internal ConfigEntry<bool> toggleEntry;
    private ConfigEntry<int> fontsizeEntry;
    private ConfigEntry<Vector2> positionEntry;
    public static event Action onAwake;
    public static event Action onOnDisable;
    /// <summary>
    /// When true, any HUD target change blanks the label.
    /// </summary>
    public bool resetOnTargetChanged = true;
    /// <summary>
    /// Size of the label's rect, applied only when its object is created.
    /// </summary>
    public Vector2 rectSize = new Vector2(200f, 200f);
    public bool enabled {
        get {
            // A label without a toggle entry always counts as enabled.
            if (toggleEntry==null) { return true; }
            return toggleEntry.Value;
        }
    }
    public int fontSize {
        get {
            // −1 means no font-size entry, and then creation and reloads keep the text component's
            // own size.
            if (fontsizeEntry==null) { return -1; }
            return fontsizeEntry.Value;
        }
    }
    public Vector2 position {
        get {
            // Used when no position entry was bound. Anchors are zero, so it is measured from the
            // bottom-left corner of the parent.
            if (positionEntry==null) { return new Vector2(1876.5f, 73); }
            return positionEntry.Value;
        }
    }

    public static void StartTextHud() {
        On.RoR2.UI.HUD.Awake += (orig, self) => {
            orig(self);
            hud=self;
            onAwake?.Invoke();
        };

        On.RoR2.UI.HUD.OnDisable += (orig, self) => {
            orig(self);
            hud=null;
            onOnDisable?.Invoke();
        };
    }

    public TextHud (ConfigFile configFile, string name) {
        hudName = name;
        DoHooks(configFile);
    }

    public TextHud(ConfigFile configFile, string name, Vector2 defaultPosition) {
        hudName = name;
        positionEntry = configFile.Bind(name, "Position", defaultPosition, "Position of " + name + ", starting from bottom left corner");
        DoHooks(configFile);
    }

    /// <summary>
    /// Chains to the position constructor first, then binds the toggle in the config section named
    /// after the label.
    /// </summary>
    public TextHud(ConfigFile configFile, string name, Vector2 defaultPosition, bool defaultToggle) : this(configFile, name, defaultPosition) {
        toggleEntry = configFile.Bind(name, "Toggle", defaultToggle, "Toggles " + name);
    }

    public TextHud(ConfigFile configFile, string name, Vector2 defaultPosition, int defaultFontSize) : this(configFile, name, defaultPosition) {
        fontsizeEntry = configFile.Bind(name, "Font size", defaultFontSize, "Font size of " + name);
    }

    public TextHud(ConfigFile configFile, string name, Vector2 defaultPosition, bool defaultToggle, int defaultFontSize) : this(configFile, name, defaultPosition) {
        toggleEntry = configFile.Bind(name, "Toggle", defaultToggle, "Toggles " + name);
        fontsizeEntry = configFile.Bind(name, "Font size", defaultFontSize, "Font size of " + name);
    }

    public void UpdateText(StringBuilder text) {
        if (!enabled) {
            return;
        }

        // Builds the object on the first enabled update. After it has been destroyed, Unity's null
        // comparison is true, so the next enabled update builds a new one.
        if (objhud == null) {
            InitHud();
        }

        textMesh.SetText(text);
    }

    public void UpdateText(string text) {
        if (!enabled) {
            return;
        }

        if (objhud == null) {
            InitHud();
        }

        textMesh.SetText(text);
    }

    public void Destroy() {
        GameObject.Destroy(objhud);
    }

    private void InitHud() {
        objhud = new GameObject(hudName);
        // Without a live HUD, the object is created unparented until the next HUD's Awake moves it
        // under that HUD's main container.
        if (hud) {
            objhud.transform.SetParent(hud.mainContainer.transform, false);
        }
        RectTransform rect = objhud.AddComponent<RectTransform>();
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.zero;
        rect.sizeDelta = rectSize;
        rect.anchoredPosition = position;
        textMesh = objhud.AddComponent<HGTextMeshProUGUI>();
        textMesh.outlineColor = Color.black;
        textMesh.fontSizeMin = 6;
        if (fontSize>=0) {
            textMesh.fontSize = fontSize;
        }
        log.info("Created " + hudName);
    }

    private void DoHooks(ConfigFile configFile) {
        onAwake += () => {
            if (objhud) {
                objhud.transform.SetParent(hud.mainContainer.transform, false);
            }
        };
        HUD.onHudTargetChangedGlobal += (HUD hud) => {
            if (resetOnTargetChanged) {
                if (objhud) {
                    UpdateText("");
                }
            }
        };
        // On reload, a disabled label's object is destroyed. An enabled one takes the new position
        // and, if a font-size entry exists, the new font size.
        configFile.ConfigReloaded += (sender, args) => {
            if (objhud) {
                if (!enabled) {
                    GameObject.Destroy(objhud);
                } else {
                    objhud.GetComponent<RectTransform>().anchoredPosition = position;
                    if (fontSize>=0) {
                        textMesh.fontSize = fontSize;
                    }
                }
            }
        };
    }
}
