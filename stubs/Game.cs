// Stand-in for the game's own types: characters, players and their stamina, inventory and seat,
// tameable creatures and their AI, network objects (ZDOs) and routed RPCs within this one process,
// the main menu and the game. They keep state and do what the game visibly does; no physics,
// animation or networking.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct ZDOID {
    public long m_id;

    public override string ToString() => m_id.ToString();
}

//ints and longs are kept apart: GetLong doesn't see a value set as an int
public class ZDO {
    public ZDOID m_uid;
    private readonly Dictionary<string, int> m_ints = new();
    private readonly Dictionary<string, long> m_longs = new();

    public void Set(string name, int value) {
        m_ints[name] = value;
    }

    public void Set(string name, long value) {
        m_longs[name] = value;
    }

    public long GetLong(string name, long defaultValue = 0) => m_longs.TryGetValue(name, out long v) ? v : defaultValue;
}

public class ZDOMan {
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new();

    public ZDO CreateNewZDO() {
        var zdo = new ZDO { m_uid = new ZDOID { m_id = m_objects.Count + 1 } };
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objects.GetValueOrDefault(id);
}

public class ZNetScene {
    public static ZNetScene instance;
    internal readonly Dictionary<ZDOID, GameObject> m_instances = new();

    public GameObject FindInstance(ZDOID id) => m_instances.GetValueOrDefault(id);
}

// The only peer: a routed RPC reaches the handler registered in this process, from this peer.
public class ZRoutedRpc {
    public static ZRoutedRpc instance;
    public readonly long m_id;
    private readonly Dictionary<string, Delegate> m_functions = new();

    public ZRoutedRpc(long id) {
        m_id = id;
    }

    public void Register<T1, T2>(string name, Action<long, T1, T2> f) {
        m_functions[name] = f;
    }

    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> f) {
        m_functions[name] = f;
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) {
        m_functions[methodName].DynamicInvoke(parameters.Prepend(m_id).ToArray());
    }
}

public class ZNetView : MonoBehaviour {
    private ZDO m_zdo;

    private void Awake() {
        if (ZDOMan.instance == null) {
            return; //a prefab, made before the world: it has no ZDO
        }

        m_zdo = ZDOMan.instance.CreateNewZDO();
        ZNetScene.instance.m_instances[m_zdo.m_uid] = gameObject;
    }

    private void OnDestroy() {
        if (m_zdo != null) {
            ZNetScene.instance.m_instances.Remove(m_zdo.m_uid);
        }
    }

    public bool IsValid() => m_zdo != null;

    public ZDO GetZDO() => m_zdo;
}

public class BaseAI : MonoBehaviour {
    public bool m_smoothMovement = true;
    public float m_moveMinAngle = 10f;
    public float m_jumpInterval;
    public GameObject m_follow;
    public Vector3? m_patrolPoint;

    public void SetPatrolPoint() {
        m_patrolPoint = transform.position;
    }
}

public class Character : MonoBehaviour {
    public string m_name;
    public float m_walkSpeed, m_runSpeed;
    public int m_level = 1;
    public bool m_tamed;
    public ZNetView m_nview;
    public Vector3 m_moveDir, m_lookDir = Vector3.forward;
    public bool m_run;
    public float m_jumpTimer;
    public int m_attacks;
    private BaseAI m_baseAI;
    private GameObject m_visual;

    protected virtual void Awake() {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_visual = transform.Find("Visual")?.gameObject;
    }

    public ZDOID GetZDOID() => m_nview.GetZDO().m_uid;

    public long GetOwner() => ZRoutedRpc.instance.m_id;

    public bool IsTamed() => m_tamed;

    public int GetLevel() => m_level;

    public bool IsFlying() => false;

    public string GetHoverName() => m_name;

    public BaseAI GetBaseAI() => m_baseAI;

    public GameObject GetVisual() => m_visual;

    public void SetMoveDir(Vector3 dir) {
        m_moveDir = dir;
    }

    public void SetRun(bool run) {
        m_run = run;
    }

    public void SetLookDir(Vector3 dir) {
        m_lookDir = dir;
        m_visual.transform.forward = dir;
    }

    public void Jump() { }

    public bool StartAttack(Character target, bool secondaryAttack) {
        m_attacks++;
        return true;
    }
}

