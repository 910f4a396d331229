/*
 * Marks an assembly with a string argument that the constructor discards.
 */
using System;

namespace EmbeddedAssets
{
    internal class AssemblyInfoAttribute
        : Attribute
    {
        public AssemblyInfoAttribute(string str)
        {
        }
    }
}
