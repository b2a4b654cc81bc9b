using System;
using System.IO;
using Example;
using UnityEngine;

//the tests share the plug-in's statics, the stand-ins' world and Harmony
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {
    //the example's host, started with a config file that the test writes, and closed after the test
    public abstract class HostTest : IDisposable {
        protected const string ConfigPath = "BepInEx/config/Ralnelor.MountUp.cfg";
        protected Host host;
        protected Player player => host.player;

        protected void Start(string config = "", params string[] customMounts) {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, config);
            host = new Host(customMounts);
        }

        //a tamed creature spawned beside the player, then the mount key held and interact pressed
        protected Humanoid MountNew(string prefab = "Lox", int level = 1) {
            Humanoid creature = host.Spawn(prefab, true, level);
            Input.keysHeld.Add(KeyCode.LeftShift);
            player.Interact(creature.gameObject, false);
            return creature;
        }

        protected static long Zdo(Character creature, string key) {
            return ZDOMan.instance.GetZDO(creature.GetZDOID()).GetLong(key);
        }

        protected bool CollisionsIgnored(Character creature) {
            return Physics.GetIgnoreCollision(player.GetComponent<Collider>(), creature.GetComponent<Collider>());
        }

        public void Dispose() {
            host?.Quit();
            File.Delete(ConfigPath);
        }
    }
}
