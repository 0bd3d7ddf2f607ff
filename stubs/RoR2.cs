// Stand-in for the host game: bodies, masters, health, items, run, teams, stages, shops, bosses,
// chat, language tokens, local users, the console and asset loading. Plain stand-in that keeps
// the state the plug-in reads and writes; the hooked methods run through the On./IL. stand-ins.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using UnityEngine;
using static MonoMod.Cil.ILMethod;

namespace RoR2
{
    public class ItemDef : ScriptableObject { }
    public class ArtifactDef : ScriptableObject { }

    public static class RoR2Content
    {
        public static class Items
        {
            public static ItemDef NovaOnLowHealth = new ItemDef { name = "NovaOnLowHealth" };
            public static ItemDef FallBoots = new ItemDef { name = "FallBoots" };
        }

        public static class Artifacts
        {
            public static ArtifactDef weakAssKneesArtifactDef = new ArtifactDef { name = "WeakAssKnees" };
        }
    }

    public class Inventory : MonoBehaviour
    {
        private Dictionary<ItemDef, int> counts = new Dictionary<ItemDef, int>();
        public int GetItemCount(ItemDef itemDef) => counts.TryGetValue(itemDef, out int n) ? n : 0;
        public void GiveItem(ItemDef itemDef, int count = 1) => counts[itemDef] = GetItemCount(itemDef) + count;
    }

    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity;
        public CapsuleCollider capsuleCollider => GetComponent<CapsuleCollider>();
    }

    public class CharacterBody : MonoBehaviour
    {
        [Flags] public enum BodyFlags { None = 0, IgnoreFallDamage = 1 }
        public CharacterMaster master;
        public float attackSpeed = 1f, armor, maxHealth = 100f, maxShield, cursePenalty = 1f, jumpPower = 15f;
        public BodyFlags bodyFlags;
        public Inventory inventory => master ? master.GetComponent<Inventory>() : null;
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public Rigidbody rigidbody => GetComponent<Rigidbody>();
        public Vector3 footPosition => transform.position;
        public Vector3 corePosition => transform.position + Vector3.up;
        public bool isEquipmentActivationAllowed => true;
    }

    public class CharacterMaster : MonoBehaviour
    {
        public uint money;
        public bool localPlayerAuthority;
        public CharacterBody body;
        public CharacterBody GetBody() => body;
    }

    public class HealthComponent : MonoBehaviour
    {
        public struct ItemCounts { public int armorPlate; }
        public struct HealthBarValues { public float healthFraction, shieldFraction, barrierFraction; }
        public static float lowHealthFraction = 0.25f;
        public float health = 100f, shield, barrier;
        public ItemCounts itemCounts;
        public CharacterBody body => GetComponent<CharacterBody>();
        public bool alive => health > 0;
        private float fullCombinedHealth => body.maxHealth + body.maxShield;
        public float combinedHealthFraction => (health + shield) / fullCombinedHealth;

        public HealthBarValues GetHealthBarValues() => new HealthBarValues
        {
            healthFraction = health / fullCombinedHealth,
            shieldFraction = shield / fullCombinedHealth,
            barrierFraction = barrier / fullCombinedHealth
        };
    }

    public class SkillDef : ScriptableObject { public float baseRechargeInterval = 1f; }

    public class GenericSkill
    {
        public SkillDef skillDef = new SkillDef();
        public float finalRechargeInterval;
        /// <summary>
        /// Copies the base interval unchanged, whereas the game's version also applies the skill's
        /// cooldown scale and flat reduction.
        /// </summary>
        public void RecalculateFinalRechargeInterval() => finalRechargeInterval = skillDef.baseRechargeInterval;
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill specialBonusStockSkill = new GenericSkill();
    }

    public enum DifficultyIndex { Invalid = -1, Easy, Normal, Hard, Eclipse1, Eclipse2, Eclipse3, Eclipse4, Eclipse5, Eclipse6, Eclipse7, Eclipse8 }

    public class Run : MonoBehaviour
    {
        public static Run instance;
        public DifficultyIndex selectedDifficulty = DifficultyIndex.Normal;
        public int participatingPlayerCount = 1;
        private void Awake() { instance = this; RunArtifactManager.instance = new RunArtifactManager(); }
        private void OnDestroy() { if (instance == this) { instance = null; } }
    }

    public class RunArtifactManager
    {
        public static RunArtifactManager instance;
        public HashSet<ArtifactDef> enabledArtifacts = new HashSet<ArtifactDef>();
        public bool IsArtifactEnabled(ArtifactDef artifactDef) => enabledArtifacts.Contains(artifactDef);
    }

    public enum TeamIndex { None = -1, Neutral, Player, Monster }

    public class TeamDef { public int softCharacterLimit = 40; }

    public static class TeamCatalog
    {
        private static TeamDef teamDef = new TeamDef();
        /// <summary>
        /// Ignores teamIndex and gives every team the same shared definition, whereas the game
        /// keeps one definition per team.
        /// </summary>
        public static TeamDef GetTeamDef(TeamIndex teamIndex) => teamDef;
    }

    public class TeamComponent : MonoBehaviour
    {
        public static event Action<TeamComponent, TeamIndex> onJoinTeamGlobal;
        public static event Action<TeamComponent, TeamIndex> onLeaveTeamGlobal;
        private static Dictionary<TeamIndex, List<TeamComponent>> members = new Dictionary<TeamIndex, List<TeamComponent>>();
        private TeamIndex _teamIndex = TeamIndex.None;

        public static IReadOnlyList<TeamComponent> GetTeamMembers(TeamIndex teamIndex) => List(teamIndex);
        private static List<TeamComponent> List(TeamIndex t) => members.TryGetValue(t, out var l) ? l : members[t] = new List<TeamComponent>();

        /// <summary>Changing team leaves the old one and joins the new one, raising the global events.</summary>
        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set
            {
                if (value == _teamIndex) { return; }
                TeamIndex old = _teamIndex;
                _teamIndex = value;
                if (old != TeamIndex.None) { List(old).Remove(this); onLeaveTeamGlobal?.Invoke(this, old); }
                if (value != TeamIndex.None) { List(value).Add(this); onJoinTeamGlobal?.Invoke(this, value); }
            }
        }

        private void OnDestroy() => teamIndex = TeamIndex.None;
    }

    public static class Util
    {
        public static string GenerateColoredString(string str, Color color)
        {
            byte B(float x) => (byte)Math.Round(Math.Clamp(x, 0f, 1f) * 255);
            return $"<color=#{B(color.r):X2}{B(color.g):X2}{B(color.b):X2}>{str}</color>";
        }
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public EntityStates.EntityState state;

        /// <summary>Switches at once: the old state exits, the new one enters.</summary>
        public void SetNextState(EntityStates.EntityState newState)
        {
            // Switches within this call, whereas the game's SetNextState only queues the state and
            // switches on the machine's next update.
            state?.OnExit();
            state = newState;
            newState.outer = this;
            newState.OnEnter();
        }

        private void FixedUpdate() => state?.FixedUpdate();
    }

    public class NetworkedBodyAttachment : MonoBehaviour
    {
        public CharacterBody attachedBody;
    }

    public static class LegacyResourcesAPI
    {
        private static Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

        /// <summary>One prefab per path, made on first load with the components the game gives it.</summary>
        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            // Any path yields a prefab, an empty one when the path is unknown, whereas the game's
            // resource loader gives null for a missing asset.
            if (!prefabs.TryGetValue(path, out GameObject prefab))
            {
                Type[] parts = path.EndsWith("HUDSimple") ? new[] { typeof(UI.HUD), typeof(UI.HealthBar), typeof(UI.EquipmentIcon) }
                    : path.EndsWith("VagrantNovaItemBodyAttachment") ? new[] { typeof(NetworkedBodyAttachment), typeof(EntityStateMachine) }
                    : new Type[0];
                prefab = new GameObject(path.Split('/').Last(), false);
                foreach (Type t in parts) { prefab.Attach(t); }
                prefabs[path] = prefab;
            }
            return (T)(UnityEngine.Object)prefab;
        }
    }

    public class Stage : MonoBehaviour
    {
        public bool usePod = true;
        private void Start() => On.RoR2.Stage.start.Wrap(self => { })(this);
    }

    public class Interactor : MonoBehaviour { }

    public class PurchaseInteraction : MonoBehaviour
    {
        /// <summary>
        /// Compared only with the activator's money here, whereas the game's check goes by the cost
        /// type, which can also be lunar coins, items or health.
        /// </summary>
        public int cost;

        /// <summary>The game's own check: the activator's master has the money.</summary>
        public bool CanBeAffordedByInteractor(Interactor activator) =>
            On.RoR2.PurchaseInteraction.canBeAfforded.Wrap((self, a) => a.GetComponent<CharacterBody>()?.master?.money >= self.cost)(this, activator);
    }

    public enum SceneIndex { Invalid = -1 }

    public class SceneDef : ScriptableObject { public SceneIndex sceneDefIndex; }

    public class BazaarController : MonoBehaviour
    {
        [Serializable]
        public struct SeerSceneOverride
        {
            public SceneDef sceneDef;
            public float overrideChance;
        }

        public SeerSceneOverride[] seerSceneOverrides = new SeerSceneOverride[0];
        /// <summary>
        /// Runs only the hooks and sets up no seer station itself, whereas the game picks the
        /// stations' scenes here.
        /// </summary>
        public void SetUpSeerStations() => On.RoR2.BazaarController.setUpSeerStations.Wrap(self => { })(this);
    }

    public class BossGroup : MonoBehaviour
    {
        public static event Action<BossGroup> onBossGroupDefeatedServer;
        public int bonusRewardCount;
        public bool scaleRewardsByPlayerCount = true;
        /// <summary>
        /// Only raises the event, whereas the game's method also drops the boss rewards.
        /// </summary>
        public void OnDefeatedServer() => onBossGroupDefeatedServer?.Invoke(this);
    }

    public class TeleporterInteraction : MonoBehaviour
    {
        public static TeleporterInteraction instance;
        public int shrineBonusStacks;
        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) { instance = null; } }
    }

    public class ShrineBossBehavior : MonoBehaviour
    {
        /// <summary>Adds a teleporter stack, then broadcasts the use message for the activator's body.</summary>
        internal static ILMethod addShrineStack = new ILMethod(
            I(OpCodes.Ldarg_0), I(OpCodes.Call, M(typeof(ShrineBossBehavior), nameof(AddTeleporterStack))),
            I(OpCodes.Ldarg_0), I(OpCodes.Ldarg_1), I(OpCodes.Call, M(typeof(ShrineBossBehavior), nameof(MakeUseMessage))),
            I(OpCodes.Call, M(typeof(Chat), nameof(Chat.SendBroadcastChat))),
            I(OpCodes.Ret));

        /// <summary>
        /// Only adds the stack and sends the message, whereas the game's method also counts the
        /// purchase and plays an effect.
        /// </summary>
        public void AddShrineStack(Interactor activator) => addShrineStack.Run(this, activator);

        private void AddTeleporterStack() { if (TeleporterInteraction.instance) { TeleporterInteraction.instance.shrineBonusStacks++; } }

        private Chat.SubjectFormatChatMessage MakeUseMessage(Interactor activator) => new Chat.SubjectFormatChatMessage
        {
            subjectAsCharacterBody = activator.GetComponent<CharacterBody>(),
            baseToken = "SHRINE_BOSS_USE_MESSAGE"
        };
    }

    public class EquipmentSlot : MonoBehaviour
    {
        /// <summary>Fires when the equipment button was just pressed and activation is allowed.</summary>
        internal static ILMethod fixedUpdate = Listing();
        public InputBankTest inputBank;
        public int activationCount;
        public CharacterBody characterBody => GetComponent<CharacterBody>();

        private static ILMethod Listing()
        {
            Instruction end = I(OpCodes.Ret);
            return new ILMethod(
                I(OpCodes.Ldarg_0), I(OpCodes.Ldfld, F(typeof(EquipmentSlot), nameof(inputBank))),
                I(OpCodes.Ldfld, F(typeof(InputBankTest), nameof(InputBankTest.activateEquipment))),
                I(OpCodes.Callvirt, M(typeof(InputBankTest.ButtonState), "get_justPressed")),
                I(OpCodes.Ldarg_0), I(OpCodes.Call, M(typeof(EquipmentSlot), "get_characterBody")),
                I(OpCodes.Callvirt, M(typeof(CharacterBody), "get_isEquipmentActivationAllowed")),
                I(OpCodes.Stloc_0), I(OpCodes.Ldloc_0), I(OpCodes.And), I(OpCodes.Brfalse, end),
                I(OpCodes.Ldarg_0), I(OpCodes.Call, M(typeof(EquipmentSlot), nameof(ExecuteIfReady))),
                end);
        }

        private void Awake() => inputBank = GetComponent<InputBankTest>();
        private void FixedUpdate() => fixedUpdate.Run(this);
        /// <summary>
        /// Just counts activations, whereas the game's ExecuteIfReady fires the equipment when it
        /// is ready.
        /// </summary>
        private void ExecuteIfReady() => activationCount++;
    }

    public class InputBankTest : MonoBehaviour
    {
        public class ButtonState
        {
            public bool down, wasDown;
            public bool justPressed => down && !wasDown;
            public void PushState(bool newState) { wasDown = down; down = newState; }
        }

        /// <summary>The key the player holds to use the equipment.</summary>
        public static KeyCode equipmentKey = KeyCode.Q;
        public ButtonState activateEquipment = new ButtonState();
        /// <summary>
        /// Reads the key straight from the keyboard, whereas in the game the player's controller
        /// fills the input bank.
        /// </summary>
        private void FixedUpdate() => activateEquipment.PushState(Input.GetKey(equipmentKey));
    }

    public class MapZone : MonoBehaviour { }

    public struct LayerIndex
    {
        public int intVal;
        public int mask => 1 << intVal;
        public static LayerIndex world = new LayerIndex { intVal = 11 };
        public static LayerIndex collideWithCharacterHullOnly = new LayerIndex { intVal = 15 };
        public static LayerIndex pickups = new LayerIndex { intVal = 13 };
        public static LayerIndex uiWorldSpace = new LayerIndex { intVal = 5 };
    }

    public class CameraRigController : MonoBehaviour
    {
        public static event Action<CameraRigController, GameObject> onCameraTargetChanged;
    }

    public class LocalUser
    {
        public CharacterMaster cachedMaster;
        public CharacterBody cachedBody => cachedMaster ? cachedMaster.GetBody() : null;
        public GameObject cachedBodyObject => cachedBody ? cachedBody.gameObject : null;
    }

    public static class LocalUserManager
    {
        public static List<LocalUser> localUsers = new List<LocalUser>();
        public static LocalUser GetFirstLocalUser() => localUsers.FirstOrDefault();
    }

    public static class Language
    {
        public static Dictionary<string, string> strings = new Dictionary<string, string>();
        public static string GetString(string token) => strings.TryGetValue(token, out string s) ? s : token;
    }

    public static class Chat
    {
        /// <summary>Every line broadcast to chat, in order.</summary>
        public static List<string> log = new List<string>();

        public abstract class ChatMessageBase { public abstract string ConstructChatString(); }

        public class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;
            public override string ConstructChatString() => Language.GetString(baseToken);
        }

        public abstract class SubjectChatMessage : ChatMessageBase
        {
            public CharacterBody subjectAsCharacterBody;
            public string baseToken;
            public string GetSubjectName() => subjectAsCharacterBody ? subjectAsCharacterBody.name : "???";

            /// <summary>The second-person token is used when the subject is the local player's body.</summary>
            protected string GetResolvedToken() => subjectAsCharacterBody && subjectAsCharacterBody == LocalUserManager.GetFirstLocalUser()?.cachedBody ? baseToken + "_2P" : baseToken;
        }

        public class SubjectFormatChatMessage : SubjectChatMessage
        {
            public override string ConstructChatString() => string.Format(Language.GetString(GetResolvedToken()), GetSubjectName());
        }

        public static void SendBroadcastChat(ChatMessageBase message) => log.Add(message.ConstructChatString());
    }

    public enum ConVarFlags { None = 0 }

    [AttributeUsage(AttributeTargets.Method)]
    public class ConCommandAttribute : Attribute
    {
        public string commandName;
        public ConVarFlags flags;
        public string helpText;
    }

    public struct ConCommandArgs
    {
        public List<string> userArgs;
        public int Count => userArgs.Count;
        public string this[int i] => userArgs[i];
    }

    public static class Console
    {
        /// <summary>Runs a typed line: the first word names a [ConCommand] method of any loaded assembly.</summary>
        public static void Run(string line)
        {
            // Splits on whitespace only, so a quoted argument with spaces becomes several words,
            // whereas the game's console keeps quoted text together and also resolves ConVars,
            // which this stub never finds.
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) { return; }
            MethodInfo command = AppDomain.CurrentDomain.GetAssemblies().Select(a => FindCommand(a, words[0])).FirstOrDefault(m => m != null);
            if (command == null) { Debug.Log($"\"{words[0]}\" is not a recognized ConCommand or ConVar."); return; }
            command.Invoke(null, new object[] { new ConCommandArgs { userArgs = words.Skip(1).ToList() } });
        }

        /// <summary>Assemblies whose types cannot all be read are skipped.</summary>
        private static MethodInfo FindCommand(Assembly assembly, string name)
        {
            try
            {
                return assembly.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    .FirstOrDefault(m => string.Equals(m.GetCustomAttribute<ConCommandAttribute>()?.commandName, name, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception) { return null; }
        }
    }
}

namespace RoR2.Navigation { public class NodeGraph { } }
namespace RoR2.Items { public class BaseItemBodyBehavior { } }
namespace RoR2.CharacterAI { public class BaseAI { } }
namespace HG.Reflection { public class SearchableAttribute : System.Attribute { } }

namespace HG
{
    public static class StringBuilderPool
    {
        private static Stack<StringBuilder> pool = new Stack<StringBuilder>();
        public static StringBuilder RentStringBuilder() => pool.Count > 0 ? pool.Pop() : new StringBuilder();
        public static StringBuilder ReturnStringBuilder(StringBuilder sb) { sb.Clear(); pool.Push(sb); return null; }
    }
}
