// Stand-in for the game's networking: the session, the capture buffers of checkpoints with their
// save and recall, packets, and the item replication manager with its registered prefabs.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SNetwork
{
    public static class SNet
    {
        // Set by the session: true on the client that hosts it.
        public static bool IsMaster { get; set; }
    }

    public enum eBufferType
    {
        Checkpoint,
        Migration
    }

    public enum eCapturePass
    {
        FirstPass
    }

    public static class SNet_Capture
    {
        // Each record is kept with the step that hands it back to its packet's receiver.
        private static readonly Dictionary<eBufferType, List<KeyValuePair<object, Action>>> Buffers =
            new Dictionary<eBufferType, List<KeyValuePair<object, Action>>>();
        private static List<KeyValuePair<object, Action>> _openBuffer;

        // Raised as a recall starts, so that the level drops what it holds before the replay.
        public static event Action OnRecall;

        public static void OpenBuffer(eBufferType type, ushort bufferID)
        {
            _openBuffer = Buffers[type] = new List<KeyValuePair<object, Action>>();
        }

        public static void CloseBuffer(eBufferType type)
        {
            _openBuffer = null;
        }

        public static void OnResetSession()
        {
            _openBuffer = null;
            Buffers.Clear();
        }

        public static IEnumerable<object> GetBuffer(eBufferType type) => Buffers[type].Select(r => r.Key);

        internal static void Store(object record, Action replay)
        {
            _openBuffer?.Add(new KeyValuePair<object, Action>(record, replay));
        }

        // A checkpoint save as the game runs it: every item in the level is collected by its wrapper
        // and what is collected goes through the item spawn packet into the checkpoint buffer.
        public static void CaptureCheckpoint(ushort bufferID, SNet_ReplicationManager_Item items)
        {
            OpenBuffer(eBufferType.Checkpoint, bufferID);
            foreach (var replicator in items.m_spawned)
            {
                var spawnData = replicator.SpawnData;
                if (replicator.Wrapper.TryCollectCaptureData(ref spawnData, out var captureType))
                {
                    items.m_spawnPacket.CaptureToBuffer(spawnData, captureType);
                }
            }
            CloseBuffer(eBufferType.Checkpoint);
        }

        // A buffer that was never opened throws, as a recall of a missing checkpoint does.
        public static void RecallBuffer(eBufferType type)
        {
            var records = Buffers[type];
            OnRecall?.Invoke();
            foreach (var record in records)
            {
                record.Value();
            }
        }
    }

    public class SNet_Packet<T>
    {
        private readonly Action<T> _receive;

        public SNet_Packet(Action<T> receive)
        {
            _receive = receive;
        }

        // Stores the record in the open buffer; a recall hands it to the receiver.
        public void CaptureToBuffer(T data, eCapturePass captureDataType)
        {
            SNet_Capture.Store(data, () => _receive(data));
        }
    }

    public abstract class SNet_ReplicationManager<T, R> where R : class
    {
        // Indexed by a spawn record's PrefabID.
        public List<GameObject> m_prefabs = new List<GameObject>();
        // What this manager has spawned into the level.
        public readonly List<R> m_spawned = new List<R>();
        public readonly SNet_Packet<T> m_spawnPacket;

        protected SNet_ReplicationManager()
        {
            m_spawnPacket = new SNet_Packet<T>(InternalSpawnCallback);
            SNet_Capture.OnRecall += m_spawned.Clear;
        }

        // A live spawn and a recalled record both arrive here; a null replicator spawns nothing.
        public void InternalSpawnCallback(T spawnData)
        {
            R replicator = GetReplicator(ref spawnData, out _);
            if (replicator != null)
            {
                m_spawned.Add(replicator);
            }
        }

        protected abstract R GetReplicator(ref T spawnData, out GameObject go);
    }

    public class SNet_ReplicationManager_Item : SNet_ReplicationManager<pItemSpawnData, ItemReplicator>
    {
        // Instantiates the registered prefab, so an index out of range or a null prefab fails here.
        protected override ItemReplicator GetReplicator(ref pItemSpawnData spawnData, out GameObject go)
        {
            var prefab = m_prefabs[spawnData.replicationData.PrefabID];
            var item = new Item { pItemData = spawnData.itemData };
            go = new GameObject(prefab.name, item);
            return new ItemReplicator { SpawnData = spawnData, Wrapper = new ReplicatedItemWrapper { Item = item } };
        }
    }
}
