/*
 * Checks the plug-in's load and unload, which prefabs it marks as mountable, and how another
 * client's mount requests reach a creature. Loading reads the written file and writes default keys
 * back into it. It then fills the custom mount tables and applies Harmony patches under the
 * plug-in's ID. Quitting the host removes those patches again.
 */
using System.IO;
using HarmonyLib;
using MountUp;
using Xunit;

namespace Tests {
    public class PluginTests : HostTest {
        [Fact]
        public void LoadingBindsTheFileOverTheDefaultsAndPatches_UnloadingUnpatches() {
            Start("[CustomMounts]\nEnableCustomMounts = true\nCustomMountCount = 2\n\n[CustomMount 1]\nName = Deer\n\n" +
                  "[CustomMount 2]\nName = Hare\nMountPointType = Wolf\nMountPoint = 9, 9, 9\n");

            // Custom mounts are keyed by name in file order.
            Assert.True(Mount.customMountsEnabled.Value);
            Assert.Equal(new[] { "Deer", "Hare" }, Mount.mountNameDict.Keys);
            // Hare's MountPointType Wolf wins over its explicit 9, 9, 9, so its point equals the
            // wolf default.
            Assert.Equal(Mount.wolfMountPos, Mount.customMountPoints[1].Value);
            // Keys missing from the written file are filled in with their defaults.
            Assert.Contains("CanMountLox = true", File.ReadAllText(ConfigPath));
            Assert.True(Harmony.HasAnyPatches("Ralnelor.MountUp"));

            host.Quit();
            Assert.False(Harmony.HasAnyPatches("Ralnelor.MountUp"));
        }

        [Fact]
        public void SetupObjectDBMarksLoxWolfAndBoarButNotOtherTameables() {
            Start("", "Deer");

            Mountable lox = host.prefabs["Lox"].GetComponent<Mountable>();
            Mountable boar = host.prefabs["Boar"].GetComponent<Mountable>();
            // Lox takes a passenger and up to 800 weight, while boar takes no passenger and up to
            // 400.
            Assert.Equal(("Lox", true, 800f), (lox.Type, lox.CanHavePassenger, lox.MaxEncumberance));
            Assert.Equal(("Boar", false, 400f), (boar.Type, boar.CanHavePassenger, boar.MaxEncumberance));
            // With the empty config, the Deer prefab gets no Mountable.
            Assert.Null(host.prefabs["Deer"].GetComponent<Mountable>());
        }

        [Fact]
        public void AnotherClientsMountAndUnmountReachTheCreature() {
            Start();
            Humanoid lox = host.Spawn("Lox", true, 1);
            host.Run("player Bob 2 0 0");

            // A remote Mount sets the rider and stops the creature's AI, just as a local mount
            // does, and Unmount reverses both.
            host.Run("remote Bob Mount 1");
            Assert.Equal(host.players["Bob"].GetPlayerID(), Zdo(lox, "rider"));
            Assert.False(lox.GetBaseAI().enabled);

            host.Run("remote Bob Unmount 1");
            Assert.Equal(-1, Zdo(lox, "rider"));
            Assert.True(lox.GetBaseAI().enabled);
        }
    }
}
