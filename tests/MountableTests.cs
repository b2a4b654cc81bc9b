/*
 * Checks where a Mountable places its seats and how it changes a ridden creature's speeds. By
 * default, seats hang from the creature's root at the lox offsets. With UseTightMountPoints they
 * hang from the spine bone reached by the path in the test, falling back to the root when that
 * path is gone. Speed modifiers from the config hold only while the creature is ridden.
 */
using MountUp;
using UnityEngine;
using Xunit;

namespace Tests {
    public class MountableTests : HostTest {
        [Fact]
        public void SeatsSitOnTheCreatureOrOnTheBoneThatTheTightPathReaches() {
            Start();
            Mountable loose = host.Spawn("Lox", true, 1).GetComponent<Mountable>();
            Assert.Equal(loose.transform, loose.MountPoint.transform.parent);
            Assert.Equal(Mount.loxMountPos, loose.MountPoint.transform.localPosition);
            Assert.Equal(Mount.loxPassengerPos, loose.PassengerMountPoint.transform.localPosition);
            // The host is closed before the second Start so that the new config is read by a fresh
            // host.
            host.Quit();

            Start("[General]\nUseTightMountPoints = true");
            Mountable tight = host.Spawn("Lox", true, 1).GetComponent<Mountable>();
            Assert.Equal(tight.transform.Find("offset/Armature/Root/Hip/spine1/Spine2"), tight.MountPoint.transform.parent);
            Assert.Equal(Mount.altLox, tight.MountPoint.transform.localPosition);

            // Removing "offset" from the prefab breaks the bone path, so the next spawn takes the
            // root fallback.
            Object.Destroy(host.prefabs["Lox"].transform.Find("offset").gameObject);
            Mountable noBone = host.Spawn("Lox", true, 1).GetComponent<Mountable>();
            Assert.Equal(noBone.transform, noBone.MountPoint.transform.parent);
            Assert.Equal(Mount.loxMountPos, noBone.MountPoint.transform.localPosition);
        }

        [Fact]
        public void ARiddenMountRunsAtItsModifiedSpeedsAndGetsItsOwnBackAfter() {
            Start("[Speed]\nUseSpeedModifiers = true\nBaseSpeedModifier = 2\nWalkSpeedModifier = 0.5\nRunSpeedModifier = 1\nLevelSpeedModifier = 0.25");
            Humanoid lox = MountNew("Lox", 3);
            // At level 3 with these modifiers, the ridden lox walks at 6 and runs at 21.
            Assert.Equal((6f, 21f), (lox.m_walkSpeed, lox.m_runSpeed));

            // A second MountSpeeds call changes nothing, so the modifiers are not applied twice.
            lox.GetComponent<Mountable>().MountSpeeds();
            Assert.Equal((6f, 21f), (lox.m_walkSpeed, lox.m_runSpeed));

            host.Frame(Vector3.zero, jump: true);
            // After the jump dismount, the lox's own speeds of 2 and 6 come back.
            Assert.Equal((2f, 6f), (lox.m_walkSpeed, lox.m_runSpeed));
        }
    }
}
