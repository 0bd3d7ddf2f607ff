/*
 * Creates the mod's BepInEx config file and binds every setting the other modules read. When Risk
 * of Options is loaded, it also registers those settings in its in-game menu. DoConfig must run
 * before any module setup, because the modules read these static entries and subscribe to their
 * SettingChanged events. It also builds the TextHud instances for the monster counter, Genesis
 * timer and equipment mode on the same file, and a console command reloads the file while the game
 * runs.
 */
using BepInEx;
using BepInEx.Configuration;
using HG.Reflection;
using System;
using UnityEngine;
using RoR2;
using UnityEngine.AddressableAssets;
using BepInEx.Bootstrap;

namespace QolElements
{
    internal static class QLConfig
    {
        /// <summary>
        /// Shared with the TextHud instances and the reload command.
        /// </summary>
        public static ConfigFile configFile;

        /// <summary>
        /// The section names are shared by the binds below; GENESISFALL and MISC also serve as menu
        /// categories in DoOptions.
        /// </summary>
        private const string GENESISFALL = "Genesis Fall";
        public static ConfigEntry<Color> genesisFallColor;
        public static ConfigEntry<bool> genesisFallConfirmToggle;
        public static ConfigEntry<Color> genesisFallConfirmColor;
        public static ConfigEntry<bool> genesisFallConfirmBarOverflow;
        public static ConfigEntry<FallMode> genesisFallMode;

        private const string MISC = "Misc";
        public static ConfigEntry<bool> podToggle;
        public static ConfigEntry<bool> autoReloadToggle;
        public static ConfigEntry<float> autoReloadPortion;
        public static ConfigEntry<bool> lunarShopToggle;
        public static ConfigEntry<bool> OOBIToggle;

        private const string DREAMSEER = "Dream Seer";
        public static ConfigEntry<bool> seerToggle;
        public static ConfigEntry<float> seerGoldChance;
        public static ConfigEntry<float> seerVoidChance;

        /// <summary>
        /// Both mountain entries are bound under the literal "Mountain Counter" section rather than
        /// a constant.
        /// </summary>
        public static ConfigEntry<bool> mountainInteractToggle;
        public static ConfigEntry<bool> mountainRewardToggle;

        public static ConfigEntry<bool> multRetoolToggle;

        private const string EQUIPMODE = "Equipment Mode";
        public static ConfigEntry<float> equipmentHoldFreq;
        public static ConfigEntry<float> equipmentToggleFreq;
        /// <summary>
        /// QLMain.Update reads only MainKey, so modifier keys in the shortcut have no effect.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> equipmentKey;

        internal static void DoConfig()
        {
            // The second argument tells BepInEx to save the file when it is created.
            configFile = new ConfigFile(Paths.ConfigPath + "//QolElements.cfg", true);
            
            // The TextHud objects must exist before DoOptions, which reads their toggleEntry
            // fields.
            CountSpawns.monsterHud = new TextHud(configFile, "Monster Counter", new Vector2(103f, -57f), true, 15);
            GenesisTimer.genesisTextHud = new TextHud(configFile, "Genesis Timer", new Vector2(1200f, 550f), true, 16);

            genesisFallMode = configFile.Bind<FallMode>(GENESISFALL, "Mode", FallMode.GenesisOnly, $"If Genesis Fall should diabled, only when you have Genesis Loop, or always active");
            genesisFallColor = configFile.Bind(GENESISFALL, "Color", new Color(1.000f, 1.000f, 0.000f, 1.000f), $"Genesis Fall ColorRGBA, hexadecimal");
            genesisFallConfirmToggle = configFile.Bind(GENESISFALL, "Enough fall toggle", true, $"Toggles if when fall dmg will put you below low health threshold, change fall color");
            genesisFallConfirmColor = configFile.Bind(GENESISFALL, "Enough fall color", new Color(0.000f, 0.000f, 1.000f, 1.000f), $"ColorRGBA, hexadecimal");
            genesisFallConfirmBarOverflow = configFile.Bind(GENESISFALL, "Bar overflow", true, $"Toggles if damage indictator should overflow past bar when damage is more than your hp. Only active when above low hp threshold");

            autoReloadToggle = configFile.Bind(MISC, "Railgun auto reload toggle", true, $"Toggles auto reloading railgunner");
            // AcceptableValueRange makes BepInEx clamp this entry to the range 0 to 1; the slider
            // in DoOptions uses the same bounds.
            autoReloadPortion = configFile.Bind(MISC, "Railgun auto reload portion", 0.30f, new ConfigDescription("At which point in the boost window to auto reload", new AcceptableValueRange<float>(0f, 1f)));
            multRetoolToggle = configFile.Bind(MISC, "Mult Retool toggle", true, $"Extend Mult's retool cooldown so that it smoothly swap spams");
            podToggle = configFile.Bind(MISC, "Drop pod disabler", false, $"If stage 1 drop pod should be diabled");
            lunarShopToggle = configFile.Bind(MISC, "Lunar shop disabler", false, $"Disable being able to buy lunar items in bazaar");
            OOBIToggle = configFile.Bind(MISC, "Out of Bounds Indicator toggle", false, "Shows if you are about to run into a teleport wall");

            seerToggle = configFile.Bind(DREAMSEER, "Toggle", true, $"Toggles Dream Seer overide chance");
            seerGoldChance = configFile.Bind(DREAMSEER, "Gilded Coast", 0.05f, $"Chance of Gilded Coast option appearing insead of a normal stage. Vanilla chance is 0.05");
            seerVoidChance = configFile.Bind(DREAMSEER, "Deep Void", 0.05f, $"Chance of Deep Void option appearing insead of a normal stage, after min stages have passed. Vanilla chance is 0.05");

            mountainInteractToggle = configFile.Bind<bool>("Mountain Counter", "On shrine interact toggle", true, $"Toggles if when hitting mountain shrine, add mountain count after chat message");
            mountainRewardToggle = configFile.Bind<bool>("Mountain Counter", "On boss reward toggle", true, $"Toggles if when dropping boss rewards, to send chat message detailing item distribution");

            // Both frequencies are limited to 1 to 60, matching the range of their sliders, which
            // display the value in hz.
            equipmentHoldFreq = configFile.Bind(EQUIPMODE, "Hold Frequency", 15f, new ConfigDescription("The frequency of automatic equipment usage while in Hold mode", new AcceptableValueRange<float>(1f, 60f)));
            equipmentToggleFreq = configFile.Bind(EQUIPMODE, "Toggle Frequency", 10f, new ConfigDescription("The frequency of automatic equipment usage while in Toggle mode", new AcceptableValueRange<float>(1f, 60f)));
            equipmentKey = configFile.Bind(EQUIPMODE, "Key", new KeyboardShortcut(KeyCode.F5), "The key for switching equipment mode");
            Equipment.modeText = new TextHud(configFile, EQUIPMODE);

            DoOptions();
        }

