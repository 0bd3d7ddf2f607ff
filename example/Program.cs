// The start of QolElements here: plays the mod loader's part (config folder, options mod present
// or not, a GameObject with QLMain so Awake runs, the frame loop) and then the game's part from a
// script of host events, one a line, printing what the plug-in changed after each line.
// Usage: dotnet run --project example -- [--options] [script.txt]   (the script on stdin if no file)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using EntityStates.Railgunner.Reload;
using EntityStates.Toolbot;
using EntityStates.VagrantNovaItem;
using QolElements;
using RiskOfOptions;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Runs the plug-in from script commands. It keeps one player master for the whole run, adds
/// bodies, HUDs, monsters and other host objects when asked, and after each command compares a
/// Snapshot of what the player would see with the previous one.
/// </summary>
public class Game
{
    /// <summary>
    /// The edit command rewrites lines in this file and the config command prints it.
    /// </summary>
    public readonly string ConfigFile;
    /// <summary>
    /// The one player master, made in the constructor; every spawned body, the HUD target, and the
    /// genesis and item commands use it.
    /// </summary>
    private readonly CharacterMaster master;
    /// <summary>
    /// Null until hud open, so a hud close before any open throws a NullReferenceException, which
    /// Do catches and prints as an error.
    /// </summary>
    private HUD hud;
    /// <summary>
    /// Null until spawn player, so set, ground, reload, swap, buy, shrine, wall and walk throw
    /// before then and are reported as errors.
    /// </summary>
    private CharacterBody body;
    private GameObject genesis;
    /// <summary>
    /// Used as a stack: kill removes from the end. Killing more than are left throws once the list
    /// is empty, after the earlier ones in that command are already gone.
    /// </summary>
    private readonly List<GameObject> monsters = new List<GameObject>();
    /// <summary>
    /// The constructor replaces this empty start value with the state right after start-up, so the
    /// first command prints only what it changed.
    /// </summary>
    private Dictionary<string, string> shown = new Dictionary<string, string>();
    /// <summary>
    /// Count of Chat.log lines already printed, so each command prints only the lines added during
    /// it.
    /// </summary>
    private int chatSeen;

    public static void Main(string[] args)
    {
        // The script path is the first argument other than --options, so the two may come in
        // either order; with no such argument the script is read from standard input.
        string script = args.FirstOrDefault(a => a != "--options");
        string configDir = Path.Combine(Path.GetTempPath(), "QolElementsExample");
        // Deleted at each start, so a run never reads a config file left by an earlier run.
        if (Directory.Exists(configDir)) { Directory.Delete(configDir, true); }
        Game game = new Game(configDir, args.Contains("--options"));
        // Splitting on '\n' and trimming below also drops the '\r' of CRLF line ends.
        foreach (string line in (script == null ? System.Console.In.ReadToEnd() : File.ReadAllText(script)).Split('\n'))
        {
            string text = line.Trim();
            if (text.Length == 0 || text.StartsWith("#")) { continue; }
            System.Console.WriteLine("> " + text);
            game.Do(text);
        }
    }

    /// <summary>The loader's part: the config folder, the options mod if present, the plug-in's GameObject.</summary>
    public Game(string configDir, bool optionsMod)
    {
        Directory.CreateDirectory(configDir);
        // Set before QLMain is added below, so the plug-in's Awake, which runs on adding, already
        // finds this folder and, with --options, the options mod's entry.
        Paths.ConfigPath = configDir;
        ConfigFile = Path.Combine(configDir, "QolElements.cfg");
        // The entry is keyed by the options mod's GUID; its value is an empty PluginInfo.
        if (optionsMod) { Chainloader.PluginInfos["com.rune580.riskofoptions"] = new PluginInfo(); }
        new GameObject("QolElements").AddComponent<QLMain>();
        // A master with an inventory and local authority, registered as a local user's cached
        // master, stands for the local player before any body exists.
        GameObject player = new GameObject("PlayerMaster");
        master = player.AddComponent<CharacterMaster>();
        player.AddComponent<Inventory>();
        master.localPlayerAuthority = true;
        LocalUserManager.localUsers.Add(new LocalUser { cachedMaster = master });
        shown = Snapshot();
    }

