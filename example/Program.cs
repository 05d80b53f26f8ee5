// The host's part: loads the plug-in as BepInEx's chainloader would, then plays the game's steps
// on the stand-ins in stubs/ and prints what happened.
using System;
using System.Collections.Generic;
using System.Linq;
using ChainedPuzzles;
using GameData;
using GTFOshouleimod;
using Player;
using SNetwork;
using UnityEngine;
using Tables = GameData.GameDataBlockBase<GameData.ConsumableDistributionDataBlock>;

// Loading the plug-in applies its patches to the game types used below, so it has to come before
// every step it is meant to change.
new Plugin().Load();

// Level build: the loaded consumable distribution tables hold glow sticks beside other items.
Tables.AddBlock(Table(1, 114, 101, 130));
// Both tables exist before Setup runs, which is where the tests see 114, 130, 167 and 174
// rewritten to 136 while other IDs such as 101 and 102 stay.
Tables.AddBlock(Table(2, 167, 102, 174));
ConsumableDistributionDataBlock.Setup();
foreach (var block in Tables.GetAllBlocks())
{
    Console.WriteLine("Table " + block.persistentID + ": " + string.Join(", ", block.SpawnData.Select(e => e.ItemID)));
}

// The host role and a local player come first: the tests show that a scan start warns the team in
// chat only on the master with a local player agent.
SNet.IsMaster = true;
PlayerManager.LocalPlayerAgent = new PlayerAgent { PlayerName = "Host" };
var grenade = new ThrowingWeapon { pItemData = new pItemData { itemID_gearCRC = 136 } };
// The owner marks this as a checkpoint scanner; the tests show that scanners of other puzzles
// never lock throws.
var scanner = new CP_Bioscan_Core { Owner = new ChainedPuzzleInstance { IsCheckpointScanner = true } };

// The four throws trace the lock: refused while scanning, still refused after the scan finishes,
// refused while the checkpoint buffer is open, and thrown once it closes.
scanner.OnSyncStateChange(eBioscanStatus.Scanning, 0.01f);
TryThrow("while the checkpoint scanner scans");
scanner.OnSyncStateChange(eBioscanStatus.Finished, 1f);
TryThrow("after the scan finished");
SNet_Capture.OpenBuffer(eBufferType.Checkpoint, 1);
TryThrow("while the checkpoint is saved");
SNet_Capture.CloseBuffer(eBufferType.Checkpoint);
TryThrow("after the save");

// A checkpoint save with grenades and other items in the level, then its recall.
var items = new SNet_ReplicationManager_Item();
items.m_prefabs.Add(new GameObject("GlowStick", new Item { pItemData = new pItemData { itemID_gearCRC = 114 } }));
items.m_prefabs.Add(new GameObject("Grenade", new ThrowingWeapon { pItemData = new pItemData { itemID_gearCRC = 136 } }));
items.m_prefabs.Add(new GameObject("MediPack", new Item { pItemData = new pItemData { itemID_gearCRC = 101 } }));
// Prefab IDs 0, 1, 2, 1 spawn a glow stick, a grenade, a medipack and a second grenade, each
// record indexing m_prefabs.
foreach (ushort prefabId in new ushort[] { 0, 1, 2, 1 })
{
    // GetComponentInChildren<Item> also finds the ThrowingWeapon on the grenade prefab, since it
    // derives from Item.
    var spawnData = new pItemSpawnData { itemData = items.m_prefabs[prefabId].GetComponentInChildren<Item>(true).pItemData };
    spawnData.replicationData.PrefabID = prefabId;
    items.InternalSpawnCallback(spawnData);
}
Print("Level before the save", items.m_spawned.Select(r => r.SpawnData));
// Per the tests, the save drops both grenade records, so the buffer should hold item 114 (prefab
// 0) and item 101 (prefab 2).
SNet_Capture.CaptureCheckpoint(2, items);
Print("Checkpoint buffer", SNet_Capture.GetBuffer(eBufferType.Checkpoint).Cast<pItemSpawnData>());
// The recall clears m_spawned through OnRecall, then replays each buffered record through
// InternalSpawnCallback, so the level ends with the saved items only.
SNet_Capture.RecallBuffer(eBufferType.Checkpoint);
Print("Level after the recall", items.m_spawned.Select(r => r.SpawnData));

static void Print(string what, IEnumerable<pItemSpawnData> records)
{
    Console.WriteLine(what + ": " + string.Join(", ", records.Select(d => "item " + d.itemData.itemID_gearCRC + " (prefab " + d.replicationData.PrefabID + ")")));
}

// Not static because it reads the grenade local above; a throw counts only if one Update raised
// Throws.
void TryThrow(string when)
{
    int before = grenade.Throws;
    grenade.ThrowRequested = true;
    grenade.Update();
    Console.WriteLine("Grenade throw " + when + ": " + (grenade.Throws > before ? "thrown" : "refused"));
}

static ConsumableDistributionDataBlock Table(uint id, params uint[] itemIds)
{
    var block = new ConsumableDistributionDataBlock { persistentID = id };
    block.SpawnData.AddRange(itemIds.Select(itemId => new ConsumableSpawnEntry { ItemID = itemId }));
    return block;
}
