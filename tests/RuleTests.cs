/*
 * Checks the conditions under which holding the key and interacting seats the player. When a case
 * does not seat the player, the game's own interaction runs instead, and a tamed creature then
 * follows the player. Cases cover tameness, the CanMountLox switch, the held key, the encumbrance
 * modes and a seat already held by a remote rider.
 */
using UnityEngine;
using Xunit;

namespace Tests {
    public class RuleTests : HostTest {
        [Theory]
        [InlineData("", false, true)]
        [InlineData("[General]\nCanMountLox = false", true, true)]
        [InlineData("", true, false)]
        public void AnUntamedOrDisallowedCreatureOrNoKeyLeavesTheGamesOwnInteraction(string config, bool tamed, bool key) {
            Start(config);
            Humanoid lox = host.Spawn("Lox", tamed, 1);
            if (key) {
                Input.keysHeld.Add(KeyCode.LeftShift);
            }

            player.Interact(lox.gameObject, false);
            Assert.False(player.IsAttached());
            // A creature that was never ridden reads 0 for "rider", unlike the -1 left behind
            // after a rider leaves.
            Assert.Equal(0, Zdo(lox, "rider"));
            // Only a tamed creature takes up following, so an untamed one keeps a null follow
            // target.
            Assert.Equal(tamed ? player.gameObject : null, lox.GetBaseAI().m_follow);
        }

        [Theory]
        [InlineData("Ignore", 1000f, true)]
        [InlineData("Player", 300f, true)]
        [InlineData("Player", 301f, false)]
        [InlineData("Mount", 800f, true)]
        [InlineData("Mount", 801f, false)]
        public void EncumbranceModesStopTheMountOverTheirLimit(string mode, float carried, bool mounts) {
            // Player mode allows up to 300 carried weight and Mount mode up to the lox's 800.
            // Exactly the limit still mounts, while one over falls back to following. Ignore
            // mounts at any weight.
            Start($"[General]\nEncumbranceMounting = {mode}");
            player.m_inventory.AddItem(new ItemDrop.ItemData { m_weight = carried });
            Humanoid lox = MountNew();

            Assert.Equal(mounts, player.IsAttached());
            Assert.Equal(mounts ? null : player.gameObject, lox.GetBaseAI().m_follow);
        }

        [Theory]
        [InlineData(2f, false, false, false)]
        [InlineData(9f, false, false, true)]
        [InlineData(2f, true, false, true)]
        [InlineData(2f, false, true, true)]
        public void ARiderOverFourMetresAwayGoneOrOffFreesTheSeat(float riderX, bool riderLeaves, bool riderUnmounts, bool mounts) {
            Start();
            Humanoid wolf = host.Spawn("Wolf", true, 1);
            // With Bob at x = 2 the wolf stays taken. At x = 9 he is more than four metres away,
            // and leaving or unmounting also frees the seat for the local player.
            host.Run($"player Bob {riderX} 0 0");
            host.Run("remote Bob Mount 1");
            if (riderLeaves) {
                Object.Destroy(host.players["Bob"].gameObject);
            }

            if (riderUnmounts) {
                host.Run("remote Bob Unmount 1");
            }

            Input.keysHeld.Add(KeyCode.LeftShift);
            player.Interact(wolf.gameObject, false);
            Assert.Equal(mounts, player.IsAttached());
        }
    }
}