    /// <summary>Runs one script line and prints what changed; a bad line prints an error and the run goes on.</summary>
    public void Do(string line)
    {
        // Any exception, including an index error from a missing word, is printed, and whatever
        // changed before it is still reported below.
        try { Command(line.Split(' ', StringSplitOptions.RemoveEmptyEntries), line); }
        catch (Exception e)
        {
            System.Console.WriteLine($"  error: {line}: {e.Message}");
        }
        // Prints only the chat lines added since the last command, then moves the mark to the end
        // of the log.
        foreach (string newLine in Chat.log.Skip(chatSeen)) { System.Console.WriteLine("  chat: " + newLine); }
        chatSeen = Chat.log.Count;
        Dictionary<string, string> now = Snapshot();
        // Prints each key that is new or whose text differs from the last snapshot; unchanged keys
        // print nothing.
        foreach (KeyValuePair<string, string> item in now.Where(i => !shown.TryGetValue(i.Key, out string old) || old != i.Value))
        {
            System.Console.WriteLine($"  {item.Key}: {item.Value}");
        }
        // Keys that vanished, such as the fall bar and low-health marker after hud close, print as
        // gone.
        foreach (string gone in shown.Keys.Where(k => !now.ContainsKey(k))) { System.Console.WriteLine($"  {gone}: gone"); }
        shown = now;
    }