public class ItemDrop {
    public class ItemData {
        public string m_name;
        public float m_weight;
    }
}

public class Humanoid : Character {
    public ItemDrop.ItemData[] m_defaultItems;
    public ItemDrop.ItemData m_rightItem;
    private Transform m_attachPoint;

    public void EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) {
        m_rightItem = item;
    }

    public void StopEmote() { }

    public void AttachStart(Transform attachPoint, bool hideWeapons, bool isBed, string attachAnimation, Vector3 detachOffset) {
        m_attachPoint = attachPoint;
        transform.position = attachPoint.position;
    }

    public void AttachStop() {
        m_attachPoint = null;
    }

    public bool IsAttached() => m_attachPoint != null;

    public Transform GetAttachPoint() => m_attachPoint;
}

public class Inventory {
    private readonly List<ItemDrop.ItemData> m_inventory = new();

    public void AddItem(ItemDrop.ItemData item) {
        m_inventory.Add(item);
    }

    public float GetTotalWeight() => m_inventory.Sum(i => i.m_weight);
}

public class SEMan {
    //no status effects in this stand-in, so the drain stays as it is
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain) { }
}

public class Player : Humanoid {
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new();
    public long m_playerID;
    public float m_stamina = 100f, m_maxCarryWeight = 300f;
    public Inventory m_inventory = new();
    public SEMan m_seman = new();
    public float m_lastHoverInteractTime;

    protected override void Awake() {
        base.Awake();
        s_players.Add(this);
    }

    private void OnDestroy() {
        s_players.Remove(this);
    }

    public static Player GetPlayer(long playerID) => s_players.Find(p => p.m_playerID == playerID);

    public static List<Player> GetAllPlayers() => s_players;

    public long GetPlayerID() => m_playerID;

    public bool IsEncumbered() => m_inventory.GetTotalWeight() > m_maxCarryWeight;

    public bool HaveStamina(float amount) => m_stamina > amount;

    public void UseStamina(float v) {
        m_stamina = Math.Max(0f, m_stamina - v);
    }

    public void Interact(GameObject go, bool hold) {
        Tameable tameable = go.GetComponentInParent<Tameable>();
        if (tameable != null) {
            tameable.Interact(this, hold);
        }
    }

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool block, bool blockHold,
        bool jump, bool crouch, bool run, bool autoRun) {
        //no terrain here, so nothing for the plug-in's transpiler to skip; moving, jumping or crouching leaves a seat
        m_moveDir = movedir;
        m_run = run;
        if (IsAttached() && (movedir != Vector3.zero || jump || crouch)) {
            AttachStop();
        }

        if (attack || secondaryAttack) {
            StartAttack(null, secondaryAttack);
        }
    }

    private void FixedUpdate() {
        CheckRun(m_moveDir, Time.deltaTime);
    }

    //the player's own running costs no stamina in this stand-in
    private void CheckRun(Vector3 moveDir, float dt) { }

    private void OnDeath() {
        AttachStop();
    }
}

public class Tameable : MonoBehaviour {
    private Character m_character;
    private ZNetView m_nview;

    private void Awake() {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    //the game's own interaction with a tamed creature: follow the user, or stay
    public bool Interact(Humanoid user, bool hold) {
        if (hold || !m_character.IsTamed()) {
            return false;
        }

        BaseAI ai = m_character.GetBaseAI();
        ai.m_follow = ai.m_follow == user.gameObject ? null : user.gameObject;
        return true;
    }
}

public class PlayerProfile {
    public long m_playerID;

    public long GetPlayerID() => m_playerID;
}

public class Hud {
    public static Hud instance;
    public int m_staminaFlashes;

    public void StaminaBarNoStaminaFlash() {
        m_staminaFlashes++;
    }
}

public class FejdStartup : MonoBehaviour {
    private void SetupObjectDB() { }
}

public class Game : MonoBehaviour {
    public static Game instance;
    private readonly PlayerProfile m_playerProfile = new();

    private void Awake() {
        instance = this;
        ZDOMan.instance = new ZDOMan();
        ZNetScene.instance = new ZNetScene();
        ZRoutedRpc.instance = new ZRoutedRpc(1);
        Hud.instance = new Hud();
    }

    private void Start() { }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}
