namespace QuameDor
{
    /// <summary>
    /// Which subsystems run, stored as flags in the configuration. All run on a new instance. Sleep
    /// mode clears every flag, so ToFlags() == 0 reads as passive; waking turns them all on again.
    /// </summary>
    public class SubsystemConfiguration
    {
        private const uint PolicyRequestFlag = 1;
        private const uint BackgroundScannerFlag = 2;
        private const uint RealtimeProcessingFlag = 4;
        private const uint AllFlags = PolicyRequestFlag | BackgroundScannerFlag | RealtimeProcessingFlag;

        public bool PolicyRequestEnabled { get; private set; } = true;
        public bool BackgroundScannerEnabled { get; private set; } = true;
        public bool RealtimeProcessingEnabled { get; private set; } = true;

        public uint ToFlags()
        {
            return (PolicyRequestEnabled ? PolicyRequestFlag : 0)
                | (BackgroundScannerEnabled ? BackgroundScannerFlag : 0)
                | (RealtimeProcessingEnabled ? RealtimeProcessingFlag : 0);
        }

        public void FromFlags(uint flags)
        {
            PolicyRequestEnabled = (flags & PolicyRequestFlag) != 0;
            BackgroundScannerEnabled = (flags & BackgroundScannerFlag) != 0;
            RealtimeProcessingEnabled = (flags & RealtimeProcessingFlag) != 0;
        }

        public void EnableSleepMode(bool enable)
        {
            FromFlags(enable ? 0 : AllFlags);
        }
    }
}