    /// <summary>
    /// Invariant culture, so a number such as 0.5 parses the same whatever the machine's locale.
    /// </summary>
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    private void Command(string[] w, string line)
    {
        // Everything after the first space, trimmed, or empty for a one-word line; console, lang,
        // edit and option take their text from it.
        string rest = line.Contains(' ') ? line.Substring(line.IndexOf(' ') + 1).Trim() : "";
        switch (w[0])
        {
            case "hud":
                if (w[1] == "open")
                {
                    hud = UnityEngine.Object.Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/HUDSimple")).GetComponent<HUD>();
                    hud.targetMaster = master;
                }
                else { UnityEngine.Object.Destroy(hud.gameObject); }
                break;
            case "spawn":
                // Any second word other than player makes as many monster-team objects as the
                // third word says.
                if (w[1] == "player") { SpawnPlayer(); break; }
                for (int i = 0; i < int.Parse(w[2]); i++)
                {
                    GameObject monster = new GameObject("Monster");
                    monster.AddComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
                    monsters.Add(monster);
                }
                break;
            case "kill":
                for (int i = 0; i < int.Parse(w[2]); i++) { UnityEngine.Object.Destroy(monsters[^1]); monsters.RemoveAt(monsters.Count - 1); }
                break;
            case "tick":
                for (int i = 0; i < int.Parse(w[1]); i++) { PlayerLoop.Step(); }
                break;
            // Press steps one frame right after pressing; hold and release step nothing, so their
            // effect waits for a later tick. Key names match case-insensitively.
            case "press": Input.Press(Enum.Parse<KeyCode>(w[1], true)); PlayerLoop.Step(); break;
            case "hold": Input.Hold(Enum.Parse<KeyCode>(w[1], true)); break;
            case "release": Input.Release(Enum.Parse<KeyCode>(w[1], true)); break;
            case "console": RoR2.Console.Run(rest); break;
            // Rest starts with the key, so cutting its length leaves the text: "lang FOO  Hello
            // world" stores "Hello world" under FOO, and a missing text stores an empty string.
            case "lang": RoR2.Language.strings[w[1]] = rest.Substring(w[1].Length).Trim(); break;
            case "stage":
                Stage stage = new GameObject("Stage").AddComponent<Stage>();
                // One frame runs before usePod is printed, so changes made to the stage during
                // that frame show in it.
                PlayerLoop.Step();
                System.Console.WriteLine($"  stage usePod: {stage.usePod}");
                break;
            case "run":
                Run run = new GameObject("Run").AddComponent<Run>();
                run.selectedDifficulty = Enum.Parse<DifficultyIndex>(w[1], true);
                // Only the exact word frailty, anywhere on the line, enables this artifact.
                if (w.Contains("frailty")) { RunArtifactManager.instance.enabledArtifacts.Add(RoR2Content.Artifacts.weakAssKneesArtifactDef); }
                break;
            case "set": Set(w); break;
            case "ground":
                GameObject ground = new GameObject("Ground") { layer = LayerIndex.world.intVal };
                // The box is 1 high and centred at the distance plus 0.5 below the feet, so its
                // top lies exactly that distance below them; ground 3 centres it 3.5 below with
                // its top 3 below.
                ground.transform.position = body.footPosition - new Vector3(0, F(w[1]) + 0.5f, 0);
                ground.AddComponent<BoxCollider>().size = new Vector3(1000, 1, 1000);
                break;
            case "genesis":
                // Gives the difference between the count and the current stack, for example 2 when
                // the stack is 1 and the count 3. This runs before the state word is checked, so a
                // bad state word still changes the stack.
                master.GetComponent<Inventory>().GiveItem(RoR2Content.Items.NovaOnLowHealth, int.Parse(w[2]) - master.GetComponent<Inventory>().GetItemCount(RoR2Content.Items.NovaOnLowHealth));
                // Made once, attached to the body of that moment, and reused so later genesis
                // commands drive the same state machine.
                if (!genesis)
                {
                    genesis = UnityEngine.Object.Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/BodyAttachments/VagrantNovaItemBodyAttachment"));
                    genesis.GetComponent<NetworkedBodyAttachment>().attachedBody = body;
                }
                genesis.GetComponent<EntityStateMachine>().SetNextState(w[1] == "recharge" ? new RechargeState() : w[1] == "charge" ? new ChargeState() : w[1] == "detonate" ? new DetonateState() : throw new FormatException("no such state"));
                break;
            case "reload": body.GetComponent<EntityStateMachine>().SetNextState(new Reloading()); break;
            case "swap":
                // Attack speed is set before the stance-swap state is made and entered, and both
                // printed values are read after that.
                body.attackSpeed = F(w[1]);
                ToolbotStanceSwap swap = new ToolbotStanceSwap();
                body.GetComponent<EntityStateMachine>().SetNextState(swap);
                System.Console.WriteLine($"  swap duration: {swap.duration:0.###} s, bonus stock recharge: {body.skillLocator.specialBonusStockSkill.finalRechargeInterval:0.###} s");
                break;
            case "seer":
                BazaarController bazaar = new GameObject("Bazaar").AddComponent<BazaarController>();
                // Each of the three overrides starts at chance 0.05; their chances are printed
                // after SetUpSeerStations to show any change made there.
                bazaar.seerSceneOverrides = new[] { 14, 46, 7 }.Select(i => new BazaarController.SeerSceneOverride { sceneDef = new SceneDef { sceneDefIndex = (SceneIndex)i }, overrideChance = 0.05f }).ToArray();
                bazaar.SetUpSeerStations();
                foreach (var o in bazaar.seerSceneOverrides) { System.Console.WriteLine($"  seer scene {(int)o.sceneDef.sceneDefIndex}: chance {o.overrideChance:0.###}"); }
                break;
            case "buy":
                PurchaseInteraction terminal = new GameObject(w[1]).AddComponent<PurchaseInteraction>();
                terminal.cost = w.Length > 2 ? int.Parse(w[2]) : 0;
                System.Console.WriteLine($"  {w[1]} can be afforded: {terminal.CanBeAffordedByInteractor(body.GetComponent<Interactor>())}");
                break;
            case "boss":
                // A Run is made only if none exists; the defeat handler is then called directly
                // with the player and reward counts set.
                if (!Run.instance) { new GameObject("Run").AddComponent<Run>(); }
                Run.instance.participatingPlayerCount = int.Parse(w[1]);
                BossGroup boss = new GameObject("BossGroup").AddComponent<BossGroup>();
                boss.bonusRewardCount = int.Parse(w[2]);
                boss.OnDefeatedServer();
                break;
            case "shrine":
                // A teleporter is added only when the line names teleporter and none exists yet,
                // so repeated lines share one.
                if (w.Contains("teleporter") && !TeleporterInteraction.instance) { new GameObject("Teleporter").AddComponent<TeleporterInteraction>(); }
                new GameObject("ShrineBoss").AddComponent<ShrineBossBehavior>().AddShrineStack(body.GetComponent<Interactor>());
                break;
            case "wall":
                GameObject wall = new GameObject("MapZone") { layer = LayerIndex.collideWithCharacterHullOnly.intVal };
                // The wall is 1 thick and centred at the distance plus 0.5 along +x, so its near
                // face is exactly that distance from the body; wall 10 puts the face 10 away.
                wall.transform.position = body.transform.position + new Vector3(F(w[1]) + 0.5f, 0, 0);
                wall.AddComponent<BoxCollider>().size = new Vector3(1, 200, 200);
                wall.AddComponent<MapZone>();
                break;
            case "walk":
                body.characterMotor.velocity = new Vector3(F(w[1]), 0, F(w[2]));
                for (int i = 0; i < int.Parse(w[3]); i++)
                {
                    // The velocity is read again before each move, so a change made during one
                    // step affects the next move.
                    body.transform.position += body.characterMotor.velocity * Time.fixedDeltaTime;
                    PlayerLoop.Step();
                }
                break;
            case "edit":
                // edit Section/Key = value: the player edits the file by hand.
                string section = rest.Substring(0, rest.IndexOf('/')), key = rest.Substring(rest.IndexOf('/') + 1, rest.IndexOf('=') - rest.IndexOf('/') - 1).Trim();
                // The section is the text before '/' and the key the trimmed text between '/' and
                // '='; HUD/Scale = 2 gives section HUD, key Scale and value 2.
                List<string> lines = File.ReadAllLines(ConfigFile).ToList();
                int start = lines.IndexOf($"[{section}]");
                // Searches from the section header on; Math.Max keeps the start at 0 when the
                // header is missing, and that case then throws below.
                int at = lines.FindIndex(Math.Max(start, 0), l => l.StartsWith(key + " = "));
                if (start < 0 || at < 0) { throw new ArgumentException("no such entry"); }
                lines[at] = key + " = " + rest.Substring(rest.IndexOf('=') + 1).Trim();
                File.WriteAllLines(ConfigFile, lines);
                break;
            // Takes the first option with that exact name and passes it the text after '='
            // untrimmed, leading space included; an unknown name throws.
            case "option":
                // option Name = value: the player changes it in the options menu.
                string name = rest.Substring(0, rest.IndexOf('=')).Trim();
                (ModSettingsManager.options.FirstOrDefault(o => o.Name == name) ?? throw new ArgumentException("no such option")).SetValue(rest.Substring(rest.IndexOf('=') + 1));
                break;
            case "options":
                System.Console.WriteLine($"  options menu: icon {(ModSettingsManager.icon ? "set" : "none")}, {ModSettingsManager.options.Count} options");
                foreach (var o in ModSettingsManager.options) { System.Console.WriteLine($"    {o.GetType().Name} [{o.Category}] {o.Name} = {o.Entry.GetSerializedValue()}"); }
                break;
            case "config": System.Console.WriteLine(File.ReadAllText(ConfigFile)); break;
            // An unknown first word throws, and Do prints it as an error.
            default: throw new FormatException("unknown command");
        }
    }

