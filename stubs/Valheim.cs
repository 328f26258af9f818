/*
 * Stands in for the game Valheim (its assembly_valheim) on machines where the game is not installed. It is a
 * plain replacement that lets the mod's code run, not a rebuild of the game: one peer that owns everything,
 * ZDOs that keep typed values, routed RPCs delivered to this peer, inventories and chests, creatures that walk,
 * follow, fight and die, trees, logs and rocks that a tool of the right tier fells or breaks, a coast for fishing,
 * and a small content catalogue named as the game names things. Numbers (health, damage, durability) are this
 * stand-in's own, small enough that a job finishes within a few minutes of game time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Objects join the world through their Awake methods: ZNetView takes a fresh ZDO from ZDOMan and
/// files itself with ZNetScene, so ZDOMan must exist before anything is instantiated, or the ZDO
/// stays null and IsValid is false. ZNetScene must also exist first, or FindInstance can't find the
/// object later. ObjectDB and ZNetScene fill their lists from Content, which builds every prefab on
/// first access and keeps them for the rest of the run. A hit goes from Humanoid.StartAttack
/// through IDestructible into Breakable or Character; both write health to the ZDO, and a break or
/// a death scatters drops through DropTable into ItemDrop.DropItem. MonsterAI checks faction and
/// tame state on each think to pick and chase a foe, and a Tameable's follow or stay choice sets
/// the MonsterAI's follow target and patrol point.
/// </summary>
public static class StringExtensionMethods
{
    // FNV-1a over the characters: the same number for the same text on every run.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // FNV-1a gives other numbers than the game's own GetStableHashCode, which runs two
            // interleaved accumulators over the characters, so a key hashed here won't match one
            // the game computed or saved.
            uint h = 2166136261;
            foreach (char c in str) { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}

public class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public static string GetPrefabName(GameObject gameObject)
    {
        string n = gameObject.name;
        int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
        return i >= 0 ? n.Substring(0, i) : n;
    }
}

// ---------------------------------------------------------------------- text

public class Localization
{
    public static Localization m_instance;
    // Made on first use, as the game makes it once its language is known.
    public static Localization instance => m_instance ?? (m_instance = new Localization());

    private readonly Dictionary<string, Dictionary<string, string>> m_tables = new Dictionary<string, Dictionary<string, string>>();
    private string m_language = "English";
    private static readonly Regex Token = new Regex(@"\$([A-Za-z][A-Za-z0-9_]*)");

    private Localization() { AddWords("English", Content.DisplayNames); }

    internal void AddWords(string language, Dictionary<string, string> words)
    {
        if (!m_tables.TryGetValue(language, out var table)) m_tables[language] = table = new Dictionary<string, string>();
        foreach (var kv in words) table[kv.Key.TrimStart('$')] = kv.Value;
    }

    public void SetLanguage(string language) { m_language = language; }

    // $tokens from the chosen language, else English; then $1, $2 ... from the words.
    public string Localize(string text, params string[] words)
    {
        if (string.IsNullOrEmpty(text)) return text;
        string result = Token.Replace(text, m => Translate(m.Groups[1].Value) ?? m.Value);
        for (int i = words != null ? words.Length : 0; i >= 1; i--) result = result.Replace("$" + i, words[i - 1]);
        return result;
    }

    private string Translate(string key)
    {
        if (m_tables.TryGetValue(m_language, out var t) && t.TryGetValue(key, out var v)) return v;
        return m_tables["English"].TryGetValue(key, out v) ? v : null;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

// ---------------------------------------------------------------------- world

public class Heightmap : MonoBehaviour
{
    public enum Biome { None = 0, Meadows = 1, Ocean = 256 }

    // Meadows on the land, the ocean past x = 100.
    public static Biome FindBiome(Vector3 point) { return point.x < 100f ? Biome.Meadows : Biome.Ocean; }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; private set; }
    public float m_waterLevel = 30f;

    private void Awake() { instance = this; }

    // Flat ground at 32 west of x = 50, falling a metre a metre east of it down to a sea floor at 20.
    public float GetGroundHeight(Vector3 p) { return p.x <= 50f ? 32f : Mathf.Max(20f, 32f - (p.x - 50f)); }

    internal static float Ground(Vector3 p) { return instance != null ? instance.GetGroundHeight(p) : p.y; }
}

// ---------------------------------------------------------------------- network: one peer that owns everything

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public static ZDOID None = default(ZDOID);

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public override string ToString() { return UserID + ":" + ID; }
}

public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private int m_prefab;
    private uint m_dataRevision;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    internal ZDO(ZDOID uid, int prefab, long owner) { m_uid = uid; m_prefab = prefab; m_owner = owner; }

    public uint DataRevision => m_dataRevision;
    public long GetOwner() { return m_owner; }
    internal void SetOwner(long owner) { m_owner = owner; }
    public int GetPrefab() { return m_prefab; }

    // Each type keeps its own slot, as in the game: an int and a long under one key are two values.
    private T Get<T>(int hash, T defaultValue) { return m_values.TryGetValue(hash, out var v) && v is T t ? t : defaultValue; }
    private void Put<T>(int hash, T value)
    {
        if (m_values.TryGetValue(hash, out var old) && old is T t && EqualityComparer<T>.Default.Equals(t, value)) return;
        m_values[hash] = value;
        m_dataRevision++;
    }

    public int GetInt(int hash, int defaultValue = 0) { return Get(hash, defaultValue); }
    public long GetLong(int hash, long defaultValue = 0L) { return Get(hash, defaultValue); }
    public float GetFloat(int hash, float defaultValue = 0f) { return Get(hash, defaultValue); }
    public string GetString(int hash, string defaultValue = "") { return Get(hash, defaultValue); }
    public Vector3 GetVec3(int hash, Vector3 defaultValue) { return Get(hash, defaultValue); }
    public void Set(int hash, int value) { Put(hash, value); }
    public void Set(int hash, long value) { Put(hash, value); }
    public void Set(int hash, float value) { Put(hash, value); }
    public void Set(int hash, string value) { Put(hash, value ?? ""); }
    public void Set(int hash, Vector3 value) { Put(hash, value); }
}

public static class ZDOVars
{
    public static readonly int s_follow = "follow".GetStableHashCode();
    internal static readonly int s_tamed = "tamed".GetStableHashCode();
    internal static readonly int s_tamedName = "TamedName".GetStableHashCode();
    internal static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    internal static readonly int s_health = "health".GetStableHashCode();
    internal static readonly int s_level = "level".GetStableHashCode();
    internal static readonly int s_stack = "stack".GetStableHashCode();
}

public class ZDOMan
{
    public static ZDOMan instance { get; private set; }
    private readonly long m_sessionID;
    private uint m_nextID;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();

    // One per world; the session id is this peer's id.
    public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }

    public static long GetSessionID() { return instance != null ? instance.m_sessionID : 0L; }

    public ZDO GetZDO(ZDOID id) { return m_objects.TryGetValue(id, out var z) ? z : null; }

    internal ZDO CreateNewZDO(int prefab)
    {
        var z = new ZDO(new ZDOID(m_sessionID, ++m_nextID), prefab, m_sessionID);
        m_objects[z.m_uid] = z;
        return z;
    }

    internal void DestroyZDO(ZDO z) { if (z != null) m_objects.Remove(z.m_uid); }
}

// What goes over the wire: a plain binary buffer.
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    internal ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }
    internal byte[] GetArray() { return m_stream.ToArray(); }

    public void Write(int data) { m_writer.Write(data); }
    public void Write(long data) { m_writer.Write(data); }
    public void Write(bool data) { m_writer.Write(data); }
    public void Write(string data) { m_writer.Write(data ?? ""); }
    public void Write(Vector3 v3) { m_writer.Write(v3.x); m_writer.Write(v3.y); m_writer.Write(v3.z); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void SetPos(int pos) { m_stream.Position = pos; }
    public int ReadInt() { return m_reader.ReadInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public string ReadString() { return m_reader.ReadString(); }
    public Vector3 ReadVector3() { return new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle()); }
    public ZDOID ReadZDOID() { return new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32()); }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance { get; private set; }
    public long m_id;
    private readonly Dictionary<int, Action<long, object>> m_functions = new Dictionary<int, Action<long, object>>();

    // One per world; this peer is also the server.
    public ZRoutedRpc(long id) { m_id = id; instance = this; }

    public void Register<T>(string name, Action<long, T> f) { m_functions[name.GetStableHashCode()] = (sender, arg) => f(sender, (T)arg); }

    // This world has one peer: a call meant for it (or for everybody, 0) is handled at once, with a copy of a
    // package as the wire would deliver; a call for any other peer has nobody to reach.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID != m_id && targetPeerID != 0L) return;
        if (!m_functions.TryGetValue(methodName.GetStableHashCode(), out var f)) return;
        object arg = parameters.Length > 0 && parameters[0] is ZPackage p ? new ZPackage(p.GetArray()) : parameters.FirstOrDefault();
        f(m_id, arg);
    }

    public long GetServerPeerID() { return m_id; }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(Utils.GetPrefabName(gameObject).GetStableHashCode());
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    public bool IsValid() { return m_zdo != null && this != null; }
    public bool IsOwner() { return IsValid() && m_zdo.GetOwner() == ZDOMan.GetSessionID(); }
    public ZDO GetZDO() { return m_zdo; }
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();

    private void Awake()
    {
        instance = this;
        m_prefabs.AddRange(Content.Prefabs);
    }

    public GameObject GetPrefab(string name) { return m_prefabs.FirstOrDefault(p => p != null && p.name == name); }

    public GameObject FindInstance(ZDOID id) { return m_instances.TryGetValue(id, out var v) && v != null ? v.gameObject : null; }

    public void Destroy(GameObject go)
    {
        var nv = go.GetComponent<ZNetView>();
        if (nv != null && nv.GetZDO() != null)
        {
            m_instances.Remove(nv.GetZDO().m_uid);
            ZDOMan.instance?.DestroyZDO(nv.GetZDO());
        }
        UnityEngine.Object.Destroy(go);
    }

    internal void AddInstance(ZDO zdo, ZNetView view) { m_instances[zdo.m_uid] = view; }
}

// ---------------------------------------------------------------------- items

public class Skills
{
    /// <summary>
    /// Only three skills exist here, numbered 1 to 3, while the game's SkillType lists many more
    /// and numbers Axes, Bows and Pickaxes differently, so the names match but a skill stored or
    /// cast as an int does not.
    /// </summary>
    public enum SkillType { None, Axes, Bows, Pickaxes }
}

public class Attack
{
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public float m_attackStamina;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackHealthPercentage;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 1f;
    public string m_attackOriginJoint = "";
    public bool m_bowDraw;

    public Attack Clone() { return (Attack)MemberwiseClone(); }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        /// <summary>
        /// Only some of the game's item types exist here, and several of them take other numbers
        /// than in the game's longer ItemType list, so the names match but a cast from an int can
        /// give a different type.
        /// </summary>
        public enum ItemType { None, Material, OneHandedWeapon, TwoHandedWeapon, Bow, Ammo }
        public enum AnimationState { Unarmed, OneHanded, TwoHanded, Bow, FishingRod }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public int m_maxStackSize = 1;
            public float m_maxDurability;
            public float m_durabilityPerLevel;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public int m_toolTier;
            public Skills.SkillType m_skillType;
            public AnimationState m_animationState;
            public Attack m_attack = new Attack();
            public string m_ammoType = "";
            public float m_aiAttackRange = 2f;
            public float m_aiAttackInterval = 2f;
        }

        public int m_stack = 1;
        public float m_durability;
        public int m_quality = 1;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        // A copy of the item; the shared data stays shared, as in the game.
        public ItemData Clone() { return (ItemData)MemberwiseClone(); }

        public float GetMaxDurability() { return GetMaxDurability(m_quality); }
        public float GetMaxDurability(int quality) { return m_shared.m_maxDurability + Math.Max(0, quality - 1) * m_shared.m_durabilityPerLevel; }
    }

    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // Each item lying about has its own stack and durability.
        m_itemData = m_itemData.Clone();
        m_itemData.m_dropPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
    }

    public bool CanPickup() { return m_nview != null && m_nview.IsValid() && m_nview.IsOwner(); }
    public void RequestOwn() { if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.ClaimOwnership(); }
    public void Save() { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_stack, m_itemData.m_stack); }

    // Spawns the item on the ground below the point.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item?.m_dropPrefab == null) return null;
        position.y = ZoneSystem.Ground(position);
        var drop = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        drop.Save();
        return drop;
    }
}

public class Inventory
{
    private readonly int m_slots;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    internal Action m_onChanged;

    internal Inventory(int width, int height) { m_slots = width * height; }

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }
    public int NrOfItems() { return m_inventory.Count; }
    public int GetEmptySlots() { return m_slots - m_inventory.Count; }

    private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b) { return a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality; }

    // Room left on stacks of the same item and quality, plus whole empty slots.
    public bool CanAddItem(ItemDrop.ItemData item, int stack)
    {
        if (stack <= 0) stack = item.m_stack;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = GetEmptySlots() * max + m_inventory.Where(i => SameKind(i, item)).Sum(i => Math.Max(0, max - i.m_stack));
        return room >= stack;
    }

    // Tops up stacks of the same item first; what is left takes new slots (the item itself fills the first).
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item, item.m_stack)) return false;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int left = item.m_stack;
        foreach (var i in m_inventory.Where(i => SameKind(i, item) && i.m_stack < max))
        {
            int n = Math.Min(left, max - i.m_stack);
            i.m_stack += n;
            left -= n;
            if (left == 0) break;
        }
        while (left > 0)
        {
            var part = m_inventory.Contains(item) ? item.Clone() : item;
            part.m_stack = Math.Min(left, max);
            m_inventory.Add(part);
            left -= part.m_stack;
        }
        m_onChanged?.Invoke();
        return true;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp, bool equipped)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null) return null;
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_quality = quality;
        item.m_stack = stack;
        item.m_durability = item.GetMaxDurability(quality);
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        if (removed) m_onChanged?.Invoke();
        return removed;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        m_onChanged?.Invoke();
        return true;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        m_items.AddRange(Content.Items);
    }

    public GameObject GetItemPrefab(string name) { return name == null ? null : m_items.FirstOrDefault(i => i.name == name); }
}

// ---------------------------------------------------------------------- pieces

public class Piece : MonoBehaviour
{
}

public class Ship : MonoBehaviour
{
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public ZNetView m_nview;
    /// <summary>
    /// Every chest here is 5 by 2, and the size can't be changed, whereas in the game the width and
    /// height are public fields that each container prefab sets for itself.
    /// </summary>
    private readonly int m_width = 5, m_height = 2;
    private Inventory m_inventory;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_width, m_height);
    }

    // The chests here are public ones: anybody may open them.
    public bool CheckAccess(long playerID) { return m_nview != null && m_nview.IsValid(); }
    public Inventory GetInventory() { return m_inventory; }
    // Nobody opens a chest's panel in this world, so none is ever in use.
    public bool IsInUse() { return false; }
    // The inventory lives on the chest itself; there is no other copy to read.
    public bool Load() { return m_nview != null && m_nview.IsValid(); }
}

public class PrivateArea : MonoBehaviour
{
    private readonly float m_radius = 10f;

    // A point is open unless a ward stands within its radius of it.
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck)
    {
        // flash and wardCheck are ignored and every ward counts, whereas in the game a ward only
        // refuses access while it is switched on and the local player is not permitted on it, and
        // flash makes the refusing ward flash.
        return !UnityEngine.Object.FindObjectsByType<PrivateArea>(FindObjectsSortMode.None)
            .Any(a => Utils.DistanceXZ(a.transform.position, point) < a.m_radius + radius);
    }
}

public class StationExtension : MonoBehaviour
{
    public GameObject m_connectionPrefab;
}

// ---------------------------------------------------------------------- things that break

// What a hit can damage: trees and logs take axes, rocks take pickaxes, creatures take anything.
internal interface IDestructible
{
    void Damage(float damage, int toolTier, Skills.SkillType skill, Character attacker);
}

public class DropTable
{
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
    }

    public List<DropData> m_drops = new List<DropData>();

    // Every entry drops, a stack of between its min and max, scattered a little around the point.
    internal void Drop(Vector3 at)
    {
        foreach (var d in m_drops)
        {
            var item = d.m_item != null ? d.m_item.GetComponent<ItemDrop>() : null;
            if (item == null) continue;
            var data = item.m_itemData.Clone();
            data.m_dropPrefab = d.m_item;
            ItemDrop.DropItem(data, UnityEngine.Random.Range(d.m_stackMin, d.m_stackMax + 1), at + UnityEngine.Random.insideUnitSphere, Quaternion.identity);
        }
    }
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
    }

    public List<Drop> m_drops = new List<Drop>();
}

// Shared by the things that break: health kept on the ZDO, so every hit shows as a new revision.
public abstract class Breakable : MonoBehaviour, IDestructible
{
    protected ZNetView m_nview;
    protected abstract Skills.SkillType Takes { get; }
    protected abstract int MinTier { get; }
    protected abstract float MaxHealth { get; }

    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); }

    internal float Health => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, MaxHealth) : MaxHealth;

    void IDestructible.Damage(float damage, int toolTier, Skills.SkillType skill, Character attacker)
    {
        if ((Takes != Skills.SkillType.None && skill != Takes) || toolTier < MinTier || !m_nview.IsValid()) return;
        float left = Health - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, left);
        if (left > 0f) return;
        Broken();
        ZNetScene.instance.Destroy(gameObject);
    }

    protected abstract void Broken();

    protected void Spawn(GameObject prefab, Vector3 offset)
    {
        if (prefab == null) return;
        var p = transform.position + offset;
        p.y = ZoneSystem.Ground(p);
        UnityEngine.Object.Instantiate(prefab, p, Quaternion.identity);
    }
}

public class TreeBase : Breakable
{
    public float m_health = 40f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_logPrefab;
    public GameObject m_stubPrefab;

    protected override Skills.SkillType Takes => Skills.SkillType.Axes;
    protected override int MinTier => m_minToolTier;
    protected override float MaxHealth => m_health;

    // Felled: the wood drops, a stump stays and the trunk falls beside it.
    protected override void Broken()
    {
        m_dropWhenDestroyed.Drop(transform.position);
        Spawn(m_stubPrefab, Vector3.zero);
        Spawn(m_logPrefab, new Vector3(0f, 0f, 3f));
    }
}

public class TreeLog : Breakable
{
    public float m_health = 30f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_subLogPrefab;

    protected override Skills.SkillType Takes => Skills.SkillType.Axes;
    protected override int MinTier => m_minToolTier;
    protected override float MaxHealth => m_health;

    protected override void Broken()
    {
        m_dropWhenDestroyed.Drop(transform.position);
        Spawn(m_subLogPrefab, Vector3.zero);
    }
}

public class MineRock : Breakable
{
    public float m_health = 60f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();

    protected override Skills.SkillType Takes => Skills.SkillType.Pickaxes;
    protected override int MinTier => m_minToolTier;
    protected override float MaxHealth => m_health;
    protected override void Broken() { m_dropItems.Drop(transform.position); }
}

// The game's rock of several parts; here it breaks as one, like MineRock.
public class MineRock5 : MineRock
{
}

public class Destructible : Breakable
{
    public float m_health = 20f;
    public int m_minToolTier;
    public GameObject m_spawnWhenDestroyed;

    protected override Skills.SkillType Takes => Skills.SkillType.None;
    protected override int MinTier => m_minToolTier;
    protected override float MaxHealth => m_health;

    protected override void Broken()
    {
        GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed.Drop(transform.position);
        Spawn(m_spawnWhenDestroyed, Vector3.zero);
    }
}

// ---------------------------------------------------------------------- creatures

public class Character : MonoBehaviour, IDestructible
{
    /// <summary>
    /// The game's Faction has many more members between ForestMonsters and Dverger, so the first
    /// three values share the game's numbers but Dverger's number does not.
    /// </summary>
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Dverger }

    public string m_name = "";
    public Faction m_faction;
    public float m_health = 100f;
    /// <summary>
    /// Fixed at false and read-only, so IsBoss is false for every creature here, whereas the game's
    /// Character has a public m_boss that each boss prefab sets.
    /// </summary>
    private readonly bool m_boss = false;
    private readonly float m_walkSpeed = 3f, m_runSpeed = 6f;
    protected ZNetView m_nview;
    private Vector3 m_lookDir = Vector3.forward;
    private Vector3 m_moveDir;
    private bool m_run;
    private bool m_dead;
    private static readonly List<Character> s_characters = new List<Character>();

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() { s_characters.Remove(this); }

    // Walks where its AI points it, on the ground.
    protected virtual void Update()
    {
        if (m_dead || m_moveDir == Vector3.zero) return;
        var p = transform.position + m_moveDir * ((m_run ? m_runSpeed : m_walkSpeed) * Time.deltaTime);
        p.y = ZoneSystem.Ground(p);
        transform.position = p;
        transform.rotation = Quaternion.LookRotation(m_moveDir);
    }

    public static List<Character> GetAllCharacters() { return s_characters; }
    public long GetOwner() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L; }
    public virtual bool IsPlayer() { return false; }
    public bool IsTamed() { var t = GetComponent<Tameable>(); return t != null && t.IsTamed(); }
    public bool IsBoss() { return m_boss; }
    public bool IsDead() { return m_dead; }
    public int GetLevel() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 1) : 1; }
    public Vector3 GetCenterPoint() { return transform.position + Vector3.up; }
    public void SetLookDir(Vector3 dir) { m_lookDir = dir; }
    internal Vector3 LookDir => m_lookDir;
    internal void SetMoveDir(Vector3 dir, bool run) { m_moveDir = dir; m_run = run; }

    // Only a player has a HUD to show a message on.
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    public float GetHealth() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health; }

    public void SetHealth(float health)
    {
        if (m_dead || m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) OnDeath();
    }

    void IDestructible.Damage(float damage, int toolTier, Skills.SkillType skill, Character attacker)
    {
        if (m_dead) return;
        GetComponent<BaseAI>()?.OnHurt(attacker);
        SetHealth(GetHealth() - damage);
    }

    // Dies where it stands: its drops fall and it is gone (a player stays, dead).
    public void OnDeath()
    {
        m_dead = true;
        m_moveDir = Vector3.zero;
        var drops = GetComponent<CharacterDrop>();
        if (drops != null)
        {
            foreach (var d in drops.m_drops)
            {
                var table = new DropTable();
                table.m_drops.Add(new DropTable.DropData { m_item = d.m_prefab, m_stackMin = d.m_amountMin, m_stackMax = d.m_amountMax });
                table.Drop(transform.position);
            }
        }
        if (!IsPlayer() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    private Inventory m_inventory;
    private ItemDrop.ItemData m_rightItem;
    private ItemDrop.ItemData m_unarmedWeapon;
    private float m_attackUntil;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory(8, 4);
        m_unarmedWeapon = new ItemDrop.ItemData();
        m_unarmedWeapon.m_shared.m_aiAttackInterval = 1.5f;
    }

    public Inventory GetInventory() { return m_inventory; }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && !m_inventory.ContainsItem(m_rightItem)) m_rightItem = null;
        return m_rightItem ?? m_unarmedWeapon;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) { return item != null && item == m_rightItem; }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        m_rightItem = item;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) { if (item != null && item == m_rightItem) m_rightItem = null; }

    public bool InAttack() { return Time.time < m_attackUntil; }

    // One swing or shot with what is in hand. A melee hit lands on the target, or with no target on the
    // nearest thing in reach in front; a bow spends an arrow of its ammo type and hits the first creature
    // along the look direction. Damage: 5 bare-handed, 10 + 5 a tool tier, 20 an arrow.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead()) return false;
        var weapon = GetCurrentWeapon();
        var shared = weapon.m_shared;
        if (shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
        {
            var ammo = m_inventory.GetAllItems().FirstOrDefault(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && i.m_shared.m_ammoType == shared.m_ammoType);
            if (ammo == null) return false;
            m_inventory.RemoveItem(ammo, 1);
            m_attackUntil = Time.time + 1f;
            var from = transform.position + Vector3.up * 1.4f;
            Character best = null;
            float bestAlong = 50f;
            foreach (var c in GetAllCharacters())
            {
                if (c == this || c.IsDead()) continue;
                var to = c.GetCenterPoint() - from;
                float along = Vector3.Dot(to, LookDir.normalized);
                if (along <= 0f || along > bestAlong || (to - LookDir.normalized * along).magnitude > 1f) continue;
                bestAlong = along;
                best = c;
            }
            ((IDestructible)best)?.Damage(20f, shared.m_toolTier, shared.m_skillType, this);
            return true;
        }
        m_attackUntil = Time.time + 0.8f;
        float damage = weapon == m_unarmedWeapon ? 5f : 10f + 5f * shared.m_toolTier;
        float reach = shared.m_attack.m_attackRange;
        IDestructible hit = null;
        if (target != null)
        {
            if (Utils.DistanceXZ(target.transform.position, transform.position) <= reach + 1f) hit = target;
        }
        else
        {
            float bestD = float.MaxValue;
            foreach (var col in Physics.OverlapSphere(transform.position, reach + 1f, ~0, QueryTriggerInteraction.Ignore))
            {
                var d = col.GetComponentInParent<IDestructible>();
                if (d == null || ReferenceEquals(d, this)) continue;
                var at = col.ClosestPoint(transform.position) - transform.position;
                at.y = 0f;
                float dist = at.magnitude;
                if (dist > reach || (dist > 0.5f && Vector3.Dot(at, LookDir) < 0f) || dist >= bestD) continue;
                bestD = dist;
                hit = d;
            }
        }
        hit?.Damage(damage, shared.m_toolTier, shared.m_skillType, this);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    // What the HUD has shown this player, oldest first.
    public readonly List<string> m_messages = new List<string>();
    /// <summary>
    /// Every player here is called Stranger and the name can't change, whereas the game takes the
    /// player's name from the loaded profile.
    /// </summary>
    private readonly string m_playerName = "Stranger";
    private long m_playerID;
    private GameObject m_hovering;
    private static readonly List<Player> s_players = new List<Player>();
    /// <summary>
    /// IDs here count up by one for each player that wakes, starting at 1001, and reset with each
    /// run; the game takes a player's ID from the profile, so it stays the same across sessions.
    /// </summary>
    private static long s_nextID = 1000;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_playerID = ++s_nextID;
        // As in the game: whatever comes into the inventory becomes known.
        GetInventory().m_onChanged = () => { foreach (var item in GetInventory().GetAllItems().ToList()) AddKnownItem(item); };
    }

    protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); }

    // Hovers the nearest creature within reach.
    protected override void Update()
    {
        base.Update();
        Character best = null;
        float bestD = 4f;
        foreach (var c in GetAllCharacters())
        {
            if (c == this || c.IsDead()) continue;
            float d = Utils.DistanceXZ(c.transform.position, transform.position);
            if (d < bestD) { bestD = d; best = c; }
        }
        m_hovering = best != null ? best.gameObject : null;
    }

    public static List<Player> GetAllPlayers() { return s_players; }
    public override bool IsPlayer() { return true; }
    public long GetPlayerID() { return m_playerID; }
    public string GetPlayerName() { return m_playerName; }
    public GameObject GetHoverObject() { return m_hovering; }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { m_messages.Add(msg); }

    // A name not known before is recorded and announced as a new item.
    public void AddKnownItem(ItemDrop.ItemData item)
    {
        if (m_knownMaterial.Add(item.m_shared.m_name)) Message(MessageHud.MessageType.TopLeft, "New item: " + Localization.instance.Localize(item.m_shared.m_name));
    }

    // Whether the player's own keys reach the game: not while a game panel is up or the player is dead.
    public bool TakeInput() { return !IsDead() && !Menu.IsVisible() && !InventoryGui.IsVisible() && !Minimap.IsOpen(); }

    // Uses what the player points at (E, or Alt+E with alt).
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        var tame = go != null ? go.GetComponentInParent<Tameable>() : null;
        return tame != null && tame.Interact(this, hold, alt);
    }
}

public class BaseAI : MonoBehaviour
{
    public Character m_character;
    public float m_timeSinceHurt = 99999f;
    protected readonly float m_viewRange = 25f;
    protected ZNetView m_nview;
    private bool m_alerted;
    private bool m_patrol;
    private Vector3 m_patrolPoint;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    public bool IsAlerted() { return m_alerted; }
    public void SetAlerted(bool alert) { m_alerted = alert; }
    public bool GetPatrolPoint(out Vector3 point) { point = m_patrolPoint; return m_patrol; }
    public void SetPatrolPoint() { SetPatrolPoint(transform.position); }
    public void SetPatrolPoint(Vector3 point) { m_patrol = true; m_patrolPoint = point; }
    public void ResetPatrolPoint() { m_patrol = false; }
    public void StopMoving() { m_character.SetMoveDir(Vector3.zero, false); }

    // Heads for the point until within dist of it; true once there.
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        var d = point - transform.position;
        d.y = 0f;
        if (d.magnitude <= dist) { StopMoving(); return true; }
        m_character.SetMoveDir(d.normalized, run);
        return false;
    }

    internal virtual void OnHurt(Character attacker) { m_timeSinceHurt = 0f; m_alerted = true; }

    // Players and tamed creatures fight monsters and wild animals; monsters fight players and tamed creatures;
    // untamed Dvergr and animals fight nobody.
    internal static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b || b.IsDead()) return false;
        bool aFriend = a.IsPlayer() || a.IsTamed(), bFriend = b.IsPlayer() || b.IsTamed();
        if (aFriend) return !bFriend && (b.m_faction == Character.Faction.ForestMonsters || b.m_faction == Character.Faction.AnimalsVeg);
        return bFriend && a.m_faction == Character.Faction.ForestMonsters;
    }
}

public class AnimalAI : BaseAI
{
}

public class StaticTarget : MonoBehaviour
{
}

public class MonsterAI : BaseAI
{
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public float m_timeSinceAttacking;
    public float m_updateTargetTimer;
    private GameObject m_follow;

    private void Update() { UpdateAI(Time.deltaTime); }

    public GameObject GetFollowTarget() { return m_follow; }
    public void SetFollowTarget(GameObject go) { m_follow = go; }

    internal override void OnHurt(Character attacker)
    {
        base.OnHurt(attacker);
        if (m_targetCreature == null && IsEnemy(m_character, attacker)) m_targetCreature = attacker;
    }

    // One think: pick the nearest foe now and then, fight it; else follow the leader, else hold the patrol point.
    public bool UpdateAI(float dt)
    {
        if (m_character == null || m_character.IsDead() || m_nview == null || !m_nview.IsOwner()) return false;
        m_timeSinceHurt += dt;
        m_timeSinceAttacking += dt;
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = 2f;
            m_targetCreature = FindEnemy();
        }
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !IsEnemy(m_character, m_targetCreature))) m_targetCreature = null;

        var hum = m_character as Humanoid;
        if (m_targetCreature != null && hum != null)
        {
            var weapon = hum.GetCurrentWeapon();
            var to = m_targetCreature.transform.position - transform.position;
            to.y = 0f;
            if (to.magnitude > weapon.m_shared.m_aiAttackRange)
            {
                MoveTo(dt, m_targetCreature.transform.position, weapon.m_shared.m_aiAttackRange * 0.9f, true);
                return true;
            }
            StopMoving();
            if (to.sqrMagnitude > 1e-4f) { transform.rotation = Quaternion.LookRotation(to.normalized); m_character.SetLookDir(m_targetCreature.GetCenterPoint() - (transform.position + Vector3.up * 1.4f)); }
            if (m_timeSinceAttacking >= weapon.m_shared.m_aiAttackInterval && hum.StartAttack(m_targetCreature, false)) m_timeSinceAttacking = 0f;
            return true;
        }
        if (m_follow != null)
        {
            float d = Utils.DistanceXZ(m_follow.transform.position, transform.position);
            MoveTo(dt, m_follow.transform.position, 3f, d > 10f);
            return true;
        }
        if (GetPatrolPoint(out var patrol)) { MoveTo(dt, patrol, 2f, false); return true; }
        StopMoving();
        return true;
    }

    private Character FindEnemy()
    {
        Character best = null;
        float bestD = m_viewRange;
        foreach (var c in Character.GetAllCharacters())
        {
            if (!IsEnemy(m_character, c)) continue;
            float d = Utils.DistanceXZ(c.transform.position, transform.position);
            if (d < bestD) { bestD = d; best = c; }
        }
        return best;
    }
}

public class Tameable : MonoBehaviour
{
    public float m_fedDuration = 600f;
    private ZNetView m_nview;
    private Character m_character;
    private MonsterAI m_monsterAI;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
    }

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public bool IsTamed() { return Zdo != null && Zdo.GetInt(ZDOVars.s_tamed) == 1; }

    // Tamed now, and fed at the same moment.
    public void Tame()
    {
        if (Zdo == null || IsTamed()) return;
        Zdo.Set(ZDOVars.s_tamed, 1);
        Zdo.Set(ZDOVars.s_tameLastFeeding, Time.time);
    }

    public bool IsHungry() { return IsTamed() && Time.time - Zdo.GetFloat(ZDOVars.s_tameLastFeeding, 0f) > m_fedDuration; }

    public string GetText() { return Zdo != null ? Zdo.GetString(ZDOVars.s_tamedName, "") : ""; }
    public void SetText(string text) { Zdo?.Set(ZDOVars.s_tamedName, text); }

    public string GetHoverName()
    {
        string text = GetText();
        return text.Length > 0 ? text : Localization.instance.Localize(m_character != null ? m_character.m_name : "");
    }

    public string GetHoverText()
    {
        if (!IsTamed()) return GetHoverName();
        bool follows = m_monsterAI != null && m_monsterAI.GetFollowTarget() != null;
        return GetHoverName() + " ( Tame, " + (IsHungry() ? "Hungry" : "Happy") + " )\n[E] " + (follows ? "Stay" : "Follow");
    }

    // E on a tame: follow the user, or stay where it is if it already follows.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || alt || !IsTamed() || m_monsterAI == null) return false;
        if (m_monsterAI.GetFollowTarget() == user.gameObject)
        {
            m_monsterAI.SetFollowTarget(null);
            m_monsterAI.SetPatrolPoint();
            user.Message(MessageHud.MessageType.Center, GetHoverName() + " stays");
        }
        else
        {
            m_monsterAI.ResetPatrolPoint();
            m_monsterAI.SetFollowTarget(user.gameObject);
            user.Message(MessageHud.MessageType.Center, GetHoverName() + " follows");
        }
        return true;
    }
}

// ---------------------------------------------------------------------- panels and the game

public class Menu : MonoBehaviour
{
    private static Menu s_instance;
    private bool m_visible;

    private void Awake() { s_instance = this; }

    // Escape opens the game menu, and shuts it again.
    private void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape)) return;
        if (m_visible) m_visible = false;
        else Show();
    }

    public static bool IsVisible() { return s_instance != null && s_instance.m_visible; }
    public void Show() { m_visible = true; }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }
    private bool m_visible;

    private void Awake() { instance = this; }

    // I opens and shuts the inventory.
    private void Update() { if (Input.GetKeyDown(KeyCode.I)) m_visible = !m_visible; }

    public static bool IsVisible() { return instance != null && instance.m_visible; }
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance { get; private set; }
    private bool m_open;

    private void Awake() { instance = this; }

    // M opens and shuts the map.
    private void Update() { if (Input.GetKeyDown(KeyCode.M)) m_open = !m_open; }

    public static bool IsOpen() { return instance != null && instance.m_open; }
}

public class ZInput
{
    private static float s_wheel;

    // The host's mouse: how far the wheel turned.
    public static void SetMouseScrollWheel(float delta) { s_wheel = delta; }

    /// <summary>
    /// Returns the last value given to SetMouseScrollWheel, and keeps returning it until the next
    /// call, rather than going back to zero on the next frame as a reading of the mouse would.
    /// </summary>
    public static float Internal_GetMouseScrollWheel() { return s_wheel; }
}

public class Game : MonoBehaviour
{
    public static Game instance { get; private set; }
    private readonly Vector3 m_spawnPoint = Vector3.zero;

    private void Awake() { instance = this; }

    // The world is up: the local player comes into it.
    public void Start()
    {
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
        if (prefab == null) return;
        var p = m_spawnPoint;
        p.y = ZoneSystem.Ground(p);
        Player.m_localPlayer = UnityEngine.Object.Instantiate(prefab, p, Quaternion.identity).GetComponent<Player>();
    }
}

// ---------------------------------------------------------------------- the content catalogue

// The game's few things this world holds, built once, as assets are.
internal static class Content
{
    internal static readonly Dictionary<string, string> DisplayNames = new Dictionary<string, string>
    {
        { "item_wood", "Wood" }, { "item_finewood", "Fine wood" }, { "item_copperore", "Copper ore" },
        { "item_stone", "Stone" }, { "item_silverore", "Silver ore" }, { "item_meat_raw", "Raw meat" },
        { "item_deerhide", "Deer hide" }, { "item_fish1", "Perch" }, { "item_fish3", "Tuna" },
        { "item_axe_stone", "Stone axe" }, { "item_axe_bronze", "Bronze axe" }, { "item_pickaxe_antler", "Antler pickaxe" },
        { "item_fishingrod", "Fishing rod" }, { "item_bow", "Crude bow" }, { "item_arrow_wood", "Wood arrow" },
        { "item_fishingbait", "Fishing bait" }, { "piece_chestwood", "Chest" }, { "piece_workbench_ext1", "Chopping block" },
        { "enemy_dvergr", "Dvergr" }, { "enemy_greydwarf", "Greydwarf" }, { "enemy_deer", "Deer" }, { "player", "Human" },
    };

    private static List<GameObject> s_items, s_prefabs;

    internal static List<GameObject> Items { get { Build(); return s_items; } }
    internal static List<GameObject> Prefabs { get { Build(); return s_prefabs; } }

    private static void Build()
    {
        if (s_items != null) return;
        s_items = new List<GameObject>();
        s_prefabs = new List<GameObject>();
        var none = Skills.SkillType.None;
        var mat = ItemDrop.ItemData.ItemType.Material;
        Item("Wood", "$item_wood", mat, 50); Item("FineWood", "$item_finewood", mat, 50);
        Item("CopperOre", "$item_copperore", mat, 30); Item("Stone", "$item_stone", mat, 50);
        Item("SilverOre", "$item_silverore", mat, 30); Item("RawMeat", "$item_meat_raw", mat, 20);
        Item("DeerHide", "$item_deerhide", mat, 20); Item("Fish1", "$item_fish1", mat, 20); Item("Fish3", "$item_fish3", mat, 20);
        Item("AxeStone", "$item_axe_stone", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, Skills.SkillType.Axes, 0, 50f);
        Item("AxeBronze", "$item_axe_bronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, Skills.SkillType.Axes, 2, 100f);
        Item("PickaxeAntler", "$item_pickaxe_antler", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1, Skills.SkillType.Pickaxes, 2, 60f);
        Item("FishingRod", "$item_fishingrod", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1, none, 0, 50f, "$item_fishingbait").m_animationState = ItemDrop.ItemData.AnimationState.FishingRod;
        Item("Bow", "$item_bow", ItemDrop.ItemData.ItemType.Bow, 1, Skills.SkillType.Bows, 0, 50f, "$ammo_arrows").m_animationState = ItemDrop.ItemData.AnimationState.Bow;
        Item("ArrowWood", "$item_arrow_wood", ItemDrop.ItemData.ItemType.Ammo, 100, none, 0, 0f, "$ammo_arrows");
        Item("FishingBait", "$item_fishingbait", ItemDrop.ItemData.ItemType.Ammo, 100, none, 0, 0f, "$item_fishingbait");

        var player = Creature("Player", "$player", Character.Faction.Players, 100f, typeof(Player));
        Clips(player, Clip("axe_swing"), Clip("swing_pickaxe"), Clip("Bow", "OnAttackTrigger"), Clip("Walk"));
        var dverger = Creature("Dverger", "$enemy_dvergr", Character.Faction.Dverger, 200f, typeof(Humanoid), typeof(MonsterAI));
        Clips(dverger, Clip("Staff Poke"), Clip("Walk"));
        Creature("Greydwarf", "$enemy_greydwarf", Character.Faction.ForestMonsters, 50f, typeof(Humanoid), typeof(MonsterAI));
        var deer = Creature("Deer", "$enemy_deer", Character.Faction.AnimalsVeg, 30f, typeof(Character), typeof(AnimalAI));
        deer.AddComponent<CharacterDrop>().m_drops.AddRange(new[] { new CharacterDrop.Drop { m_prefab = ItemPrefab("RawMeat") }, new CharacterDrop.Drop { m_prefab = ItemPrefab("DeerHide") } });

        var stub = Thing("Beech_Stub", "Default", new Vector3(1f, 0.6f, 1f));
        var log = Thing("Beech_log", "Default", new Vector3(0.6f, 0.6f, 4f));
        var beechLog = log.AddComponent<TreeLog>();
        beechLog.m_dropWhenDestroyed = Drops(("Wood", 4, 5));
        var beech = Thing("Beech1", "Default", new Vector3(1f, 8f, 1f)).AddComponent<TreeBase>();
        beech.m_dropWhenDestroyed = Drops(("Wood", 2, 2));
        beech.m_logPrefab = log;
        beech.m_stubPrefab = stub;
        var oak = Thing("Oak1", "Default", new Vector3(1.4f, 10f, 1.4f)).AddComponent<TreeBase>();
        oak.m_health = 60f;
        oak.m_minToolTier = 2;
        oak.m_dropWhenDestroyed = Drops(("FineWood", 4, 5));
        var copper = Thing("rock4_copper", "static_solid", new Vector3(3f, 2.5f, 3f)).AddComponent<MineRock5>();
        copper.m_minToolTier = 2;
        copper.m_dropItems = Drops(("CopperOre", 3, 3), ("Stone", 2, 2));
        var silver = Thing("silvervein", "static_solid", new Vector3(3f, 2.5f, 3f)).AddComponent<MineRock5>();
        silver.m_minToolTier = 3;
        silver.m_dropItems = Drops(("SilverOre", 3, 3));
        var chest = Thing("piece_chest_wood", "piece", new Vector3(1.2f, 0.8f, 0.8f));
        chest.AddComponent<Container>().m_name = "$piece_chestwood";
        chest.AddComponent<Piece>();
        var beam = new GameObject("vfx_ExtensionConnection", true);
        beam.AddComponent<LineRenderer>();
        var ext = Thing("piece_workbench_ext1", "piece", new Vector3(1f, 1f, 1f));
        ext.AddComponent<StationExtension>().m_connectionPrefab = beam;
        ext.AddComponent<Piece>();
    }

    private static GameObject ItemPrefab(string name) { return s_items.First(i => i.name == name); }

    private static ItemDrop.ItemData.SharedData Item(string name, string display, ItemDrop.ItemData.ItemType type, int maxStack,
        Skills.SkillType skill = Skills.SkillType.None, int tier = 0, float durability = 0f, string ammo = "")
    {
        var go = Thing(name, "item", new Vector3(0.4f, 0.4f, 0.4f), false);
        var data = go.AddComponent<ItemDrop>().m_itemData;
        var s = data.m_shared;
        s.m_name = display;
        s.m_itemType = type;
        s.m_maxStackSize = maxStack;
        s.m_skillType = skill;
        s.m_toolTier = tier;
        s.m_maxDurability = durability;
        s.m_durabilityPerLevel = durability;
        s.m_useDurability = durability > 0f;
        s.m_ammoType = ammo;
        data.m_durability = durability;
        data.m_dropPrefab = go;
        s_items.Add(go);
        s_prefabs.Add(go);
        return s;
    }

    private static GameObject Creature(string name, string display, Character.Faction faction, float health, params Type[] parts)
    {
        var go = Thing(name, "character", new Vector3(0.8f, 1.8f, 0.8f));
        foreach (var t in parts) go.AddComponent(t);
        var c = go.GetComponent<Character>();
        c.m_name = display;
        c.m_faction = faction;
        c.m_health = health;
        return go;
    }

    private static GameObject Thing(string name, string layer, Vector3 size, bool listed = true)
    {
        var go = new GameObject(name, true);
        go.layer = LayerMask.NameToLayer(layer);
        go.AddComponent<ZNetView>();
        var col = go.AddComponent<BoxCollider>();
        col.size = size;
        col.center = new Vector3(0f, size.y * 0.5f, 0f);
        if (listed) s_prefabs.Add(go);
        return go;
    }

    private static DropTable Drops(params (string item, int min, int max)[] drops)
    {
        var t = new DropTable();
        foreach (var d in drops) t.m_drops.Add(new DropTable.DropData { m_item = ItemPrefab(d.item), m_stackMin = d.min, m_stackMax = d.max });
        return t;
    }

    private static AnimationClip Clip(string name, string eventName = null)
    {
        var clip = new AnimationClip { name = name };
        if (eventName != null) clip.events = new[] { new AnimationEvent { functionName = eventName } };
        return clip;
    }

    private static void Clips(GameObject go, params AnimationClip[] clips)
    {
        go.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController(clips);
    }
}
