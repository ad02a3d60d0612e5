namespace VikingsPortals
{
    /// <summary>
    /// Private and Admin fall to the default branch in CanUse, so only the owner and admins may use
    /// them.
    /// </summary>
    internal enum PortalMode { Public, Private, Group, Guild, Admin }

    /// <summary>
    /// How carried items restrict teleporting: Strict checks every teleport, Portal follows the
    /// entered portal, Off allows every item. Public because the config entry exposes it.
    /// </summary>
    public enum ItemRule { Strict, Portal, Off }

    internal readonly struct PortalFacts
    {
        public PortalFacts(PortalMode mode, string ownerId)
        {
            Mode = mode;
            OwnerId = ownerId;
        }

        public PortalMode Mode { get; }
        /// <summary>
        /// Empty means unowned. Only admins may edit such a portal, and it has no owner match.
        /// </summary>
        public string OwnerId { get; }
    }

    internal readonly struct ViewerFacts
    {
        public ViewerFacts(string id, bool isAdmin)
        {
            Id = id;
            IsAdmin = isAdmin;
        }

        public string Id { get; }
        public bool IsAdmin { get; }
    }
}
