namespace SimpleTeleportFix
{
    /// <summary>Whether the room's host carries this plugin, as the handshake found out.</summary>
    internal enum HostCapability
    {
        Unknown,
        Present,
        Absent,
    }
}
