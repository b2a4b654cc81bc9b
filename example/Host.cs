using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MountUp;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example {
    //plays the game's part around the plug-in: the loader, the creatures, the main menu, the game and the local player's input
    public class Host {
        public readonly GameObject plugin;
        public readonly Dictionary<string, GameObject> prefabs = new();
        public readonly List<Humanoid> creatures = new();
        public readonly Dictionary<string, Player> players = new();
        public readonly Player player;

        public Host(IEnumerable<string> customMounts) {
            plugin = new GameObject("BepInEx_Manager");
            plugin.AddComponent<Mount>();
            foreach (string name in new[] { "Lox", "Wolf", "Boar" }.Concat(customMounts)) {
                prefabs[name] = MakeCreature(name);
            }

            new GameObject("FejdStartup").AddComponent<FejdStartup>().gameObject.SendMessage("SetupObjectDB");
            Game game = new GameObject("Game").AddComponent<Game>();
            game.GetPlayerProfile().m_playerID = 1;
            player = Player.m_localPlayer = MakePlayer("You", 1);
            game.gameObject.SendMessage("Start");
        }

        private static GameObject MakeCreature(string name) {
            var go = new GameObject(name);
            go.AddComponent<ZNetView>();
            go.AddComponent<Collider>();
            go.AddComponent<BaseAI>();
            AddChild(go.transform, "Visual");
            Transform bone = go.transform;
            foreach (string part in "offset/Armature/Root/Hip/spine1/Spine2".Split('/')) {
                bone = AddChild(bone, part);
            }

            Humanoid creature = go.AddComponent<Humanoid>();
            creature.m_name = name;
            creature.m_walkSpeed = 2f;
            creature.m_runSpeed = 6f;
            creature.m_defaultItems = new[] {
                new ItemDrop.ItemData { m_name = name + " attack" }, new ItemDrop.ItemData { m_name = name + " secondary" }
            };
            go.AddComponent<Tameable>();
            return go;
        }

        private Player MakePlayer(string name, long playerID) {
            var go = new GameObject(name);
            go.AddComponent<ZNetView>();
            go.AddComponent<Collider>();
            AddChild(AddChild(go.transform, "Visual"), "Body");
            Player p = go.AddComponent<Player>();
            p.m_name = name;
            p.m_playerID = playerID;
            players[name] = p;
            return p;
        }

        private static Transform AddChild(Transform parent, string name) {
            return new GameObject(name) { transform = { parent = parent } }.transform;
        }

        public void Run(string line) {
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try {
                switch (w.FirstOrDefault()) {
                    case null:
                        break;
                    case "spawn":
                        Spawn(w[1], w.Contains("tame"), Array.IndexOf(w, "level") is int at and > 0 ? int.Parse(w[at + 1]) : 1);
                        break;
                    case "player":
                        if (!players.TryGetValue(w[1], out Player other)) {
                            other = MakePlayer(w[1], players.Count + 1);
                        }

                        other.transform.position = new Vector3(Number(w[2]), Number(w[3]), Number(w[4]));
                        break;
                    case "remote":
                        Humanoid target = Creature(w[3]);
                        ZRoutedRpc.instance.InvokeRoutedRPC(target.GetOwner(), w[2], players[w[1]].GetPlayerID(), target.GetZDOID());
                        break;
                    case "key":
                        KeyCode key = Enum.Parse<KeyCode>(w[1], true);
                        if (w[2] == "down") {
                            Input.keysHeld.Add(key);
                        }
                        else {
                            Input.keysHeld.Remove(key);
                        }

                        break;
                    case "carry":
                        player.m_inventory.AddItem(new ItemDrop.ItemData { m_name = "load", m_weight = Number(w[1]) });
                        break;
                    case "interact":
                        player.Interact(int.TryParse(w[1], out _) ? Creature(w[1]).gameObject : players[w[1]].gameObject, false);
                        break;
                    case "move":
                        Frame(new Vector3(Number(w[1]), 0f, Number(w[2])), run: w.Contains("run"));
                        break;
                    case "jump" or "crouch" or "attack" or "secondary" or "block":
                        Frame(Vector3.zero, w[0] == "attack", w[0] == "secondary", w[0] == "block", w[0] == "jump", w[0] == "crouch");
                        break;
                    case "die":
                        player.gameObject.SendMessage("OnDeath");
                        break;
                    default:
                        Console.WriteLine($"unknown command: {w[0]}");
                        break;
                }
            }
            catch (Exception e) when (e is FormatException or ArgumentException or IndexOutOfRangeException or KeyNotFoundException) {
                Console.WriteLine($"cannot do '{line}': {e.Message}");
            }
        }

        public Humanoid Spawn(string prefab, bool tame, int level) {
            Humanoid creature = Object.Instantiate(prefabs[prefab]).GetComponent<Humanoid>();
            creature.transform.position = player.transform.position + new Vector3(2f, 0f, 0f);
            creature.m_tamed = tame;
            creature.m_level = level;
            creatures.Add(creature);
            Console.WriteLine($"#{creatures.Count} {creature.name}");
            return creature;
        }

        private Humanoid Creature(string number) {
            return creatures[int.Parse(number) - 1];
        }

        private static float Number(string text) {
            return float.Parse(text, CultureInfo.InvariantCulture);
        }

        //one frame of the local player's controls: the clock moves on, then SetControls, then the stamina check
        public void Frame(Vector3 move, bool attack = false, bool secondary = false, bool block = false, bool jump = false,
            bool crouch = false, bool run = false) {
            Time.deltaTime = 0.25f;
            Time.time += Time.deltaTime;
            player.SetControls(move, attack, attack, secondary, block, block, jump, crouch, run, false);
            player.gameObject.SendMessage("FixedUpdate");
        }

        public void Print() {
            Transform seat = player.GetAttachPoint();
            Transform seatOwner = seat;
            while (seatOwner && seatOwner.parent) {
                seatOwner = seatOwner.parent;
            }

            Console.WriteLine($"you: {(seat ? $"seated at {seat.name} of {seatOwner.name}" : "not seated")}, " +
                              $"stamina {player.m_stamina:F1} (bar flashed {Hud.instance.m_staminaFlashes}x), weight {player.m_inventory.GetTotalWeight():F1}");
            for (int i = 0; i < creatures.Count; i++) {
                Humanoid c = creatures[i];
                ZDO zdo = ZDOMan.instance.GetZDO(c.GetZDOID());
                BaseAI ai = c.GetBaseAI();
                Console.WriteLine($"#{i + 1} {c.name}: {(c.GetComponent<Mountable>() ? "mountable" : "not mountable")}, " +
                                  $"{(c.IsTamed() ? "tamed" : "wild")}, rider {zdo.GetLong("rider")}, passenger {zdo.GetLong("passenger")}, " +
                                  $"AI {(ai.enabled ? "on" : "off")}, follows {(ai.m_follow ? ai.m_follow.name : "nobody")}, " +
                                  $"collisions with you {(Physics.GetIgnoreCollision(player.GetComponent<Collider>(), c.GetComponent<Collider>()) ? "off" : "on")}, " +
                                  $"move {c.m_moveDir}, look {c.m_lookDir}, {(c.m_run ? "running" : "walking")}, " +
                                  $"speeds {c.m_walkSpeed:F2}/{c.m_runSpeed:F2}, holds {c.m_rightItem?.m_name ?? "nothing"}, attacks {c.m_attacks}");
            }
        }

        //the loader destroys the plug-in on exit, then the game closes
        public void Quit() {
            Object.Destroy(plugin);
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>()) {
                Object.Destroy(go);
            }

            Input.keysHeld.Clear();
        }
    }
}
