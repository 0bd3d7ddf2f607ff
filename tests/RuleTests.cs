/*
 * Checks the rules and edge paths that the job tests rest on, through the same Host. It covers
 * config clamping and saving, the fall bar's modes and damage factors, equipment mode timing and
 * ownership, a failed IL hook, and toggles that remove hooks. Passing an earlier Host's Dir to a
 * new Host restarts the plug-in, with statics reset, over the file the first host wrote; this is
 * how tests check what is read at start-up.
 */
using System.IO;
using QolElements;
using RoR2;
using UnityEngine;
using Xunit;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void Config_ReadsAndClampsAnExistingFileAndSavesChanges()
    {
        Host first = new Host();
        // These out-of-range values go into the file, and the second host reads them when it
        // starts.
        first.Do("edit Equipment Mode/Hold Frequency = 100", "edit Misc/Railgun auto reload portion = 1.5", "edit Genesis Fall/Color = FF000080");
        Host host = new Host(dir: first.Dir);
        // Hold Frequency 100 is clamped to 60 and portion 1.5 to 1; hex FF000080 parses as red
        // with alpha 128/255.
        Assert.Equal(60f, QLConfig.equipmentHoldFreq.Value);
        Assert.Equal(1f, QLConfig.autoReloadPortion.Value);
        Assert.Equal(new Color(1, 0, 0, 128 / 255f), QLConfig.genesisFallColor.Value);
        // Setting a value in code saves the file at once, with no reload command.
        QLConfig.seerGoldChance.Value = 0.125f;
        Assert.Contains("Gilded Coast = 0.125", File.ReadAllText(host.Game.ConfigFile));
    }

    [Fact]
    public void FallBar_FollowsTheMode()
    {
        Host host = new Host();
        host.Do("spawn player", "hud open", "set vy -20", "ground 20", "tick 1");
        // In the default GenesisOnly mode, without the genesis item, no bar is drawn.
        Assert.Equal("none", host.Shown("fall bar"));
        host.Do("edit Genesis Fall/Mode = Always", "console qolReloadConfig", "tick 1");
        // Always mode draws the bar anyway; with no armour the drop is 5/60, about 0.083, so the
        // bar spans 0.917..1.
        Assert.Equal("0.917..1 RGBA(1, 1, 0, 1)", host.Shown("fall bar"));
        host.Do("set item genesis 1", "set health 20", "edit Genesis Fall/Mode = Disabled", "console qolReloadConfig", "tick 1");
        Assert.Equal("none", host.Shown("fall bar"));
        // With the bar disabled, the low-health marker is off at 20 health but on at 30.
        Assert.StartsWith("off", host.Shown("low-health marker"));
        host.Do("set health 30", "tick 1");
        Assert.StartsWith("on", host.Shown("low-health marker"));
    }

    [Fact]
    public void FallBar_KeepsTheBarStyleWhenTurnedOnAfterAStartWithItOff()
    {
        Host first = new Host();
        first.Do("edit Genesis Fall/Mode = Disabled");
        Host host = new Host(dir: first.Dir);
        host.Do("edit Genesis Fall/Mode = Always", "console qolReloadConfig", "spawn player", "hud open", "set vy -20", "ground 20", "tick 1");
        // Turning the mode on after a start with it off still gives the bar its sprite and its 4
        // by 7 size.
        Assert.Equal("0.917..1 RGBA(1, 1, 0, 1)", host.Shown("fall bar"));
        UnityEngine.UI.Image bar = Object.FindObjectsOfType<RoR2.UI.HUD>()[0].healthBar.barContainer.GetComponentsInChildren<UnityEngine.UI.Image>()[0];
        Assert.NotNull(bar.sprite);
        Assert.Equal(new Vector2(4, 7), ((RectTransform)bar.transform).sizeDelta);
    }

    [Fact]
    public void FallBar_CountsFrailtyCursePlatesAndBarrier()
    {
        Host host = new Host();
        host.Do("run eclipse3", "spawn player", "set item genesis 1", "hud open", "set vy -20", "ground 20", "tick 1");
        // The eclipse3 run doubles the base drop to about 0.167, which gives 0.833. Curse, plates
        // and barrier then cut the drop to about 0.013, and fall boots remove the bar.
        Assert.Equal("0.833..1 RGBA(1, 1, 0, 1)", host.Shown("fall bar"));
        host.Do("set curse 2", "set plates 1", "set barrier 2", "tick 1");
        Assert.Equal("0.987..1 RGBA(1, 1, 0, 1)", host.Shown("fall bar"));
        host.Do("set item fallboots 1", "tick 1");
        Assert.Equal("none", host.Shown("fall bar"));
    }

    [Fact]
    public void FallBar_OverflowsPastTheBarOnlyWhenAllowed()
    {
        Host host = new Host();
        host.Do("spawn player", "set item genesis 1", "hud open", "set vy -60", "ground 20", "set health 30", "tick 1");
        // The drop spans 0.571 of max health, more than the 0.3 left, so with overflow on the bar
        // starts at -0.271. With overflow off the bar is clamped at 0, and with the enough-fall
        // toggle off it stays yellow.
        Assert.Equal("-0.271..0.3 RGBA(0, 0, 1, 1)", host.Shown("fall bar"));
        host.Do("edit Genesis Fall/Bar overflow = false", "console qolReloadConfig", "tick 1");
        Assert.Equal("0..0.3 RGBA(0, 0, 1, 1)", host.Shown("fall bar"));
        host.Do("edit Genesis Fall/Enough fall toggle = false", "console qolReloadConfig", "tick 1");
        Assert.Equal("0..0.3 RGBA(1, 1, 0, 1)", host.Shown("fall bar"));
    }

    [Fact]
    public void EquipmentMode_SecondPressAfterTwoSecondsGoesBackToNormal()
    {
        Host host = new Host();
        host.Do("spawn player", "hud open", "press F5", "tick 120", "press F5", "tick 1");
        // 120 ticks after entering Hold, which is two seconds at the rate the job tests show, a
        // second press goes back to normal instead of to Toggle.
        Assert.StartsWith("\"\"", host.Shown("text Equipment Mode"));
    }

    [Fact]
    public void EquipmentMode_OnlyTheLocalUsersBodyAutoFires()
    {
        Host host = new Host();
        // Two presses put the player in Toggle mode; the body built next has its own equipment
        // slot but is not the local user's body.
        host.Do("spawn player", "press F5", "press F5");
        GameObject other = new GameObject("Ally");
        other.AddComponent<CharacterBody>();
        other.AddComponent<InputBankTest>();
        EquipmentSlot slot = other.AddComponent<EquipmentSlot>();
        host.Do("tick 60");
        // Only the player's slot fires: 10 times in 60 ticks at Toggle Frequency 10.
        Assert.Equal(0, slot.activationCount);
        Assert.Equal("10", host.Shown("equipment fires"));
    }

    [Fact]
    public void FailedIlMatch_LogsAndLeavesTheMethod()
    {
        Host host = new Host();
        host.Do("spawn player", "press F5", "tick 1");
        System.IO.StringWriter output = new System.IO.StringWriter();
        System.Console.SetOut(output);
        // Runs the equipment setup a second time with output captured; its IL match fails and it
        // logs an error, after which output goes to standard output.
        Equipment.DoSetup();
        System.Console.SetOut(new System.IO.StreamWriter(System.Console.OpenStandardOutput()) { AutoFlush = true });
        Assert.Contains("[Error:QolElements] Failed EquipmentMode IL Hook: EquipmentSlot_FixedUpdate", output.ToString());
        host.Do("hold Q", "tick 60");
        // The hook from the first setup still works: Hold mode fires 15 times in 60 ticks.
        Assert.Equal("15", host.Shown("equipment fires"));
    }

    [Fact]
    public void TogglesOff_RemoveTheirHooks()
    {
        Host host = new Host();
        host.Do("edit Dream Seer/Gilded Coast = 0.5", "edit Dream Seer/Toggle = false", "edit Mountain Counter/On boss reward toggle = false",
            "edit Misc/Mult Retool toggle = false", "edit Misc/Railgun auto reload toggle = false", "console qolReloadConfig", "spawn player");
        // With each toggle off its feature has no effect: the seer keeps 0.05 despite the edit, no
        // reward chat appears, the swap stays at 0.5 s, and 90 ticks bring no confirm state.
        string output = host.Do("seer", "boss 3 2", "swap 1.0", "reload", "tick 90");
        Assert.Contains("scene 14: chance 0.05", output);
        Assert.DoesNotContain("chat:", output);
        Assert.Contains("swap duration: 0.5 s", output);
        Assert.Equal("Reloading", host.Shown("player state"));
    }
}
