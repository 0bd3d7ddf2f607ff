/*
 * Sets up the features built around the item whose body attachment prefab is loaded here. DoSetup
 * adds a countdown component when the shared GenesisTimer text element is enabled, and adds a
 * fall-damage preview component unless its mode is disabled. It also hooks the health bar so
 * holders of the item always show the low-health marker, and divides the detonation duration by
 * the item stack. GenesisFall raycasts under the local player each physics step and draws the
 * predicted fall damage as an extra segment on the HUD health bar. GenesisAddOn turns the item's
 * state machine into a countdown string for the shared TextHud.
 */
using RoR2;
using RoR2.UI;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.UI;
using System.Text;
using UnityEngine.AddressableAssets;
using System;

namespace QolElements
{
	class Genesis
	{
		internal static TextHud genesisTextHud;
		internal static void DoSetup ()
		{
			GameObject attachmentPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/NovaOnLowHealth/VagrantNovaItemBodyAttachment.prefab").WaitForCompletion();
			// Components are added to the prefab, so every attachment spawned from it afterwards
			// carries them.
			if (GenesisTimer.genesisTextHud.enabled) 
			{
				genesisTextHud = GenesisTimer.genesisTextHud;
				attachmentPrefab.AddComponent<GenesisAddOn>();
			}
			if (QLConfig.genesisFallMode.Value != FallMode.Disabled) attachmentPrefab.AddComponent<GenesisFall>();
			On.RoR2.UI.HealthBar.UpdateBarInfos += (orig, self) =>
			{
				orig(self);
				if (self.source?.body?.inventory != null && self.source.body.inventory.GetItemCount(RoR2Content.Items.NovaOnLowHealth) > 0)
					self.barInfoCollection.lowHealthOverBarInfo.enabled = true;
			};
			// With a stack of 3 the detonation lasts a third of its normal duration; a single
			// stack leaves it unchanged.
			On.EntityStates.VagrantNovaItem.DetonateState.OnEnter += (orig, self) =>
			{
				orig(self);
				int itemStack = self.GetItemStack();
				if (itemStack > 1)
					self.duration /= itemStack;
			};
			log.info("Genesis loaded");
		}
		class GenesisFall : MonoBehaviour
		{
			NetworkedBodyAttachment bodyAttachment;
			HealthBar _healthBar;
			/// <summary>
			/// Reading this property builds the bar state through MakeHud on first use, so the null
			/// test in FixedUpdate also does the lazy setup.
			/// </summary>
			HealthBar healthBar
			{
				get
				{
					if (_healthBar == null) {
						MakeHud();
					}
					return _healthBar;
				}
				set
				{
					_healthBar = value;
				}
			}
			UIElementAllocator<Image> barAllocator;
			/// <summary>
			/// Fills nothing when no HUD or health bar exists yet, and the next read of healthBar
			/// tries again. The preview segment borrows the cull bar's sprite and size.
			/// </summary>
			void MakeHud()
			{
				if (TextHud.hud == null) return;
				if (TextHud.hud.healthBar == null) {
					log.warning("No HealthBar");
					return;
				}
				healthBar = TextHud.hud.healthBar;
				barAllocator = new UIElementAllocator<Image>(healthBar.barContainer, healthBar.style.barPrefab);
				healthBar.style.lowHealthOverStyle.baseColor = new Color(0.4f, 0.4f, 0.4f, 1f);
				fallinfo = new HealthBar.BarInfo
				{
					enabled = false,
					sprite = healthBar.style.cullBarStyle.sprite,
					imageType = healthBar.style.cullBarStyle.imageType,
					sizeDelta = healthBar.style.cullBarStyle.sizeDelta
				};
			}
			void OnEnable()
			{
				bodyAttachment = GetComponent<NetworkedBodyAttachment>();
				if (!bodyAttachment) log.error("Genesis: Failed to get body attachment");
				// Frailty doubles the predicted damage on Eclipse 3 and above, or when that
				// artifact is on.
				if (Run.instance) frailty = Run.instance.selectedDifficulty >= DifficultyIndex.Eclipse3 || RunArtifactManager.instance.IsArtifactEnabled(RoR2Content.Artifacts.weakAssKneesArtifactDef);
			}
			void OnDisable()
			{
				barAllocator?.AllocateElements(0);
			}
			bool frailty = false;
			HealthBar.BarInfo fallinfo;
			void FixedUpdate()
			{
				var body = bodyAttachment.attachedBody;
				// Only the local player's own body is previewed; copies attached to other bodies
				// do nothing.
				if (LocalUserManager.GetFirstLocalUser().cachedBody != body) return;
				// Fall boots or the ignore-fall-damage flag mean no damage, so the segment is
				// hidden without raycasting.
				if (!healthBar || (body.inventory ? body.inventory.GetItemCount(RoR2Content.Items.FallBoots) : 0) > 0 || (body.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0) {
					fallinfo.enabled = false;
					goto Render;
				}

				if (Physics.Raycast(new Ray(body.footPosition, Vector3.down), out RaycastHit result, 300f, LayerIndex.world.mask, QueryTriggerInteraction.Collide)) {
					// The landing speed is sqrt(vy² − 2·g·d), where g is the negative vertical
					// gravity. Standing still, v is sqrt(−2·g·d).
					float fallVelocity = (float)Math.Sqrt(Math.Pow(body.characterMotor.velocity.y, 2) - 2 * Physics.gravity.y * result.distance);
					if (fallVelocity <= 35f) {
						fallinfo.enabled = false;
						goto Render;
					}

					// Example: landing at 65 with jumpPower 15 gives (65 − 15 − 20) / 60 = 0.5 of
					// max health.
					float damageFraction = Math.Max(fallVelocity - body.jumpPower - 20, 0f) / 60;
					if (frailty)
						damageFraction *= 2;
					// Positive armor reduces damage (100 armor gives 0.5) and negative armor
					// raises it (−100 gives 1.5). Armor plates then take 5 flat damage each, as a
					// fraction of max health.
					float armorMultiplier = body.armor >= 0f ? 1f - body.armor / (body.armor + 100f) : 2f - 100f / (100f - body.armor);
					damageFraction = damageFraction * armorMultiplier / body.cursePenalty;
					damageFraction -= healthBar.source.itemCounts.armorPlate * 5 / body.maxHealth;
					HealthComponent.HealthBarValues hb = healthBar.source.GetHealthBarValues();
					// The segment spans from the health left after the fall up to health plus
					// shield. Example: health 0.6, no shield or barrier, damage 0.25 gives 0.35 to
					// 0.6. Barrier counts toward the start but not the end.
					fallinfo.normalizedXMin = Math.Max(hb.healthFraction + hb.shieldFraction + hb.barrierFraction - damageFraction, -1);
					fallinfo.normalizedXMax = hb.healthFraction + hb.shieldFraction;
					if (fallinfo.normalizedXMin < fallinfo.normalizedXMax) {
						fallinfo.enabled = true;
						// With the toggle on, the confirm color is used only when the fall would
						// cross the low-health threshold from above it. Only confirm-colored
						// segments may extend below zero, and only if overflow is allowed.
						if (!QLConfig.genesisFallConfirmToggle.Value || fallinfo.normalizedXMin < HealthComponent.lowHealthFraction && hb.healthFraction + hb.shieldFraction > HealthComponent.lowHealthFraction) {
							fallinfo.color = QLConfig.genesisFallConfirmColor.Value;
							if (!QLConfig.genesisFallConfirmBarOverflow.Value)
								fallinfo.normalizedXMin = Math.Max(fallinfo.normalizedXMin, 0f);
						} else {
							fallinfo.color = QLConfig.genesisFallColor.Value;
							fallinfo.normalizedXMin = Math.Max(fallinfo.normalizedXMin, 0f);
						}
					}
					else fallinfo.enabled = false;
				}
				else fallinfo.enabled = false;

				Render:
				if (fallinfo.enabled) {
					// A single pooled image is reused and restyled every step. Allocating zero
					// hides it.
					barAllocator.AllocateElements(1);
					Image image = barAllocator.elements[0];
					image.type = fallinfo.imageType;
					image.sprite = fallinfo.sprite;
					image.color = fallinfo.color;
					var rectTransform = (RectTransform)image.transform;
					rectTransform.anchorMin = new Vector2(fallinfo.normalizedXMin, 0f);
					rectTransform.anchorMax = new Vector2(fallinfo.normalizedXMax, 1f);
					rectTransform.anchoredPosition = Vector2.zero;
					rectTransform.sizeDelta = new Vector2(fallinfo.sizeDelta * 0.5f + 1f, fallinfo.sizeDelta + 1f);
				} else barAllocator?.AllocateElements(0);
			}
		}
		class GenesisAddOn : MonoBehaviour
		{
			EntityStateMachine stateMachine;
			NetworkedBodyAttachment bodyAttachment;

