// Stand-in for the game's items: item data, spawn records, throwable weapons and the item wrapper
// that collects an item's data for a checkpoint.
using SNetwork;

public struct pItemData
{
    public uint itemID_gearCRC;
}

public struct pReplicationData
{
    public byte isRecall;
    public ushort PrefabID;
}

public struct pItemSpawnData
{
    public pItemData itemData;
    public pReplicationData replicationData;
}

public class Item
{
    public pItemData pItemData;

    public pItemData Get_pItemData() => pItemData;
}

public class ThrowingWeapon : Item
{
    // Set by the holder's input; the next Update throws the item.
    public bool ThrowRequested;
    public int Throws;

    public void Update()
    {
        if (ThrowRequested)
        {
            ThrowRequested = false;
            Throws++;
        }
    }
}

public class ItemReplicator
{
    public pItemSpawnData SpawnData;
    public ReplicatedItemWrapper Wrapper;
}

public class ReplicatedItemWrapper
{
    public Item Item;

    // Writes the item's current data into the record and marks it as a checkpoint record.
    public bool TryCollectCaptureData(ref pItemSpawnData spawnData, out eCapturePass captureType)
    {
        spawnData.itemData = Item.Get_pItemData();
        spawnData.replicationData.isRecall = 1;
        captureType = eCapturePass.FirstPass;
        return true;
    }
}
