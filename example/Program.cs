// The host's part: loads the plug-in as BepInEx's chainloader would, then plays the game's steps
// on the stand-ins in stubs/ and prints what happened.
using System;
using System.Linq;
using ChainedPuzzles;
using GameData;
using GTFOshouleimod;
using Player;
using SNetwork;
using Tables = GameData.GameDataBlockBase<GameData.ConsumableDistributionDataBlock>;

new Plugin().Load();

// Level build: the loaded consumable distribution tables hold glow sticks beside other items.
Tables.AddBlock(Table(1, 114, 101, 130));
Tables.AddBlock(Table(2, 167, 102, 174));
ConsumableDistributionDataBlock.Setup();
foreach (var block in Tables.GetAllBlocks())
{
    Console.WriteLine("Table " + block.persistentID + ": " + string.Join(", ", block.SpawnData.Select(e => e.ItemID)));
}

SNet.IsMaster = true;
PlayerManager.LocalPlayerAgent = new PlayerAgent { PlayerName = "Host" };
var grenade = new ThrowingWeapon { pItemData = new pItemData { itemID_gearCRC = 136 } };
var scanner = new CP_Bioscan_Core { Owner = new ChainedPuzzleInstance { IsCheckpointScanner = true } };

scanner.OnSyncStateChange(eBioscanStatus.Scanning, 0.01f);
TryThrow("while the checkpoint scanner scans");
scanner.OnSyncStateChange(eBioscanStatus.Finished, 1f);
TryThrow("after the scan finished");
SNet_Capture.OpenBuffer(eBufferType.Checkpoint, 1);
TryThrow("while the checkpoint is saved");
SNet_Capture.CloseBuffer(eBufferType.Checkpoint);
TryThrow("after the save");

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
