/*
 * Applies two optional hooks driven by config. One rewrites the Bazaar seer stations' scene
 * override chances before the game sets the stations up. The other makes lunar shop and recycler
 * purchases unaffordable. DoSetup subscribes to each toggle's SettingChanged event and installs a
 * hook only if its toggle is already on. Later toggle changes add or remove the same handler, so
 * each hook follows the options menu without a restart.
 */
using BepInEx.Configuration;
using MonoMod.Cil;
using RoR2;
using System;
using UnityEngine;

namespace QolElements
{
    internal static class LunarShop
    {
        internal static void DoSetup()
        {
            //Enable the dreamseer
            QLConfig.seerToggle.SettingChanged += SeerToggle_SettingChanged;

            if (QLConfig.seerToggle.Value)
            {
                On.RoR2.BazaarController.SetUpSeerStations += BazaarController_SetUpSeerStations;
                log.info($"Dream Seer loaded");
            }

            QLConfig.lunarShopToggle.SettingChanged += LunarShopToggle_SettingChanged;

            if (QLConfig.lunarShopToggle.Value)
            {
                //Enable lunar shop purchase blocking
                On.RoR2.PurchaseInteraction.CanBeAffordedByInteractor += PurchaseInteraction_CanBeAffordedByInteractor;
            }
        }

        private static void SeerToggle_SettingChanged(object sender, EventArgs e)
        {
            if (QLConfig.seerToggle.Value)
            {
                On.RoR2.BazaarController.SetUpSeerStations += BazaarController_SetUpSeerStations;
                UnityEngine.Debug.Log("Enabled Dream Seer");
            }
            else
            {
                On.RoR2.BazaarController.SetUpSeerStations -= BazaarController_SetUpSeerStations;
                UnityEngine.Debug.Log("Dream Seer fully disabled");
            }
        }

        /// <summary>
        /// Writes the configured chances into the matching entries of seerSceneOverrides before
        /// calling orig, so the game's own setup reads the new values. Entries for scenes other
        /// than index 14 and 46 keep their chance. The values are written again on every call,
        /// which picks up slider changes.
        /// </summary>
        private static void BazaarController_SetUpSeerStations(On.RoR2.BazaarController.orig_SetUpSeerStations orig, BazaarController self)
        {
            for (int i = 0; i < self.seerSceneOverrides.Length; i++)
            {
                if (self.seerSceneOverrides[i].sceneDef.sceneDefIndex == (SceneIndex)14)
                {
                    self.seerSceneOverrides[i].overrideChance = QLConfig.seerGoldChance.Value;
                }
                else if (self.seerSceneOverrides[i].sceneDef.sceneDefIndex == (SceneIndex)46)
                {
                    self.seerSceneOverrides[i].overrideChance = QLConfig.seerVoidChance.Value;
                }
            }
            orig(self);
        }

        private static void LunarShopToggle_SettingChanged(object sender, System.EventArgs e)
        {
            if (QLConfig.lunarShopToggle.Value)
            {
                On.RoR2.PurchaseInteraction.CanBeAffordedByInteractor += PurchaseInteraction_CanBeAffordedByInteractor;
                UnityEngine.Debug.Log("Enabled Lunar shop disabler");
            }
            else
            {
                On.RoR2.PurchaseInteraction.CanBeAffordedByInteractor -= PurchaseInteraction_CanBeAffordedByInteractor;
                UnityEngine.Debug.Log("Lunar shop disabler fully disabled");
            }
        }

        /// <summary>
        /// Matches on the prefix of the Unity object name, which also covers instantiated copies
        /// whose names carry a "(Clone)" suffix. Returning false reports the purchase as
        /// unaffordable and skips orig; every other interactable goes through the game's normal
        /// check.
        /// </summary>
        private static bool PurchaseInteraction_CanBeAffordedByInteractor(On.RoR2.PurchaseInteraction.orig_CanBeAffordedByInteractor orig, PurchaseInteraction self, Interactor activator)
        {
            if (self.name.StartsWith("LunarShop") || self.name.StartsWith("LunarRecycler"))
            {
                return false;
            }
            return orig(self, activator);
        }
    }
}
