/*
 * Draws a segment on the HUD health bar showing how much health a fall would cost if the body
 * landed on the surface found below it. A component added to the simple HUD prefab works this out
 * on each physics tick. It estimates impact speed from the current vertical velocity and the
 * distance to that surface, turns it into damage with frailty, armor, curse and armor-plate
 * adjustments, and places one image over that span of the bar. An IL hook on the health bar's
 * UpdateBarInfos removes instructions after its low-health item check, and the default bar style's
 * low-health-over color is set to gray. The mode setting chooses between showing the preview
 * always, only with the NovaOnLowHealth item, or not at all, and it can change at runtime.
 */
using RoR2;
using UnityEngine;
using UnityEngine.UI;
using HG;
using MonoMod.Cil;
using System;
using RoR2.UI;
using UnityEngine.AddressableAssets;
using BepInEx.Configuration;

namespace QolElements {
    internal class FallDamage : MonoBehaviour {
        /// <summary>
        /// Sprite, image type and size copied from the default cull bar style. It is built at setup
        /// or on the first enable, and each component reads it in Awake.
        /// </summary>
        private static HealthBarStyle.BarStyle fallBarStyle;

        private HUD hud;
        private HealthBar healthBar;
        private UIElementAllocator<Image> barAllocator;
        private HealthBar.BarInfo fallinfo;
        /// <summary>
        /// True on Eclipse 3 or higher or with the artifact checked in Awake; it doubles the damage
        /// fraction.
        /// </summary>
        private bool frailty;
        /// <summary>
        /// Records whether the IL hook is installed, so re-enabling the mode does not add it a
        /// second time.
        /// </summary>
        private static bool hooked;

        internal static void DoSetup() {
            if (QLConfig.genesisFallMode.Value != FallMode.Disabled) {
                // The component goes on the prefab, so each HUD instantiated from it afterwards
                // carries its own FallDamage.
                LegacyResourcesAPI.Load<GameObject>("Prefabs/HUDSimple").AddComponent<FallDamage>();
                HealthBarStyle defHBStyle = Addressables.LoadAssetAsync<HealthBarStyle>("RoR2/Base/Common/HUDHealthBar.asset").WaitForCompletion();
                // Sets the color on the loaded style asset itself, so every health bar using that
                // style shows it.
                defHBStyle.lowHealthOverStyle.baseColor = new Color(0.4f,0.4f,0.4f,1);
                fallBarStyle = new HealthBarStyle.BarStyle() {
                    sprite = defHBStyle.cullBarStyle.sprite,
                    imageType = defHBStyle.cullBarStyle.imageType,
                    sizeDelta = defHBStyle.cullBarStyle.sizeDelta
                };
                IL.RoR2.UI.HealthBar.UpdateBarInfos += HealthBar_UpdateBarInfos;
                hooked = true;
                log.info("Genesis Fall loaded");
            }
            QLConfig.genesisFallMode.SettingChanged += GenesisFallMode_SettingChanged;
        }

        private static void GenesisFallMode_SettingChanged(object sender, EventArgs e) {
            if (QLConfig.genesisFallMode.Value != FallMode.Disabled) {
                GameObject simpleHUD = LegacyResourcesAPI.Load<GameObject>("Prefabs/HUDSimple");
                if (!simpleHUD.GetComponent<FallDamage>()) { simpleHUD.AddComponent<FallDamage>(); }
                // The bar style is never built if the mode started disabled.
                if (fallBarStyle.sprite == null) {
                    HealthBarStyle defHBStyle = Addressables.LoadAssetAsync<HealthBarStyle>("RoR2/Base/Common/HUDHealthBar.asset").WaitForCompletion();
                    defHBStyle.lowHealthOverStyle.baseColor = new Color(0.4f,0.4f,0.4f,1);
                    fallBarStyle = new HealthBarStyle.BarStyle() {
                        sprite = defHBStyle.cullBarStyle.sprite,
                        imageType = defHBStyle.cullBarStyle.imageType,
                        sizeDelta = defHBStyle.cullBarStyle.sizeDelta
                    };
                }
                if (!hooked) {
                    IL.RoR2.UI.HealthBar.UpdateBarInfos += HealthBar_UpdateBarInfos;
                    hooked = true;
                }
                Debug.Log("Genesis Fall set to "+QLConfig.genesisFallMode.Value.ToString());
            } else {
                // The hook is removed but the component stays on the prefab; FixedUpdate still
                // runs, reads the mode each tick and hides the bar.
                IL.RoR2.UI.HealthBar.UpdateBarInfos -= HealthBar_UpdateBarInfos;
                hooked = false;
                Debug.Log("Genesis Fall disabled");
            }
        }

