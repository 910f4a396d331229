/*
 * Holds a four-part version number constant, shared as a compile-time literal.
 */
namespace EmbeddedAssets
{
    internal static class Version
    {
        public const string VersionNumber = "1.0.0.0";
    }
}
