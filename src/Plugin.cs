/*
 * A BepInEx IL2CPP plugin that uses Harmony patches to turn glow stick spawn entries into
 * GrenadeItemId and to guard checkpoint save and load against that item. Load looks up each game
 * method and patches it in groups; a failed lookup logs and returns, and any patches already
 * applied stay active. Checkpoint buffer open and close, session reset and checkpoint bioscan
 * state changes update shared static flags and a time deadline. ThrowingWeaponUpdatePrefix reads
 * these every frame to block throws of the grenade item. Capture patches drop grenade records from
 * saves, while recall patches, using a depth counter around RecallBuffer, skip or repair records
 * with the grenade ID or a bad prefab index.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using GameData;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Player;
using SNetwork;
using UnityEngine;

namespace GTFOshouleimod;

[BepInPlugin("com.gtfo.glowsticktogrenade", "GlowStick To Grenade", "6.2.2")]
public partial class Plugin : BasePlugin
{
    /// <summary>
    /// Set at the start of Load, before any patch is applied, so every patch method can log through
    /// it.
    /// </summary>
    internal static ManualLogSource Log;

    private const uint GreenGlowStickItemId = 114;
    private const uint RedGlowStickItemId = 130;
    private const uint OrangeGlowStickItemId = 167;
    private const uint YellowGlowStickItemId = 174;
    private const uint GrenadeItemId = 136;
    private const string CheckpointWarningMessageChinese =
        "[警告] 重生点扫描期间请勿投掷手雷，否则读取存档可能无限循环！";
    private const string CheckpointWarningMessageEnglish1 =
        "[WARNING] Don't throw grenades during the scan!";
    private const string CheckpointWarningMessageEnglish2 =
        "[WARNING] It may cause an infinite reload loop!";
    /// <summary>
    /// True from OpenBuffer(Checkpoint) until CloseBuffer(Checkpoint), a session reset, destruction
    /// of the checkpoint scanner, or an expired _throwUnlockAt deadline.
    /// </summary>
    private static bool _checkpointCaptureOpen;
    /// <summary>
    /// Raised by the checkpoint scanner's Scanning or Finished status and cleared by the same
    /// events as _checkpointCaptureOpen; either flag alone is enough to block throws.
    /// </summary>
    private static bool _checkpointScanActive;
    /// <summary>
    /// Ensures the "throw blocked" warning is logged once per blocking period rather than on every
    /// frame.
    /// </summary>
    private static bool _throwBlockLogged;
    /// <summary>
    /// Deadline in Time.unscaledTime seconds after which ThrowingWeaponUpdatePrefix releases all
    /// flags; 0 means no deadline is armed.
    /// </summary>
    private static float _throwUnlockAt;
    /// <summary>
    /// Nesting count of active RecallBuffer calls, raised in the prefix and lowered in the
    /// finalizer, so GetItemReplicatorPrefix can recognise restored records even when the packet is
    /// not flagged as a recall.
    /// </summary>
    private static int _checkpointRecallDepth;

    public override void Load()
    {
        Log = base.Log;

        Log.LogInfo("======================================");
        Log.LogInfo(" GlowStick To Grenade");
        Log.LogInfo("======================================");

        // Every lookup and patch is inside this try, so an exception from Harmony is logged
        // instead of failing plugin load.
        try
        {
            var setupMethod = AccessTools.Method(
                typeof(ConsumableDistributionDataBlock),
                "Setup"
            );

            // Returning here means no patch at all is installed.
            if (setupMethod == null)
            {
                Log.LogError("找不到 ConsumableDistributionDataBlock.Setup！");
                return;
            }

            var harmony = new Harmony("com.gtfo.glowsticktogrenade");

            // A postfix, so the edit runs only after the game's own Setup has returned.
            harmony.Patch(
                original: setupMethod,
                postfix: new HarmonyMethod(
                    typeof(Plugin), nameof(ConsumableDistributionSetupPostfix)
                )
            );

            var checkpointCaptureMethod = AccessTools.Method(
                typeof(ReplicatedItemWrapper),
                "TryCollectCaptureData"
            );
            // Returning here leaves the spawn table patch active while none of the checkpoint
            // guards are installed.
            if (checkpointCaptureMethod == null)
            {
                Log.LogError("找不到 ReplicatedItemWrapper.TryCollectCaptureData！");
                return;
            }
            harmony.Patch(
                original: checkpointCaptureMethod,
                prefix: new HarmonyMethod(
                    typeof(Plugin), nameof(TryCollectCaptureDataPrefix)
                ),
                postfix: new HarmonyMethod(
                    typeof(Plugin), nameof(TryCollectCaptureDataPostfix)
                )
            );

            // The parameter type array selects the exact overload taking (eBufferType, ushort).
            var openBufferMethod = AccessTools.Method(
                typeof(SNetwork.SNet_Capture),
                "OpenBuffer",
                new Type[] { typeof(SNetwork.eBufferType), typeof(ushort) }
            );
            var closeBufferMethod = AccessTools.Method(
                typeof(SNetwork.SNet_Capture),
                "CloseBuffer",
                new Type[] { typeof(SNetwork.eBufferType) }
            );
            var resetSessionMethod = AccessTools.Method(
                typeof(SNetwork.SNet_Capture),
                "OnResetSession"
            );
            var throwingUpdateMethod = AccessTools.Method(
                typeof(ThrowingWeapon),
                "Update",
                Type.EmptyTypes
            );
            var bioscanStateMethod = AccessTools.Method(
                typeof(ChainedPuzzles.CP_Bioscan_Core),
                "OnSyncStateChange"
            );
            var bioscanDestroyMethod = AccessTools.Method(
                typeof(ChainedPuzzles.CP_Bioscan_Core),
                "OnDestroy",
                Type.EmptyTypes
            );
            // These six are checked together, so none of them is patched unless all were found.
            if (
                openBufferMethod == null ||
                closeBufferMethod == null ||
                resetSessionMethod == null ||
                throwingUpdateMethod == null ||
                bioscanStateMethod == null ||
                bioscanDestroyMethod == null
            )
            {
                Log.LogError("找不到检查点缓冲区或投掷状态方法！");
                return;
            }
            harmony.Patch(
                original: openBufferMethod,
                prefix: new HarmonyMethod(
                    typeof(Plugin), nameof(OpenBufferPrefix)
                )
            );
            harmony.Patch(
                original: closeBufferMethod,
                postfix: new HarmonyMethod(
                    typeof(Plugin), nameof(CloseBufferPostfix)
                )
            );
            harmony.Patch(
                original: resetSessionMethod,
                postfix: new HarmonyMethod(
                    typeof(Plugin), nameof(ResetSessionPostfix)
                )
            );
            harmony.Patch(
                original: throwingUpdateMethod,
                prefix: new HarmonyMethod(
                    typeof(Plugin), nameof(ThrowingWeaponUpdatePrefix)
                )
            );
            harmony.Patch(
                original: bioscanStateMethod,
                postfix: new HarmonyMethod(
                    typeof(Plugin), nameof(BioscanStateChangePostfix)
                )
            );
            harmony.Patch(
                original: bioscanDestroyMethod,
                postfix: new HarmonyMethod(
                    typeof(Plugin), nameof(BioscanDestroyPostfix)
                )
            );

            // The generic type is closed over pItemSpawnData, so only the item spawn packet's
            // CaptureToBuffer is patched.
            var itemSpawnCaptureMethod = AccessTools.Method(
                typeof(SNetwork.SNet_Packet<pItemSpawnData>),
                "CaptureToBuffer"
            );
            var itemRecallSpawnMethod = AccessTools.Method(
                typeof(SNetwork.SNet_ReplicationManager<pItemSpawnData, ItemReplicator>),
                "InternalSpawnCallback"
            );
            var getItemReplicatorMethod = AccessTools.Method(
                typeof(SNet_ReplicationManager_Item),
                "GetReplicator"
            );
            var recallBufferMethod = AccessTools.Method(
                typeof(SNetwork.SNet_Capture),
                "RecallBuffer"
            );
            if (
                itemSpawnCaptureMethod == null ||
                itemRecallSpawnMethod == null ||
                getItemReplicatorMethod == null ||
                recallBufferMethod == null
            )
            {
                Log.LogError("找不到检查点捕获或读取方法！");
                return;
            }
            harmony.Patch(
                original: itemSpawnCaptureMethod,
                prefix: new HarmonyMethod(
                    typeof(Plugin), nameof(ItemSpawnPacketCapturePrefix)
                )
            );
            harmony.Patch(
                original: itemRecallSpawnMethod,
                prefix: new HarmonyMethod(
                    typeof(Plugin), nameof(ItemRecallSpawnPrefix)
                )
            );
            harmony.Patch(
                original: getItemReplicatorMethod,
                prefix: new HarmonyMethod(
                    typeof(Plugin), nameof(GetItemReplicatorPrefix)
                )
            );
            // The finalizer runs even when RecallBuffer throws, which keeps the depth counter
            // raised by the prefix balanced.
            harmony.Patch(
                original: recallBufferMethod,
                prefix: new HarmonyMethod(
                    typeof(Plugin), nameof(RecallBufferPrefix)
                ),
                finalizer: new HarmonyMethod(
                    typeof(Plugin), nameof(RecallBufferFinalizer)
                )
            );

            Log.LogInfo("成功 Hook 消耗品生成、检查点缓冲区和投掷状态");
            Log.LogInfo("关卡生成时将荧光棒分布项替换为手雷 ID 136");
            Log.LogInfo("检查点扫描 1%-100% 及最终保存期间禁止投掷 ID 136");
            Log.LogInfo("检查点保存时过滤 ID 136，读取时跳过或修正不安全的物品记录");
        }
        catch (Exception e)
        {
            Log.LogError("Hook 消耗品生成表失败：");
            Log.LogError(e);
        }
    }

    // 生成阶段替换：不修改 pItemData，不改变预制体类型，也不直接创建物品。
    private static void ConsumableDistributionSetupPostfix()
    {
        try
        {
            // Counts the replaced entries for the summary log.
            int replaced = 0;
            var allBlocks = GameDataBlockBase<ConsumableDistributionDataBlock>.GetAllBlocks();

            foreach (var block in allBlocks)
            {
                if (block == null || block.SpawnData == null)
                {
                    continue;
                }

                // Each matching entry gets GrenadeItemId written to its ItemID; null entries and
                // non glow stick IDs are left alone.
                var enumerator = block.SpawnData.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    var spawnData = enumerator.Current;
                    // Example: an entry with RedGlowStickItemId (130) passes IsGlowStick and
                    // becomes 136, while an entry already at 136 is skipped because IsGlowStick
                    // does not include it.
                    if (spawnData == null || !IsGlowStick(spawnData.ItemID))
                    {
                        continue;
                    }
                    uint oldItemId = spawnData.ItemID;
                    spawnData.ItemID = GrenadeItemId;
                    replaced++;

                    Log.LogInfo(
                        "生成表 " + block.persistentID +
                        ": " + oldItemId +
                        " -> " + GrenadeItemId
                    );
                }
            }

            Log.LogInfo(
                "生成阶段替换完成，共修改 " +
                replaced +
                " 个荧光棒分布项；未修改 pItemData 或 prefab"
            );
        }
        catch (Exception e)
        {
            Log.LogError("修改消耗品生成表失败：");
            Log.LogError(e);
        }
    }

    // 跳过 ID 136 的物品生成包，其他物品保持原始捕获行为。
    private static bool ItemSpawnPacketCapturePrefix(
        pItemSpawnData data,
        SNetwork.eCapturePass captureDataType
    )
    {
        try
        {
            // This prefix does not consult _checkpointCaptureOpen, so it filters grenade spawn
            // packets on every capture pass, not only checkpoint ones.
            uint itemId = data.itemData.itemID_gearCRC;
            if (itemId != GrenadeItemId)
            {
                // Returning true lets the original CaptureToBuffer run for every other item.
                return true;
            }

            Log.LogInfo(
                "检查点保存期间过滤 ID 136 实时物品生成包，捕获阶段: " +
                captureDataType
            );
            // Returning false skips the original, so the packet is never written to the buffer.
            return false;
        }
        catch (Exception e)
        {
            Log.LogError("检查实时物品生成包失败，已保留原始捕获行为：");
            Log.LogError(e);
            // On any error the original capture runs, so a failure here never loses an unrelated
            // item.
            return true;
        }
    }

    // 收集检查点数据前跳过已是 ID 136 的物品记录，其他物品保持原始收集行为。
    private static bool TryCollectCaptureDataPrefix(
        ref pItemSpawnData spawnData,
        ref bool __result
    )
    {
        try
        {
            if (spawnData.itemData.itemID_gearCRC != GrenadeItemId)
            {
                return true;
            }

            // With the original skipped, the caller sees false and treats the record as not
            // collected.
            __result = false;
            Log.LogInfo("检查点收集时跳过 ID 136 物品记录");
            return false;
        }
        catch (Exception e)
        {
            Log.LogError("检查检查点收集记录失败，已保留原始捕获行为：");
            Log.LogError(e);
            return true;
        }
    }

    // 原始收集得到 ID 136 时丢弃该记录。
    private static void TryCollectCaptureDataPostfix(
        ref pItemSpawnData spawnData,
        ref bool __result
    )
    {
        try
        {
            // Covers records that only carry the grenade ID after the original has filled them; a
            // successful collection of that ID is turned into a failure.
            if (!__result || spawnData.itemData.itemID_gearCRC != GrenadeItemId)
            {
                return;
            }

            __result = false;
            Log.LogInfo("检查点收集后丢弃 ID 136 物品记录");
        }
        catch (Exception e)
        {
            Log.LogError("检查检查点收集结果失败，已保留原始捕获行为：");
            Log.LogError(e);
        }
    }

    /// <summary>
    /// Handles only packets flagged as recalls; live spawns, where isRecall is 0, return true
    /// before any checking.
    /// </summary>
    private static bool ItemRecallSpawnPrefix(
        SNetwork.SNet_ReplicationManager<pItemSpawnData, ItemReplicator> __instance,
        pItemSpawnData spawnData
    )
    {
        if (spawnData.replicationData.isRecall == 0)
        {
            return true;
        }

        try
        {
            uint itemId = spawnData.itemData.itemID_gearCRC;
            ushort prefabId = spawnData.replicationData.PrefabID;
            // A prefab index is invalid when the manager or its prefab list is missing, the index
            // is past the end, or the slot is null. Example: PrefabID 12 with 10 registered
            // prefabs is invalid.
            bool invalidPrefab = __instance == null ||
                __instance.m_prefabs == null ||
                prefabId >= __instance.m_prefabs.Count ||
                __instance.m_prefabs[prefabId] == null;

            // Passes through only when the record is neither the grenade ID nor an invalid prefab.
            if (itemId != GrenadeItemId && !invalidPrefab)
            {
                return true;
            }

            Log.LogWarning(
                "检查点读取时跳过不安全的物品记录：ItemID=" + itemId +
                ", PrefabID=" + prefabId +
                ", InvalidPrefab=" + invalidPrefab
            );
            // Skipping InternalSpawnCallback means this recalled item is simply not spawned.
            return false;
        }
        catch (Exception e)
        {
            Log.LogError("验证检查点物品回放记录失败，已跳过该记录：");
            Log.LogError(e);
            // Unlike the capture prefixes, a failure here skips the record instead of running the
            // original.
            return false;
        }
    }

    private static bool GetItemReplicatorPrefix(
        SNet_ReplicationManager_Item __instance,
        ref pItemSpawnData spawnData,
        ref GameObject go,
        ref ItemReplicator __result
    )
    {
        // A record counts as restored when it arrives inside a RecallBuffer call or when the
        // packet itself is flagged as a recall; other spawns pass straight through.
        bool restoredRecord = _checkpointRecallDepth > 0 ||
            spawnData.replicationData.isRecall != 0;
        if (!restoredRecord)
        {
            return true;
        }

        try
        {
            ushort prefabId = spawnData.replicationData.PrefabID;
            uint itemId = spawnData.itemData.itemID_gearCRC;
            bool invalidPrefab = __instance == null ||
                __instance.m_prefabs == null ||
                prefabId >= __instance.m_prefabs.Count ||
                __instance.m_prefabs[prefabId] == null;
            // A grenade record is treated as risky even when its prefab index is valid.
            bool riskyItem = itemId == GrenadeItemId;

            if (!invalidPrefab && !riskyItem)
            {
                return true;
            }

            // Prefer a registered grenade prefab, then a green or yellow glow
            // stick, then any safe registered prefab.
            ushort recoveredPrefabId;
            uint recoveredActualItemId;
            string recoveredPrefabName;
            // The || chain stops at the first lookup that succeeds, and its out values are the
            // ones used. Each helper resets its outs, so a failed attempt leaves nothing behind.
            // Example: if a grenade prefab is registered at index 7, a grenade record is pointed
            // at prefab 7 and keeps ID GrenadeItemId.
            bool recovered =
                TryFindRegisteredItemPrefab(
                    __instance,
                    GrenadeItemId,
                    out recoveredPrefabId,
                    out recoveredActualItemId,
                    out recoveredPrefabName
                ) ||
                TryFindRegisteredItemPrefab(
                    __instance,
                    GreenGlowStickItemId,
                    out recoveredPrefabId,
                    out recoveredActualItemId,
                    out recoveredPrefabName
                ) ||
                TryFindRegisteredItemPrefab(
                    __instance,
                    YellowGlowStickItemId,
                    out recoveredPrefabId,
                    out recoveredActualItemId,
                    out recoveredPrefabName
                ) ||
                TryFindSafeFallbackPrefab(
                    __instance,
                    out recoveredPrefabId,
                    out recoveredActualItemId,
                    out recoveredPrefabName
                );
            if (recovered)
            {
                // spawnData is passed by ref, so the original GetReplicator proceeds with the
                // corrected prefab index and item ID.
                spawnData.replicationData.PrefabID = recoveredPrefabId;
                spawnData.itemData.itemID_gearCRC = recoveredActualItemId;
                Log.LogWarning(
                    "已修正不安全的检查点物品记录：" +
                    "ItemID=" + itemId +
                    " -> " + recoveredActualItemId +
                    ", PrefabID=" + prefabId +
                    " -> " + recoveredPrefabId +
                    ", ReplacementPrefab=" + recoveredPrefabName +
                    ", RecallDepth=" + _checkpointRecallDepth
                );
                return true;
            }

            // Skipping the original with both outputs null gives the caller no replicator and no
            // GameObject for this record.
            go = null;
            __result = null;
            Log.LogError(
                "找不到可用于修正检查点的已注册物品 prefab：" +
                "ItemID=" + itemId +
                ", PrefabID=" + prefabId +
                ", PacketIsRecall=" +
                spawnData.replicationData.isRecall +
                ", RecallDepth=" + _checkpointRecallDepth +
                ", InvalidPrefab=" + invalidPrefab
            );
            return false;
        }
        catch (Exception e)
        {
            // On an exception the creation is blocked in the same way, so no record with an
            // unchecked prefab index reaches the original.
            go = null;
            __result = null;
            Log.LogError("验证物品复制器数据失败，已阻止本次不安全创建：");
            Log.LogError(e);
            return false;
        }
    }

    /// <summary>
    /// Scans the prefab list in index order and returns the first prefab whose Item component,
    /// searched in its children, reports wantedItemId.
    /// </summary>
    private static bool TryFindRegisteredItemPrefab(
        SNet_ReplicationManager_Item manager,
        uint wantedItemId,
        out ushort prefabId,
        out uint actualItemId,
        out string prefabName
    )
    {
        // Outs are reset first so that a false return always leaves 0, 0 and an empty name.
        prefabId = 0;
        actualItemId = 0;
        prefabName = string.Empty;
        if (manager == null || manager.m_prefabs == null)
        {
            return false;
        }

        int count = manager.m_prefabs.Count;
        // Capping i at ushort.MaxValue keeps the later cast to ushort lossless.
        for (int i = 0; i < count && i <= ushort.MaxValue; i++)
        {
            var prefab = manager.m_prefabs[i];
            if (prefab == null)
            {
                continue;
            }
            try
            {
                // The true argument makes Unity include inactive children in the search.
                var item = prefab.GetComponentInChildren<Item>(true);
                if (item == null)
                {
                    continue;
                }
                uint itemId = item.Get_pItemData().itemID_gearCRC;
                if (itemId != wantedItemId)
                {
                    continue;
                }
                prefabId = (ushort)i;
                actualItemId = itemId;
                prefabName = prefab.name;
                return true;
            }
            catch
            {
                // Some prefabs are not items; isolate them from the scan.
            }
        }
        return false;
    }

    // Last-resort repair: prefer a registered prefab whose name contains
    // "glow" or "stick"; the reported item id is always the green glow stick.
    private static bool TryFindSafeFallbackPrefab(
        SNet_ReplicationManager_Item manager,
        out ushort prefabId,
        out uint actualItemId,
        out string prefabName
    )
    {
        prefabId = 0;
        // The reported item ID is preset here and is not checked against whichever prefab is
        // chosen.
        actualItemId = GreenGlowStickItemId;
        prefabName = string.Empty;
        if (manager == null || manager.m_prefabs == null)
        {
            return false;
        }

        // Remembers the first non-null prefab as the last fallback; -1 means none has been seen
        // yet.
        int first = -1;
        string firstName = string.Empty;
        int count = manager.m_prefabs.Count;
        for (int i = 0; i < count && i <= ushort.MaxValue; i++)
        {
            var prefab = manager.m_prefabs[i];
            if (prefab == null)
            {
                continue;
            }
            // A null name is treated as empty, so it matches neither keyword.
            string name = prefab.name ?? string.Empty;
            if (first < 0)
            {
                first = i;
                firstName = name;
            }

            // A case-insensitive substring test where the first match wins. Example: a prefab
            // named "GlowStick_Yellow" matches on "glow".
            if (
                name.IndexOf("glow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("stick", StringComparison.OrdinalIgnoreCase) >= 0
            )
            {
                prefabId = (ushort)i;
                prefabName = name;
                return true;
            }
        }

        // Absolute fallback for unusual modded naming: reuse the first
        // registered prefab.
        if (first < 0)
        {
            // Fails only when every slot in the list is null or the list is empty.
            return false;
        }
        prefabId = (ushort)first;
        prefabName = firstName;
        return true;
    }

    /// <summary>
    /// Reacts only to the checkpoint buffer. It arms a 1.5 second unscaled deadline, so if
    /// CloseBuffer never arrives the throw block still lifts. Example: opened at t = 100.0, it is
    /// released on the first ThrowingWeapon update at t &gt;= 101.5 unless a Scanning status clears
    /// the deadline first.
    /// </summary>
    private static void OpenBufferPrefix(SNetwork.eBufferType type)
    {
        if (type != SNetwork.eBufferType.Checkpoint)
        {
            return;
        }
        _checkpointCaptureOpen = true;
        _checkpointScanActive = false;
        _throwBlockLogged = false;
        _throwUnlockAt = Time.unscaledTime + 1.5f;
        Log.LogInfo("检查点保存开始：暂时禁止投掷 ID 136");
    }

    /// <summary>
    /// A postfix, so the block lifts only after the original has closed the checkpoint buffer.
    /// </summary>
    private static void CloseBufferPostfix(SNetwork.eBufferType type)
    {
        if (type != SNetwork.eBufferType.Checkpoint)
        {
            return;
        }
        _checkpointCaptureOpen = false;
        _checkpointScanActive = false;
        _throwBlockLogged = false;
        _throwUnlockAt = 0f;
        Log.LogInfo("检查点保存完成：恢复投掷 ID 136");
    }

    /// <summary>
    /// Clears the throw block state on session reset; _checkpointRecallDepth is not touched here.
    /// </summary>
    private static void ResetSessionPostfix()
    {
        _checkpointCaptureOpen = false;
        _checkpointScanActive = false;
        _throwBlockLogged = false;
        _throwUnlockAt = 0f;
    }

    // Only the checkpoint-scanner instance may raise the throw block;
    // every other bioscan stays unaffected.
    private static void BioscanStateChangePostfix(
        ChainedPuzzles.CP_Bioscan_Core __instance,
        ChainedPuzzles.eBioscanStatus status,
        float progress
    )
    {
        try
        {
            if (
                __instance == null ||
                __instance.Owner == null ||
                !__instance.Owner.IsCheckpointScanner
            )
            {
                return;
            }

            if (status == ChainedPuzzles.eBioscanStatus.Scanning)
            {
                // The warning is broadcast only on the change from inactive to active, so repeated
                // Scanning updates do not resend it.
                if (!_checkpointScanActive)
                {
                    Log.LogInfo("检查点扫描开始：暂时禁止投掷 ID 136");
                    BroadcastCheckpointWarning();
                }
                _checkpointScanActive = true;
                // Clearing the deadline keeps the block in place for as long as the scan
                // continues.
                _throwUnlockAt = 0f;
                return;
            }

            if (status == ChainedPuzzles.eBioscanStatus.Finished)
            {
                // 扫描完成不等于保存完成：保持保护直到检查点缓冲区关闭或超时。
                _checkpointScanActive = true;
                // Example: Finished at t = 200 releases the block on the first throwing update at
                // t >= 205, unless CloseBuffer clears it sooner.
                _throwUnlockAt = Time.unscaledTime + 5f;
                Log.LogInfo("检查点扫描完成：保持投掷锁直到保存结束");
                return;
            }

            // 其他状态：检查点缓冲区未打开时立即释放。
            if (!_checkpointCaptureOpen)
            {
                // While the buffer is open, these stay set until CloseBuffer or the deadline
                // clears them.
                _checkpointScanActive = false;
                _throwBlockLogged = false;
                _throwUnlockAt = 0f;
            }
        }
        catch (Exception e)
        {
            Log.LogError("更新检查点扫描状态失败：");
            Log.LogError(e);
        }
    }

    // Only acts while this client is the session master; sends the warning as
    // three chat messages from the local player.
    private static void BroadcastCheckpointWarning()
    {
        try
        {
            // Both HasLocalPlayerAgent and the null check must pass before any message is sent.
            if (!SNet.IsMaster || !PlayerManager.HasLocalPlayerAgent())
            {
                return;
            }
            var localAgent = PlayerManager.GetLocalPlayerAgent();
            if (localAgent == null)
            {
                return;
            }

            // Sent as three separate messages in this fixed order, Chinese first.
            PlayerChatManager.WantToSentTextMessage(
                localAgent,
                CheckpointWarningMessageChinese,
                null
            );
            PlayerChatManager.WantToSentTextMessage(
                localAgent,
                CheckpointWarningMessageEnglish1,
                null
            );
            PlayerChatManager.WantToSentTextMessage(
                localAgent,
                CheckpointWarningMessageEnglish2,
                null
            );
            Log.LogInfo("已向全队广播一轮中英文检查点投掷警告（共三条）");
        }
        catch (Exception e)
        {
            Log.LogError("广播检查点投掷警告失败：");
            Log.LogError(e);
        }
    }

    private static void BioscanDestroyPostfix(
        ChainedPuzzles.CP_Bioscan_Core __instance
    )
    {
        try
        {
            // Destroying the checkpoint scanner clears every throw flag, including the capture
            // flag, so a block cannot outlive the scanner.
            if (__instance != null && __instance.Owner != null &&
                __instance.Owner.IsCheckpointScanner)
            {
                _checkpointScanActive = false;
                _checkpointCaptureOpen = false;
                _throwBlockLogged = false;
                _throwUnlockAt = 0f;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs before every ThrowingWeapon.Update. The deadline is checked first, so an expired
    /// deadline releases the block within the same frame. The deadline is only evaluated while some
    /// throwing weapon is updating.
    /// </summary>
    private static bool ThrowingWeaponUpdatePrefix(ThrowingWeapon __instance)
    {
        if (_throwUnlockAt > 0f && Time.unscaledTime >= _throwUnlockAt)
        {
            _checkpointCaptureOpen = false;
            _checkpointScanActive = false;
            _throwBlockLogged = false;
            _throwUnlockAt = 0f;
            Log.LogInfo("检查点保存保护超时释放：恢复投掷 ID 136");
        }

        // Fast path when no checkpoint activity is recorded, before the item data is read.
        if (
            (!_checkpointCaptureOpen && !_checkpointScanActive) ||
            __instance == null
        )
        {
            return true;
        }

        try
        {
            // Once a checkpoint save/scan is active this grenade cannot be
            // thrown.
            if (__instance.pItemData.itemID_gearCRC != GrenadeItemId)
            {
                return true;
            }

            if (!_throwBlockLogged)
            {
                _throwBlockLogged = true;
                Log.LogWarning("检查点正在保存，已暂时阻止投掷 ID 136");
            }
            // Returning false skips this weapon's Update, which is how the throw is blocked.
            return false;
        }
        catch (Exception e)
        {
            Log.LogError("检查投掷状态失败，已保留游戏原始行为：");
            Log.LogError(e);
            // On an error the weapon updates normally, so throwing is not blocked.
            return true;
        }
    }

    private static void RecallBufferPrefix()
    {
        // Paired with RecallBufferFinalizer, so the depth counts only RecallBuffer calls that are
        // still running.
        _checkpointRecallDepth++;
    }

    // Restores the recall depth counter; the exception is passed through unchanged.
    private static Exception RecallBufferFinalizer(Exception __exception)
    {
        // The guard keeps the counter from going below zero.
        if (_checkpointRecallDepth > 0)
        {
            _checkpointRecallDepth--;
        }
        return __exception;
    }

    /// <summary>
    /// GrenadeItemId is not in this set, so entries that were already replaced are never matched
    /// again.
    /// </summary>
    private static bool IsGlowStick(uint itemId)
    {
        return itemId == GreenGlowStickItemId ||
               itemId == RedGlowStickItemId ||
               itemId == OrangeGlowStickItemId ||
               itemId == YellowGlowStickItemId;
    }
}
