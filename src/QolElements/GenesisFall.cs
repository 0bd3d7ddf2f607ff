/*
 * Draws a predicted fall-damage segment on the local player's HUD health bar for bodies carrying
 * objects made from the prefab passed to DoSetup. DoSetup adds this component to that prefab and
 * hooks HealthBar.UpdateBarInfos so the low-health marker shows whenever the body holds
 * NovaOnLowHealth. Each physics tick, FixedUpdate raycasts below the body's feet, estimates
 * landing speed and damage, and fills fallinfo. It then draws fallinfo through a one-element
 * allocator that StartBar builds lazily the first time healthBar is read. Camera-target changes
 * and disabling clear the drawn segment.
 */
using BepInEx.Configuration;
using MonoMod.Cil;
using On;
using RoR2;
using RoR2.UI;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace QolElements
{
	class GenesisFall:MonoBehaviour
	{
		private NetworkedBodyAttachment bodyAttachment;
		private UIElementAllocator<Image> barAllocator;
		private HealthBar.BarInfo fallinfo;
		/// <summary>
		/// The getter retries StartBar on every read until the HUD exists, so this can still return
		/// null early in a stage.
		/// </summary>
		HealthBar healthBar
		{
			get
			{
				if (_healthBar == null)
					StartBar();
				return _healthBar;
			}
			set
			{
				_healthBar = value;
			}
		}
		HealthBar _healthBar;
		/// <summary>
		/// Set in OnEnable for Eclipse 3 or higher or with the artifact enabled, and doubles the
		/// predicted damage.
		/// </summary>
		bool frailty = false;
		internal static void DoSetup(GameObject genesisPrefab)
		{
			if (QLConfig.genesisFallMode.Value == FallMode.Disabled)
				return;
			genesisPrefab.AddComponent<GenesisFall>();
			On.RoR2.UI.HealthBar.UpdateBarInfos += (orig, self) =>
			{
				orig(self);
				if (self.source?.body?.inventory != null && self.source.body.inventory.GetItemCount(RoR2Content.Items.NovaOnLowHealth) > 0)
					self.barInfoCollection.lowHealthOverBarInfo.enabled = true;
			};
			log.info("Genesis Fall loaded");
		}
		void StartBar()
		{
			if (TextHud.hud == null)
				return;
			if (TextHud.hud.healthBar == null)
			{
				log.warning("No HealthBar");
				return;
			}
			healthBar = TextHud.hud.healthBar;
			barAllocator = new UIElementAllocator<Image>(healthBar.barContainer, healthBar.style.barPrefab, true, false);
			// Turns the low-health marker gray. The new segment borrows the cull bar's sprite and
			// size.
			healthBar.style.lowHealthOverStyle.baseColor = new Color(0.4f, 0.4f, 0.4f, 1f);
			fallinfo = new HealthBar.BarInfo
			{
				enabled = false,
				sprite = healthBar.style.cullBarStyle.sprite,
				imageType = healthBar.style.cullBarStyle.imageType,
				sizeDelta = healthBar.style.cullBarStyle.sizeDelta
			};
		}
		private void OnEnable()
		{
			bodyAttachment = GetComponent<NetworkedBodyAttachment>();
			if (!bodyAttachment)
				log.error("Genesis: Failed to get body attachment");
			if (Run.instance)
				frailty = Run.instance.selectedDifficulty >= DifficultyIndex.Eclipse3 || RunArtifactManager.instance.IsArtifactEnabled(RoR2Content.Artifacts.weakAssKneesArtifactDef);
			CameraRigController.onCameraTargetChanged += ResetBar;
		}
		private void OnDisable()
		{
			barAllocator?.AllocateElements(0);
			CameraRigController.onCameraTargetChanged -= ResetBar;
		}
		private void ResetBar(CameraRigController rig, GameObject target)
		{
			barAllocator?.AllocateElements(0);
		}
		private void FixedUpdate()
		{
			CharacterBody body = bodyAttachment.attachedBody;
			// Only the body the first local user controls gets the overlay, so attachments on
			// other players do nothing here.
			if (LocalUserManager.GetFirstLocalUser().cachedBody != body)
				return;
			// Fall boots, the IgnoreFallDamage flag, or no world ground within 300 units all hide
			// the segment.
			if (healthBar && (body.inventory ? body.inventory.GetItemCount(RoR2Content.Items.FallBoots) : 0) <= 0
				&& (body.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) == CharacterBody.BodyFlags.None
				&& Physics.Raycast(new Ray(body.footPosition, Vector3.down), out RaycastHit hit, 300, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
			{
				// Landing speed from v² = v0² + 2gd, with gravity y negative so the term adds;
				// falling from rest 50 units with gravity -30 gives √3000 ≈ 54.8.
				float velocity = (float)Math.Sqrt(Math.Pow(body.characterMotor.velocity.y, 2) - 2 * Physics.gravity.y * hit.distance);
				if (velocity > 35f)
				{
					// Speed 60 with jumpPower 15 gives (60 − 15 − 20) / 60 ≈ 0.42 of max health.
					float damageFraction = Math.Max(velocity - body.jumpPower - 20, 0) / 60;
					if (frailty)
						damageFraction *= 2f;
					// Armor 100 gives 0.5; armor -100 gives 2 − 100/200 = 1.5.
					float armorMultiplier = body.armor >= 0 ? 1 - body.armor / (body.armor + 100) : 2 - 100 / (100 - body.armor);
					// Each armor plate removes a flat 5 damage, expressed as a fraction of max
					// health.
					damageFraction = damageFraction * armorMultiplier / body.cursePenalty - (healthBar.source.itemCounts.armorPlate * 5) / body.maxHealth;
					HealthComponent.HealthBarValues hbValues = healthBar.source.GetHealthBarValues();
					// The segment ends at health plus shield, leaving barrier out. Its start is
					// floored at -1 so an overflowing hit stays bounded.
					fallinfo.normalizedXMin = Math.Max(hbValues.healthFraction + hbValues.shieldFraction + hbValues.barrierFraction - damageFraction, -1f);
					fallinfo.normalizedXMax = hbValues.healthFraction + hbValues.shieldFraction;
					// If barrier absorbs the whole predicted hit, start is not below end and
					// nothing is drawn.
					if (fallinfo.normalizedXMin < fallinfo.normalizedXMax)
					{
						fallinfo.enabled = true;
						// With the toggle off, the confirm color is always used. With it on, the
						// confirm color is used only when the fall carries the bar from above the
						// low-health fraction to below it, and only then may the start stay
						// negative.
						if (!QLConfig.genesisFallConfirmToggle.Value || fallinfo.normalizedXMin < HealthComponent.lowHealthFraction && hbValues.healthFraction + hbValues.shieldFraction > HealthComponent.lowHealthFraction)
						{
							fallinfo.color = QLConfig.genesisFallConfirmColor.Value;
							if (!QLConfig.genesisFallConfirmBarOverflow.Value)
								fallinfo.normalizedXMin = Math.Max(fallinfo.normalizedXMin, 0f);
						}
						else
						{
							fallinfo.color = QLConfig.genesisFallColor.Value;
							fallinfo.normalizedXMin = Math.Max(fallinfo.normalizedXMin, 0f);
						}
					}
					else
						fallinfo.enabled = false;
				}
				else
					fallinfo.enabled = false;
			}
			else
				fallinfo.enabled = false;
			if (fallinfo.enabled)
			{
				// One Image is reused every tick, anchored in the bar's normalized 0–1 space.
				barAllocator.AllocateElements(1);
				Image image = barAllocator.elements[0];
				image.type = fallinfo.imageType;
				image.sprite = fallinfo.sprite;
				image.color = fallinfo.color;
				RectTransform imageRectTransform = (RectTransform)image.transform;
				imageRectTransform.anchorMin = new Vector2(fallinfo.normalizedXMin, 0f);
				imageRectTransform.anchorMax = new Vector2(fallinfo.normalizedXMax, 1f);
				imageRectTransform.anchoredPosition = Vector2.zero;
				imageRectTransform.sizeDelta = new Vector2(fallinfo.sizeDelta * 0.5f + 1f, fallinfo.sizeDelta + 1f);
			}
			else
				barAllocator?.AllocateElements(0);
		}
		/// <summary>
		/// Sets the low-health marker color from four floats (R, G, B, alpha). Arguments beyond the
		/// fourth are ignored.
		/// </summary>
		[ConCommand(commandName = "lowhpthrescolor", flags = ConVarFlags.None, helpText = "aaa")]
		static void LowHPThres(ConCommandArgs args)
		{
			if (TextHud.hud?.healthBar == null)
				Debug.LogWarning("No HealthBar");
			else if (args.Count < 4)
				Debug.LogWarning("Not enough args");
			else if (float.TryParse(args[0], out float R) && float.TryParse(args[1], out float G) && float.TryParse(args[2], out float B)
				&& float.TryParse(args[3], out float alpha))
				TextHud.hud.healthBar.style.lowHealthOverStyle.baseColor = new Color(R, G, B, alpha);
			else
				Debug.LogWarning("Bad floats");
		}
	}
}
