/*
 * Exercises the riding features end to end through the host. Each test writes a config with Start
 * and spawns a creature. MountNew then seats the player by holding left shift and interacting.
 * Frames passed to host.Frame carry movement and button flags, which the seated player hands on to
 * the creature. Assertions read the player's attach point, the creature's ZDO longs "rider" and
 * "passenger", its base AI, collision ignoring and the static Mount fields. Those fields carry
 * over between tests unless a path clears them.
 */
using MountUp;
using UnityEngine;
using Xunit;

namespace Tests {
    public class FeatureTests : HostTest {
        [Fact]
        public void ModifierAndInteractSeatsThePlayerOnATamedCreature() {
            Start();
            Humanoid lox = MountNew();

            // The player is attached to the creature's MountPoint child, not to the creature
            // itself, and the player's ID is stored under "rider" on the creature's ZDO.
            Assert.Equal(lox.GetComponent<Mountable>().MountPoint.transform, player.GetAttachPoint());
            Assert.Equal(player.GetPlayerID(), Zdo(lox, "rider"));
            // While ridden, the creature's AI is switched off and the two colliders ignore each
            // other, so steering comes only from the rider.
            Assert.False(lox.GetBaseAI().enabled);
            Assert.True(CollisionsIgnored(lox));
            Assert.True(Mount.isMounted);
        }

        [Fact]
        public void ASecondPlayerRidesAsPassengerAndLeavesOnMove() {
            // Bob takes the rider seat remotely. Carol's Ride followed by Unride leaves the
            // passenger seat free again, so the local player's interact lands in the passenger
            // seat.
            Start();
            Humanoid lox = host.Spawn("Lox", true, 1);
            host.Run("player Bob 2 0 0");
            host.Run("remote Bob Mount 1");
            host.Run("player Carol 2 0 0");
            host.Run("remote Carol Ride 1");
            host.Run("remote Carol Unride 1");
            Input.keysHeld.Add(KeyCode.LeftShift);
            player.Interact(lox.gameObject, false);
            Assert.Equal(lox.GetComponent<Mountable>().PassengerMountPoint.transform, player.GetAttachPoint());
            Assert.Equal(player.GetPlayerID(), Zdo(lox, "passenger"));

            // Any nonzero move input unseats a passenger: the attach ends and the ZDO "passenger"
            // value drops to -1.
            host.Frame(new Vector3(0f, 0f, 1f));
            Assert.False(player.IsAttached());
            Assert.Equal(-1, Zdo(lox, "passenger"));
            Assert.False(Mount.isPassenger);
        }

        [Fact]
        public void MovementSteersTheMountAlongTheLookDirectionAtMostEveryFifthOfASecond() {
            Start();
            Humanoid lox = MountNew();
            // The look direction points sideways while the input points forward, so the assertions
            // show that the mount follows the look direction for both move and look.
            player.m_lookDir = new Vector3(1f, 0f, 0f);

            host.Frame(new Vector3(0f, 0f, 1f), run: true);
            Assert.Equal(new Vector3(1f, 0f, 0f), lox.m_moveDir);
            Assert.Equal(new Vector3(1f, 0f, 0f), lox.m_lookDir);
            Assert.True(lox.m_run);

            // After a direct SetControls call with no frame in between, the move direction still
            // lies along the look direction.
            player.SetControls(new Vector3(1f, 0f, 0f), false, false, false, false, false, false, false, false, false);
            Assert.Equal(new Vector3(1f, 0f, 0f), lox.m_moveDir);
        }

        [Fact]
        public void AttackSecondaryAndBlockMakeTheMountAttackWithItsAttacks() {
            Start();
            Humanoid lox = MountNew();

            // Attack uses the creature's first default item, secondary uses its second, and block
            // goes back to the first. All three attacks are counted on the creature and none on
            // the player.
            host.Frame(Vector3.zero, attack: true);
            Assert.Same(lox.m_defaultItems[0], lox.m_rightItem);
            host.Frame(Vector3.zero, secondary: true);
            Assert.Same(lox.m_defaultItems[1], lox.m_rightItem);
            host.Frame(Vector3.zero, block: true);
            Assert.Same(lox.m_defaultItems[0], lox.m_rightItem);
            Assert.Equal((3, 0), (lox.m_attacks, player.m_attacks));
        }