    /// <summary>
    /// Links a new body and the master both ways. A second spawn player replaces the body field but
    /// leaves the old player object in place.
    /// </summary>
    private void SpawnPlayer()
    {
        GameObject player = new GameObject("Player");
        body = player.AddComponent<CharacterBody>();
        body.master = master;
        master.body = body;
        player.AddComponent<HealthComponent>();
        player.AddComponent<CharacterMotor>();
        player.AddComponent<CapsuleCollider>();
        player.AddComponent<SkillLocator>();
        player.AddComponent<Interactor>();
        player.AddComponent<EntityStateMachine>();
        player.AddComponent<InputBankTest>();
        player.AddComponent<EquipmentSlot>();
        player.AddComponent<TeamComponent>().teamIndex = TeamIndex.Player;
    }

    private void Set(string[] w)
    {
        HealthComponent health = body.healthComponent;
        switch (w[1])
        {
            case "health": health.health = F(w[2]); break;
            // Max shield is raised to at least the new shield: with max 0, set shield 50 makes max
            // 50, and a later set shield 20 keeps it at 50.
            case "shield": health.shield = F(w[2]); body.maxShield = Math.Max(body.maxShield, F(w[2])); break;
            case "barrier": health.barrier = F(w[2]); break;
            case "maxhealth": body.maxHealth = F(w[2]); break;
            case "armor": body.armor = F(w[2]); break;
            case "curse": body.cursePenalty = F(w[2]); break;
            case "jump": body.jumpPower = F(w[2]); break;
            case "vy": body.characterMotor.velocity.y = F(w[2]); break;
            case "plates": health.itemCounts.armorPlate = int.Parse(w[2]); break;
            case "money": master.money = uint.Parse(w[2]); break;
            case "item":
                // The count is reached by giving the difference, as in the genesis command.
                ItemDef item = w[2] == "genesis" ? RoR2Content.Items.NovaOnLowHealth : w[2] == "fallboots" ? RoR2Content.Items.FallBoots : throw new FormatException("no such item");
                master.GetComponent<Inventory>().GiveItem(item, int.Parse(w[3]) - master.GetComponent<Inventory>().GetItemCount(item));
                break;
            default: throw new FormatException("no such value");
        }
    }

