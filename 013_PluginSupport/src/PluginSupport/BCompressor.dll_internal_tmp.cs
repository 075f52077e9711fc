/*
 * Hooks the AppDomain resolve events so that an assembly stored as a manifest resource of this
 * assembly can be loaded and its resources found. The static constructor registers both handlers
 * before it calls Assembly.Load with the resource key, and OnAssemblyResolve answers a request
 * with that exact name by decoding the resource bytes through ResourceDecompressor. Initialize has
 * no body; calling it only makes sure the static constructor has run.
 */
using System;
using System.IO;
using System.Reflection;

namespace PluginSupport
{
    class EmbeddedAssemblyLoader
    {
        static readonly Assembly embeddedAssembly;
        static EmbeddedAssemblyLoader()
        {
            AppDomain.CurrentDomain.ResourceResolve += new ResolveEventHandler(OnResourceResolve);
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(OnAssemblyResolve);
            Assembly assembly = Assembly.GetExecutingAssembly();
            var name = GetEmbeddedAssemblyName(assembly);
            embeddedAssembly = Assembly.Load(name);
        }

        internal static void Initialize()
        {
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string assemblyKey = GetEmbeddedAssemblyName(assembly);
            if (string.Equals(args.Name, assemblyKey))
            {
                Stream st = assembly.GetManifestResourceStream(assemblyKey);
                byte[] buffer = ResourceDecompressor.DecodeWithFallback(0x61, st);
                return Assembly.Load(buffer);
            }
            return null;
        }

        private static string GetEmbeddedAssemblyName(Assembly assembly)
        {
            string tmp = assembly.FullName;
            int index = tmp.IndexOf(',');
            if (index >= 0)
            {
                tmp = tmp.Substring(0, index);
            }
            return tmp + '&';
        }

        /// <summary>
        /// Returns the embedded assembly only if it lists a manifest resource whose name matches
        /// exactly; every other path returns null.
        /// </summary>
        private static Assembly OnResourceResolve(object sender, ResolveEventArgs args)
        {
            if (embeddedAssembly != null)
            {
                foreach (string name in embeddedAssembly.GetManifestResourceNames())
                {
                    if (name == args.Name)
                        return embeddedAssembly;
                }
                return null;
            }
            return embeddedAssembly;
        }

    }
}
