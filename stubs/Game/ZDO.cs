// Stand-in for the game's networked object data (global namespace), which cannot be had here: ZDO,
// its id, the value keys, the stable string hash and the package that carries values in order.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>
/// Stores each networked object's values in one dictionary, keyed by the stable hash of the value's
/// name, and carries them through ZPackage, where reads must follow the order of writes. ZDOVars
/// precomputes the keys, and the hash also remembers the name it came from so that a key can be
/// printed back.
/// </summary>
public static class StringExtensionMethods
{
    private static readonly ConcurrentDictionary<int, string> Names = new ConcurrentDictionary<int, string>();

    /// <summary>A hash that is the same on every run (32-bit FNV-1a over the UTF-16 code units).</summary>
    public static int GetStableHashCode(this string str)
    {
        // The game's stable hash is a different function, so the key numbers here do not match the
        // game's; they only agree with other lookups made through this stub.
        uint hash = 2166136261;
        foreach (char c in str)
        {
            hash ^= c;
            hash *= 16777619;
        }
        Names.TryAdd((int)hash, str);
        return (int)hash;
    }

    /// <summary>The string that gave this hash, where one was hashed in this run; for printing.</summary>
    public static string NameOfHash(int hash) => Names.TryGetValue(hash, out string name) ? name : hash.ToString();
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0L && ID == 0U;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_spawnTime = "spawnTime".GetStableHashCode();
    public static readonly int s_piece = "piece".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_text = "text".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_emoteID = "emoteID".GetStableHashCode();
    public static readonly int s_emote = "emote".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
}

/// <summary>
/// One networked object's data: prefab, position, rotation, owner and values per key. Every Set
/// changes DataRevision. Serialize and Deserialize carry the whole state between machines.
/// </summary>
public sealed class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    public bool Persistent = true;
    internal bool valid = true;
    /// <summary>
    /// Here a key holds one value of any type. The game keeps each value type apart, so there a key
    /// can hold, say, an int and a long at once. In this stub, a later Set of another type replaces
    /// the earlier value, and the first typed getter then gives its default.
    /// </summary>
    private Dictionary<int, object> values = new Dictionary<int, object>();
    private int prefab;
    private Vector3 position;
    private Quaternion rotation;
    private long owner;
    private ObjectType type;
    private bool distant;

    public ZDO(ZDOID id, Vector3 position, int prefab)
    {
        m_uid = id;
        this.position = position;
        this.prefab = prefab;
    }

    public uint DataRevision { get; private set; }
    public bool IsValid() => valid;
    public int GetPrefab() => prefab;
    public void SetPrefab(int hash) => prefab = hash;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 pos) => position = pos;
    public Quaternion GetRotation() => rotation;
    public void SetRotation(Quaternion rot) => rotation = rot;
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public void SetType(ObjectType objectType) => type = objectType;
    public void SetDistant(bool isDistant) => distant = isDistant;

    /// <summary>Every value under its key, for printing.</summary>
    public IReadOnlyDictionary<int, object> GetValues() => values;

    private T Get<T>(int key, T defaultValue) => values.TryGetValue(key, out object value) && value is T typed ? typed : defaultValue;

    private void Put(int key, object value)
    {
        values[key] = value;
        DataRevision++;
    }

    public int GetInt(int key, int defaultValue = 0) => Get(key, defaultValue);
    public int GetInt(string key, int defaultValue = 0) => Get(key.GetStableHashCode(), defaultValue);
    public long GetLong(int key, long defaultValue = 0L) => Get(key, defaultValue);
    public long GetLong(string key, long defaultValue = 0L) => Get(key.GetStableHashCode(), defaultValue);
    public float GetFloat(int key, float defaultValue = 0f) => Get(key, defaultValue);
    public float GetFloat(string key, float defaultValue = 0f) => Get(key.GetStableHashCode(), defaultValue);
    public bool GetBool(int key, bool defaultValue = false) => Get(key, defaultValue);
    public bool GetBool(string key, bool defaultValue = false) => Get(key.GetStableHashCode(), defaultValue);
    public string GetString(int key, string defaultValue = "") => Get(key, defaultValue);
    public string GetString(string key, string defaultValue = "") => Get(key.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int key, byte[] defaultValue = null) => Get(key, defaultValue);
    public ZDOID GetZDOID(string key) => Get(key.GetStableHashCode(), ZDOID.None);

    public void Set(int key, int value) => Put(key, value);
    public void Set(int key, int value, bool okForNotOwner) => Put(key, value);
    public void Set(int key, long value) => Put(key, value);
    public void Set(int key, float value) => Put(key, value);
    /// <summary>
    /// The game stores a bool as int 1 or 0, so GetInt reads it there; here it stays a bool, and
    /// GetInt on that key gives the default.
    /// </summary>
    public void Set(int key, bool value) => Put(key, value);
    public void Set(int key, string value) => Put(key, value);
    public void Set(int key, byte[] value) => Put(key, value);
    public void Set(string key, int value) => Put(key.GetStableHashCode(), value);
    public void Set(string key, long value) => Put(key.GetStableHashCode(), value);
    public void Set(string key, float value) => Put(key.GetStableHashCode(), value);
    public void Set(string key, bool value) => Put(key.GetStableHashCode(), value);
    public void Set(string key, string value) => Put(key.GetStableHashCode(), value);
    /// <summary>
    /// The game keeps a ZDOID as two longs under keys derived from the name with suffixes; here it
    /// is one value under the name's hash, so GetLong cannot see its parts.
    /// </summary>
    public void Set(string key, ZDOID value) => Put(key.GetStableHashCode(), value);

    /// <summary>A detached copy, as another machine holds it; changing it does not touch this one.</summary>
    public ZDO Copy()
    {
        var copy = (ZDO)MemberwiseClone();
        copy.values = new Dictionary<int, object>(values);
        return copy;
    }

    /// <summary>
    /// This byte layout is the stub's own, not the game's.
    /// </summary>
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(prefab);
        pkg.Write(position);
        pkg.Write(rotation.eulerAngles);
        pkg.Write(owner);
        pkg.Write(values.Count);
        foreach (KeyValuePair<int, object> pair in values)
        {
            pkg.Write(pair.Key);
            switch (pair.Value)
            {
                case int i: pkg.Write(0); pkg.Write(i); break;
                case long l: pkg.Write(1); pkg.Write(l); break;
                case float f: pkg.Write(2); pkg.Write(f); break;
                case bool b: pkg.Write(3); pkg.Write(b); break;
                case string s: pkg.Write(4); pkg.Write(s); break;
                case byte[] bytes: pkg.Write(5); pkg.Write(bytes); break;
                case ZDOID id: pkg.Write(6); pkg.Write(id); break;
            }
        }
    }

    /// <summary>A peer's state of this object reaching this machine replaces what it held.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg)
    {
        prefab = pkg.ReadInt();
        position = pkg.ReadVector3();
        Vector3 euler = pkg.ReadVector3();
        rotation = Quaternion.Euler(euler.x, euler.y, euler.z);
        owner = pkg.ReadLong();
        var read = new Dictionary<int, object>();
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            int key = pkg.ReadInt();
            switch (pkg.ReadInt())
            {
                case 0: read[key] = pkg.ReadInt(); break;
                case 1: read[key] = pkg.ReadLong(); break;
                case 2: read[key] = pkg.ReadFloat(); break;
                case 3: read[key] = pkg.ReadBool(); break;
                case 4: read[key] = pkg.ReadString(); break;
                case 5: read[key] = pkg.ReadByteArray(); break;
                default: read[key] = pkg.ReadZDOID(); break;
            }
        }
        values = read;
        DataRevision++;
    }
}

