/*
 * Adds automatic equipment firing through two IL hooks, one on the equipment slot's per-tick
 * update and one on the equipment icon's display update. In the slot hook, a delegate decides
 * whether to fire for the first local user's body in Hold or Toggle mode, pacing activations with
 * a shared static timer, and its result is merged into the game's own activation flow. The icon
 * hook writes the current mode name into a text element, or clears it in Normal mode. DoSetup
 * installs both hooks.
 */
using MonoMod.Cil;
using RoR2;
using RoR2.UI;
using Mono.Cecil.Cil;
using HG;
using UnityEngine;
using System.Text;

namespace QolElements {
    internal static class Equipment {
        /// <summary>
        /// Seconds accumulated since the last automatic activation. It is shared by every slot, but
        /// the delegate returns before touching it for any body other than the local user's.
        /// </summary>
        private static float timer = 0.16666667f;
        internal static TextHud modeText;
        public static EquipMode currentMode = EquipMode.Normal;

        internal static void DoSetup() {
            IL.RoR2.EquipmentSlot.FixedUpdate += IL_EquipmentSlot_FixedUpdate;
            IL.RoR2.UI.EquipmentIcon.SetDisplayData += IL_EquipmentIcon_SetDisplayData;
        }

        private static void IL_EquipmentIcon_SetDisplayData(ILContext il) {
            ILCursor cursor = new ILCursor(il);
            // Inserts right after the hasEquipment getter. The delegate takes and returns nothing,
            // so the surrounding stack is left as it was.
            cursor.GotoNext(MoveType.After,
                a=>a.MatchCallOrCallvirt<EquipmentIcon.DisplayData>("get_hasEquipment")
            );
            cursor.EmitDelegate<System.Action>(() => {
                if (currentMode==EquipMode.Normal) {
                    modeText.UpdateText(string.Empty); return;
                }
                StringBuilder stringBuilder = HG.StringBuilderPool.RentStringBuilder();
                // Wraps the mode name in a size tag so it renders at 18 points regardless of the
                // label's font size.
                stringBuilder.AppendFormat("<size=18>{0}</size>",currentMode.ToString());
                modeText.UpdateText(stringBuilder);
                HG.StringBuilderPool.ReturnStringBuilder(stringBuilder);
            });
        }

        private static void IL_EquipmentSlot_FixedUpdate(ILContext il) {
            ILCursor cursor = new ILCursor(il);
            if (cursor.TryGotoNext(MoveType.After,
                    a=>a.MatchLdarg(0),
                    a=>a.MatchCall<EquipmentSlot>("get_characterBody"),
                    a=>a.MatchCallOrCallvirt<CharacterBody>("get_isEquipmentActivationAllowed"),
                    a=>a.MatchStloc(out _)
                )
            ) {
                // Steps back in front of the matched stloc and emits a Dup there, so a copy of the
                // activation-allowed flag stays on the stack after the original store. It then
                // moves past the stloc, and ldarg.0 adds the slot as the delegate's second
                // argument.
                cursor.Index--;
                cursor.Emit(OpCodes.Dup);
                cursor.Index++;
                cursor.Emit(OpCodes.Ldarg_0);
                cursor.EmitDelegate<System.Func<bool, EquipmentSlot, bool>>((isAllowed, self) => {
                    // No automatic firing happens in Normal mode, when the game disallows
                    // activation, or for any body other than the first local user's body object.
                    if (currentMode == EquipMode.Normal || !isAllowed || self.gameObject != LocalUserManager.GetFirstLocalUser().cachedBodyObject) { return false; }
                    float period;
                    if (currentMode == EquipMode.Hold) {
                        period = 1 / QLConfig.equipmentHoldFreq.Value;
                        // Releasing the key resets the timer to one full period, so the next press
                        // fires on its first tick: timer = period, plus one step, is at least
                        // period.
                        if (!self.inputBank.activateEquipment.down) {
                            timer = period;
                            return false;
                        }
                    } else {
                        period = 1 / QLConfig.equipmentToggleFreq.Value;
                    }
                    // Subtracting the period instead of zeroing keeps the leftover, so the average
                    // rate matches the frequency. For example, a frequency of 5 gives a period of
                    // 0.2 s, which at 0.02 s steps fires every 10 ticks.
                    timer += Time.fixedDeltaTime;
                    if (timer >= period) { timer -= period; return true; }
                    return false;
                });
                // Or combines the delegate's result with the value beneath it on the evaluation
                // stack.
                cursor.Emit(OpCodes.Or);
            } else { log.error("Failed EquipmentMode IL Hook: EquipmentSlot_FixedUpdate"); }
        }
    }
}
