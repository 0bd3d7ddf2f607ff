/*
 * Shows the live number of monster-team members in a HUD text element, colored by how close that
 * number is to the team's soft character limit. While the counter's toggle is on, setup subscribes
 * to the global team join and leave events, and the toggle's change handler adds or removes those
 * subscriptions later. On each monster-team join or leave, the count is read from the team member
 * list and the text is rewritten.
 */
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using HG;

namespace QolElements {
    internal static class CountSpawns {
        internal static TextHud monsterHud;
        internal static void DoSetup() {
            // Kept false so the count stays on screen when the HUD's viewed target changes, since
            // TextHud otherwise blanks the label then.
            monsterHud.resetOnTargetChanged = false;

            if (monsterHud.enabled) {
                TeamComponent.onJoinTeamGlobal += JoinedTeam;
                TeamComponent.onLeaveTeamGlobal += LeftTeam;
                log.info("Monster Counter loaded");
            }

            monsterHud.toggleEntry.SettingChanged += ToggleEntry_SettingChanged;
        }

        private static void ToggleEntry_SettingChanged(object sender, System.EventArgs e) {
            if (monsterHud.enabled) {
                TeamComponent.onJoinTeamGlobal += JoinedTeam;
                TeamComponent.onLeaveTeamGlobal += LeftTeam;
                Debug.Log("Enabled Monster Counter");
            } else {
                TeamComponent.onJoinTeamGlobal -= JoinedTeam;
                TeamComponent.onLeaveTeamGlobal -= LeftTeam;
                Debug.Log("Disabled Monster Counter");
            }
        }

        private static void JoinedTeam(TeamComponent self, TeamIndex teamIndex) {
            if (teamIndex == TeamIndex.Monster) {
                MakeMonsterText(TeamComponent.GetTeamMembers(teamIndex).Count, TeamCatalog.GetTeamDef(teamIndex).softCharacterLimit);
            }
        }

        private static void LeftTeam(TeamComponent self, TeamIndex teamIndex) {
            if (teamIndex == TeamIndex.Monster) {
                MakeMonsterText(TeamComponent.GetTeamMembers(teamIndex).Count, TeamCatalog.GetTeamDef(teamIndex).softCharacterLimit);
            }
        }

        private static void MakeMonsterText(int count, int limit) {
            // With r = count/limit the color is (1, 1 − r/3, 1 − r). For example, 20 of a limit of
            // 40 gives (1, 0.83, 0.5), and zero gives white. At or above the limit the text is
            // green, which also covers a limit of 0 without dividing.
            Color col = count < limit ? new Color(1, 1 - (count / (float)limit) / 3, 1 - (count / (float)limit)) : Color.green;
            monsterHud.UpdateText(Util.GenerateColoredString(count.ToString(), col));
        }
    }
}
