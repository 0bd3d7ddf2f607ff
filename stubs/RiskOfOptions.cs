// Stand-in for the optional options-menu mod: it keeps the registered options (and the mod icon)
// in a list; each option holds its config entry, so the example can list the menu and change an
// entry through it.
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        public static List<BaseOption> options = new List<BaseOption>();
        public static Sprite icon;

        public static void SetModIcon(Sprite iconSprite) => icon = iconSprite;
        public static void AddOption(BaseOption option) => options.Add(option);
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class BaseOptionConfig
    {
        public string category = "";
        public string name = "";
    }

    public class CheckBoxConfig : BaseOptionConfig { }

    public class SliderConfig : BaseOptionConfig
    {
        public float min;
        public float max = 100f;
        public string formatString = "{0:0}%";
    }
}

namespace RiskOfOptions.Options
{
    /// <summary>A menu entry: its page (category) and label default to the entry's section and key.</summary>
    public abstract class BaseOption
    {
        public ConfigEntryBase Entry { get; }
        public BaseOptionConfig Config { get; }
        public string Category => string.IsNullOrEmpty(Config.category) ? Entry.Definition.Section : Config.category;
        public string Name => string.IsNullOrEmpty(Config.name) ? Entry.Definition.Key : Config.name;

        protected BaseOption(ConfigEntryBase entry, BaseOptionConfig config) { Entry = entry; Config = config; }

        /// <summary>The player changes the value in the menu.</summary>
        public void SetValue(string text) => Entry.SetSerializedValue(text);
    }

    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> entry) : base(entry, new CheckBoxConfig()) { }
        public CheckBoxOption(ConfigEntry<bool> entry, CheckBoxConfig config) : base(entry, config) { }
    }

    public class ChoiceOption : BaseOption
    {
        public ChoiceOption(ConfigEntryBase entry) : base(entry, new BaseOptionConfig()) { }
    }

    public class ColorOption : BaseOption
    {
        public ColorOption(ConfigEntry<Color> entry) : base(entry, new BaseOptionConfig()) { }
    }

    public class KeyBindOption : BaseOption
    {
        public KeyBindOption(ConfigEntry<KeyboardShortcut> entry) : base(entry, new BaseOptionConfig()) { }
    }

    public class SliderOption : BaseOption
    {
        public SliderOption(ConfigEntry<float> entry, SliderConfig config) : base(entry, config) { }
    }
}
