/*
 * Stand-in for the game's network layer as the plugin uses it: ZDOs (shared, typed key-value data
 * of each networked object, with an owner peer), their IDs, the views that tie them to objects and
 * route RPCs, the scene's prefab and instance lookup, input bindings and the stable string hash.
 * Everything runs in one process; other players are further peers with their own IDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => $"{UserID}:{ID}";
}

/// <summary>Typed values keyed by the stable hash of their name; bools are stored as ints.</summary>
public class ZDO
{
    public ZDOID m_uid;
    public long m_owner;
    public Dictionary<int, int> m_ints = new Dictionary<int, int>();
    public Dictionary<int, long> m_longs = new Dictionary<int, long>();
    public Dictionary<int, string> m_strings = new Dictionary<int, string>();
    public Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    public Dictionary<int, ZDOID> m_zdoids = new Dictionary<int, ZDOID>();

    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => m_longs.TryGetValue(name.GetStableHashCode(), out long v) ? v : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public Vector3 GetVec3(string name, Vector3 defaultValue) => m_vec3.TryGetValue(name.GetStableHashCode(), out Vector3 v) ? v : defaultValue;
    public ZDOID GetZDOID(string name) => m_zdoids.TryGetValue(name.GetStableHashCode(), out ZDOID v) ? v : ZDOID.None;

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value, bool okForNotOwner = false) => m_ints[hash] = value;
    public void Set(string name, long value) => m_longs[name.GetStableHashCode()] = value;
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value ? 1 : 0);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => m_strings[hash] = value;
    public void Set(string name, Vector3 value) => m_vec3[name.GetStableHashCode()] = value;
    public void Set(string name, ZDOID value) => m_zdoids[name.GetStableHashCode()] = value;
}

/// <summary>The registry of all ZDOs of the world, and this process's own peer ID.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    public readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    public uint m_nextID = 1;

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(s_sessionID, m_nextID++), m_owner = s_sessionID };
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    /// <summary>Takes in a ZDO read back from a saved world, keeping its ID.</summary>
    public void AddLoaded(ZDO zdo)
    {
        m_objects[zdo.m_uid] = zdo;
        m_nextID = Math.Max(m_nextID, zdo.m_uid.ID + 1);
    }

    public void DestroyZDO(ZDO zdo) => m_objects.Remove(zdo.m_uid);
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_dedicated;
    private void Awake() => instance = this;
    public bool IsDedicated() => m_dedicated;
}

/// <summary>Ties an object to its ZDO and delivers the RPCs registered on it.</summary>
public class ZNetView : MonoBehaviour
{
    /// <summary>Set by whoever recreates a saved object, so its view takes that ZDO.</summary>
    public static ZDO m_initZDO;
    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    private void Awake()
    {
        m_zdo = m_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position);
        m_initZDO = null;
        ZNetScene.instance.m_instances[m_zdo] = this;
    }

    private void OnDestroy()
    {
        if (ZNetScene.instance != null && m_zdo != null) ZNetScene.instance.m_instances.Remove(m_zdo);
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == ZDOMan.GetSessionID();
    public void ClaimOwnership() => m_zdo?.SetOwner(ZDOMan.GetSessionID());

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = f;

    /// <summary>Parameter types of a registered RPC after the sender, or null when none is registered.</summary>
    public Type[] GetRPCParameters(string method) =>
        m_functions.TryGetValue(method, out Delegate d) ? d.Method.GetParameters().Skip(1).Select(p => p.ParameterType).ToArray() : null;

    /// <summary>Sends from this peer; every peer holds the same object here, so it is handled at once.</summary>
    public void InvokeRPC(long targetPeerID, string method, params object[] parameters) => HandleRPC(ZDOMan.GetSessionID(), method, parameters);

    public void HandleRPC(long sender, string method, object[] parameters)
    {
        if (!m_functions.TryGetValue(method, out Delegate d)) return;
        d.DynamicInvoke(new object[] { sender }.Concat(parameters).ToArray());
    }
}

/// <summary>Prefabs by name, and the live object of each loaded ZDO.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);

    public GameObject FindInstance(ZDOID id)
    {
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances)
        {
            if (pair.Key.m_uid == id && pair.Value != null) return pair.Value.gameObject;
        }
        return null;
    }

    /// <summary>Removes a networked object and its ZDO from the world.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null) ZDOMan.instance.DestroyZDO(view.GetZDO());
        UnityEngine.Object.Destroy(go);
    }
}

/// <summary>Named input buttons bound to keys.</summary>
public class ZInput
{
    public static ZInput instance;
    public readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>();
    private static readonly HashSet<string> s_pressed = new HashSet<string>();

    public string GetBoundKeyString(string name, bool emptyIfNotFound = false) =>
        m_buttons.TryGetValue(name, out KeyCode key) ? key.ToString() : (emptyIfNotFound ? "" : name);

    public static void SetButtonPressed(string name) => s_pressed.Add(name);
    public static void ResetButtonStatus(string name) => s_pressed.Remove(name);
}

/// <summary>Names of the shared ZDO keys that more than one class reads or writes.</summary>
public static class ZDOVars
{
    public static readonly int s_pose = "pose".GetStableHashCode();
    /// <summary>Prefix of a stand slot's item key: slot i keeps its item name under s_item + i.</summary>
    public static readonly string s_item = "item";
    public static readonly int s_helmetItem = "HelmetItem".GetStableHashCode();
    public static readonly int s_chestItem = "ChestItem".GetStableHashCode();
    public static readonly int s_legItem = "LegItem".GetStableHashCode();
    public static readonly int s_shoulderItem = "ShoulderItem".GetStableHashCode();
    public static readonly int s_shoulderItemVariant = "ShoulderItemVariant".GetStableHashCode();
    public static readonly int s_rightItem = "RightItem".GetStableHashCode();
    public static readonly int s_rightBackItem = "RightBackItem".GetStableHashCode();
    public static readonly int s_leftItem = "LeftItem".GetStableHashCode();
    public static readonly int s_leftBackItem = "LeftBackItem".GetStableHashCode();
    public static readonly int s_utilityItem = "UtilityItem".GetStableHashCode();
}

public static class StringExtensionMethods
{
    /// <summary>32-bit FNV-1a over the UTF-16 code units: the same value in every run.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619u;
            }
            return (int)hash;
        }
    }
}

public static class Utils
{
    /// <summary>The prefab an object was made from: its name without the "(Clone)" suffix.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int cut = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return cut >= 0 ? name.Substring(0, cut) : name;
    }
}
