using System;

namespace EmbeddedAssets
{
    /// <summary>
    /// Placeholder for the encoded string table of the code: it decodes nothing and holds no text.
    /// </summary>
    internal static class ConstantStrings
    {
        public static string c4fca119c92a888ab2e1746e1e989bd61(int index)
        {
            throw new NotSupportedException();
        }
    }
}
