// Plays the hosts' part: the loader, and the game server with one client.
using UnityEngine;
using static FinallyBuildAnywhere;

// A server, so the package read back at the end is restored into the store instead of being taken
// as the client sent it.
ZNet.instance = new() { m_isServer = true };
// Loaded before ZNetScene.Awake runs, which is when landmark prefabs are registered: Tower by its
// own LocationProxy, and Crypt by the Location on its child.
var plugin = new GameObject("BepInEx").AddComponent<FinallyBuildAnywhere>();
var tower = new GameObject("Tower");
tower.AddComponent<LocationProxy>();
var crypt = new GameObject("Crypt");
new GameObject("Interior", crypt).AddComponent<Location>();
new ZNetScene { m_prefabs = { tower, crypt, new GameObject("Wall") } }.Awake();

var landmark = new ZDO(new(1, 1), "Tower".GetStableHashCode());
var plain = new ZDO(new(1, 2), "Wall".GetStableHashCode());
// Each ZDO stores one field, so Show prints [-, -, 1] for the landmark and [1, -, -] for the Wall.
ZDOExtraData.Set(landmark.m_uid, FieldKeys[2], 1);
ZDOExtraData.Set(plain.m_uid, FieldKeys[0], 1);
Console.WriteLine("[HasFields, HasFieldsLocation, Location.m_noBuild]:");
var echo = Send("landmark", landmark);
Send("plain ZDO", plain);
landmark.Deserialize(echo);
Console.WriteLine($"after the client's update: stored {Show(landmark.GetInt)}");
Console.WriteLine($"ModifiedPackets {ModifiedPackets}, RestoredEchoes {RestoredEchoes}");
// Destroy runs the plug-in's OnDestroy, which removes its patches, so the last send carries the
// stored fields unchanged.
UnityEngine.Object.Destroy(plugin);
Send("after unloading", landmark);

ZPackage Send(string what, ZDO zdo)
{
    var pkg = new ZPackage();
    zdo.Serialize(pkg);
    int count = pkg.ReadUShort();
    pkg.ReadInt();
    // Skips the count and the prefab hash, then pairs each key with its value in the layout that
    // ZDO.Serialize writes.
    var sent = Enumerable.Range(0, count).ToDictionary(_ => pkg.ReadInt(), _ => pkg.ReadInt());
    // Rewound so the caller can read the same package back from its count, as the client's update.
    pkg.SetPos(0);
    Console.WriteLine($"{what}: stored {Show(zdo.GetInt)}, sent {Show(sent.TryGetValue)}");
    return pkg;
}

// "-" marks a key with no value; with only the third key set, this gives [-, -, 1].
string Show(TryGet field) => $"[{string.Join(", ", FieldKeys.Select(k => field(k, out var v) ? $"{v}" : "-"))}]";

delegate bool TryGet(int key, out int value);