        private static void HealthBar_UpdateBarInfos(ILContext il) {
            ILCursor cursor = new ILCursor(il);
            if (cursor.TryGotoNext(
                a=>a.MatchLdflda<HealthBar.BarInfoCollection>("lowHealthOverBarInfo")
            )) {
                if (cursor.TryGotoNext(MoveType.After,
                    a=>a.MatchLdfld<HealthBar>("hasLowHealthItem")
                )) {
                    // Deletes the eight instructions that follow the hasLowHealthItem load inside
                    // the low-health-over section. If either match fails, nothing is removed and
                    // an error is logged.
                    cursor.RemoveRange(8);
                    return;
                }
            }
            log.error("Genesis Fall: Failed HealthBar_hasLowHealthItem IL hook");
        }

        private void Awake() {
            hud = GetComponent<HUD>();
            healthBar = hud.healthBar;
            // Images come from the health bar's own bar prefab and are parented to its container,
            // so the preview is drawn inside the bar.
            barAllocator = new UIElementAllocator<Image>(healthBar.barContainer, healthBar.style.barPrefab);
            fallinfo = new HealthBar.BarInfo {
                enabled = false,
                sprite = fallBarStyle.sprite,
                imageType = fallBarStyle.imageType,
                sizeDelta = fallBarStyle.sizeDelta
            };
            // Frailty is read once, when the HUD wakes. Without an active run it stays false.
            if (Run.instance) {
                frailty = Run.instance.selectedDifficulty >= DifficultyIndex.Eclipse3
                        || RunArtifactManager.instance.IsArtifactEnabled(RoR2Content.Artifacts.weakAssKneesArtifactDef);
            }
        }

