/*
 * Attribute taking one string argument, which its constructor discards without storing.
 */
using System;

namespace Plugins {
   class AssemblyInfoAttribute : Attribute {
      public AssemblyInfoAttribute(string str) { }
   }
}