			void OnEnable ()
			{
				stateMachine = GetComponent<EntityStateMachine>();
				if (!stateMachine) log.warning("Genesis: null stateMachine");
				bodyAttachment = GetComponent<NetworkedBodyAttachment>();
				if (!bodyAttachment) log.error("Genesis: Failed to get body attachment");
			}
			void FixedUpdate ()
			{
				if (TextHud.hud?.targetMaster != bodyAttachment.attachedBody?.master) return;
				var state = stateMachine.state;
				if (state == null) {
					log.warning("Genesis: null State");
					return;
				}
				// The countdown is the total time left in the current state and every later state
				// until charging ends. The elapsed time of the current state is subtracted.
				float countdown = -state.fixedAge;
				EntityStates.VagrantNovaItem.BaseVagrantNovaItemState novaState = state as EntityStates.VagrantNovaItem.BaseVagrantNovaItemState;
				if (state is EntityStates.VagrantNovaItem.RechargeState)
					countdown += Recharge(novaState);
				else if (state is EntityStates.VagrantNovaItem.ChargeState)
					countdown += Charge(novaState);
				else if (state is EntityStates.VagrantNovaItem.DetonateState)
					countdown += Detonate(novaState as EntityStates.VagrantNovaItem.DetonateState);
				else
					countdown = 0;
					
				StringBuilder stringBuilder = new StringBuilder();
				// After the countdown ends, "Ready" fades by 0.75 alpha per physics step until it
				// disappears. The byte cast puts the alpha into the hex color.
				if (countdown <= 0) {
					if (alpha > 0) {
						alpha -= 0.75f;
						stringBuilder.AppendFormat("<color=#999999{0:X2}>Ready</color>", (byte)alpha);
					} else stringBuilder.Append("");
				} else {
					alpha = 255;
					// The blue channel is 15·(countdown − 1.5), clamped to 0–255. At 10 s it is
					// 7F, and at 1.5 s or less it is 00, so the text yellows as the nova nears.
					// One decimal is shown below 3 s.
					stringBuilder.AppendFormat("<color=#ffe5{0:X2}ff>{1}</color>", (byte)Mathf.Clamp(15f * (countdown - 1.5f), 0f, 255f), countdown < 3f ? countdown.ToString("0.0") : countdown.ToString("0"));
				}
				Genesis.genesisTextHud.UpdateText(stringBuilder);
			}
			float alpha = 255;
			float Recharge(EntityStates.VagrantNovaItem.BaseVagrantNovaItemState state)
			{
				// Recharge time shrinks with the stack: one stack halves the base duration, two
				// stacks divide it by three.
				return EntityStates.VagrantNovaItem.RechargeState.baseDuration / (state.GetItemStack() + 1) +
					Charge(state);
			}
			float Charge(EntityStates.VagrantNovaItem.BaseVagrantNovaItemState state)
			{
				// Charge time is divided by attack speed, or by 1 when the state has no attached
				// body.
				return EntityStates.VagrantNovaItem.ChargeState.baseDuration / (state.attachedBody ? state.attachedBody.attackSpeed : 1f);
			}
			float Detonate(EntityStates.VagrantNovaItem.DetonateState state)
			{
				return state.duration + Recharge(state);
			}
			void OnDestroy ()
			{
				Genesis.genesisTextHud.UpdateText("");
			}
		}
		[RoR2.ConCommand(commandName = "lowhpthres", flags = ConVarFlags.None, helpText = "aaa")]
		static void LowHPThres(ConCommandArgs args)
		{
			if (TextHud.hud?.healthBar == null) {
				Debug.LogWarning("No HealthBar");
				return;
			}
			if (args.Count < 4) {
				Debug.LogWarning("Not enough args");
				return;
			}
			float r, g, b, a;
			if (!(float.TryParse(args[0], out r) && float.TryParse(args[1], out g) && float.TryParse(args[2], out b) && float.TryParse(args[3], out a))) {
				Debug.LogWarning("Bad floats");
				return;
			}
			// Sets the color of the low-health overlay from four float arguments (red, green,
			// blue, alpha). It does nothing unless a health bar exists and all four parse.
			TextHud.hud.healthBar.style.lowHealthOverStyle.baseColor = new Color(r, g, b, a);
		}
	}
}