        private void FixedUpdate() {
            CharacterBody body = healthBar.source?.body;

            // In GenesisOnly mode, a missing body or one without the NovaOnLowHealth item returns
            // here, before any bar update.
            if ((QLConfig.genesisFallMode.Value==FallMode.GenesisOnly) && (body?.inventory?.GetItemCount(RoR2Content.Items.NovaOnLowHealth)??0)<=0) { return; }

            // No preview is shown in Disabled mode, with no body, with FallBoots, or when the body
            // has the IgnoreFallDamage flag.
            if (QLConfig.genesisFallMode.Value!=FallMode.Disabled && body!=null && (body.inventory?.GetItemCount(RoR2Content.Items.FallBoots)??0)<=0 && (body.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage)==0) {
                // The first ray runs 300 units down from the feet against world and
                // character-hull-only layers. If it misses, a second ray starts 300 units below
                // the feet raised by the capsule height and runs up 300 units against
                // character-hull-only colliders. If both rays miss, the segment is hidden.
                if (!Physics.Raycast(new Ray(body.footPosition, Vector3.down), out RaycastHit hit, 300f, LayerIndex.world.mask | LayerIndex.collideWithCharacterHullOnly.mask, QueryTriggerInteraction.Ignore)
                        && !Physics.Raycast(new Ray(body.footPosition+new Vector3(0, body.characterMotor.capsuleCollider.height, 0)+new Vector3(0, -300, 0), Vector3.up), out hit, 300f, LayerIndex.collideWithCharacterHullOnly.mask, QueryTriggerInteraction.Ignore)
                ) {
                    fallinfo.enabled = false;
                } else {
                    // Uses v² = vy² − 2·g·d with gravity negative and vy squared, so rising bodies
                    // count as well. For example, vy = −20, g = −30 and d = 10 give sqrt(400 +
                    // 600) ≈ 31.6, which is under 35, so nothing is shown.
                    float impactSpeed=(float)Math.Sqrt(Math.Pow(body.characterMotor.velocity.y, 2)-2*Physics.gravity.y*Vector3.Distance(hit.point, body.footPosition));
                    if (impactSpeed>35) {
                        // Speed beyond jump power plus 20, divided by 60, is the damage as a
                        // fraction of max health. For example, speed 50 with jump power 15 gives
                        // (50 − 15 − 20)/60 = 0.25.
                        float damageFraction=Math.Max(impactSpeed-body.jumpPower-20f, 0)/60;
                        if (frailty) { damageFraction*=2; }
                        // Positive armor scales damage by 1 − a/(a + 100), so 100 armor halves it.
                        // Negative armor scales it by 2 − 100/(100 − a), so −100 armor gives 1.5.
                        float armorMultiplier=body.armor>=0 ? (1-(body.armor/(body.armor+100))) : (2-(100/(100-body.armor)));
                        // Turns the fraction into bar units: multiply by max health over the curse
                        // penalty, subtract 5 per armor plate, then divide by health plus shield.
                        // For example, 0.25·1·200/1 − 0 over 200 + 50 gives 0.2.
                        damageFraction = (damageFraction*armorMultiplier*(body.maxHealth)/body.cursePenalty - healthBar.source.itemCounts.armorPlate*5)/(body.maxHealth+body.maxShield);

                        HealthComponent.HealthBarValues vals = healthBar.source.GetHealthBarValues();
                        // The segment runs from the full current total, health + shield + barrier,
                        // minus the damage, up to health + shield. Its start is floored at −1.
                        fallinfo.normalizedXMin=Math.Max(vals.healthFraction+vals.shieldFraction+vals.barrierFraction-damageFraction, -1);
                        fallinfo.normalizedXMax=vals.healthFraction+vals.shieldFraction;

                        // A start at or past the end hides the segment. This happens when the
                        // damage is not positive or is no larger than the barrier fraction.
                        if (fallinfo.normalizedXMin<fallinfo.normalizedXMax) {
                            fallinfo.enabled = true;

                            // The confirm color applies only when this fall would take the bar
                            // from above the low-health fraction to below it. Only in that case
                            // may the segment extend past zero, and only if overflow is turned on.
                            if (QLConfig.genesisFallConfirmToggle.Value && (fallinfo.normalizedXMin<HealthComponent.lowHealthFraction) && (vals.healthFraction+vals.shieldFraction)>HealthComponent.lowHealthFraction) {
                                fallinfo.color = QLConfig.genesisFallConfirmColor.Value;
                                if (!QLConfig.genesisFallConfirmBarOverflow.Value) { fallinfo.normalizedXMin=Math.Max(fallinfo.normalizedXMin, 0); }
                            } else {
                                fallinfo.color = QLConfig.genesisFallColor.Value;
                                fallinfo.normalizedXMin=Math.Max(fallinfo.normalizedXMin, 0);
                            }
                        } else { fallinfo.enabled = false; }
                    } else { fallinfo.enabled = false; }
                }
            } else {
                fallinfo.enabled = false;
            }

            if (fallinfo.enabled) {
                // A single image is kept through the allocator; requesting zero elements clears
                // it.
                barAllocator.AllocateElements(1);
                Image element=barAllocator.elements[0];
                element.type=fallinfo.imageType;
                element.sprite=fallinfo.sprite;
                element.color=fallinfo.color;
                RectTransform rectTransform=(RectTransform)element.transform;
                rectTransform.anchorMin=new Vector2(fallinfo.normalizedXMin, 0);
                rectTransform.anchorMax=new Vector2(fallinfo.normalizedXMax, 1);
                rectTransform.anchoredPosition=Vector2.zero;
                // The size delta keeps each edge half a unit out from the anchors, which sit at
                // the computed fractions across the full bar height.
                rectTransform.sizeDelta=new Vector2((fallinfo.sizeDelta*0.5f)+1f, fallinfo.sizeDelta+1f);
            } else {
                barAllocator.AllocateElements(0);
            }
        }
    }
}
