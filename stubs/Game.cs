// Stand-in for the game server's API: ZDOs, the store of their int fields, and their packages.
using UnityEngine;

public static class StringExtensions
{
    // Unlike string.GetHashCode, the same in every run.
    public static int GetStableHashCode(this string text) => text.Aggregate(5381, (hash, c) => hash * 33 ^ c);
}

public static class Version
{
    public static string CurrentVersion = "1.0.20";
}

public class ZNet
{
    public static ZNet instance;
    public bool m_isServer;
    public bool IsServer() => m_isServer;
}

public class ZNetScene
{
    public List<GameObject> m_prefabs = new();
    /// <summary>
    /// Empty, unlike the game's Awake, which fills the scene's prefab lookups, so only what a patch
    /// adds here happens.
    /// </summary>
    public void Awake() { }
}

public class Location : MonoBehaviour { }
public class LocationProxy : MonoBehaviour { }

public record struct ZDOID(long UserID, uint ID);

public class ZDO(ZDOID uid, int prefab)
{
    public ZDOID m_uid = uid;

    public int GetPrefab() => prefab;

    public bool GetInt(int hash, out int value) => ZDOExtraData.Ints(m_uid).ToDictionary().TryGetValue(hash, out value);

    // A ushort count of the int fields, the prefab hash, then each field.
    public void Serialize(ZPackage pkg)
    {
        List<KeyValuePair<int, int>> ints = null;
        ZDOExtraData.GetData(m_uid, ref ints);
        // The game's ZDO packages also carry position, rotation and more, in another layout.
        pkg.Write((ushort)ints.Count);
        pkg.Write(prefab);
        foreach (var kv in ints) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
    }

    public void Deserialize(ZPackage pkg)
    {
        int count = pkg.ReadUShort();
        prefab = pkg.ReadInt();
        for (int i = 0; i < count; i++) ZDOExtraData.Set(m_uid, pkg.ReadInt(), pkg.ReadInt());
    }
}

public static class ZDOExtraData
{
    static readonly Dictionary<ZDOID, List<KeyValuePair<int, int>>> ints = new();

    internal static List<KeyValuePair<int, int>> Ints(ZDOID zid) => ints.TryGetValue(zid, out var list) ? list : ints[zid] = new();

    public static void GetData(ZDOID zid, ref List<KeyValuePair<int, int>> ints) => ints = Ints(zid);

    public static void Set(ZDOID zid, int hash, int value)
    {
        RemoveInt(zid, hash);
        Ints(zid).Add(new(hash, value));
    }

    public static void RemoveInt(ZDOID zid, int hash) => Ints(zid).RemoveAll(kv => kv.Key == hash);
}

// The written values in order; reads start at the position.
public class ZPackage
{
    readonly List<int> data = new();
    int pos;

    public int GetPos() => pos;
    public void SetPos(int pos) => this.pos = pos;
    public void Write(int value) => data.Add(value);
    public ushort ReadUShort() => (ushort)data[pos++];
    public int ReadInt() => data[pos++];
}
