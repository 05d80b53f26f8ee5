/*
 * Unit tests that load the glow-stick-to-grenade plug-in once and drive the hooked game steps:
 * table setup, bioscan state syncs, opening, closing and resetting the checkpoint buffer, item
 * capture and recall. Each test asserts on the state it leaves, such as table IDs, throws, buffer
 * records and spawned replicators, or on console text caught by redirecting Console.Out. The load
 * output is kept in a static field for the banner test. The constructor resets the session and
 * restores the host and local player before each test, while tables added through Table stay in
 * the static list for the rest of the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ChainedPuzzles;
using GameData;
using GTFOshouleimod;
using Player;
using SNetwork;
using UnityEngine;
using Xunit;
using Tables = GameData.GameDataBlockBase<GameData.ConsumableDistributionDataBlock>;

// Harmony patches are global, so the plug-in is loaded once and the tests of this one class run
// one at a time; each test starts from a reset session.
public class PluginTests
{
    /// <summary>
    /// Item ID the tests treat as the grenade: Setup writes it into tables, and both the throw lock
    /// and the checkpoint save act on it.
    /// </summary>
    private const uint GrenadeId = 136;
    private static readonly string LoadLog;

    /// <summary>
    /// Loading in the static constructor applies the patches once for the whole class, and its
    /// console output is kept for the banner test.
    /// </summary>
    static PluginTests()
    {
        LoadLog = Capture(() => new Plugin().Load());
    }

    public PluginTests()
    {
        // The reset drops every capture buffer and the open one; it is also one of the paths that
        // release the throw lock, so a lock left by an earlier test ends here.
        SNet_Capture.OnResetSession();
        SNet.IsMaster = true;
        PlayerManager.LocalPlayerAgent = new PlayerAgent { PlayerName = "Host" };
    }

    [Fact]
    public void LoadHooksEverythingAndLogsBanner()
    {
        Assert.Contains(" GlowStick To Grenade", LoadLog);
        Assert.Contains("成功 Hook 消耗品生成、检查点缓冲区和投掷状态", LoadLog);
        Assert.DoesNotContain("[Error", LoadLog);
    }

    [Fact]
    public void SetupTurnsGlowSticksIntoGrenades()
    {
        // Of 114, 130, 167, 174 and 101, the first four become 136 and 101 stays, so the log names
        // table 10 with 167 -> 136 and a count of 4.
        var block = Table(10, 114, 130, 167, 174, 101);

        string log = Capture(ConsumableDistributionDataBlock.Setup);

        Assert.Equal(new uint[] { 136, 136, 136, 136, 101 }, block.SpawnData.Select(e => e.ItemID));
        Assert.Contains("生成表 10: 167 -> 136", log);
        Assert.Contains("共修改 4 个", log);
    }

    [Fact]
    public void SetupLeavesOtherIdsAndNullEntriesAndChangesNothingTwice()
    {
        var block = Table(11, 113, 115, 136, 114);
        // A null entry at the front checks that Setup steps over it without throwing; Skip(1)
        // leaves it out of the comparison.
        block.SpawnData.Insert(0, null);

        ConsumableDistributionDataBlock.Setup();
        // The second Setup finds 136 where the glow stick was and must report a count of 0, while
        // 113, 115 and the existing 136 are never changed.
        string second = Capture(ConsumableDistributionDataBlock.Setup);

        Assert.Equal(new uint[] { 113, 115, 136, 136 }, block.SpawnData.Skip(1).Select(e => e.ItemID));
        Assert.Contains("共修改 0 个", second);
    }

    [Fact]
    public void GrenadeIsRefusedDuringCheckpointScanAndSave()
    {
        var grenade = Weapon(GrenadeId);
        var scanner = Scanner(true);

        // The lock starts with the scan and holds past Finished and through the open buffer; only
        // closing the checkpoint buffer lets the grenade go.
        scanner.OnSyncStateChange(eBioscanStatus.Scanning, 0.01f);
        Assert.False(Throws(grenade));
        scanner.OnSyncStateChange(eBioscanStatus.Finished, 1f);
        Assert.False(Throws(grenade));
        SNet_Capture.OpenBuffer(eBufferType.Checkpoint, 1);
        Assert.False(Throws(grenade));
        SNet_Capture.CloseBuffer(eBufferType.Checkpoint);
        Assert.True(Throws(grenade));
    }

    [Fact]
    public void LockHoldsForGrenadeAndCheckpointOnly()
    {
        var grenade = Weapon(GrenadeId);
        var otherScan = Scanner(false);

        // A Migration buffer and a scanner of a non-checkpoint puzzle are both ignored, so the
        // grenade still throws.
        SNet_Capture.OpenBuffer(eBufferType.Migration, 1);
        otherScan.OnSyncStateChange(eBioscanStatus.Scanning, 0.5f);
        Assert.True(Throws(grenade));

        Scanner(true).OnSyncStateChange(eBioscanStatus.Scanning, 0.5f);
        // Once a checkpoint scanner scans, another scanner going to Waiting or being destroyed
        // does not release the lock, and only item 136 is refused, so Weapon(114) still throws.
        otherScan.OnSyncStateChange(eBioscanStatus.Waiting, 0f);
        otherScan.OnDestroy();
        Assert.False(Throws(grenade));
        Assert.True(Throws(Weapon(114)));
    }

    [Fact]
    public void EachReleasePathFreesTheLock()
    {
        var scanner = Scanner(true);
        // Four release paths: closing the checkpoint buffer, a session reset, destroying the
        // scanner, or the scanner leaving Scanning; each pass locks again with a fresh Scanning
        // sync first.
        Action[] releases =
        {
            () => SNet_Capture.CloseBuffer(eBufferType.Checkpoint),
            SNet_Capture.OnResetSession,
            scanner.OnDestroy,
            () => scanner.OnSyncStateChange(eBioscanStatus.Waiting, 0f),
        };
        foreach (var release in releases)
        {
            scanner.OnSyncStateChange(eBioscanStatus.Scanning, 0.5f);
            Assert.False(Throws(Weapon(GrenadeId)));
            release();
            Assert.True(Throws(Weapon(GrenadeId)));
        }

        // A non-scanning state does not release while the checkpoint buffer is open.
        SNet_Capture.OpenBuffer(eBufferType.Checkpoint, 1);
        scanner.OnSyncStateChange(eBioscanStatus.Waiting, 0f);
        Assert.False(Throws(Weapon(GrenadeId)));
    }

    [Fact]
    public void OpenBufferLockExpiresUnlessTheScannerScans()
    {
        SNet_Capture.OpenBuffer(eBufferType.Checkpoint, 1);
        // A 1600 ms wait outlasts the lock an open buffer holds on its own, but with a checkpoint
        // scan running the same wait leaves throws refused.
        Thread.Sleep(1600);
        Assert.True(Throws(Weapon(GrenadeId)));

        SNet_Capture.OpenBuffer(eBufferType.Checkpoint, 2);
        Scanner(true).OnSyncStateChange(eBioscanStatus.Scanning, 0.5f);
        Thread.Sleep(1600);
        Assert.False(Throws(Weapon(GrenadeId)));
    }

    [Fact]
    public void ScanStartWarnsTheTeamOnce()
    {
        var scanner = Scanner(true);

        // The first Scanning sync sends three chat lines as Host, the first carrying the warning
        // tag; a second sync of the same scan sends none.
        string first = Capture(() => scanner.OnSyncStateChange(eBioscanStatus.Scanning, 0.01f));
        string again = Capture(() => scanner.OnSyncStateChange(eBioscanStatus.Scanning, 0.02f));

        var chat = first.Split('\n').Where(line => line.StartsWith("[Chat] Host: ")).ToArray();
        Assert.Equal(3, chat.Length);
        Assert.Contains("[警告]", chat[0]);
        Assert.DoesNotContain("[Chat]", again);
    }

    [Fact]
    public void OnlyTheMasterWithALocalPlayerWarns()
    {
        SNet.IsMaster = false;
        // A client without the master role and a master with no local player agent both stay
        // silent; the reset in between starts the second case from a fresh session.
        string client = Capture(() => Scanner(true).OnSyncStateChange(eBioscanStatus.Scanning, 0.01f));
        SNet_Capture.OnResetSession();
        SNet.IsMaster = true;
        PlayerManager.LocalPlayerAgent = null;
        string noPlayer = Capture(() => Scanner(true).OnSyncStateChange(eBioscanStatus.Scanning, 0.01f));

        Assert.DoesNotContain("[Chat]", client);
        Assert.DoesNotContain("[Chat]", noPlayer);
    }

    [Fact]
    public void CheckpointSaveLeavesGrenadesOut()
    {
        var items = Items(Prefab("GlowStick", 114), Prefab("Grenade", 136));
        items.InternalSpawnCallback(Record(114, 0, 0));
        items.InternalSpawnCallback(Record(GrenadeId, 1, 0));
        items.InternalSpawnCallback(Record(114, 0, 0));
        // The grenade's record carries 136 while its item reports a glow stick, and the other way
        // round, so each of the two collection checks has a record of its own to drop.
        items.m_spawned[1].Wrapper.Item.pItemData.itemID_gearCRC = 114;
        items.m_spawned[2].Wrapper.Item.pItemData.itemID_gearCRC = GrenadeId;
        // The wrapper refuses both mixed records, whichever side carries 136, so the save keeps
        // only the first glow stick.
        Assert.Equal(new[] { true, false, false }, items.m_spawned.Select(Collects));

        // CaptureCheckpoint opens buffer 1, collects the three spawned items and closes it,
        // leaving item 114 as the only record.
        SNet_Capture.CaptureCheckpoint(1, items);
        Assert.Equal(new uint[] { 114 }, BufferIds());

        SNet_Capture.OpenBuffer(eBufferType.Checkpoint, 2);
        // Records handed straight to the spawn packet are filtered too: the grenade record never
        // reaches the buffer, and reopening the Checkpoint buffer replaced buffer 1's list.
        items.m_spawnPacket.CaptureToBuffer(Record(GrenadeId, 1, 1), eCapturePass.FirstPass);
        items.m_spawnPacket.CaptureToBuffer(Record(114, 0, 1), eCapturePass.FirstPass);
        SNet_Capture.CloseBuffer(eBufferType.Checkpoint);
        Assert.Equal(new uint[] { 114 }, BufferIds());
    }

    [Fact]
    public void RecallSkipsFlaggedUnsafeRecordsAndRepairsTheOthers()
    {
        // Prefab 0 is null and index 9 is out of range, so live records flagged as recalls that
        // point at either, or that carry item 136 on a glow-stick prefab, spawn nothing.
        var items = Items(null, Prefab("GlowStick", 114));

        items.InternalSpawnCallback(Record(GrenadeId, 1, 1));
        items.InternalSpawnCallback(Record(114, 9, 1));
        items.InternalSpawnCallback(Record(114, 0, 1));
        Assert.Empty(items.m_spawned);

        // Inside a recall the same kind of record is repaired, not skipped: item 114 on prefab 9
        // moves to prefab 1, so both records spawn as (1, 114).
        SNet_Capture.OpenBuffer(eBufferType.Checkpoint, 1);
        items.m_spawnPacket.CaptureToBuffer(Record(114, 9, 0), eCapturePass.FirstPass);
        items.m_spawnPacket.CaptureToBuffer(Record(114, 1, 1), eCapturePass.FirstPass);
        SNet_Capture.CloseBuffer(eBufferType.Checkpoint);
        SNet_Capture.RecallBuffer(eBufferType.Checkpoint);

        Assert.Equal(new[] { (1, 114u), (1, 114u) }, Spawned(items));
    }

    [Fact]
    public void RepairPrefersGrenadeThenGreenThenYellowThenNameThenFirst()
    {
        // Each case buffers item 114 on prefab 9, recalls it and expects (prefab, item): the
        // grenade prefab wins and sets 136, then 114, then 174, then RedStick keeping 114, then
        // the first non-null prefab; a lone null prefab spawns nothing.
        var cases = new (GameObject[] Prefabs, (int, uint)[] Expected)[]
        {
            (new[] { Prefab("Green", 114), Prefab("Grenade", 136) }, new[] { (1, GrenadeId) }),
            (new[] { Prefab("Yellow", 174), Prefab("Green", 114) }, new[] { (1, 114u) }),
            (new[] { Prefab("GlowBox", 101), Prefab("Yellow", 174) }, new[] { (1, 174u) }),
            (new[] { Prefab("MediPack", 101), Prefab("RedStick", 130) }, new[] { (1, 114u) }),
            (new[] { null, Prefab("MediPack", 101), Prefab("Ammo", 102) }, new[] { (1, 114u) }),
            (new GameObject[] { null }, new (int, uint)[0]),
        };
        foreach (var (prefabs, expected) in cases)
        {
            var items = Items(prefabs);
            // Earlier managers stay subscribed to OnRecall, so each recall also clears their
            // lists; only this case's manager is checked.
            SNet_Capture.OpenBuffer(eBufferType.Checkpoint, 1);
            items.m_spawnPacket.CaptureToBuffer(Record(114, 9, 0), eCapturePass.FirstPass);
            SNet_Capture.CloseBuffer(eBufferType.Checkpoint);
            SNet_Capture.RecallBuffer(eBufferType.Checkpoint);

            Assert.Equal(expected, Spawned(items));
        }
    }

    [Fact]
    public void LiveSpawnIsUntouchedAlsoAfterARecallThrew()
    {
        var items = Items(Prefab("GlowStick", 114), Prefab("Grenade", 136));

        // Migration was never opened after the reset, so the indexer throws before OnRecall runs,
        // and the live grenade spawn that follows must be neither filtered nor repaired.
        Assert.Throws<KeyNotFoundException>(() => SNet_Capture.RecallBuffer(eBufferType.Migration));
        items.InternalSpawnCallback(Record(GrenadeId, 1, 0));

        Assert.Equal(new[] { (1, GrenadeId) }, Spawned(items));
        // A live record with prefab 9 still reaches the unchecked index and throws, so the repair
        // applies only inside a recall.
        Assert.Throws<ArgumentOutOfRangeException>(() => items.InternalSpawnCallback(Record(114, 9, 0)));
    }

    private static string Capture(Action action)
    {
        // The finally puts the previous writer back even when the action throws, so a failing call
        // cannot leave later output redirected.
        var previous = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(previous);
        }
        return writer.ToString();
    }

    private static ConsumableDistributionDataBlock Table(uint id, params uint[] itemIds)
    {
        var block = new ConsumableDistributionDataBlock { persistentID = id };
        block.SpawnData.AddRange(itemIds.Select(itemId => new ConsumableSpawnEntry { ItemID = itemId }));
        // The block joins the static list and stays there for the run, so later Setup calls in
        // other tests walk it again.
        Tables.AddBlock(block);
        return block;
    }

    private static SNet_ReplicationManager_Item Items(params GameObject[] prefabs)
    {
        var items = new SNet_ReplicationManager_Item();
        items.m_prefabs.AddRange(prefabs);
        return items;
    }

    private static GameObject Prefab(string name, uint itemId)
    {
        return new GameObject(name, new Item { pItemData = new pItemData { itemID_gearCRC = itemId } });
    }

    private static pItemSpawnData Record(uint itemId, ushort prefabId, byte isRecall)
    {
        var record = new pItemSpawnData { itemData = new pItemData { itemID_gearCRC = itemId } };
        record.replicationData.PrefabID = prefabId;
        record.replicationData.isRecall = isRecall;
        return record;
    }

    private static bool Collects(ItemReplicator replicator)
    {
        // SpawnData is a struct, so this copy keeps TryCollectCaptureData from writing item data
        // and the recall flag into the replicator's stored record.
        var spawnData = replicator.SpawnData;
        return replicator.Wrapper.TryCollectCaptureData(ref spawnData, out _);
    }

    private static uint[] BufferIds()
    {
        return SNet_Capture.GetBuffer(eBufferType.Checkpoint).Cast<pItemSpawnData>().Select(d => d.itemData.itemID_gearCRC).ToArray();
    }

    private static (int, uint)[] Spawned(SNet_ReplicationManager_Item items)
    {
        // One (PrefabID, item ID) pair per spawned replicator, the shape the recall tests compare.
        return items.m_spawned.Select(r => ((int)r.SpawnData.replicationData.PrefabID, r.SpawnData.itemData.itemID_gearCRC)).ToArray();
    }

    private static ThrowingWeapon Weapon(uint itemId)
    {
        return new ThrowingWeapon { pItemData = new pItemData { itemID_gearCRC = itemId } };
    }

    private static CP_Bioscan_Core Scanner(bool checkpoint)
    {
        return new CP_Bioscan_Core { Owner = new ChainedPuzzleInstance { IsCheckpointScanner = checkpoint } };
    }

    private static bool Throws(ThrowingWeapon weapon)
    {
        // Same probe as the example: request a throw, run one Update, and report whether Throws
        // grew.
        int before = weapon.Throws;
        weapon.ThrowRequested = true;
        weapon.Update();
        return weapon.Throws > before;
    }
}
