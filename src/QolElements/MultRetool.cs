/*
 * Optionally shortens Mult's stance swap. A hook on ToolbotStanceSwap.OnEnter sets a fixed swap
 * duration and a short recharge on the body's special bonus-stock skill before the game's own
 * OnEnter runs. The toggle's SettingChanged handler adds or removes the hook while the game runs.
 */
using EntityStates.Toolbot;
using RoR2;
using UnityEngine;

namespace QolElements
{
    internal static class MultRetool 
    {
        private const float retoolSpeed = 0.46f;//speed for swap spam
        /// <summary>
        /// Recharge used while attack speed is below 1.07; at 1.07 or above, the hook uses 0.5
        /// instead.
        /// </summary>
        private const float newBaseCooldown = 0.53f;

        internal static void DoSetup()
        {
            QLConfig.multRetoolToggle.SettingChanged += MultRetoolToggle_SettingChanged;

            if (QLConfig.multRetoolToggle.Value)
            {
                On.EntityStates.Toolbot.ToolbotStanceSwap.OnEnter += ToolbotStanceSwap_OnEnter;
            }
        }

        private static void MultRetoolToggle_SettingChanged(object sender, System.EventArgs e)
        {
            if (QLConfig.multRetoolToggle.Value)
            {
                On.EntityStates.Toolbot.ToolbotStanceSwap.OnEnter += ToolbotStanceSwap_OnEnter;
                UnityEngine.Debug.Log("Enabled Retool swap");
            }
            else
            {
                On.EntityStates.Toolbot.ToolbotStanceSwap.OnEnter -= ToolbotStanceSwap_OnEnter;
                UnityEngine.Debug.Log("Disabled Retool swap");
            }
        }

        private static void ToolbotStanceSwap_OnEnter(On.EntityStates.Toolbot.ToolbotStanceSwap.orig_OnEnter orig, ToolbotStanceSwap self)
        {
            // Set before orig so the state's OnEnter computes its duration from this value.
            self.baseDuration = retoolSpeed;
            GenericSkill skill = self.characterBody.skillLocator.specialBonusStockSkill;
            skill.skillDef.baseRechargeInterval = self.characterBody.attackSpeed < 1.07f ? newBaseCooldown : 0.5f;

            // Applies the changed base interval to the skill's final recharge right away.
            skill.RecalculateFinalRechargeInterval();

            orig(self);
        }
    }
}