public static class ZDOExtraData
{
    public enum Type { Long }

    /// <summary>Ids of every object that holds a value of that type under the key.</summary>
    public static List<ZDOID> GetAllZDOIDsWithHash(Type type, int hash)
    {
        var ids = new List<ZDOID>();
        foreach (ZDO zdo in ZDOMan.instance.GetAll())
            if (zdo.GetValues().TryGetValue(hash, out object value) && value is long) ids.Add(zdo.m_uid);
        return ids;
    }
}

/// <summary>Values written in order and read back in the same order; reading past the end throws.</summary>
public sealed class ZPackage
{
    private readonly MemoryStream stream = new MemoryStream();
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage()
    {
        writer = new BinaryWriter(stream, Encoding.UTF8, true);
        reader = new BinaryReader(stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data) : this() => Load(data);

    /// <summary>The package's bytes in their Base64 text form.</summary>
    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public void Load(byte[] data)
    {
        stream.SetLength(0);
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
    }

    public byte[] GetArray() => stream.ToArray();
    public int GetPos() => (int)stream.Position;
    public void SetPos(int pos) => stream.Position = pos;
    public int Size() => (int)stream.Length;

    public void Write(int value) => writer.Write(value);
    public void Write(long value) => writer.Write(value);
    public void Write(float value) => writer.Write(value);
    public void Write(bool value) => writer.Write(value);
    public void Write(string value) => writer.Write(value);

    public void Write(byte[] value)
    {
        writer.Write(value.Length);
        writer.Write(value);
    }

    public void Write(ZDOID id)
    {
        writer.Write(id.UserID);
        writer.Write(id.ID);
    }

    public void Write(Vector3 value)
    {
        writer.Write(value.x);
        writer.Write(value.y);
        writer.Write(value.z);
    }

    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public float ReadFloat() => reader.ReadSingle();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

    public byte[] ReadByteArray()
    {
        int length = reader.ReadInt32();
        byte[] bytes = reader.ReadBytes(length);
        if (bytes.Length != length) throw new EndOfStreamException();
        return bytes;
    }
}
