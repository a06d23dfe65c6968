/*
 * Gathers, for each walked assembly whose simple name Battlefield.RbmParts.OwnerOfAssembly returns
 * non-null for, the result of CallTree.Reachable started from that assembly's methods. EveryMethod
 * lists an assembly's declared, non-generic, non-abstract methods and every declared constructor
 * of its closed types, carrying on past types that fail to load. Find passes that list, the whole
 * walked set and the method limit to CallTree.Reachable and keys each result by simple name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace JalleDex.Core.Engine
{
    public static class RbmCode
    {
        /// <summary>
        /// Default for the most parameter of Find, passed unchanged to CallTree.Reachable.
        /// </summary>
        public const int MostMethods = 30000;

        private const BindingFlags Declared = BindingFlags.DeclaredOnly
                                              | BindingFlags.Instance
                                              | BindingFlags.Static
                                              | BindingFlags.Public
                                              | BindingFlags.NonPublic;

        /// <summary>
        /// True when at least one assembly's simple name gets a non-null owner; an empty sequence
        /// gives false.
        /// </summary>
        public static bool IsIn(IEnumerable<Assembly> assemblies)
        {
            return assemblies.Any(assembly =>
                Battlefield.RbmParts.OwnerOfAssembly(assembly.GetName().Name) != null);
        }

        public static Dictionary<string, IReadOnlyList<MethodBase>> Find(
            IReadOnlyCollection<Assembly> walked, int most = MostMethods)
        {
            if (walked == null)
                throw new ArgumentNullException(nameof(walked));

            // Keys are compared ordinally, so names that differ only in case are separate entries.
            // Two walked assemblies with the same simple name leave only the later one's result,
            // because the indexer overwrites.
            var paths = new Dictionary<string, IReadOnlyList<MethodBase>>(StringComparer.Ordinal);
            foreach (var assembly in walked)
            {
                var file = assembly.GetName().Name;
                if (file == null || Battlefield.RbmParts.OwnerOfAssembly(file) == null)
                    continue;
                paths[file] = CallTree.Reachable(EveryMethod(assembly), walked, most, false);
            }
            return paths;
        }

        public static IReadOnlyList<MethodBase> EveryMethod(Assembly assembly)
        {
            if (assembly == null)
                throw new ArgumentNullException(nameof(assembly));

            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException partial)
            {
                // ReflectionTypeLoadException.Types holds null in place of each type that failed
                // to load, which is why the loop skips nulls.
                types = partial.Types; // Some were loaded.
            }

            var all = new List<MethodBase>();
            foreach (var type in types)
            {
                // Open generic types and generic method definitions are left out. Abstract methods
                // are dropped because they have no body.
                if (type == null || type.ContainsGenericParameters)
                    continue;
                try
                {
                    // DeclaredOnly stops an inherited member from being listed again under each
                    // derived type. The Static flag also takes in static constructors.
                    foreach (var method in type.GetMethods(Declared))
                        if (!method.ContainsGenericParameters && !method.IsAbstract)
                            all.Add(method);
                    foreach (var constructor in type.GetConstructors(Declared))
                        all.Add(constructor);
                }
                catch (Exception exn) when (exn is TypeLoadException || exn is FileNotFoundException ||
                                            exn is FileLoadException || exn is NotSupportedException)
                {
                    // A type whose members cannot be read names no methods.
                }
            }
            return all;
        }
    }
}
