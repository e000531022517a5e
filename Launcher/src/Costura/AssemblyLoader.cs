/*
 * Resolves assemblies that the runtime cannot find by loading them from resources embedded in the
 * executing assembly. Once Attach has subscribed ResolveAssembly to the AppDomain's
 * AssemblyResolve event, each failed lookup goes through ResolveAssembly. It checks a cache of
 * names that already failed, then assemblies already loaded, then the embedded resources, then a
 * plain Assembly.Load for retargetable names. The static constructor fills the name-to-resource
 * tables before any lookup, so the lookups only read them. Resources ending in ".compressed" are
 * inflated into memory before they are loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;

namespace Costura
{
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    [global::System.CodeDom.Compiler.GeneratedCode("Costura", "4.0.0.0")]
    internal static class AssemblyLoader
    {
        /// <summary>
        /// Lock object for nullCache, because resolve events may arrive on more than one thread.
        /// </summary>
        private static object nullCacheLock = new object();
        /// <summary>
        /// Full requested display names that were not found, so later requests for them return null
        /// at once.
        /// </summary>
        private static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();
        /// <summary>
        /// Maps a lowercased short name, prefixed with the culture name for satellite assemblies,
        /// to its manifest resource name; symbolNames maps the same keys to symbol resources.
        /// </summary>
        private static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        private static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        /// <summary>
        /// A null culture and a culture with an empty name both give "", so they compare as equal.
        /// </summary>
        private static string CultureToString(global::System.Globalization.CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }

            return culture.Name;
        }

        /// <summary>
        /// Matches only on name and culture, both case-insensitive, so a loaded assembly of any
        /// version or public key satisfies the request.
        /// </summary>
        private static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var loadedAssemblies = currentDomain.GetAssemblies();

            foreach (var assembly in loadedAssemblies)
            {
                var assemblyName = assembly.GetName();

                if (String.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) && String.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }


        private static void CopyTo(Stream source, Stream destination)
        {
            byte[] buffer = new byte[81920];
            int read;

            // Read returns 0 only at end of stream, which ends the loop; each pass writes exactly
            // the count that was read.
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }
        /// <summary>
        /// A name ending in ".compressed" is fully inflated into a MemoryStream before the resource
        /// stream is disposed, and is rewound to position 0; any other name returns the raw
        /// manifest stream, or null if no such resource exists.
        /// </summary>
        private static Stream LoadStream(string fullName)
        {
            var currentAssembly = Assembly.GetExecutingAssembly();

            if (fullName.EndsWith(".compressed"))
            {
                using (var input = currentAssembly.GetManifestResourceStream(fullName))
                using (var decompressStream = new DeflateStream(input, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(decompressStream, memStream);
                    memStream.Position = 0;
            
                    return memStream;
                }
            }

            return currentAssembly.GetManifestResourceStream(fullName);
        }

        private static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            // Returns null when the key has no mapping, which the caller treats as not embedded.
            if (resourceNames.TryGetValue(name, out string resourceName))
            {
                return LoadStream(resourceName);
            }

            return null;
        }

        private static byte[] ReadStream(Stream stream)
        {
            // The buffer is sized from Length, so the stream must report its length, as the
            // MemoryStream and manifest streams returned by LoadStream do.
            byte[] buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }
    
        private static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // Example: "Newtonsoft.Json" with no culture gives the key "newtonsoft.json"; with
            // culture "de" it gives "de.newtonsoft.json". Only the short name is lowercased, not
            // the culture.
            var assemblyShortName = requestedAssemblyName.Name.ToLowerInvariant();

            if (requestedAssemblyName.CultureInfo != null && !String.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                assemblyShortName = requestedAssemblyName.CultureInfo.Name + "." + assemblyShortName;
            }
            
            byte[] assemblyData;

            using (var input = LoadStream(assemblyNames, assemblyShortName))
            {
                if (input == null)
                {
                    return null;
                }

                assemblyData = ReadStream(input);
            }

            // Symbols are optional: a matching entry in symbolNames loads the assembly with its
            // debug data, otherwise the assembly loads alone.
            using (var symbols = LoadStream(symbolNames, assemblyShortName))
            {
                if (symbols != null)
                {
                    var symbolData = ReadStream(symbols);

                    return Assembly.Load(assemblyData, symbolData);
                }
            }

            return Assembly.Load(assemblyData);
        }

        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            // Check in the null cache. If we already failed to find this
            // assembly then don't keep trying.
            lock (nullCacheLock)
            {
                // The cache is keyed by the full display name, so a request that differs only in
                // version is looked up again.
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }
    
            AssemblyName requestedAssemblyName = new AssemblyName(e.Name);
            
            Assembly existing = ReadExistingAssembly(requestedAssemblyName);

            if (existing != null)
            {
                return existing;
            }

            Assembly assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);

            if (assembly == null)
            {
                // Sometimes the satellite assembies can be missing. 
                // So we will cache the failure and stop looking for it.
                lock (nullCacheLock)
                {
                    // The failure is cached before the retargetable fallback runs, so repeat
                    // requests for this name stop at the cache check.
                    nullCache[e.Name] = true;
                }

                // Only names flagged Retargetable fall back to a normal Assembly.Load; other
                // misses return null.
                if ((requestedAssemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    assembly = Assembly.Load(requestedAssemblyName);
                }
            }

            return assembly;
        }

        public static void Attach()
        {
            // Exchange returns the previous value, so only the first call sees 0 and subscribes;
            // later or concurrent calls return, and the handler is never added twice.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }

        static AssemblyLoader()
        {

            // Keys must be lowercase to match the ToLowerInvariant lookup; only two entries also
            // register symbol resources.
            assemblyNames.Add("costura", "costura.costura.dll.compressed");
            assemblyNames.Add("general", "costura.general.dll.compressed");
            symbolNames.Add("general", "costura.general.pdb.compressed");
            assemblyNames.Add("libgit2sharp", "costura.libgit2sharp.dll.compressed");
            symbolNames.Add("libgit2sharp", "costura.libgit2sharp.pdb.compressed");
            assemblyNames.Add("microsoft.threading.tasks", "costura.microsoft.threading.tasks.dll.compressed");
            assemblyNames.Add("microsoft.threading.tasks.extensions.desktop", "costura.microsoft.threading.tasks.extensions.desktop.dll.compressed");
            assemblyNames.Add("microsoft.threading.tasks.extensions", "costura.microsoft.threading.tasks.extensions.dll.compressed");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.compressed");
            assemblyNames.Add("system.valuetuple", "costura.system.valuetuple.dll.compressed");
        }
    
        /// <summary>
        /// 0 until Attach runs, then 1.
        /// </summary>
        private static int isAttached;
    }
}
