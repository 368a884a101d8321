/*
 * Keeps landmark no-build circles off for vanilla clients by changing only network data on this
 * server. When the scene loads, every network prefab holding a LocationProxy or Location is hashed
 * into Targets. While such an object is serialized, a thread-static marker lets the GetData
 * postfix swap in overriding values for three integer fields. When an update for a target arrives,
 * the object's prior values for those fields are captured and restored afterwards, so client
 * echoes never change server state. Patches are applied only when the config is enabled and the
 * game version matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

[BepInPlugin(Id, "Finally Build Anywhere", "0.1.0")]
[BepInProcess("valheim_server.exe")]
public sealed class FinallyBuildAnywhere : BaseUnityPlugin
{
    public const string Id = "local.finally.buildanywhere";
    /// <summary>
    /// Index order matters: OutgoingFields writes 1, 1, 0 by index, and OriginalFields.Values lines
    /// up with these positions.
    /// </summary>
    public static readonly int[] FieldKeys =
    {
        "HasFields".GetStableHashCode(),
        "HasFieldsLocation".GetStableHashCode(),
        "Location.m_noBuild".GetStableHashCode()
    };
    static readonly HashSet<int> Targets = new();
    /// <summary>
    /// Holds the target ZDO currently being serialized on this thread, or null. Being
    /// thread-static, serialization on other threads never sees it.
    /// </summary>
    [ThreadStatic] static ZDO serializing;
    public static bool Enabled;
    public static long ModifiedPackets;
    public static long RestoredEchoes;
    Harmony harmony;
    static ManualLogSource log;

    void Awake()
    {
        log = Logger;
        Enabled = Config.Bind("General", "Enabled", true, "Disable landmark no-build circles for vanilla clients. Restart server and reconnect clients after changing. Does not change player wards or boss-combat restrictions.").Value;
        if (!Enabled) return;
        // The check comes before PatchAll, so on a mismatch nothing is patched and IsTarget stays
        // false.
        if (global::Version.CurrentVersion.ToString() != "1.0.20")
        {
            Enabled = false;
            Logger.LogWarning("Disabled: this prototype was verified on Valheim 1.0.20. Review compatibility before enabling it on a new game version.");
            return;
        }
        harmony = new Harmony(Id);
        harmony.PatchAll(typeof(FinallyBuildAnywhere).Assembly);
        Logger.LogInfo("Enabled: network-only landmark building overrides. World saves and original location objects are preserved.");
    }

    void OnDestroy()
    {
        harmony?.UnpatchSelf();
        Enabled = false;
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    static class RegisterTargets
    {
        static void Postfix(ZNetScene __instance)
        {
            // Cleared first so a repeated scene Awake does not keep hashes from an earlier prefab
            // list.
            Targets.Clear();
            foreach (var prefab in __instance.m_prefabs)
                if (prefab.GetComponent<LocationProxy>() != null ||
                    prefab.GetComponentsInChildren<Location>(true).Length > 0)
                    Targets.Add(prefab.name.GetStableHashCode());
            log.LogInfo($"Registered {Targets.Count} network prefab types containing landmark protection.");
        }
    }

    public static bool IsTarget(ZDO zdo) => Enabled && zdo is not null && Targets.Contains(zdo.GetPrefab());

    [HarmonyPatch(typeof(ZDO), nameof(ZDO.Serialize))]
    static class NetworkScope
    {
        static void Prefix(ZDO __instance, out ZDO __state)
        {
            // The outer value is saved so that nested Serialize calls restore it in the finalizer.
            __state = serializing;
            serializing = IsTarget(__instance) ? __instance : null;
        }
        /// <summary>
        /// A finalizer runs even when Serialize throws, so the marker is always reset; returning
        /// the exception rethrows it unchanged.
        /// </summary>
        static Exception Finalizer(Exception __exception, ZDO __state)
        {
            serializing = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(ZDOExtraData), nameof(ZDOExtraData.GetData))]
    static class OutgoingFields
    {
        static void Postfix(ZDOID zid, ref List<KeyValuePair<int, int>> ints)
        {
            // GetData can be called for other objects while one is serializing, so the uid must
            // match the marked ZDO.
            if (serializing is null || serializing.m_uid != zid) return;
            // Existing entries for the three keys are dropped first, so each key appears exactly
            // once; ToList builds a new list for the outgoing data.
            ints = ints.Where(kv => !FieldKeys.Contains(kv.Key)).ToList();
            ints.Add(new(FieldKeys[0], 1));
            ints.Add(new(FieldKeys[1], 1));
            ints.Add(new(FieldKeys[2], 0));
            ModifiedPackets++;
            if (ModifiedPackets == 1) log.LogInfo("First landmark building override serialized for a vanilla client.");
        }
    }

    public sealed class OriginalFields
    {
        public ZDO Zdo;
        public readonly int?[] Values = new int?[FieldKeys.Length];
    }

    [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize))]
    static class IncomingFields
    {
        static void Prefix(ZDO __instance, ZPackage pkg, out OriginalFields __state)
        {
            __state = null;
            if (!Enabled || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Peeks at the prefab hash, read as the int after a leading ushort. The position is
            // reset even if reading throws, so Deserialize starts from the original offset.
            int pos = pkg.GetPos();
            int prefab;
            try { pkg.ReadUShort(); prefab = pkg.ReadInt(); }
            finally { pkg.SetPos(pos); }
            if (!Targets.Contains(prefab)) return;
            __state = new() { Zdo = __instance };
            // Absent fields stay null. For example, if the server had no HasFields and a client
            // sends 1, the finalizer removes it again.
            for (int i = 0; i < FieldKeys.Length; i++)
                if (__instance.GetInt(FieldKeys[i], out int v)) __state.Values[i] = v;
        }

        static Exception Finalizer(Exception __exception, OriginalFields __state)
        {
            // Null means not the server, disabled, or not a target prefab, so nothing is restored.
            if (__state is null) return __exception;
            for (int i = 0; i < FieldKeys.Length; i++)
            {
                if (__state.Values[i].HasValue) ZDOExtraData.Set(__state.Zdo.m_uid, FieldKeys[i], __state.Values[i].Value);
                else ZDOExtraData.RemoveInt(__state.Zdo.m_uid, FieldKeys[i]);
            }
            // Counted even when Deserialize threw, since the finalizer restores either way.
            RestoredEchoes++;
            return __exception;
        }
    }
}
