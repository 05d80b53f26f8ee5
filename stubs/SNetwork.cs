// Stand-in for the game's networking: the session, the capture buffers of checkpoints and the
// item replication manager with its registered prefabs.
using System.Collections.Generic;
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
        private static readonly Dictionary<eBufferType, List<object>> Buffers =
            new Dictionary<eBufferType, List<object>>();
        private static List<object> _openBuffer;

        public static void OpenBuffer(eBufferType type, ushort bufferID)
        {
            _openBuffer = Buffers[type] = new List<object>();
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
    }

    public class SNet_ReplicationManager<T, R> where R : class
    {
        // Indexed by a spawn record's PrefabID.
        public List<GameObject> m_prefabs = new List<GameObject>();
    }

    public class SNet_ReplicationManager_Item : SNet_ReplicationManager<pItemSpawnData, ItemReplicator>
    {
    }
}
