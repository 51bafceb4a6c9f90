/*
 * Declares an internal class in the MelreLin namespace that has no members.
 */
namespace MelreLin
{
    internal class WMIHelpers
    {
    }
}