        private static void DoOptions()
        {
            // Returns before any RiskofOptions wrapper touches Risk of Options types, so the mod
            // still runs without that plugin installed.
            if (!RiskofOptions.enabled) { return; }
            log.info($"Risk of Options detected");

            RiskofOptions.SetSprite(Addressables.LoadAssetAsync<Sprite>("RoR2/Base/UI/sawblade.psd").WaitForCompletion());

            // The two TextHud toggles get an explicit category and label: the monster counter is
            // filed under Misc and the Genesis timer under Genesis Fall.
            RiskofOptions.AddOption(CountSpawns.monsterHud.toggleEntry, MISC, "Monster Counter toggle");

            RiskofOptions.AddOption(GenesisTimer.genesisTextHud.toggleEntry, GENESISFALL, "Genesis Timer toggle");
            RiskofOptions.AddOption(genesisFallMode);
            RiskofOptions.AddOption(genesisFallColor);
            RiskofOptions.AddOption(genesisFallConfirmToggle);
            RiskofOptions.AddOption(genesisFallConfirmColor);
            RiskofOptions.AddOption(genesisFallConfirmBarOverflow);

            RiskofOptions.AddOption(autoReloadToggle);
            // Slider bounds only shape the menu, since the entry's own range is set when it is
            // bound; {0:0.00} shows two decimals.
            RiskofOptions.AddSlider(autoReloadPortion, 0f, 1f, "{0:0.00}");
            RiskofOptions.AddOption(multRetoolToggle);
            RiskofOptions.AddOption(podToggle);
            RiskofOptions.AddOption(lunarShopToggle);
            RiskofOptions.AddOption(OOBIToggle);

            RiskofOptions.AddOption(seerToggle);
            RiskofOptions.AddSlider(seerGoldChance, 0f, 1f, "{0:0.00}");
            RiskofOptions.AddSlider(seerVoidChance, 0f, 1f, "{0:0.00}");

            RiskofOptions.AddOption(mountainInteractToggle);
            RiskofOptions.AddOption(mountainRewardToggle);

            RiskofOptions.AddSlider(equipmentHoldFreq, 1f, 60f, "{0:0} hz");
            RiskofOptions.AddSlider(equipmentToggleFreq, 1f, 60f, "{0:0} hz");
            RiskofOptions.AddOption(equipmentKey);
        }

        /// <summary>
        /// The ConCommand attribute registers this method as the console command qolReloadConfig.
        /// It re-reads the file so that values edited on disk are taken up without a restart.
        /// </summary>
        [ConCommand(commandName = "qolReloadConfig", flags = ConVarFlags.None, helpText = "Reloads the config file")]
        private static void qolReloadConfig(ConCommandArgs args)
        {
            configFile.Reload();
        }

    }
}
