namespace DesktopInterface
{
    public enum ServiceStatus
    {
        NotInstalled,
        Running,
        Stopped,
        Paused,
        StopPending,
        StartPending,
        StatusChanging
    }
}
