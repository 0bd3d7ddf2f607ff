/*
 * Thin wrappers that register config entries with Risk of Options, with one overload per entry
 * type mapped to its option class. The class also holds a cached check for whether that plugin is
 * loaded; callers check enabled first, so the wrappers run only when the plugin is present.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using System;
using UnityEngine;

namespace QolElements
{
    internal static class RiskofOptions
    {
        /// <summary>
        /// Null until enabled is first read; after that it holds the Chainloader lookup result for
        /// the rest of the session.
        /// </summary>
        private static bool? _enabled;
        internal static bool enabled
        {
            get
            {
                if (_enabled == null)
                {
                    _enabled = Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions");
                }
                return (bool)_enabled;
            }
        }

        internal static void SetSprite(Sprite sprite)
        {
            ModSettingsManager.SetModIcon(sprite);
        }

        internal static void AddOption(ConfigEntry<bool> entry)
        {
            ModSettingsManager.AddOption(new CheckBoxOption(entry));
        }

        internal static void AddOption(ConfigEntry<bool> entry, string category, string name)
        {
            ModSettingsManager.AddOption(new CheckBoxOption(entry, new CheckBoxConfig { category = category, name = name }));
        }

        /// <summary>
        /// Any enum entry, such as FallMode, becomes a choice option.
        /// </summary>
        internal static void AddOption<T>(ConfigEntry<T> entry) where T : Enum
        {
            ModSettingsManager.AddOption(new ChoiceOption(entry));
        }

        internal static void AddOption(ConfigEntry<Color> entry)
        {
            ModSettingsManager.AddOption(new ColorOption(entry));
        }

        internal static void AddOption(ConfigEntry<KeyboardShortcut> entry)
        {
            ModSettingsManager.AddOption(new KeyBindOption(entry));
        }

        /// <summary>
        /// min and max only bound the slider; format is a .NET format string applied to the value.
        /// </summary>
        internal static void AddSlider(ConfigEntry<float> entry, float min, float max, string format)
        {
            ModSettingsManager.AddOption(new SliderOption(entry, new SliderConfig
            {
                min = min,
                max = max,
                formatString = format
            }));
        }
    }
}
