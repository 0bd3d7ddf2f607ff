// Stand-in for the host's hook generator: each On.* event chains its hooks around the stand-in
// game method (the last added runs outermost, orig calls the next); each IL.* event runs the
// manipulator on that method's instruction listing when added, and rebuilds it when removed.
using System;
using System.Collections.Generic;
using MonoMod.Cil;

namespace On
{
    public class HookList<TOrig, THook> where TOrig : Delegate where THook : Delegate
    {
        private readonly List<THook> hooks = new List<THook>();
        private readonly Func<THook, TOrig, TOrig> bind;
        public HookList(Func<THook, TOrig, TOrig> bind) { this.bind = bind; }

        public void Add(THook hook) => hooks.Add(hook);

        public void Remove(THook hook)
        {
            int at = hooks.LastIndexOf(hook);
            if (at >= 0) { hooks.RemoveAt(at); }
        }

        /// <summary>The game's own body wrapped by every hook, the last added outermost.</summary>
        public TOrig Wrap(TOrig body)
        {
            foreach (THook hook in hooks.ToArray()) { body = bind(hook, body); }
            return body;
        }
    }
}

namespace On.RoR2.UI
{
    public static class HUD
    {
        public delegate void orig_Awake(global::RoR2.UI.HUD self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.UI.HUD self);
        public delegate void orig_OnDisable(global::RoR2.UI.HUD self);
        public delegate void hook_OnDisable(orig_OnDisable orig, global::RoR2.UI.HUD self);
        internal static HookList<orig_Awake, hook_Awake> awake = new HookList<orig_Awake, hook_Awake>((h, o) => s => h(o, s));
        internal static HookList<orig_OnDisable, hook_OnDisable> onDisable = new HookList<orig_OnDisable, hook_OnDisable>((h, o) => s => h(o, s));
        public static event hook_Awake Awake { add => awake.Add(value); remove => awake.Remove(value); }
        public static event hook_OnDisable OnDisable { add => onDisable.Add(value); remove => onDisable.Remove(value); }
    }

    public static class HealthBar
    {
        public delegate void orig_UpdateBarInfos(global::RoR2.UI.HealthBar self);
        public delegate void hook_UpdateBarInfos(orig_UpdateBarInfos orig, global::RoR2.UI.HealthBar self);
        internal static HookList<orig_UpdateBarInfos, hook_UpdateBarInfos> updateBarInfos = new HookList<orig_UpdateBarInfos, hook_UpdateBarInfos>((h, o) => s => h(o, s));
        public static event hook_UpdateBarInfos UpdateBarInfos { add => updateBarInfos.Add(value); remove => updateBarInfos.Remove(value); }
    }
}

namespace On.RoR2
{
    public static class Stage
    {
        public delegate void orig_Start(global::RoR2.Stage self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.Stage self);
        internal static HookList<orig_Start, hook_Start> start = new HookList<orig_Start, hook_Start>((h, o) => s => h(o, s));
        public static event hook_Start Start { add => start.Add(value); remove => start.Remove(value); }
    }

    public static class BazaarController
    {
        public delegate void orig_SetUpSeerStations(global::RoR2.BazaarController self);
        public delegate void hook_SetUpSeerStations(orig_SetUpSeerStations orig, global::RoR2.BazaarController self);
        internal static HookList<orig_SetUpSeerStations, hook_SetUpSeerStations> setUpSeerStations = new HookList<orig_SetUpSeerStations, hook_SetUpSeerStations>((h, o) => s => h(o, s));
        public static event hook_SetUpSeerStations SetUpSeerStations { add => setUpSeerStations.Add(value); remove => setUpSeerStations.Remove(value); }
    }

    public static class PurchaseInteraction
    {
        public delegate bool orig_CanBeAffordedByInteractor(global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator);
        public delegate bool hook_CanBeAffordedByInteractor(orig_CanBeAffordedByInteractor orig, global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator);
        internal static HookList<orig_CanBeAffordedByInteractor, hook_CanBeAffordedByInteractor> canBeAfforded = new HookList<orig_CanBeAffordedByInteractor, hook_CanBeAffordedByInteractor>((h, o) => (s, a) => h(o, s, a));
        public static event hook_CanBeAffordedByInteractor CanBeAffordedByInteractor { add => canBeAfforded.Add(value); remove => canBeAfforded.Remove(value); }
    }
}

namespace On.EntityStates.Railgunner.Reload
{
    public static class Reloading
    {
        public delegate void orig_FixedUpdate(global::EntityStates.Railgunner.Reload.Reloading self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::EntityStates.Railgunner.Reload.Reloading self);
        internal static HookList<orig_FixedUpdate, hook_FixedUpdate> fixedUpdate = new HookList<orig_FixedUpdate, hook_FixedUpdate>((h, o) => s => h(o, s));
        public static event hook_FixedUpdate FixedUpdate { add => fixedUpdate.Add(value); remove => fixedUpdate.Remove(value); }
    }
}

namespace On.EntityStates.VagrantNovaItem
{
    public static class DetonateState
    {
        public delegate void orig_OnEnter(global::EntityStates.VagrantNovaItem.DetonateState self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.VagrantNovaItem.DetonateState self);
        internal static HookList<orig_OnEnter, hook_OnEnter> onEnter = new HookList<orig_OnEnter, hook_OnEnter>((h, o) => s => h(o, s));
        public static event hook_OnEnter OnEnter { add => onEnter.Add(value); remove => onEnter.Remove(value); }
    }
}

namespace On.EntityStates.Toolbot
{
    public static class ToolbotStanceSwap
    {
        public delegate void orig_OnEnter(global::EntityStates.Toolbot.ToolbotStanceSwap self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Toolbot.ToolbotStanceSwap self);
        internal static HookList<orig_OnEnter, hook_OnEnter> onEnter = new HookList<orig_OnEnter, hook_OnEnter>((h, o) => s => h(o, s));
        public static event hook_OnEnter OnEnter { add => onEnter.Add(value); remove => onEnter.Remove(value); }
    }
}

namespace IL.RoR2
{
    public static class EquipmentSlot
    {
        public static event ILContext.Manipulator FixedUpdate { add => global::RoR2.EquipmentSlot.fixedUpdate.Add(value); remove => global::RoR2.EquipmentSlot.fixedUpdate.Remove(value); }
    }

    public static class ShrineBossBehavior
    {
        public static event ILContext.Manipulator AddShrineStack { add => global::RoR2.ShrineBossBehavior.addShrineStack.Add(value); remove => global::RoR2.ShrineBossBehavior.addShrineStack.Remove(value); }
    }
}

namespace IL.RoR2.UI
{
    public static class EquipmentIcon
    {
        public static event ILContext.Manipulator SetDisplayData { add => global::RoR2.UI.EquipmentIcon.setDisplayData.Add(value); remove => global::RoR2.UI.EquipmentIcon.setDisplayData.Remove(value); }
    }

    public static class HealthBar
    {
        public static event ILContext.Manipulator UpdateBarInfos { add => global::RoR2.UI.HealthBar.updateBarInfos.Add(value); remove => global::RoR2.UI.HealthBar.updateBarInfos.Remove(value); }
    }
}
