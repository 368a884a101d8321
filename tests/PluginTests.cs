/*
 * Runs the plug-in under xUnit against the game and loader classes. Each test starts with a fresh
 * landmark ZDO that stores 1 under the third key, loads the plug-in and runs a scene Awake with
 * the Tower landmark and a plain Wall. Dispose then destroys the plug-in. Field values are
 * compared as arrays over FieldKeys, with null for a field that is absent.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;
using static FinallyBuildAnywhere;

// The plug-in's statics, the field store and Harmony's patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests : IDisposable
{
    static uint nextId;
    /// <summary>
    /// A new ID for each test instance, because the static ZDOExtraData store keeps fields that
    /// earlier tests set.
    /// </summary>
    readonly ZDO landmark = new(new(1, ++nextId), "Tower".GetStableHashCode());
    FinallyBuildAnywhere plugin;

    public PluginTests()
    {
        // Reset here because tests change these statics: one test sets version 1.0.21, and Sent
        // leaves the server flag false.
        Version.CurrentVersion = "1.0.20";
        ZNet.instance = new() { m_isServer = true };
        ZDOExtraData.Set(landmark.m_uid, FieldKeys[2], 1);
        // Loaded before the scene Awake below, so that Awake's registration of landmark prefabs
        // takes effect.
        Load();
        var tower = new GameObject("Tower");
        tower.AddComponent<LocationProxy>();
        new ZNetScene { m_prefabs = { tower, new("Wall") } }.Awake();
    }

    public void Dispose() => UnityEngine.Object.Destroy(plugin);

    void Load() => plugin = new GameObject("BepInEx").AddComponent<FinallyBuildAnywhere>();

    static int?[] Stored(ZDO zdo) => FieldKeys.Select(k => zdo.GetInt(k, out var v) ? v : (int?)null).ToArray();

    // As a client, which is no server and restores nothing, reads it into its own ZDO.
    static int?[] Sent(ZDO zdo)
    {
        var pkg = new ZPackage();
        zdo.Serialize(pkg);
        ZNet.instance.m_isServer = false;
        // A fresh ID gives the copy an empty store, and the prefab 0 is replaced by the hash read
        // from the package.
        var copy = new ZDO(new(2, ++nextId), 0);
        copy.Deserialize(pkg);
        return Stored(copy);
    }

    static bool IsTarget(string prefab) => FinallyBuildAnywhere.IsTarget(new(default, prefab.GetStableHashCode()));

    [Fact]
    public void LoadsOnlyWhenEnabledOnVersion1_0_20()
    {
        Assert.True(Harmony.HasAnyPatches(Id));
        Dispose();
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText($"BepInEx/config/{Id}.cfg", "[General]\nEnabled = false");
        Load();
        // Deleted once this Load has read it, so later loads find no file and use the default.
        File.Delete($"BepInEx/config/{Id}.cfg");
        Assert.False(Harmony.HasAnyPatches(Id));

        Version.CurrentVersion = "1.0.21";
        var console = new StringWriter();
        Console.SetOut(console);
        Load();
        Assert.False(Harmony.HasAnyPatches(Id));
        // The log prefixes warnings with [Warning, so the first output must be the version
        // warning.
        Assert.StartsWith("[Warning", console.ToString());
    }

    [Fact]
    public void RegistersLandmarkPrefabsAndDropsStaleOnes()
    {
        Assert.True(IsTarget("Tower"));
        var crypt = new GameObject("Crypt");
        new GameObject("Interior", crypt).AddComponent<Location>();
        new ZNetScene { m_prefabs = { crypt, new("Wall") } }.Awake();
        Assert.True(IsTarget("Crypt"));
        // Each Awake replaces the targets, so Tower is dropped because this scene lacks it.
        Assert.False(IsTarget("Wall") || IsTarget("Tower"));
    }

    [Fact]
    public void SendsOnlyLandmarksAsBuildable()
    {
        var plain = new ZDO(new(3, nextId), "Wall".GetStableHashCode());
        ZDOExtraData.Set(plain.m_uid, FieldKeys[2], 1);
        // Only the package changes: the landmark goes out as [1, 1, 0] while its store keeps
        // [null, null, 1], and the Wall, with the same stored field, goes out unchanged.
        Assert.Equal([1, 1, 0], Sent(landmark));
        Assert.Equal([null, null, 1], Stored(landmark));
        Assert.Equal([null, null, 1], Sent(plain));
    }

    [Fact]
    public void RestoresStoredFieldsFromClientUpdate()
    {
        var echo = new ZPackage();
        landmark.Serialize(echo);
        // On the server, reading back its own altered package leaves the stored [null, null, 1] in
        // place, not the [1, 1, 0] that was sent.
        landmark.Deserialize(echo);
        Assert.Equal([null, null, 1], Stored(landmark));
    }

    [Fact]
    public void UnloadSendsStoredFields()
    {
        Dispose();
        Assert.False(Harmony.HasAnyPatches(Id));
        Assert.Equal([null, null, 1], Sent(landmark));
    }
}
