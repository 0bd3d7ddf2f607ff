/*
 * Adds two optional chat messages for boss encounters. When a boss group is defeated on the
 * server, a broadcast tells players how many items each one gets. An IL hook on the mountain
 * shrine's stack method swaps that shrine's chat message for a plain one ending with the
 * teleporter's current bonus stack count. Each feature has its own toggle: DoSetup installs the
 * hook only when it is enabled, and the SettingChanged handlers add or remove it later.
 */
using MonoMod.Cil;
using RoR2;
using System;
using UnityEngine;
using static RoR2.BossGroup;

namespace QolElements
{
    internal static class Mountain
    {
        internal static void DoSetup()
        {
            //to emit a chat message on mountain shrine interact after adding 1 to shrine stacks
            if (QLConfig.mountainRewardToggle.Value)
            {
                BossGroup.onBossGroupDefeatedServer += BossGroup_onBossGroupDefeatedServer;
            }
            if (QLConfig.mountainInteractToggle.Value)
            {
                IL.RoR2.ShrineBossBehavior.AddShrineStack += AddShrineStack_IL;
            }
            if(QLConfig.mountainRewardToggle.Value || QLConfig.mountainInteractToggle.Value)
            {
                log.info($"Mountain Counter loaded");
            }
            QLConfig.mountainRewardToggle.SettingChanged += MountainRewardToggle_SettingChanged;
            QLConfig.mountainInteractToggle.SettingChanged += MountainInteractToggle_SettingChanged;
        }

        private static void MountainRewardToggle_SettingChanged(object sender, EventArgs e)
        {
            if (QLConfig.mountainRewardToggle.Value)
            {
                BossGroup.onBossGroupDefeatedServer += BossGroup_onBossGroupDefeatedServer;
                UnityEngine.Debug.Log("Enabled Mountain on boss reward message");
            }
            else
            {
                BossGroup.onBossGroupDefeatedServer -= BossGroup_onBossGroupDefeatedServer;
                UnityEngine.Debug.Log("Disabled Mountain on boss reward message");
            }
        }

        private static void MountainInteractToggle_SettingChanged(object sender, EventArgs e)
        {
            if (QLConfig.mountainInteractToggle.Value)
            {
                IL.RoR2.ShrineBossBehavior.AddShrineStack += AddShrineStack_IL;
                UnityEngine.Debug.Log("Enabled Mountain on shrine interact message");
            }
            else
            {
                IL.RoR2.ShrineBossBehavior.AddShrineStack -= AddShrineStack_IL;
                UnityEngine.Debug.Log("Disabled Mountain on shrine interact message");
            }
        }

        /// <summary>
        /// Sends the message only when rewards are split per player and worth reporting: more than
        /// one participating player, at least one bonus stack, and a group that scales rewards by
        /// player count.
        /// </summary>
        private static void BossGroup_onBossGroupDefeatedServer(BossGroup self)
        {
            int players = Run.instance.participatingPlayerCount;
            // The base drop plus each bonus stack; with 2 players and 3 bonus stacks itemsEach is 4
            // and totalItems is 8.
            int itemsEach = 1 + self.bonusRewardCount;
            int totalItems = players * itemsEach;

            if (players > 1 && itemsEach > 1 && self.scaleRewardsByPlayerCount)
            {
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                {
                    baseToken = $"{totalItems} items over {players} players is <b>{itemsEach}</b> items each"
                });
            }
        }

        /// <summary>
        /// Moves the cursor to just before the first SendBroadcastChat call; GotoNext throws if no
        /// such call exists, so the hook then fails to apply. The emitted delegate consumes the
        /// SubjectFormatChatMessage that was about to be passed and leaves a SimpleChatMessage in
        /// its place, so the call broadcasts the rebuilt text instead.
        /// </summary>
        private static void AddShrineStack_IL(ILContext il)
        {
            ILCursor c = new ILCursor(il);

            c.GotoNext(x => x.MatchCallOrCallvirt(typeof(Chat), "SendBroadcastChat"));
            c.EmitDelegate<Func<Chat.SubjectFormatChatMessage, Chat.SimpleChatMessage>>((subject) =>
            {
                // Stays empty when no teleporter exists, so the message then carries no count.
                string add = "";
                if (TeleporterInteraction.instance)
                {
                    add = $" {TeleporterInteraction.instance.shrineBonusStacks}";
                }
                // The token is resolved with "_2P" removed and formatted with the subject's name
                // as {0}. The count is appended after that, so a stack count of 3 adds " 3".
                return new Chat.SimpleChatMessage
                {
                    baseToken = string.Format(Language.GetString(subject.baseToken.Replace("_2P", "")), subject.GetSubjectName()) + add
                };
            });
        }
    }
}
