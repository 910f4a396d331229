/*
 * Holds a company name constant, shared as a compile-time literal.
 */
namespace EmbeddedAssets
{
    internal static class DefaultData
    {
        public const string CompanyName = "Vendor";
    }
}
