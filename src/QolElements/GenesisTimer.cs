/*
 * Shows a countdown in a HUD text element to the next detonation of the vagrant nova item for the
 * body the HUD is targeting. A component added to the item's body-attachment prefab reads the
 * attachment's state machine on each physics tick. It adds the remaining time of the current state
 * to the full lengths of the states that come after it before the next detonation: detonate, then
 * recharge, then charge. A hook on the detonate state's OnEnter divides that state's duration by
 * the item stack. Once the time reaches zero, a gray "Ready" text fades out.
 */
using RoR2;
using EntityStates.VagrantNovaItem;
using System.Text;
using UnityEngine;

namespace QolElements {
    internal class GenesisTimer : MonoBehaviour {
        internal static TextHud genesisTextHud;

        private EntityStateMachine stateMachine;

        private NetworkedBodyAttachment bodyAttachment;

        /// <summary>
        /// Alpha of the "Ready" text. It falls by 0.75 per tick after the countdown ends, taking
        /// 340 ticks from 255 to zero, and is reset to 255 while a countdown is showing.
        /// </summary>
        private float alpha = 255f;

        internal static void DoSetup() {
            if (genesisTextHud.enabled) {
                LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/BodyAttachments/VagrantNovaItemBodyAttachment").AddComponent<GenesisTimer>();
                On.EntityStates.VagrantNovaItem.DetonateState.OnEnter+=DetonateState_OnEnter;
                log.info("Genesis Timer loaded");
            }
            genesisTextHud.toggleEntry.SettingChanged+= ToggleEntry_SettingChanged;
        }

        private static void ToggleEntry_SettingChanged(object sender, System.EventArgs e) {
            if (genesisTextHud.enabled) {
                GameObject genesisBodyAttachment = LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/BodyAttachments/VagrantNovaItemBodyAttachment");
                if (!genesisBodyAttachment.GetComponent<GenesisTimer>()) { genesisBodyAttachment.AddComponent<GenesisTimer>(); }
                On.EntityStates.VagrantNovaItem.DetonateState.OnEnter += DetonateState_OnEnter;
                Debug.Log("Enabled Genesis Timer");
            } else {
                On.EntityStates.VagrantNovaItem.DetonateState.OnEnter -= DetonateState_OnEnter;
                Debug.Log("Disabled Genesis Timer");
            }
        }

        private static void DetonateState_OnEnter(On.EntityStates.VagrantNovaItem.DetonateState.orig_OnEnter orig, EntityStates.VagrantNovaItem.DetonateState self) {
            // Divides only after the original OnEnter has set the duration: 3 stacks cut it to a
            // third, and a single stack leaves it unchanged.
            orig(self);
            int count = self.GetItemStack();
            if (count>1)
                self.duration /= count;
        }

        private void OnEnable() {
            stateMachine = GetComponent<EntityStateMachine>();
            if (!stateMachine) { log.warning("Genesis: null stateMachine"); }
            bodyAttachment = GetComponent<NetworkedBodyAttachment>();
            if (!bodyAttachment) { log.error("Genesis: Failed to get body attachment"); }
        }

        private void FixedUpdate() {
            // Updates only for the attachment whose body's master the HUD currently targets, so
            // other bodies' attachments do not overwrite the shared text.
            if (!genesisTextHud.enabled || TextHud.hud?.targetMaster!=bodyAttachment.attachedBody?.master) { return; }

            EntityStates.EntityState state = stateMachine.state;
            if (state==null) { log.warning("Genesis: null State"); }

            // Starts at minus the time already spent in the current state; each branch then adds
            // the full time from that state's start to the next detonation.
            float timeLeft = -state.fixedAge;
            if (state is EntityStates.VagrantNovaItem.RechargeState) { timeLeft+=Recharge(state as BaseVagrantNovaItemState); }
            else if (state is EntityStates.VagrantNovaItem.ChargeState) { timeLeft+=Charge(state as BaseVagrantNovaItemState); }
            else if (state is EntityStates.VagrantNovaItem.DetonateState) { timeLeft+=Detonate(state as DetonateState); }
            else { timeLeft=0; }

            StringBuilder stringBuilder = HG.StringBuilderPool.RentStringBuilder();
            if (timeLeft <= 0) {
                if (alpha>0) {
                    alpha-=0.75f;
                    // Gray with the alpha byte appended as two hex digits, which forms an
                    // eight-digit color.
                    stringBuilder.AppendFormat("<color=#999999{0:X2}>Ready</color>", (byte)alpha);
                } else {
                    stringBuilder.Append("");
                }
            } else {
                alpha = 255;
                // The third color byte is 15·(t − 1.5) clamped to 0–255. It falls from 255 at 18.5
                // s left to 0 at 1.5 s, turning #ffe5ff into yellow #ffe500. Below 2.8 s one
                // decimal place is shown.
                stringBuilder.AppendFormat("<color=#ffe5{0:X2}ff>{1}</color>", (byte)Mathf.Clamp(15f*(timeLeft-1.5f), 0, 255), timeLeft<2.8f ? timeLeft.ToString("0.0") : timeLeft.ToString("0"));
            }
            genesisTextHud.UpdateText(stringBuilder);
            HG.StringBuilderPool.ReturnStringBuilder(stringBuilder);
        }

        private float Recharge(BaseVagrantNovaItemState state) {
            // Recharge takes its base duration divided by stack + 1, so 2 stacks cut it to a
            // third, followed by a full charge.
            return EntityStates.VagrantNovaItem.RechargeState.baseDuration / (state.GetItemStack()+1) + Charge(state);
        }

        private float Charge(BaseVagrantNovaItemState state) {
            // Charge time is divided by attack speed, so double attack speed halves it. Without an
            // attached body a speed of 1 is used.
            return EntityStates.VagrantNovaItem.ChargeState.baseDuration / (state.attachedBody ? state.attachedBody.attackSpeed : 1f);
        }

        private float Detonate(DetonateState state) {
            return state.duration + Recharge(state);
        }

        private void OnDisable() {
            // Blanks the shared text when this attachment's component is disabled.
            genesisTextHud.UpdateText("");
        }
    }
}
