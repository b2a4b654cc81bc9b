/*
 * Adds riding of tamed creatures (and, behind a config flag, of other players) to Valheim through
 * Harmony patches. Awake binds every setting, builds the custom-mount tables and applies the
 * patches. After the object database is set up, creature prefabs get a Mountable component.
 * Modifier-plus-interact on a tamed Mountable attaches the local player as rider or passenger and
 * sends routed RPCs to the mount's owner. The owner records the rider in the mount's ZDO and
 * disables its AI. From then on the SetControls patch turns player input into MountControl and
 * MountAttack RPCs until jump, crouch, detach or death sends Unmount or Unride. The static flags
 * and the shared mount field describe only the local player, and every patch reads them.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MountUp {
    /// <summary>
    /// Plugin entry point, registered with BepInEx and restricted to the valheim.exe process; it
    /// also holds the nested Harmony patch classes and the RPC handlers they register.
    /// </summary>
    [BepInPlugin(modGUID, modName, modVersion)]
    [BepInProcess("valheim.exe")]
    public class Mount : BaseUnityPlugin {
        private const string modGUID = "Ralnelor.MountUp";
        private const string modName = "Mount Up";
        private const string modVersion = "2.0.3";
        /// <summary>
        /// Harmony instance keyed by the plugin GUID, so that OnDestroy's UnpatchSelf removes only
        /// the patches applied through this instance.
        /// </summary>
        private readonly Harmony harmony = new(modGUID);

        /// <summary>
        /// Local-player state: at most one of isMounted and isPassenger is set by the interact
        /// patch, which refuses to mount while either is true, and both are cleared together with
        /// mount on dismount, death or unload.
        /// </summary>
        public static bool isMounted = false;
        public static bool isPassenger = false;
        /// <summary>
        /// Fixed offsets that Awake copies as the MountPoint default for custom mounts whose
        /// MountPointType names the matching preset.
        /// </summary>
        public static Vector3 loxMountPos = new Vector3(0.0f, 2.989f, 1.27f);
        public static Vector3 altLox = new Vector3(0.0f, 0.002614918f, -0.007141706f);
        public static Vector3 loxPassengerPos = new Vector3(0.0f, 2.54f, -0.36f);
        public static Vector3 boarMountPos = new Vector3(0.0f, 0.49f, 0f);
        public static Vector3 altBoar = new Vector3(0.1731263f, 0.241184f, 0f);
        public static Vector3 wolfMountPos = new Vector3(0.0f, 0.65f, 0.257f);
        public static Vector3 altWolf = new Vector3(-0.06374439f, 0.2351418f, 0f);

        /// <summary>
        /// Per-creature switches; they are checked only when the player interacts, so a disabled
        /// type still gets its Mountable component at startup.
        /// </summary>
        private static ConfigEntry<bool> canMountLox;
        private static ConfigEntry<bool> canMountBoar;
        private static ConfigEntry<bool> canMountWolf;
        private static ConfigEntry<bool> canMountPlayer;
        private static ConfigEntry<bool> loxPassenger;

        /// <summary>
        /// Held together with the interact key to mount instead of performing the vanilla
        /// interaction.
        /// </summary>
        private static ConfigEntry<KeyCode> mountModifierKey;
        public static ConfigEntry<bool> useTightMountPoints;

        /// <summary>
        /// Ignore never blocks, Player blocks while the rider is encumbered, and Mount compares
        /// inventory weight with the mount's MaxEncumberance.
        /// </summary>
        public enum EncumberedMountMode {
            Ignore, Player, Mount
        }

        /// <summary>
        /// Any value other than Custom makes a custom mount's MountPoint setting be replaced by the
        /// matching preset vector on every load.
        /// </summary>
        public enum MountPointType {
            Lox, AltLox, Wolf, AltWolf, Boar, AltBoar, Custom
        }
        
        /// <summary>
        /// Read by CheckEncumbered each time a mount or ride is attempted, so a change takes effect
        /// without a restart.
        /// </summary>
        public static ConfigEntry<EncumberedMountMode> encumbranceMounting;
        /// <summary>
        /// Copied into Mountable.MaxEncumberance once, when components are added to prefabs, so
        /// later edits do not reach components that already exist.
        /// </summary>
        private static ConfigEntry<float> loxEncumberance, wolfEncumberance, boarEncumberance;

        private static ConfigEntry<bool> runningMountsUseStamina;
        /// <summary>
        /// Multiplied into the base stamina drain of 5 in the CheckRun patch, keyed by the mount's
        /// name.
        /// </summary>
        private static ConfigEntry<float> LoxStaminaModifier, BoarStaminaModifier, WolfStaminaModifier;

        /// <summary>
        /// Speed settings are bound here and read as public statics elsewhere; this file only
        /// defines them.
        /// </summary>
        public static ConfigEntry<bool> useSpeedModifiers;
        public static ConfigEntry<float> BaseSpeedModifier;
        public static ConfigEntry<float> WalkSpeedModifier, RunSpeedModifier, LevelSpeedModifier;

        /// <summary>
        /// customMountCount decides how many "CustomMount N" config sections Awake binds; 0 or a
        /// negative count binds none.
        /// </summary>
        public static ConfigEntry<bool> customMountsEnabled;
        public static ConfigEntry<int> customMountCount;

        /// <summary>
        /// Maps a custom mount's prefab name to its zero-based index in every custom* list; all six
        /// lists are filled in the same loop, so the same index finds the same mount in each.
        /// </summary>
        public static Dictionary<string, int> mountNameDict;
        public static List<ConfigEntry<string>> customMountNames;
        public static List<ConfigEntry<MountPointType>> customMountPointTypes;
        public static List<ConfigEntry<Vector3>> customMountPoints;
        public static List<ConfigEntry<float>> customStaminaModifier;
        public static List<ConfigEntry<string>> customTightMountPaths;
        public static List<ConfigEntry<float>> customEncumberance;
        
        /// <summary>
        /// Set at the end of Awake; the RPC handlers and patches log through it, so they assume
        /// Awake has finished.
        /// </summary>
        public static ManualLogSource logger;

        /// <summary>
        /// The creature the local player is riding or sitting on; it is shared by the SetControls,
        /// CheckRun and OnDeath patches and is null when neither flag is set.
        /// </summary>
        public static Character mount;

        private void Awake() {
            //bind the configs and settings, include the defaults, and load any existing json file in BepInEx/config
            canMountLox = Config.Bind<bool>("General", "CanMountLox", true, "Can Lox be mounted");
            // Bind returns the value already in the config file if there is one; the default given
            // here applies only when the key is new.
            canMountWolf = Config.Bind<bool>("General", "CanMountWolf", true, "Can Wolves be mounted");
            canMountBoar = Config.Bind<bool>("General", "CanMountBoar", true, "Can Boars be mounted");

            // Only the Player.Interact postfix reads this flag; player mounting goes through none
            // of the RPCs or flags used for creatures.
            canMountPlayer =
                Config.Bind<bool>("General", "CanMountPlayer", false, "Experimental: Can Players be mounted");

            loxPassenger = Config.Bind<bool>("General", "LoxPassenger", true, "Can Lox carry a second passenger");

            mountModifierKey = Config.Bind<KeyCode>("General", "MountModifierKey", KeyCode.LeftShift,
                "This key plus your interact key will attempt to mount");

            useTightMountPoints = Config.Bind<bool>("General", "UseTightMountPoints", false,
                "Mount to skeletal structure. Causes player to move along with shifts in mounts body position, however this causes more erratic camera movement");

            // The description string doubles as the config-file documentation of the three modes.
            encumbranceMounting = Config.Bind<EncumberedMountMode>("General", "EncumbranceMounting", EncumberedMountMode.Ignore, "Type of encumbrance limitations when mounting. (Ignore: Freely mount; Player: Can't mount when Encumbered; Mount: Can't mount when over mount's configured capacity)");

            loxEncumberance =
                Config.Bind<float>("Encumberance", "LoxEncumberance", 800f, "Lox Max Encumberance for Mount Encumberance Mode");
            wolfEncumberance =
                Config.Bind<float>("Encumberance", "WolfEncumberance", 600f, "Wolf Max Encumberance for Mount Encumberance Mode");
            boarEncumberance =
                Config.Bind<float>("Encumberance", "BoarEncumberance", 400f, "Boar Max Encumberance for Mount Encumberance Mode");

            useSpeedModifiers = Config.Bind<bool>("Speed", "UseSpeedModifiers", false, "Modify speed when mounted");
            BaseSpeedModifier = Config.Bind<float>("Speed", "BaseSpeedModifier", 2f, "Modifier to speed when mounted");

            // Speed modifiers are additive: with a base of 1.1, a walk modifier of 0.1 gives 1.2,
            // and a level modifier of 0.1 on a two-star mount gives 1.3.
            WalkSpeedModifier = Config.Bind<float>("Speed", "WalkSpeedModifier", 0f,
                "Additional modifier to speed when mount is walking (added to base, so 1.1 base with .1 WalkSpeedModifier will be 1.2, resulting in a 20% increase over standard mount speed");
            RunSpeedModifier = Config.Bind<float>("Speed", "RunSpeedModifier", 0f,
                "Additional modifier to speed when mount is walking (added to base, so 1.1 base with .1 RunSpeedModifier will be 1.2, resulting in a 20% increase over standard mount speed");
            LevelSpeedModifier = Config.Bind<float>("Speed", "LevelSpeedModifier", 0f,
                "Additional modifier to speed for each additional star (added to base, so 1.1 base with .1 LevelSpeedModifier will be 1.2, resulting in a 20% increase over standard mount speed for a 1 star, or 1.3 (30% above base) for a 2 star");

            // When false, neither the CheckRun patch nor the stamina check in SetControls does
            // anything, so riders run freely.
            runningMountsUseStamina = Config.Bind<bool>("Stamina", "RunningMountsUseStamina", false,
                "If you run with a mount, it uses Stamina");

            LoxStaminaModifier =
                Config.Bind<float>("Stamina", "LoxStaminaModifier", 0.5f, "Modifier to stamina usage with running Lox");
            WolfStaminaModifier = Config.Bind<float>("Stamina", "WolfStaminaModifier", 0.75f,
                "Modifier to stamina usage with running Wolf");
            BoarStaminaModifier = Config.Bind<float>("Stamina", "BoarStaminaModifier", 1.0f,
                "Modifier to stamina usage with running Boar");

            customMountsEnabled = Config.Bind<bool>("CustomMounts", "EnableCustomMounts", false, "Enable Custom Mounts");
            // Read only here in Awake and as a guard in CheckRun; raising it binds new sections on
            // the next start.
            customMountCount = Config.Bind<int>("CustomMounts", "CustomMountCount", 1, "Number of Custom Mounts to read from config");
            
            //setup a bunch of empty dicts/lists
            mountNameDict = new Dictionary<string, int>();
            // Lists are rebuilt empty on every Awake, so each index always matches the current
            // CustomMountCount loop.
            customMountNames = new List<ConfigEntry<string>>();
            customMountPointTypes = new List<ConfigEntry<MountPointType>>();
            customMountPoints = new List<ConfigEntry<Vector3>>();
            customStaminaModifier = new List<ConfigEntry<float>>();
            customTightMountPaths = new List<ConfigEntry<string>>();
            customEncumberance = new List<ConfigEntry<float>>();

            //for each custom mount, bind each parameter
            //also set custom mount points to known point sets when available (mountType has a point set instead of being custom)
            for (int i = 1; i <= customMountCount.Value; i++) {
                // Section names are one-based ("CustomMount 1") while list indices are zero-based,
                // hence the i - 1 used throughout the loop.
                customMountNames.Add(Config.Bind<string>($"CustomMount {i}", "Name", $"CustomMount {i}",
                    "Custom Mount Prefab Name"));
                // Dictionary.Add throws on a name that is already present, so two sections with
                // the same Name stop Awake at this point, before PatchAll runs.
                mountNameDict.Add(customMountNames[i - 1].Value, i - 1);
                customMountPointTypes.Add(Config.Bind<MountPointType>($"CustomMount {i}", "MountPointType",
                    MountPointType.Custom, "Mount point Type"));
                customTightMountPaths.Add(Config.Bind<string>($"CustomMount {i}", "TightMountPath", "",
                    "Path in Mount Prefab to reach base of mount point for Tight Mount Points. IF empty or path can't be followed, mountpoint will be based off standard 'loose' position. (example: For the Lox it would be 'offset/Armature/Root/Hip/spine1/Spine2'"));
                // Stays Vector3.zero for MountPointType.Custom, since no case in the switch below
                // matches it.
                Vector3 defaultVec = Vector3.zero;
                switch (customMountPointTypes[i - 1].Value) {
                    case MountPointType.Lox:
                        defaultVec = loxMountPos;
                        break;
                    case MountPointType.Wolf:
                        defaultVec = wolfMountPos;
                        break;
                    case MountPointType.Boar:
                        defaultVec = boarMountPos;
                        break;
                    case MountPointType.AltLox:
                        defaultVec = altLox;
                        break;
                    case MountPointType.AltWolf:
                        defaultVec = altWolf;
                        break;
                    case MountPointType.AltBoar:
                        defaultVec = altBoar;
                        break;
                }

                // The preset chosen above is only the default; for Custom types any value already
                // in the file is kept.
                customMountPoints.Add(Config.Bind<Vector3>($"CustomMount {i}", "MountPoint", defaultVec,
                    "Mount points"));
                customStaminaModifier.Add(Config.Bind<float>($"CustomMount {i}", "StaminaModifier", 1.0f,
                    "Stamina Modifier (Note: Requires RunningMountsUseStamina to be true to have an effect"));
                customEncumberance.Add(Config.Bind<float>($"CustomMount {i}", "Encumberance", 300f,
                    "Max Encumberance for Mount Encumberance Mode"));
                // A preset type always overrides what the file holds; for example a section with
                // MountPointType Wolf gets wolfMountPos on every start, even if MountPoint was
                // edited.
                if (customMountPointTypes[i - 1].Value != MountPointType.Custom) {
                    customMountPoints[i - 1].Value = defaultVec;
                }
            }

            // Patching runs after all configs are bound because the patches read these entries the
            // moment they fire.
            harmony.PatchAll();
            logger = Logger;
        }

        /// <summary>
        /// Undoes every patch and forgets the local mount state, so a later reload starts from an
        /// unmounted player.
        /// </summary>
        private void OnDestroy() {
            harmony.UnpatchSelf();
            isMounted = false;
            isPassenger = false;
            mount = null;
        }


        //RPCs for network mounting stuff
        public static void RPC_Mount(long sender, long playerID, ZDOID mountID) {
            // Registered as the "Mount" RPC and sent to the mount's owner; it marks the rider in
            // the mount's ZDO and stops the owner-side AI. A sender of -1 is treated as the local
            // call, and any other sender resolves the rider from playerID.
            ZDOID srcPlayerZDOID;
            if (sender == -1) //client
            {
                srcPlayerZDOID = Player.m_localPlayer.GetZDOID();
            }
            else //server
            {
                srcPlayerZDOID = Player.GetPlayer(playerID).GetZDOID();
            }

            // Both objects must be loaded in this peer's scene; if either lookup fails only a
            // warning is logged and nothing changes.
            GameObject mount = ZNetScene.instance.FindInstance(mountID);
            GameObject player = ZNetScene.instance.FindInstance(srcPlayerZDOID);
            if (mount != null && player != null) {
                Character mountChar = mount.GetComponent<Character>();
                Player p = player.GetComponent<Player>();
                // Unlike the unmount handler, mounting also requires the creature to be tamed.
                if (mountChar && p && mountChar.IsTamed() && mount.GetComponent<Mountable>()) {
                    CollisionsOff(p, mountChar);
                    var mountable = mountChar.GetComponent<Mountable>();
                    if (mountable) {
                        mountable.MountSpeeds();
                    }

                    // The rider's player ID is stored under "rider"; CanMount reads the same key,
                    // and RPC_Unmount resets it to -1 to mark the mount free.
                    ZDO mountZdo = ZDOMan.instance.GetZDO(mountChar.GetZDOID());
                    mountZdo.Set("rider", p.GetPlayerID());
                    // With AI disabled the mount moves only through RPC_MountControl, which also
                    // runs on this owner.
                    mountChar.GetBaseAI().enabled = false;
                    logger.LogInfo("Disabling mount AI");
                }
                else {
                    logger.LogWarning("can't find mount or rider");
                }
            }
            else {
                logger.LogWarning("Can't find a GO");
            }
        }

        /// <summary>
        /// Reverse of RPC_Mount: restores collisions and speeds, clears "rider" to -1 and turns the
        /// AI back on. It does not check IsTamed, so the release happens either way.
        /// </summary>
        public static void RPC_Unmount(long sender, long playerID, ZDOID mountID) {
            ZDOID srcPlayerZDOID;
            if (sender == -1) //client
            {
                srcPlayerZDOID = Player.m_localPlayer.GetZDOID();
            }
            else //server
            {
                srcPlayerZDOID = Player.GetPlayer(playerID).GetZDOID();
            }

            GameObject mount = ZNetScene.instance.FindInstance(mountID);
            GameObject player = ZNetScene.instance.FindInstance(srcPlayerZDOID);
            if (mount != null && player != null) {
                Character mountChar = mount.GetComponent<Character>();
                Player p = player.GetComponent<Player>();
                if (mountChar && p && mount.GetComponent<Mountable>()) {
                    CollisionsOn(p, mountChar);
                    var mountable = mountChar.GetComponent<Mountable>();
                    if (mountable) {
                        mountable.ResetSpeeds();
                    }

                    ZDO mountZdo = ZDOMan.instance.GetZDO(mountChar.GetZDOID());
                    mountZdo.Set("rider", -1L);
                    mountChar.GetBaseAI().enabled = true;
                    logger.LogInfo("Enabling mount AI");
                    // A patrol point is set as soon as AI resumes; the creature stays where the
                    // ride ended instead of reacting to an old position.
                    mountChar.GetBaseAI().SetPatrolPoint();
                }
            }
        }

        /// <summary>
        /// Passenger counterpart of RPC_Mount, recording the player under "passenger" in the ZDO;
        /// the mount's AI and speeds are left alone because the passenger does not steer.
        /// </summary>
        public static void RPC_Ride(long sender, long playerID, ZDOID mountID) {
            ZDOID srcPlayerZDOID;
            if (sender == -1) //client
            {
                srcPlayerZDOID = Player.m_localPlayer.GetZDOID();
            }
            else //server
            {
                srcPlayerZDOID = Player.GetPlayer(playerID).GetZDOID();
            }

            GameObject mount = ZNetScene.instance.FindInstance(mountID);
            GameObject player = ZNetScene.instance.FindInstance(srcPlayerZDOID);
            if (mount != null && player != null) {
                Character mountChar = mount.GetComponent<Character>();
                Player p = player.GetComponent<Player>();
                if (mountChar && p && mountChar.IsTamed() && mount.GetComponent<Mountable>()) {
                    CollisionsOff(p, mountChar);
                    // Fetches the Character again from the GameObject; this is the same component
                    // as mountChar, so the ZDO found is the same.
                    ZDO mountZdo = ZDOMan.instance.GetZDO(mount.GetComponent<Character>().GetZDOID());
                    mountZdo.Set("passenger", p.GetPlayerID());
                }
            }
        }

        /// <summary>
        /// Clears the passenger slot to -1, which CanRide treats as free.
        /// </summary>
        public static void RPC_Unride(long sender, long playerID, ZDOID mountID) {
            ZDOID srcPlayerZDOID;
            if (sender == -1) //client
            {
                srcPlayerZDOID = Player.m_localPlayer.GetZDOID();
            }
            else //server
            {
                srcPlayerZDOID = Player.GetPlayer(playerID).GetZDOID();
            }

            GameObject mount = ZNetScene.instance.FindInstance(mountID);
            GameObject player = ZNetScene.instance.FindInstance(srcPlayerZDOID);
            if (mount != null && player != null) {
                Character mountChar = mount.GetComponent<Character>();
                Player p = player.GetComponent<Player>();
                if (mountChar && p && mount.GetComponent<Mountable>()) {
                    CollisionsOn(p, mountChar);
                    ZDO mountZdo = ZDOMan.instance.GetZDO(mount.GetComponent<Character>().GetZDOID());
                    mountZdo.Set("passenger", -1L);
                }
            }
        }

        //RPCs for controlling the mount
        public static void RPC_MountControl(long sender, ZDOID characterID, Vector3 movedir, bool run) {
            // Runs on the mount's owner about every 0.2 seconds per rider; a zero direction stops
            // the mount, any other direction steers it.
            GameObject mount = ZNetScene.instance.FindInstance(characterID);
            if (mount != null) {
                Character mountChar = mount.GetComponent<Character>();
                if (mountChar && mountChar.IsTamed() && mount.GetComponent<Mountable>()) {
                    // An exact zero vector is what SetControls sends when no movement key is held.
                    if (movedir != Vector3.zero) {
                        MoveTowards(mountChar, movedir, run);
                    }
                    else {
                        StopMoving(mountChar);
                    }
                }
            }
        }

        /// <summary>
        /// The attack index is resolved by Mountable.GetAttack; SetControls sends 0, 1 or 2. The
        /// cast to Humanoid assumes the mount's Character is a Humanoid and fails otherwise.
        /// </summary>
        public static void RPC_Attack(long sender, ZDOID characterID, int attackIndex) {
            GameObject mount = ZNetScene.instance.FindInstance(characterID);
            if (mount != null) {
                Character mountChar = mount.GetComponent<Character>();
                Mountable mountable = mount.GetComponent<Mountable>();
                if (mountChar && mountable && mountChar.IsTamed()) {
                    ((Humanoid)mountChar).EquipItem(mountable.GetAttack(attackIndex), true);
                    mountChar.StartAttack(null, false);
                }
            }
        }

        /// <summary>
        /// Called from the IL added by the SetControls transpiler; it leaves a bool on the
        /// evaluation stack that is false while mounted, which makes the added branch jump.
        /// </summary>
        public static bool NotMounted() {
            return !isMounted;
        }

        /// <summary>
        /// Turns toward the requested direction, then moves according to the AI's movement style.
        /// With smooth movement the speed falls off with the angle between heading and target.
        /// </summary>
        private static void MoveTowards(Character character, Vector3 dir, bool run) {
            dir = dir.normalized;
            LookTowards(character, dir);
            if (character.GetBaseAI().m_smoothMovement) {
                float angle = Vector3.Angle(dir, character.GetVisual().transform.forward);
                // Worked example: a 45 degree angle with m_moveMinAngle 90 gives 1 - 0.5 = 0.5
                // (half speed); any angle of 90 or more gives 0, so the mount turns in place.
                float speedFactor = 1f - Mathf.Clamp01(angle / character.GetBaseAI().m_moveMinAngle);
                Vector3 moveDir = character.GetVisual().transform.forward * speedFactor;
                // Keeps the vertical part of the requested direction, since the scaled forward
                // vector comes from the visual's horizontal facing.
                moveDir.y = dir.y;
                character.SetMoveDir(moveDir);
                character.SetRun(run);
                // Jumps are rate-limited by the AI's own jump interval; a non-positive interval
                // disables them.
                if (character.GetBaseAI().m_jumpInterval > 0f && character.m_jumpTimer >= character.GetBaseAI().m_jumpInterval) {
                    character.m_jumpTimer = 0f;
                    character.Jump();
                }
            }
            else if (IsLookingTowards(character, dir, character.GetBaseAI().m_moveMinAngle)) {
                character.SetMoveDir(dir);
                character.SetRun(run);
                if (character.GetBaseAI().m_jumpInterval > 0f && character.m_jumpTimer >= character.GetBaseAI().m_jumpInterval) {
                    character.m_jumpTimer = 0f;
                    character.Jump();
                }
            }
            else {
                StopMoving(character);
            }
        }

        /// <summary>
        /// Zeroes movement and sets the look direction to the current facing, so the mount stops
        /// without turning.
        /// </summary>
        private static void StopMoving(Character character) {
            character.SetMoveDir(Vector3.zero);
            Vector3 lookDir = character.GetVisual().transform.forward;
            LookTowards(character, lookDir);
        }

        /// <summary>
        /// Compares only horizontal directions: both vectors are flattened before Vector3.Angle, so
        /// height differences never block movement.
        /// </summary>
        private static bool IsLookingTowards(Character character, Vector3 dir, float minAngle) {
            dir.y = 0f;
            Vector3 forward = character.GetVisual().transform.forward;
            forward.y = 0f;
            float angle = Vector3.Angle(dir, forward);
            return angle < minAngle;
        }

        private static void LookTowards(Character character, Vector3 dir) {
            character.SetLookDir(dir);
        }

        /// <summary>
        /// Disables physics contact between the first Collider on each character, so the attached
        /// rider does not push against the mount. Destroyed or missing objects are skipped through
        /// Unity's overloaded null comparison.
        /// </summary>
        public static void CollisionsOff(Character rider, Character mount) {
            if (rider == null || mount == null) {
                return;
            }

            Collider riderCollider = rider.GetComponent<Collider>();
            Collider mountCollider = mount.GetComponent<Collider>();

            if (riderCollider != null && mountCollider != null) {
                Physics.IgnoreCollision(riderCollider, mountCollider, true);
            }
        }

        /// <summary>
        /// Re-enables the contact turned off by CollisionsOff; it is called on every dismount path,
        /// locally and in the owner-side RPCs.
        /// </summary>
        public static void CollisionsOn(Character rider, Character mount) {
            if (rider == null || mount == null) {
                return;
            }

            Collider riderCollider = rider.GetComponent<Collider>();
            Collider mountCollider = mount.GetComponent<Collider>();

            if (riderCollider != null && mountCollider != null) {
                Physics.IgnoreCollision(riderCollider, mountCollider, false);
            }
        }

        /// <summary>
        /// Registers the six routed RPCs once the game starts; the generic argument types must
        /// match the values passed to InvokeRoutedRPC under the same name.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        private static class Game_Start_Patch {
            private static void Postfix() {
                ZRoutedRpc.instance.Register<ZDOID, Vector3, bool>("MountControl",
                    new Action<long, ZDOID, Vector3, bool>(RPC_MountControl));
                ZRoutedRpc.instance.Register<ZDOID, int>("MountAttack", new Action<long, ZDOID, int>(RPC_Attack));
                ZRoutedRpc.instance.Register<long, ZDOID>("Mount", new Action<long, long, ZDOID>(RPC_Mount));
                ZRoutedRpc.instance.Register<long, ZDOID>("Unmount", new Action<long, long, ZDOID>(RPC_Unmount));
                ZRoutedRpc.instance.Register<long, ZDOID>("Ride", new Action<long, long, ZDOID>(RPC_Ride));
                ZRoutedRpc.instance.Register<long, ZDOID>("Unride", new Action<long, long, ZDOID>(RPC_Unride));
            }
        }

        /// <summary>
        /// Runs after the object database is set up, before any creature is spawned in the world.
        /// </summary>
        [HarmonyPatch(typeof(FejdStartup), "SetupObjectDB")]
        private static class FejdStartup_SetupObjectDB_Patch {
            //set the Mountable Components on the tameable prefabs here
            private static void Postfix() {
                // FindObjectsOfTypeAll also returns loaded assets that are not in a scene, so the
                // Mountable component is added to the prefabs themselves and every later instance
                // has it.
                foreach (Tameable obj in Resources.FindObjectsOfTypeAll<Tameable>()) {
                    var name = obj.name;
                    // Custom names are matched only when custom mounts are enabled; the per-type
                    // CanMount switches are not checked here.
                    if (name is "Lox" or "Boar" or "Wolf" ||
                        (customMountsEnabled.Value && mountNameDict.ContainsKey(name))) {
                        var mountable = obj.gameObject.AddComponent<Mountable>();
                        // Type stores the prefab name; the interact patch compares it with "Lox",
                        // "Boar", "Wolf" or a key in mountNameDict.
                        mountable.Type = name;
                        switch (name) {
                            case "Lox":
                                // Only Lox sets CanHavePassenger here; every other type keeps the
                                // component's own value.
                                mountable.CanHavePassenger = loxPassenger.Value;
                                mountable.MaxEncumberance = loxEncumberance.Value;
                                break;
                            case "Wolf":

                                mountable.MaxEncumberance = wolfEncumberance.Value;
                                break;
                            case "Boar":
                                mountable.MaxEncumberance = boarEncumberance.Value;
                                break;
                            // Reached only by custom names; the lookup is repeated as a guard
                            // before the list is indexed.
                            default:
                                if (mountNameDict.ContainsKey(name)) {
                                    mountable.MaxEncumberance = customEncumberance[mountNameDict[name]].Value;
                                }

                                break;
                        }
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Tameable), "Awake")]
        private static class Tameable_Awake_Patch {
            private static void Postfix(ref Tameable __instance, ZNetView ___m_nview) {
            }
        }

        /// <summary>
        /// Intercepts interaction with tamed creatures; returning false skips vanilla
        /// Tameable.Interact, returning true lets it run unchanged.
        /// </summary>
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
        private class Tameable_Interact_Patch {
            /// <summary>
            /// Each early return below hands control back to the vanilla interaction: held
            /// interact, an invalid network view, an untamed creature or a missing Mountable
            /// component.
            /// </summary>
            private static bool Prefix(ref Humanoid user, ref bool hold, Character ___m_character) {
                //ignore holds
                if (hold) {
                    return true;
                }
                //check if its one of our creatures

                if (!___m_character.m_nview.IsValid()) {
                    return true;
                }

                if (!___m_character.IsTamed()) {
                    return true;
                }

                var mountable = ___m_character.GetComponent<Mountable>();
                if (mountable == null) {
                    return true;
                }

                // Type comes from the component set at startup, not from the live object name, so
                // "(Clone)" suffixes do not affect this check.
                var type = mountable.Type;
                
                // Presets need their own enable switch, while custom names need only the global
                // custom-mount switch.
                if ((type.Equals("Lox") && canMountLox.Value) || (type.Equals("Boar") && canMountBoar.Value) ||
                    (type.Equals("Wolf") && canMountWolf.Value) ||
                    (customMountsEnabled.Value && mountNameDict.ContainsKey(type))) {
                    //do we want to handle other interactions as well? Only if mount modifier is pressed, and only if not mounted, and only if there's an open slot
                    logger.LogInfo($"{user.GetHoverName()} wants to interact with {___m_character.GetHoverName()}");
                    // Without the modifier key, or while already riding or seated, the vanilla
                    // interaction (for example petting) runs.
                    if (Input.GetKey(mountModifierKey.Value) && !isMounted && !isPassenger) {
                        //modifier + interact -> mount
                        logger.LogInfo($"{user.GetHoverName()} wants to mount {___m_character.GetHoverName()}");
                        Transform attachPoint;
                        // The same attach animation is used for rider and passenger.
                        string attachAnimation = "attach_chair";

                        // ID from the local profile, sent as the playerID argument of the RPC so
                        // the owner can find this player.
                        long rpcplayerID = Game.instance.GetPlayerProfile().GetPlayerID();
                        //If nobody's riding try to ride
                        if (CanMount(user, ___m_character)) {
                            // The rider slot is tried first; the passenger slot is considered only
                            // when CanMount refuses.
                            logger.LogInfo($"{user.GetHoverName()} is mounting {___m_character.GetHoverName()}");
                            // True means mounting is blocked; the patch then lets the vanilla
                            // interaction run instead.
                            if (CheckEncumbered(user, ___m_character)) {
                                return true;
                            }

                            // Any emote or earlier attachment is cleared so the following
                            // AttachStart begins from a clean state.
                            user.StopEmote();
                            user.AttachStop();
                            //set up mount instance
                            attachPoint = mountable.MountPoint.transform;
                            // The flag is set locally before the RPC reaches the owner, so
                            // SetControls starts steering at once.
                            isMounted = true;

                            user.AttachStart(attachPoint, false, false, attachAnimation, Vector3.zero);
                            mount = ___m_character;
                            CollisionsOff(user, mount);
                            // Sent to the mount's owner because that peer simulates the mount and
                            // holds its ZDO.
                            ZRoutedRpc.instance.InvokeRoutedRPC(mount.GetOwner(), "Mount",
                                rpcplayerID, mount.GetZDOID());
                            //disables mount AI to prevent weird follow behavior(and network overhead?)
                            mount.GetBaseAI().enabled = false;

                            //don't want to do anything else once we're trying to mount, so return
                            return false;
                        }

                        //check if the lox can carry passengers
                        else if (mountable.CanHavePassenger && CanRide(user, ___m_character)) {
                            // Same sequence as mounting, except the passenger flag is set, the
                            // passenger point is used and "Ride" is sent instead of "Mount".
                            logger.LogInfo($"{user.GetHoverName()} is riding passenger on {___m_character.GetHoverName()}");
                            if (CheckEncumbered(user, ___m_character)) {
                                return true;
                            }

                            user.StopEmote();
                            user.AttachStop();
                            //set up passenger instance
                            attachPoint = mountable.PassengerMountPoint.transform;
                            isPassenger = true;
                            mount = ___m_character;
                            CollisionsOff(user, mount);

                            ZRoutedRpc.instance.InvokeRoutedRPC(mount.GetOwner(), "Ride",
                                rpcplayerID, mount.GetZDOID());
                            user.AttachStart(attachPoint, false, false, attachAnimation, Vector3.zero);

                            //don't want to do anything else once we're trying to mount, so return
                            return false;
                        }
                        else {
                            // When neither slot is free the code falls through to the final return
                            // true, and the vanilla interaction runs.
                            logger.LogInfo($"{user.GetHoverName()} failed to mount {___m_character.GetHoverName()}");
                        }
                        //oops, no space to mount, out of luck
                    }
                    else {
                        return true;
                    }
                }

                return true;
            }

            /// <summary>
            /// Returns true when the current EncumbranceMounting mode forbids mounting. A rider
            /// without a Player component is never blocked.
            /// </summary>
            private static bool CheckEncumbered(Humanoid rider, Character mount) {
                if (encumbranceMounting.Value == EncumberedMountMode.Ignore) {
                    return false;
                }

                // Player mode relies on the game's own encumbrance state, so the mount's capacity
                // does not matter.
                if (encumbranceMounting.Value == EncumberedMountMode.Player) {
                    Player riderPlayer = rider.GetComponent<Player>();
                    if (riderPlayer == null) {
                        return false;
                    }

                    return riderPlayer.IsEncumbered();
                }

                // Mount mode example: with the default Lox capacity of 800, an inventory weighing
                // 850 blocks mounting and 800 does not, because the test is strictly greater.
                if (encumbranceMounting.Value == EncumberedMountMode.Mount) {
                    Player riderPlayer = rider.GetComponent<Player>();
                    if (riderPlayer == null) {
                        return false;
                    }

                    float weight = riderPlayer.m_inventory.GetTotalWeight();
                    Mountable mountable = mount.GetComponent<Mountable>();
                    if (mountable) {
                        return weight > mountable.MaxEncumberance;
                    }
                }

                return false;
            }

            /// <summary>
            /// Decides whether the rider slot is free from the "rider" value in the mount's ZDO:
            /// the slot counts as free when no one, or the local player, is recorded, or when the
            /// recorded player is offline or more than 4 units from the mount point.
            /// </summary>
            private static bool CanMount(Character rider, Character mount) {
                ZDO mountZdo = ZDOMan.instance.GetZDO(mount.GetZDOID());
                Mountable mountToCheck = mount.GetComponent<Mountable>();
                
                if (mountToCheck == null) {
                    logger.LogInfo($"No Mountable Component");
                    return false;
                }

                
                long localplayerID = Game.instance.GetPlayerProfile().GetPlayerID();
                // A ZDO that never held a rider returns the default 0, which passes neither test
                // below, so it falls through to the scan of online players.
                long foundrider = mountZdo.GetLong("rider", 0);
                // Re-mounting one's own mount is allowed, as is any mount cleared to -1 by an
                // unmount.
                if (localplayerID == foundrider || foundrider == -1) {
                    if (localplayerID == foundrider) {
                        logger.LogInfo("Same Rider ID ");
                    } else {
                        logger.LogInfo("Current Rider None");
                    }

                    return true;
                }

                // Only online players can occupy the slot; a stale ID from someone who logged off
                // frees it at the final return.
                List<Player> players = Player.GetAllPlayers();
                foreach (Player p in players) {
                    if (p.GetPlayerID() == foundrider) {
                        logger.LogInfo($"Distance: {Vector3.Distance(p.transform.position, mountToCheck.MountPoint.transform.position)}");
                        // Example: a recorded rider 5 units from the mount point is taken to have
                        // fallen off, so the slot is free; at 3 units it is still occupied.
                        if (Vector3.Distance(p.transform.position, mountToCheck.MountPoint.transform.position) > 4) { //taking that they'd be thrown off or have died
                            logger.LogInfo("Current Rider Distant");
                            return true;
                        }

                        logger.LogInfo("Current Rider Near");
                        //else its too close
                        return false;
                    }
                }

                logger.LogInfo("Current Rider not online");
                //or, else the player isn't reported as currently online (possible edge case?)
                return true;
            }

            /// <summary>
            /// Same rules as CanMount, applied to the "passenger" key and the passenger mount
            /// point.
            /// </summary>
            private static bool CanRide(Character rider, Character mount) {
                ZDO mountZdo = ZDOMan.instance.GetZDO(mount.GetZDOID());
                Mountable foundMountable = mount.GetComponent<Mountable>();
                if (foundMountable == null) {
                    return false;
                }

                long localplayerID = Game.instance.GetPlayerProfile().GetPlayerID();
                // The unset default of 0 behaves as in CanMount and leads to the online-player
                // scan.
                long foundPassenger = mountZdo.GetLong("passenger", 0);
                if (localplayerID == foundPassenger || foundPassenger == -1) {
                    logger.LogInfo("Same Passenger ID or Current Passenger None");
                    return true;
                }

                List<Player> players = Player.GetAllPlayers();
                foreach (Player p in players) {
                    if (p.GetPlayerID() == foundPassenger) {
                        logger.LogInfo($"Distance: {Vector3.Distance(p.transform.position, foundMountable.PassengerMountPoint.transform.position)}");
                        if (Vector3.Distance(p.transform.position, foundMountable.PassengerMountPoint.transform.position) > 4) { //taking that they'd be thrown off or have died
                            logger.LogInfo("Current Passenger Distant");
                            return true;
                        }

                        logger.LogInfo("Current Passenger Near");
                        //else its too close
                        return false;
                    }
                }

                logger.LogInfo("Current Passenger not online");
                //or, else the player isn't reported as currently online (possible edge case?)
                return true;
            }
        }

        /// <summary>
        /// Runs after vanilla Player.Interact whatever its result; it attaches the local player to
        /// another player when player mounting is enabled and the modifier key is held.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.Interact), typeof(GameObject), typeof(bool))]
        private class PlayerInteract_Patch {
            //patch Player-Player interactions if mounting players is enabled
            private static void Postfix(GameObject go, bool hold, ref float ___m_lastHoverInteractTime,
                Player __instance) {
                // GetComponentInParent finds the Player even when the hovered object is a child
                // collider of it.
                Player otherPlayer = go.GetComponentInParent<Player>();

                // Player mounting sets neither isMounted nor mount and sends no RPC, so none of
                // the steering, stamina or death handling in this class applies to it.
                bool useFlag = Input.GetKey(mountModifierKey.Value);

                //if we're targetting a player, and mounting players is enabled, and we've requested mounting by holding key
                if ((otherPlayer != null && canMountPlayer.Value) && useFlag) {
                    //do mounting logic
                    ___m_lastHoverInteractTime = Time.time;
                    //vanilla "held down interact" behavior- we don't have a menu, so lets just "hold" it

                    GameObject referenceVisual = otherPlayer.GetVisual();
                    
                    // Removes a MountPoint left from an earlier attach, but only when it is still
                    // the visual's last child. Unparenting first takes it out of the hierarchy at
                    // once, since Destroy completes only at the end of the frame.
                    if (referenceVisual.transform.GetChild(referenceVisual.transform.childCount-1).gameObject.name.Equals("MountPoint")) {
                        Transform last = referenceVisual.transform.GetChild(referenceVisual.transform.childCount - 1);
                        last.parent = null;
                        Destroy(last.gameObject);
                    }

                    // The new point is parented to the other player's visual so it follows that
                    // player's movement and animation.
                    GameObject mountPointObject = new GameObject("MountPoint")
                        { transform = { parent = referenceVisual.transform } };
                    //create a transform that we can use for the attach target
                    
                    Vector3 mountPointPosition = new Vector3(0.0f, 0.6997871f, -0.2250879f);
                    
                    // Rotation is copied before localPosition is set, so the attached player faces
                    // the same way as the carrier.
                    mountPointObject.transform.rotation = referenceVisual.transform.rotation;
                    mountPointObject.transform.localPosition = mountPointPosition;
                    
                    //start the attach
                    __instance.AttachStart(mountPointObject.transform, false, false, "attach_chair", Vector3.zero);
                }
            }
        }

        /// <summary>
        /// Adds stamina use while riding and running; the prefix returns nothing, so vanilla
        /// CheckRun still runs afterwards.
        /// </summary>
        [HarmonyPatch(typeof(Player), "CheckRun")]
        private class Player_CheckRun_patch {
            //modify stamina drain if mounts use stamina
            private static void Prefix(float dt, Player __instance) {
                // m_run is set by SetControls only when stamina use is enabled, so both conditions
                // line up.
                if (isMounted && runningMountsUseStamina.Value && __instance.m_run) {
                    // Drops the last seven characters of the instance name, for example
                    // "Lox(Clone)" becomes "Lox"; a name shorter than seven characters makes
                    // Substring throw.
                    string name = mount.name.Substring(0, mount.name.Length - 7);
                    float modifier = 1f;
                    switch (name) {
                        case "Lox":
                            modifier = LoxStaminaModifier.Value;
                            break;
                        case "Wolf":
                            modifier = WolfStaminaModifier.Value;
                            break;
                        case "Boar":
                            modifier = BoarStaminaModifier.Value;
                            break;
                        default:
                            if (customMountsEnabled.Value && customMountCount.Value > 0 &&
                                mountNameDict.ContainsKey(name)) {
                                modifier = customStaminaModifier[mountNameDict[name]].Value;
                            }

                            break;
                    }

                    // Worked example: Lox at 0.5 gives a base drain of 2.5 per second; at dt 0.02
                    // that is 0.05 stamina per frame, before status effect changes.
                    float staminaDrain = 5f * modifier;
                    // The same value is passed as the base and as the ref result, so any status
                    // effect changes are applied to the drain before it is used.
                    __instance.m_seman.ModifyRunStaminaDrain(staminaDrain, ref staminaDrain);
                    __instance.UseStamina(dt * staminaDrain);
                }
            }
        }

        /// <summary>
        /// Replaces player movement with mount control while riding; the transpiler below also lets
        /// the movement code skip a section while mounted.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private class Player_SetControls_patch {
            /// <summary>
            /// Time of the last MountControl RPC; static, so it is shared by every player this
            /// patch runs for.
            /// </summary>
            private static float m_sendMountControlTime = 0f;
            /// <summary>
            /// Resolved once from an expression, so the transpiler can emit a direct call to
            /// NotMounted.
            /// </summary>
            private static MethodInfo m_notMountedMethod = SymbolExtensions.GetMethodInfo((() => NotMounted()));

            //the meat of the class
            private static void Prefix(ref Vector3 movedir, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool block, ref bool blockHold, bool jump, bool crouch, bool run, bool autoRun, Player __instance, Vector3 ___m_lookDir, ZNetView ___m_nview) {
                // Handles the passenger case first; a passenger only ever leaves and never steers.
                long playerId = __instance.GetPlayerID();
                if (isPassenger) {
                    // Any movement input, a lost mount, a cancelled attachment, jump or crouch
                    // makes the passenger leave.
                    if ((movedir != Vector3.zero) || mount == null || !__instance.IsAttached() || jump || crouch) {
                        //Leave mount instance
                        if (mount != null) {
                            CollisionsOn(__instance, mount);
                            ZRoutedRpc.instance.InvokeRoutedRPC(mount.GetOwner(), "Unride", playerId,
                                mount.GetZDOID());
                        }

                        isPassenger = false;
                        mount = null;
                        __instance.StopEmote();
                        __instance.AttachStop();
                        return;
                    }
                }

                // Unlike a passenger, a rider stays on while moving; only a lost mount, a
                // cancelled attachment, jump or crouch dismount.
                if (isMounted) {
                    //Dismount on log off or if attach is cancelled by the game
                    if ((mount == null) || !__instance.IsAttached() || jump || crouch) {
                        //Invoke unmount on the remote, which handles a few more off-set things properly
                        if (mount != null) {
                            // Collisions are restored and the owner is told before local state is
                            // cleared; mount is still needed for both calls.
                            CollisionsOn(__instance, mount);
                            ZRoutedRpc.instance.InvokeRoutedRPC(mount.GetOwner(), "Unmount", playerId,
                                mount.GetZDOID());
                            // The AI is also re-enabled locally, so this peer does not wait for
                            // the RPC round trip when it owns the mount itself.
                            mount.GetBaseAI().enabled = true;
                        }

                        // Returning after clearing state leaves this call's inputs unchanged, so
                        // the dismounting jump or crouch is also handled normally.
                        isMounted = false;
                        mount = null;
                        __instance.StopEmote();
                        __instance.AttachStop();
                        return;
                    }


                    else {
                        //Else we're still mounted, so handle control
                        if (attack || secondaryAttack || block) {
                            // Primary maps to 0, secondary to 1 and block to 2; block wins when
                            // more than one is pressed, so secondary plus block sends 2.
                            int attackIndex = 0;
                            if (secondaryAttack) {
                                attackIndex = 1;
                            }

                            if (block) {
                                attackIndex = 2;
                            }

                            // The attack is sent once per SetControls call while the button is
                            // down; it is not rate-limited like MountControl.
                            ZRoutedRpc.instance.InvokeRoutedRPC(mount.GetOwner(), "MountAttack", mount.GetZDOID(),
                                attackIndex);
                        }

                        // All combat input is cleared so the rider's own character neither attacks
                        // nor blocks while mounted.
                        attack = false;
                        attackHold = false;
                        block = false;
                        blockHold = false;
                        secondaryAttack = false;
                        // Steering follows the camera look direction, flattened for ground mounts
                        // so looking up or down does not tilt movement.
                        Vector3 lookDir = ___m_lookDir;
                        if (!mount.IsFlying()) {
                            lookDir.y = 0.0f;
                        }

                        lookDir.Normalize();
                        // When stamina is enabled and runs out, running is cancelled before m_run
                        // is stored, so the CheckRun patch stops draining.
                        if (movedir != Vector3.zero) {
                            //If mounts use stamina, calculate stamina and apply it
                            if (runningMountsUseStamina.Value) {
                                if (run && !__instance.HaveStamina(0.0f)) {
                                    Hud.instance.StaminaBarNoStaminaFlash();
                                    run = false;
                                }

                                __instance.m_run = run;
                            }

                            // Maps camera-relative input to world space: with lookDir (0,0,1),
                            // Cross(up, lookDir) is (1,0,0), so input (1,0,0) moves along +x and
                            // input (0,0,1) moves along lookDir.
                            movedir = movedir.z * lookDir +
                                      movedir.x * Vector3.Cross(Vector3.up, lookDir);
                        }


                        // At most one MountControl RPC is sent every 0.2 seconds; between sends,
                        // the last direction sent is the only steering the mount receives.
                        if (Time.time - m_sendMountControlTime > 0.2f) {
                            m_sendMountControlTime = Time.time;
                            ZRoutedRpc.instance.InvokeRoutedRPC(mount.GetOwner(), "MountControl", mount.GetZDOID(),
                                movedir, run);
                        }

                        // The player's own movement is zeroed, so only the mount moves and carries
                        // the attached rider.
                        movedir = Vector3.zero;
                    }
                }
            }

            //this transpiler is AN ABOMINATION
            //its kinda simple really, but I wish it didn't need to exist for reasons, explained below
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
                //find this segment, since we want to skip all terrain related stuff when mounted
                //we need to find a way to inject our EARLY into the movement function, to avoid terrain checking CPU time
                bool foundLdnull = false;
                // State for a three-step match: the first ldnull, then the first call after it,
                // then the first brfalse after both. Each step is consumed once, so only one
                // injection happens.
                bool foundCall = false;
                bool executed = false;
                foreach (CodeInstruction i in instructions) {
                    // Matched instructions are emitted unchanged; only the brfalse match adds new
                    // IL.
                    if (!foundLdnull && i.opcode == OpCodes.Ldnull) {
                        foundLdnull = true;
                        yield return i;
                    }
                    else if (foundLdnull && !foundCall && i.opcode == OpCodes.Call) {
                        // Only calls seen after the ldnull count, so an earlier call does not
                        // trigger the match.
                        foundCall = true;
                        yield return i;
                    }
                    else if (!executed & foundLdnull & foundCall && i.opcode == OpCodes.Brfalse) {
                        // After the original brfalse, a call to NotMounted pushes !isMounted and
                        // the same brfalse instruction is emitted again. While mounted the bool is
                        // false, so the copy jumps to the original target and skips the code in
                        // between.
                        executed = true; //reached our target instruction, point we can inject stuff
                        //keep the jump call for later
                        CodeInstruction jumpcall = i;
                        yield return i;
                        //call our method, which will place a boolean on the tack that branch will use for the jump check
                        yield return new CodeInstruction(OpCodes.Call, m_notMountedMethod);
                        //insert the jump
                        yield return jumpcall;
                    }
                    else {
                        // Everything else is passed through, so the method's length changes only
                        // by the two added instructions.
                        yield return i;
                    }
                }
            }
        }

        /// <summary>
        /// Releases any mount or passenger seat before death is handled, so the owner restores the
        /// mount's state and frees the slot.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnDeath")]
        private class Player_OnDeath_patch {
            //when player dies, disable mounted flag
            private static void Prefix(Player __instance) {
                // The same cleanup as the SetControls dismount path, but the ID comes from the
                // local profile rather than the dying Player instance.
                if (isMounted) {
                    if (mount != null) {
                        CollisionsOn(__instance, mount);
                        long playerId = Game.instance.GetPlayerProfile().GetPlayerID();
                        ZRoutedRpc.instance.InvokeRoutedRPC(mount.GetOwner(), "Unmount", playerId,
                            mount.GetZDOID());
                    }

                    isMounted = false;
                    mount = null;
                }

                // Checked separately because mount is cleared above, so a player holding both
                // flags would still get isPassenger reset here.
                if (isPassenger) {
                    if (mount != null) {
                        CollisionsOn(__instance, mount);
                        long playerId = Game.instance.GetPlayerProfile().GetPlayerID();
                        ZRoutedRpc.instance.InvokeRoutedRPC(mount.GetOwner(), "Unride", playerId,
                            mount.GetZDOID());
                    }

                    isPassenger = false;
                    mount = null;
                }
            }
        }
    }
}