    /// <summary>What the player can see: HUD texts, bars, markers, equipment use, states.</summary>
    public Dictionary<string, string> Snapshot()
    {
        Dictionary<string, string> s = new Dictionary<string, string>();
        // Texts are keyed by object name, so texts sharing a name keep only one entry; (no HUD)
        // marks a text with no parent.
        foreach (HGTextMeshProUGUI text in UnityEngine.Object.FindObjectsOfType<HGTextMeshProUGUI>())
        {
            s["text " + text.name] = $"\"{text.text}\" at {((RectTransform)text.transform).anchoredPosition} size {text.fontSize}" + (text.transform.parent ? "" : " (no HUD)");
        }
        if (hud)
        {
            // The first Image under the health bar's container is shown by its horizontal anchor
            // span and colour, or as none.
            Image bar = hud.healthBar.barContainer.GetComponentsInChildren<Image>().FirstOrDefault();
            RectTransform span = bar ? (RectTransform)bar.transform : null;
            s["fall bar"] = bar ? $"{span.anchorMin.x:0.###}..{span.anchorMax.x:0.###} {bar.color}" : "none";
            HealthBar.BarInfo marker = hud.healthBar.barInfoCollection.lowHealthOverBarInfo;
            s["low-health marker"] = (marker.enabled ? "on " : "off ") + hud.healthBar.style.lowHealthOverStyle.baseColor;
        }
        GameObject oob = GameObject.Find("OOBISprite");
        // No key while the object is not found, and hidden when it is found but inactive.
        if (oob) { s["oob marker"] = oob.activeSelf ? $"at {oob.transform.position} {oob.GetComponent<SpriteRenderer>().color}" : "hidden"; }
        if (body)
        {
            s["equipment fires"] = body.GetComponent<EquipmentSlot>().activationCount.ToString();
            var state = body.GetComponent<EntityStateMachine>().state;
            if (state != null) { s["player state"] = state.GetType().Name; }
        }
        return s;
    }
}
