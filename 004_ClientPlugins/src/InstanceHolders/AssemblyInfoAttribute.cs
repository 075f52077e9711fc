/*
 * Attribute that takes a string argument and ignores it.
 */
using System;

namespace InstanceHolders
{
    class AssemblyInfoAttribute : Attribute
    {
        public AssemblyInfoAttribute(string str)
        {
        }
    }
}
