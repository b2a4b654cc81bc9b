using UnityEngine;

namespace MountUp {
    //added to the tameable prefabs at SetupObjectDB; each creature spawned from one gets its seats
    public class Mountable : MonoBehaviour {
        public string Type;
        public bool CanHavePassenger;
        public float MaxEncumberance;
        public GameObject MountPoint;
        public GameObject PassengerMountPoint;

        private float walkSpeed, runSpeed;

        private void Awake() {
            if (Type == null) {
                //the prefab itself, before SetupObjectDB has marked it
                return;
            }

            Character character = GetComponent<Character>();
            walkSpeed = character.m_walkSpeed;
            runSpeed = character.m_runSpeed;

            Vector3 point, tightPoint = Vector3.zero;
            string tightPath = "";
            switch (Type) {
                case "Lox":
                    point = Mount.loxMountPos;
                    tightPoint = Mount.altLox;
                    tightPath = "offset/Armature/Root/Hip/spine1/Spine2";
                    break;
                case "Wolf":
                    point = Mount.wolfMountPos;
                    break;
                case "Boar":
                    point = Mount.boarMountPos;
                    break;
                default:
                    int i = Mount.mountNameDict[Type];
                    point = tightPoint = Mount.customMountPoints[i].Value;
                    tightPath = Mount.customTightMountPaths[i].Value;
                    break;
            }

            //if the path is empty or can't be followed, the loose point stands
            Transform bone = Mount.useTightMountPoints.Value && tightPath != "" ? transform.Find(tightPath) : null;
            MountPoint = MakeSeat("MountPoint", bone ? bone : transform, bone ? tightPoint : point);
            if (CanHavePassenger) {
                PassengerMountPoint = MakeSeat("PassengerMountPoint", transform, Mount.loxPassengerPos);
            }
        }

        private static GameObject MakeSeat(string name, Transform parent, Vector3 localPosition) {
            GameObject seat = new GameObject(name) { transform = { parent = parent } };
            seat.transform.localPosition = localPosition;
            return seat;
        }

        public void MountSpeeds() {
            if (!Mount.useSpeedModifiers.Value) {
                return;
            }

            Character character = GetComponent<Character>();
            float modifier = Mount.BaseSpeedModifier.Value + Mount.LevelSpeedModifier.Value * (character.GetLevel() - 1);
            character.m_walkSpeed = walkSpeed * (modifier + Mount.WalkSpeedModifier.Value);
            character.m_runSpeed = runSpeed * (modifier + Mount.RunSpeedModifier.Value);
        }

        public void ResetSpeeds() {
            Character character = GetComponent<Character>();
            character.m_walkSpeed = walkSpeed;
            character.m_runSpeed = runSpeed;
        }

        public ItemDrop.ItemData GetAttack(int index) {
            ItemDrop.ItemData[] attacks = GetComponent<Humanoid>().m_defaultItems;
            return attacks[index < attacks.Length ? index : 0];
        }
    }
}
