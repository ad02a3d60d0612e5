// Stand-in for the game's platform layer: the distribution platform and its local user, whose id
// prints as "Steam_<digits>". The host sets the local user.
namespace Splatform
{
    public readonly record struct PlatformUserID(string m_platform, string m_userID)
    {
        public override string ToString() => m_platform + "_" + m_userID;
    }

    public class User
    {
        public User(PlatformUserID id) { PlatformUserID = id; }
        public PlatformUserID PlatformUserID { get; }
    }

    public class DistributionPlatform
    {
        public DistributionPlatform(PlatformUserID localUser) { LocalUser = new User(localUser); }
        public User LocalUser { get; }
    }

    public static class PlatformManager
    {
        public static DistributionPlatform DistributionPlatform { get; set; }

        internal static string LocalId() => DistributionPlatform?.LocalUser?.PlatformUserID.ToString() ?? "";
    }
}
