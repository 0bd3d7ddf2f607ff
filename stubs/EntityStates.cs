// Stand-in for the host game's entity states: the base state's clock, the Genesis item states,
// the Railgunner reload states and the Mult stance swap. The hooked OnEnter/FixedUpdate methods
// run through the On. stand-ins.
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;
        public CharacterBody characterBody => outer.GetComponent<CharacterBody>();
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
    }
}

namespace EntityStates.VagrantNovaItem
{
    public class BaseVagrantNovaItemState : EntityState
    {
        public CharacterBody attachedBody => outer.GetComponent<NetworkedBodyAttachment>().attachedBody;
        public int GetItemStack() => attachedBody && attachedBody.inventory ? attachedBody.inventory.GetItemCount(RoR2Content.Items.NovaOnLowHealth) : 0;
    }

    /// <summary>
    /// Unlike the game's states, this one and ChargeState only hold a base duration here: they run
    /// no logic and never move on to another state.
    /// </summary>
    public class RechargeState : BaseVagrantNovaItemState { public static float baseDuration = 30f; }

    public class ChargeState : BaseVagrantNovaItemState { public static float baseDuration = 3f; }

    public class DetonateState : BaseVagrantNovaItemState
    {
        public static float baseDuration = 3f;
        public float duration;
        public override void OnEnter() => On.EntityStates.VagrantNovaItem.DetonateState.onEnter.Wrap(self => self.duration = baseDuration)(this);
    }
}

namespace EntityStates.Railgunner.Reload
{
    public class Reloading : EntityState
    {
        public static float boostWindowDelay = 1f, boostWindowDuration = 0.5f;
        public float adjustedBoostWindowDelay, adjustedBoostWindowDuration;

        public override void OnEnter()
        {
            float attackSpeed = characterBody ? characterBody.attackSpeed : 1f;
            adjustedBoostWindowDelay = boostWindowDelay / attackSpeed;
            adjustedBoostWindowDuration = boostWindowDuration / attackSpeed;
        }

        public override void FixedUpdate() => On.EntityStates.Railgunner.Reload.Reloading.fixedUpdate.Wrap(self => self.BaseFixedUpdate())(this);
        private void BaseFixedUpdate() => base.FixedUpdate();
    }

    public class BoostConfirm : EntityState { }
}

namespace EntityStates.Toolbot
{
    public class ToolbotStanceSwap : EntityState
    {
        public float baseDuration = 0.5f;
        public float duration;
        public override void OnEnter() => On.EntityStates.Toolbot.ToolbotStanceSwap.onEnter.Wrap(self => self.duration = self.baseDuration / self.characterBody.attackSpeed)(this);
    }
}
