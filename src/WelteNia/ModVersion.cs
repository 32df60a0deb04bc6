/*
 * Holds the mod version that Vault.Caller sends as "NPCCards/1.2.0", its caller name and
 * User-Agent.
 */
namespace WelteNia
{
    internal static class ModVersion
    {
        internal const string Current = "1.2.0";
    }
}
