/*
 * Drives the plug-in end to end through Host. Each test builds a fresh Host, which resets the
 * statics and starts a Game over a new temporary directory. It then feeds script lines with Do and
 * reads results back either from the printed output or from Shown, which looks up one key in the
 * game's snapshot. An "edit" line only changes the file; the running plug-in sees it after
 * "console qolReloadConfig", so tests that change a setting run that command before acting. Tests
 * run one at a time, as the assembly turns parallel runs off.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RiskOfOptions;
using RoR2;
using Xunit;

/// <summary>One test a job of ../shared/JOBS.md, each through the plug-in as the loader starts it.</summary>
public class JobTests
{
    /// <summary>
    /// Parses the config file into a map keyed by (section, key). Blank and '#' lines are skipped,
    /// a line starting with '[' sets the current section, and every other line is split on " = ".
    /// For example "[Misc]" followed by "Drop pod disabler = false" yields ("Misc", "Drop pod
    /// disabler") -&gt; "false". A repeated key keeps its last value.
    /// </summary>
    private static Dictionary<(string, string), string> ReadConfig(string file)
    {
        Dictionary<(string, string), string> values = new Dictionary<(string, string), string>();
        string section = "";
        foreach (string line in File.ReadAllLines(file).Where(l => l.Length > 0 && !l.StartsWith("#")))
        {
            if (line.StartsWith("[")) { section = line.Trim('[', ']'); }
            else { values[(section, line.Split(" = ")[0])] = line.Split(" = ")[1]; }
        }
        return values;
    }

    [Fact]
    public void Load_WritesEveryEntryWithItsDefault()
    {
        Host host = new Host();
        var expected = new Dictionary<(string, string), string>
        {
            [("Monster Counter", "Position")] = "103, -57", [("Monster Counter", "Toggle")] = "true", [("Monster Counter", "Font size")] = "15",
            [("Genesis Timer", "Position")] = "1200, 550", [("Genesis Timer", "Toggle")] = "true", [("Genesis Timer", "Font size")] = "16",
            [("Genesis Fall", "Mode")] = "GenesisOnly", [("Genesis Fall", "Color")] = "FFFF00FF", [("Genesis Fall", "Enough fall toggle")] = "true",
            [("Genesis Fall", "Enough fall color")] = "0000FFFF", [("Genesis Fall", "Bar overflow")] = "true",
            [("Misc", "Railgun auto reload toggle")] = "true", [("Misc", "Railgun auto reload portion")] = "0.3", [("Misc", "Mult Retool toggle")] = "true",
            [("Misc", "Drop pod disabler")] = "false", [("Misc", "Lunar shop disabler")] = "false", [("Misc", "Out of Bounds Indicator toggle")] = "false",
            [("Dream Seer", "Toggle")] = "true", [("Dream Seer", "Gilded Coast")] = "0.05", [("Dream Seer", "Deep Void")] = "0.05",
            [("Mountain Counter", "On shrine interact toggle")] = "true", [("Mountain Counter", "On boss reward toggle")] = "true",
            [("Equipment Mode", "Hold Frequency")] = "15", [("Equipment Mode", "Toggle Frequency")] = "10", [("Equipment Mode", "Key")] = "F5",
        };
        // Both sides are sorted by key, so file order is ignored, yet any missing, extra or
        // changed entry still fails the test.
        Assert.Equal(expected.OrderBy(e => e.Key), ReadConfig(Path.Combine(host.Dir, "QolElements.cfg")).OrderBy(e => e.Key));
    }

    [Fact]
    public void ReloadCommand_AppliesEditedToggles()
    {
        Host host = new Host();
        // The two lang lines give the shrine messages text that chat output can be matched
        // against; the edits take effect only with the reload on the next call.
        host.Do("lang SHRINE_BOSS_USE_MESSAGE {0} has invited the challenge", "lang SHRINE_BOSS_USE_MESSAGE_2P You have invited the challenge",
            "spawn player", "hud open", "spawn monster 2", "genesis recharge 1", "tick 1",
            "edit Monster Counter/Toggle = false", "edit Genesis Timer/Position = 900, 400", "edit Mountain Counter/On shrine interact toggle = false");
        // Before the reload the counter still shows, so the edits alone have not applied.
        Assert.NotNull(host.Shown("text Monster Counter"));
        string output = host.Do("console qolReloadConfig", "shrine", "spawn monster 1");
        Assert.Null(host.Shown("text Monster Counter"));
        Assert.Contains("at (900, 400)", host.Shown("text Genesis Timer"));
        // With the shrine toggle off, the plain second-person message comes through as the lang
        // line set it.
        Assert.Contains("chat: You have invited the challenge", output);
    }

    [Fact]
    public void OptionsMenu_RegistersEveryOptionOnlyWithTheMod()
    {
        // A host started without the options mod must register no option and set no icon.
        new Host();
        Assert.Empty(ModSettingsManager.options);
        Assert.Null(ModSettingsManager.icon);

        Host host = new Host(optionsMod: true);
        Assert.NotNull(ModSettingsManager.icon);
        // Option names differ from config keys: the counter toggle is listed under Misc as
        // "Monster Counter toggle", while the file keeps it as Toggle under [Monster Counter].
        Assert.Equal(21, ModSettingsManager.options.Count);
        var counter = ModSettingsManager.options[0];
        Assert.Equal(("Misc", "Monster Counter toggle"), (counter.Category, counter.Name));
        var slider = (RiskOfOptions.OptionConfigs.SliderConfig)ModSettingsManager.options.Single(o => o.Name == "Hold Frequency").Config;
        // The Hold Frequency slider uses the same 1 to 60 range that RuleTests sees the config
        // clamp to.
        Assert.Equal((1f, 60f, "{0:0} hz"), (slider.min, slider.max, slider.formatString));
        host.Do("hud open", "spawn monster 1", "option Monster Counter toggle = false", "spawn monster 1");
        // Once the option turns the counter off, the second spawn does not update the text, so it
        // still reads 1 rather than 2.
        Assert.StartsWith("\"<color=#FFFDF9>1</color>\"", host.Shown("text Monster Counter"));
        // Taking the text after the section header checks that the option change was saved back
        // into the file.
        Assert.Contains("Toggle = false", File.ReadAllText(host.Game.ConfigFile).Split("[Monster Counter]")[1]);
    }

    [Fact]
    public void MonsterCounter_ColoursTheCountByFill()
    {
        Host host = new Host();
        host.Do("hud open", "spawn monster 3");
        // The text sits at the default position (103, -57) and size 15; its colour changes with
        // the count, and 40 monsters give plain 00FF00.
        Assert.StartsWith("\"<color=#FFF9EC>3</color>\" at (103, -57) size 15", host.Shown("text Monster Counter"));
        host.Do("spawn monster 37");
        Assert.StartsWith("\"<color=#00FF00>40</color>\"", host.Shown("text Monster Counter"));
        host.Do("kill monster 20");
        Assert.StartsWith("\"<color=#FFD480>20</color>\"", host.Shown("text Monster Counter"));
    }

    [Fact]
    public void GenesisTimer_ShowsTimeLeftAndShortensDetonation()
    {
        Host host = new Host();
        host.Do("spawn player", "hud open", "genesis recharge 2", "tick 1");
        // Position (1200, 550) and size 16 are the config defaults.
        Assert.StartsWith("\"<color=#ffe5ACff>13</color>\" at (1200, 550) size 16", host.Shown("text Genesis Timer"));
        host.Do("genesis charge 2", "tick 13");
        Assert.StartsWith("\"<color=#ffe513ff>2.8</color>\"", host.Shown("text Genesis Timer"));
        host.Do("tick 170");
        // Once the recharge runs out the text reads Ready in grey; the pattern accepts any alpha
        // byte from F0 to FF.
        Assert.Matches("^\"<color=#999999F[0-9A-F]>Ready</color>\"", host.Shown("text Genesis Timer"));
        host.Do("genesis detonate 3");
        // With 3 stacks, the detonation state on the single attachment's state machine must last 1
        // second, checked to 4 decimal places.
        Assert.Equal(1f, ((EntityStates.VagrantNovaItem.DetonateState)Object().state).duration, 4);
    }

    /// <summary>
    /// Single throws if the scene holds no NetworkedBodyAttachment or more than one.
    /// </summary>
    private static EntityStateMachine Object() =>
        UnityEngine.Object.FindObjectsOfType<NetworkedBodyAttachment>().Single().GetComponent<EntityStateMachine>();

    [Fact]
    public void FallBar_ShowsPredictedDamageAndConfirmColour()
    {
        Host host = new Host();
        // 20 units with vertical speed 20: impact speed 40, (40 - 15 - 20) / 60 of max health, armour 50 keeps 2/3.
        host.Do("spawn player", "set item genesis 1", "hud open", "set vy -20", "ground 20", "set armor 50", "tick 1");
        // Following the comment above, 5/60 of max health is about 0.083, and armour keeps 2/3 of
        // that, about 0.056. The bar therefore spans 1 - 0.056 = 0.944 up to full health, drawn in
        // the default Color FFFF00FF.
        Assert.Equal("0.944..1 RGBA(1, 1, 0, 1)", host.Shown("fall bar"));
        host.Do("set health 30", "tick 1");
        // At 30 health the same 0.056 drop gives 0.244..0.3, and the bar takes the Enough fall
        // color default 0000FFFF.
        Assert.Equal("0.244..0.3 RGBA(0, 0, 1, 1)", host.Shown("fall bar"));
        host.Do("set health 20", "tick 1");
        // At 20 health the bar is yellow again, and the low-health marker is on.
        Assert.Equal("0.144..0.2 RGBA(1, 1, 0, 1)", host.Shown("fall bar"));
        Assert.StartsWith("on", host.Shown("low-health marker"));
    }

    [Fact]
    public void DropPod_IsDisabledAtStageStart()
    {
        Host host = new Host();
        // "stage" prints the pod flag; it turns off only after the disabler edit is reloaded.
        Assert.Contains("usePod: True", host.Do("stage"));
        Assert.Contains("usePod: False", host.Do("edit Misc/Drop pod disabler = true", "console qolReloadConfig", "stage"));
    }

    [Fact]
    public void RailgunnerReload_ConfirmsAtThePortion()
    {
        Host host = new Host();
        // With the default portion 0.3, the player is still reloading 68 ticks after the reload
        // starts, and 2 more ticks bring the confirm state.
        host.Do("spawn player", "reload", "tick 68");
        Assert.Equal("Reloading", host.Shown("player state"));
        host.Do("tick 2");
        Assert.Equal("BoostConfirm", host.Shown("player state"));
    }

    [Fact]
    public void MultRetool_SetsSwapAndRechargeByAttackSpeed()
    {
        Host host = new Host();
        host.Do("spawn player");
        // With the hook on, the swap duration at attack speed 1.0 is 0.46 s (RuleTests sees 0.5 s
        // with it off). It scales inversely with attack speed: 0.46 / 1.2 = 0.383 at 1.2.
        Assert.Contains("swap duration: 0.46 s, bonus stock recharge: 0.53 s", host.Do("swap 1.0"));
        Assert.Contains("swap duration: 0.383 s, bonus stock recharge: 0.5 s", host.Do("swap 1.2"));
    }

    [Fact]
    public void EquipmentMode_CyclesAndAutoFires()
    {
        Host host = new Host();
        // The first F5 press enters Hold mode. Holding Q for 60 ticks at the default Hold
        // Frequency 15 fires 15 times, so 60 ticks make one second here; releasing Q stops the
        // firing.
        host.Do("spawn player", "hud open", "press F5", "tick 1", "hold Q", "tick 60", "release Q", "tick 30");
        Assert.Equal("15", host.Shown("equipment fires"));
        Assert.StartsWith("\"<size=18>Hold</size>\"", host.Shown("text Equipment Mode"));
        // The second press switches to Toggle mode, which fires on its own at Toggle Frequency 10:
        // 10 more in 60 ticks makes 25.
        host.Do("press F5", "tick 60");
        Assert.Equal("25", host.Shown("equipment fires"));
        Assert.StartsWith("\"<size=18>Toggle</size>\"", host.Shown("text Equipment Mode"));
        // The third press returns to normal mode with empty text, where one Q press fires once,
        // making 26.
        host.Do("press F5", "tick 60", "press Q", "tick 1");
        Assert.Equal("26", host.Shown("equipment fires"));
        Assert.StartsWith("\"\"", host.Shown("text Equipment Mode"));
    }

    [Fact]
    public void DreamSeer_SetsConfiguredChances()
    {
        Host host = new Host();
        string output = host.Do("edit Dream Seer/Gilded Coast = 0.5", "edit Dream Seer/Deep Void = 0.25", "console qolReloadConfig", "seer");
        // Removing "\r" lets the trailing "\n" end each match, so a chance such as 0.5 cannot
        // match inside a longer number; scene 7 still shows 0.05.
        Assert.Contains("scene 14: chance 0.5\n", output.Replace("\r", ""));
        Assert.Contains("scene 46: chance 0.25\n", output.Replace("\r", ""));
        Assert.Contains("scene 7: chance 0.05\n", output.Replace("\r", ""));
    }

    [Fact]
    public void LunarShop_RefusesOnlyLunarTerminals()
    {
        Host host = new Host();
        host.Do("spawn player", "set money 10", "edit Misc/Lunar shop disabler = true", "console qolReloadConfig");
        // With the disabler on, both lunar terminals are refused even at cost 0, while the
        // multishop still follows money: a cost of 10 with 10 money is affordable, 11 is not.
        Assert.Contains("LunarShopTerminal can be afforded: False", host.Do("buy LunarShopTerminal 0"));
        Assert.Contains("LunarRecycler can be afforded: False", host.Do("buy LunarRecycler 0"));
        Assert.Contains("MultiShopTerminal can be afforded: True", host.Do("buy MultiShopTerminal 10"));
        Assert.Contains("MultiShopTerminal can be afforded: False", host.Do("buy MultiShopTerminal 11"));
    }

    [Fact]
    public void MountainReward_TellsTheSplit()
    {
        Host host = new Host();
        // Three players and a second argument of 2 give 9 items, 3 each; one player, or 0 as the
        // second argument, prints no chat line.
        Assert.Contains("chat: 9 items over 3 players is <b>3</b> items each", host.Do("boss 3 2"));
        Assert.DoesNotContain("chat:", host.Do("boss 1 2", "boss 3 0"));
    }

    [Fact]
    public void MountainShrine_BroadcastsPlainMessageWithStacks()
    {
        Host host = new Host();
        host.Do("lang SHRINE_BOSS_USE_MESSAGE {0} has invited the challenge", "spawn player");
        Assert.Contains("chat: Player has invited the challenge\n", host.Do("shrine").Replace("\r", ""));
        // Taking the text after the first line skips the earlier output, so only the second
        // shrine's message is matched, and it carries the stack count 2.
        Assert.Contains("chat: Player has invited the challenge 2\n", host.Do("shrine teleporter", "shrine").Replace("\r", "").Split("\n", 2)[1]);
    }

    [Fact]
    public void OutOfBounds_ShowsMarkerThenFades()
    {
        Host host = new Host();
        // Walking toward the wall at 15 shows the marker where the player meets it, at full
        // colour.
        host.Do("edit Misc/Out of Bounds Indicator toggle = true", "console qolReloadConfig", "spawn player", "hud open", "wall 15", "walk 10 0 1");
        Assert.Equal("at (15, 1, 0) RGBA(0.5, 0.5, 1, 1)", host.Shown("oob marker"));
        host.Do("walk -10 0 2");
        // Walking away greys the marker and lowers its alpha to 0.985; after 70 more ticks it is
        // hidden.
        Assert.Equal("at (15, 1, 0) RGBA(0.5, 0.5, 0.5, 0.985)", host.Shown("oob marker"));
        host.Do("tick 70");
        Assert.Equal("hidden", host.Shown("oob marker"));
    }

    [Fact]
    public void LowHealthColourCommands_SetTheMarkerColour()
    {
        Host host = new Host();
        // Without a HUD the command only warns.
        Assert.Contains("[Warning:Unity Log] No HealthBar", host.Do("console lowhpthres 1 0 0 1"));
        host.Do("spawn player", "hud open", "console lowhpthres 1 0 0 1");
        Assert.EndsWith("RGBA(1, 0, 0, 1)", host.Shown("low-health marker"));
        host.Do("console lowhpthrescolor 0 1 0 0.5");
        Assert.EndsWith("RGBA(0, 1, 0, 0.5)", host.Shown("low-health marker"));
        Assert.Contains("[Warning:Unity Log] Not enough args", host.Do("console lowhpthrescolor 0 1 0"));
        // Too few arguments or a value that is not a number only warn, and the colour set before
        // stays.
        Assert.Contains("[Warning:Unity Log] Bad floats", host.Do("console lowhpthres 0 1 x 1"));
        Assert.EndsWith("RGBA(0, 1, 0, 0.5)", host.Shown("low-health marker"));
    }
}
