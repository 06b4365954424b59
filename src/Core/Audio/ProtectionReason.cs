namespace QuickMute.Core.Audio
{
    public enum ProtectionReason
    {
        None,
        SystemSecurity,
        UserExclusion
    }
}