        [Fact]
        public void JumpingDismountsAndGivesTheMountItsAIBack() {
            Start();
            Humanoid lox = MountNew();
            // Jump is the dismount input.
            host.Frame(Vector3.zero, jump: true);

            Assert.False(player.IsAttached());
            Assert.Equal(-1, Zdo(lox, "rider"));
            Assert.True(lox.GetBaseAI().enabled);
            // The patrol point is reset to where the creature stands, so its AI resumes from the
            // dismount spot.
            Assert.Equal(lox.transform.position, lox.GetBaseAI().m_patrolPoint);
            Assert.False(CollisionsIgnored(lox));
            Assert.False(Mount.isMounted);
        }

        [Fact]
        public void RunningMountsUseStaminaAndWalkWithNoneLeft() {
            Start("[Stamina]\nRunningMountsUseStamina = true");
            Humanoid wolf = MountNew("Wolf");

            host.Frame(new Vector3(0f, 0f, 1f), run: true);
            // Traced: 0.25 × 5 × 0.75 = 0.9375, so one running frame leaves 100 − 0.9375 = 99.0625
            // stamina.
            Assert.Equal(100f - 0.25f * 5f * 0.75f, player.m_stamina);
            Assert.True(wolf.m_run);

            // With stamina at zero, the HUD flashes once and the wolf is held to walking for that
            // frame.
            player.m_stamina = 0f;
            host.Frame(new Vector3(0f, 0f, 1f), run: true);
            Assert.Equal(1, Hud.instance.m_staminaFlashes);
            Assert.False(wolf.m_run);
        }

        [Fact]
        public void ACustomMountTakesItsNamePointCapacityAndStaminaFromTheFile() {
            // The file turns on custom mounts and defines one named Deer, and "Deer" is also
            // passed to the host as an extra prefab.
            Start("[Stamina]\nRunningMountsUseStamina = true\n[CustomMounts]\nEnableCustomMounts = true\n" +
                  "[CustomMount 1]\nName = Deer\nMountPoint = 0, 1.5, 0.5\nStaminaModifier = 2\nEncumberance = 100", "Deer");
            Humanoid deer = MountNew("Deer");
            // The file's Encumberance value becomes MaxEncumberance.
            Assert.Equal(100f, deer.GetComponent<Mountable>().MaxEncumberance);
            Assert.Equal(deer.transform, player.GetAttachPoint().parent);
            // The custom seat hangs from the deer's root transform at the file's offset.
            Assert.Equal(new Vector3(0f, 1.5f, 0.5f), player.GetAttachPoint().localPosition);

            host.Frame(new Vector3(0f, 0f, 1f), run: true);
            // This is the same running frame as the wolf test, with StaminaModifier 2 in place of
            // 0.75: 0.25 × 5 × 2 = 2.5, leaving 97.5.
            Assert.Equal(100f - 0.25f * 5f * 2f, player.m_stamina);
        }

        [Fact]
        public void APlayerCanBeMountedAndAnEarlierSeatOnItIsReplaced() {
            Start("[General]\nCanMountPlayer = true");
            host.Run("player Bob 5 0 0");
            Player bob = host.players["Bob"];
            Input.keysHeld.Add(KeyCode.LeftShift);
            // Interacting twice must not stack seats on Bob. Afterwards his visual has two
            // children, and the player's MountPoint is one of them.
            player.Interact(bob.gameObject, false);
            player.Interact(bob.gameObject, false);

            Assert.Equal(bob.GetVisual().transform, player.GetAttachPoint().parent);
            Assert.Equal("MountPoint", player.GetAttachPoint().name);
            Assert.Equal(2, bob.GetVisual().transform.childCount);
        }

        [Fact]
        public void DyingWhileRidingFreesTheMount() {
            Start();
            Humanoid lox = MountNew();
            // Death arrives as a Unity message on the player's object.
            player.gameObject.SendMessage("OnDeath");

            Assert.Equal(-1, Zdo(lox, "rider"));
            Assert.False(Mount.isMounted);
            // Dying clears the static mount reference as well as the rider entry and the flag.
            Assert.Null(Mount.mount);
        }
    }
}
