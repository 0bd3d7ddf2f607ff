/*
 * Entry point of the plugin. Awake starts the logger, binds the config and then sets up each
 * feature module. It also installs two inline hooks: one turns off the stage drop pod, the other
 * confirms a railgunner reload automatically. Update cycles the equipment mode on the configured
 * key.
 */
using BepInEx;
using RoR2;
using RoR2.Items;
using UnityEngine;

namespace QolElements
{
    /// <summary>
    /// Soft dependency: the plugin loads with or without Risk of Options, and RiskofOptions.enabled
    /// checks for it at runtime.
    /// </summary>
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin("lanrania.qolelements", "QolElements", "2.0.1")]
    public class QLMain : BaseUnityPlugin
    {
        /// <summary>
        /// Time of the last switch into Hold, used to detect a quick second press.
        /// </summary>
        private static float lastEquipTimeStamp;

        void Awake()
        {
            log.start(Logger);
            // The config must be bound before the module setups below, which read its entries.
            QLConfig.DoConfig();
            TextHud.StartTextHud();
            CountSpawns.DoSetup();
            GenesisTimer.DoSetup();
            FallDamage.DoSetup();

            //podToggle
            On.RoR2.Stage.Start += (orig, self) =>
            {
                // Checked on every stage start, so toggling takes effect from the next stage; the
                // flag is set before orig so Stage.Start sees it.
                if (QLConfig.podToggle.Value)
                {
                    self.usePod = false;
                }
                orig(self);
            };

            //autoReload
            On.EntityStates.Railgunner.Reload.Reloading.FixedUpdate += (orig, self) =>
            {
                orig(self);
                // The threshold is a point in the boost window: delay plus portion times duration.
                // For example, a delay of 0.5, a duration of 0.4 and a portion of 0.3 give 0.62
                // seconds.
                if (QLConfig.autoReloadToggle.Value && self.fixedAge >= self.adjustedBoostWindowDelay + QLConfig.autoReloadPortion.Value * self.adjustedBoostWindowDuration)
                {
                    self.outer.SetNextState(new EntityStates.Railgunner.Reload.BoostConfirm());
                }
            };

            Mountain.DoSetup();
            MultRetool.DoSetup();
            Equipment.DoSetup();
            LunarShop.DoSetup();
            OOBIndicator.DoSetup();
        }

        void Update()
        {
            // Normal goes to Hold. A second press within 2 seconds of entering Hold goes to
            // Toggle, and a later press goes back to Normal. Toggle always returns to Normal.
            // realtimeSinceStartup is unaffected by the game's time scale.
            if (Input.GetKeyDown(QLConfig.equipmentKey.Value.MainKey))
            {
                switch (Equipment.currentMode)
                {
                    case EquipMode.Normal:
                        Equipment.currentMode = EquipMode.Hold;
                        lastEquipTimeStamp = Time.realtimeSinceStartup;
                        break;

                    case EquipMode.Hold:
                        if (Time.realtimeSinceStartup - lastEquipTimeStamp < 2f)
                        {
                            Equipment.currentMode = EquipMode.Toggle;
                        }
                        else
                        {
                            Equipment.currentMode = EquipMode.Normal;
                        }
                        break;

                    case EquipMode.Toggle:
                        Equipment.currentMode = EquipMode.Normal;
                        break;
                }
            }
        }
    }
}
