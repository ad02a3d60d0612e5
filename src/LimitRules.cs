/*
 * Allows a placement for admins, for a limit of zero or less, or while the count is below the
 * limit.
 */
namespace VikingsPortals
{
    internal static class LimitRules
    {
        public static bool CanPlace(int count, int limit, bool isAdmin)
        {
            return isAdmin || limit <= 0 || count < limit;
        }
    }
}
