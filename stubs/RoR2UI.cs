// Stand-in for the host game's HUD: the HUD and its target, the health bar with its bar infos
// and style, the equipment icon, pooled UI elements and the game's text component. Nothing is
// drawn: the example reads the fields back.
using System;
using System.Collections.Generic;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using static MonoMod.Cil.ILMethod;

namespace RoR2.UI
{
    public class HGTextMeshProUGUI : TMPro.TextMeshProUGUI { }

    public class HUD : MonoBehaviour
    {
        public static event Action<HUD> onHudTargetChangedGlobal;
        public GameObject mainContainer;
        public HealthBar healthBar;
        private CharacterMaster _targetMaster;

        public CharacterMaster targetMaster
        {
            get => _targetMaster;
            set
            {
                if (_targetMaster == value) { return; }
                _targetMaster = value;
                Update();
                onHudTargetChangedGlobal?.Invoke(this);
            }
        }

        private void Awake() => On.RoR2.UI.HUD.awake.Wrap(self =>
        {
            self.mainContainer = new GameObject("MainContainer");
            self.mainContainer.transform.SetParent(self.transform, false);
            self.healthBar = self.GetComponent<HealthBar>();
        })(this);

        private void OnDisable() => On.RoR2.UI.HUD.onDisable.Wrap(self => { })(this);

        /// <summary>The health bar follows the target's current body.</summary>
        private void Update()
        {
            CharacterBody body = targetMaster ? targetMaster.GetBody() : null;
            healthBar.source = body ? body.healthComponent : null;
        }
    }

    public class HealthBarStyle : ScriptableObject
    {
        [Serializable]
        public struct BarStyle
        {
            public bool enabled;
            public Color baseColor;
            public Sprite sprite;
            public Image.Type imageType;
            public float sizeDelta;
        }

        public BarStyle lowHealthOverStyle, cullBarStyle;
        public GameObject barPrefab;

        internal static HealthBarStyle Make()
        {
            HealthBarStyle style = new HealthBarStyle
            {
                lowHealthOverStyle = new BarStyle { enabled = true, baseColor = new Color(1, 1, 1, 1) },
                cullBarStyle = new BarStyle { enabled = true, sprite = Sprite.Create(new Texture2D(), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f)), imageType = Image.Type.Sliced, sizeDelta = 6f },
                barPrefab = new GameObject("HealthBarSubBar", false)
            };
            style.barPrefab.Attach(typeof(Image));
            return style;
        }
    }

    public class HealthBar : MonoBehaviour
    {
        public class BarInfo
        {
            public bool enabled;
            public Color color;
            public Sprite sprite;
            public Image.Type imageType;
            public float normalizedXMin, normalizedXMax, sizeDelta;
        }

        public class BarInfoCollection
        {
            public BarInfo lowHealthOverBarInfo = new BarInfo();
        }

        /// <summary>The low-health marker is on while the body holds a low-health item and stands above the line.</summary>
        internal static ILMethod updateBarInfos = Listing();
        public RectTransform barContainer;
        public HealthBarStyle style;
        public HealthComponent source;
        public BarInfoCollection barInfoCollection = new BarInfoCollection();
        public bool hasLowHealthItem;

        /// <summary>
        /// Sets only the low-health marker, whereas the game's UpdateBarInfos fills in every bar,
        /// such as health, shield and barrier.
        /// </summary>
        private static ILMethod Listing()
        {
            Instruction store = I(OpCodes.Stfld, F(typeof(BarInfo), nameof(BarInfo.enabled)));
            Instruction notHeld = I(OpCodes.Ldc_I4_0);
            return new ILMethod(
                I(OpCodes.Ldarg_0), I(OpCodes.Ldfld, F(typeof(HealthBar), nameof(barInfoCollection))),
                I(OpCodes.Ldflda, F(typeof(BarInfoCollection), nameof(BarInfoCollection.lowHealthOverBarInfo))),
                I(OpCodes.Ldarg_0), I(OpCodes.Ldfld, F(typeof(HealthBar), nameof(hasLowHealthItem))),
                I(OpCodes.Brfalse, notHeld),
                I(OpCodes.Ldarg_0), I(OpCodes.Ldfld, F(typeof(HealthBar), nameof(source))),
                I(OpCodes.Callvirt, M(typeof(HealthComponent), "get_combinedHealthFraction")),
                I(OpCodes.Ldsfld, F(typeof(HealthComponent), nameof(HealthComponent.lowHealthFraction))),
                I(OpCodes.Cgt), I(OpCodes.Br, store),
                notHeld, store, I(OpCodes.Ret));
        }

        private void Awake()
        {
            barContainer = (RectTransform)new GameObject("BarContainer").transform;
            barContainer.SetParent(transform, false);
            style = Addressables.LoadAssetAsync<HealthBarStyle>("RoR2/Base/Common/HUDHealthBar.asset").WaitForCompletion();
        }

        private void Update()
        {
            CharacterBody body = source ? source.body : null;
            hasLowHealthItem = body && body.inventory && body.inventory.GetItemCount(RoR2Content.Items.NovaOnLowHealth) > 0;
            if (source) { UpdateBarInfos(); }
        }

        public void UpdateBarInfos() => On.RoR2.UI.HealthBar.updateBarInfos.Wrap(self => updateBarInfos.Run(self))(this);
    }

    public class UIElementAllocator<T> where T : Component
    {
        private readonly RectTransform containerTransform;
        private readonly GameObject elementPrefab;
        public List<T> elements = new List<T>();

        /// <summary>
        /// markElementsDirty and acquireExistingElements are ignored here, whereas the game's
        /// allocator acts on them.
        /// </summary>
        public UIElementAllocator(RectTransform containerTransform, GameObject elementPrefab, bool markElementsDirty = true, bool acquireExistingElements = false)
        {
            this.containerTransform = containerTransform;
            this.elementPrefab = elementPrefab;
        }

        /// <summary>Makes or destroys elements under the container until there are exactly desiredCount.</summary>
        public void AllocateElements(int desiredCount)
        {
            while (elements.Count > desiredCount)
            {
                UnityEngine.Object.Destroy(elements[elements.Count - 1].gameObject);
                elements.RemoveAt(elements.Count - 1);
            }
            while (elements.Count < desiredCount)
            {
                elements.Add(UnityEngine.Object.Instantiate(elementPrefab, containerTransform).GetComponent<T>());
            }
        }
    }

    public class EquipmentIcon : MonoBehaviour
    {
        public class DisplayData
        {
            public bool hasEquipment { get; set; }
        }

        /// <summary>Stores the data shown and reads whether there is an equipment.</summary>
        internal static ILMethod setDisplayData = new ILMethod(
            I(OpCodes.Ldarg_0), I(OpCodes.Ldarg_1), I(OpCodes.Stfld, F(typeof(EquipmentIcon), nameof(currentDisplayData))),
            I(OpCodes.Ldarg_1), I(OpCodes.Call, M(typeof(DisplayData), "get_hasEquipment")),
            I(OpCodes.Stloc_0), I(OpCodes.Ret));
        public DisplayData currentDisplayData;

        /// <summary>
        /// Always reports an equipment, whereas the game's icon builds this data from the target's
        /// equipment slot.
        /// </summary>
        private void Update() => SetDisplayData(new DisplayData { hasEquipment = true });
        private void SetDisplayData(DisplayData newDisplayData) => setDisplayData.Run(this, newDisplayData);
    }
}
