namespace QuickMute.Core.Audio
{
    public enum AudioCycleState
    {
        Normal,
        Ducked,
        Muted
    }
}
