// Stand-in for the game's bioscans: a scan core, its owner and its states.
namespace ChainedPuzzles
{
    public enum eBioscanStatus
    {
        Waiting,
        Scanning,
        Finished
    }

    public class ChainedPuzzleInstance
    {
        public bool IsCheckpointScanner;
    }

    public class CP_Bioscan_Core
    {
        public ChainedPuzzleInstance Owner;

        // The game syncs the scan's state to every client here; the stand-in has no display to update.
        public void OnSyncStateChange(eBioscanStatus status, float progress)
        {
        }

        public void OnDestroy()
        {
        }
    }
}
