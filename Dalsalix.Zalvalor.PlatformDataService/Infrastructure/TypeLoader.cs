/*
 * Finds DLL files under a directory and loads the assemblies that pass a folder-name check. It
 * returns their exported types that match a caller-supplied predicate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public class TypeLoader
    {
        /// <summary>
        /// The search is recursive. The query is lazy, so files are found and assemblies loaded
        /// only when the result is enumerated.
        /// </summary>
        public static IEnumerable<Type> Load(string assemblyRootDirectory, string subDirectory, Func<Type, bool> filter)
            => Directory.EnumerateFiles(Path.Combine(assemblyRootDirectory, subDirectory), "*.dll", SearchOption.AllDirectories)
            .Where(file => IsLoadable(file))
            .Select(file => System.Reflection.Assembly.LoadFrom(file))
            .SelectMany(assembly => assembly.ExportedTypes).Where(filter);

        private static bool IsLoadable(string assemblyPath)
        {
            var fileName = Path.GetFileNameWithoutExtension(assemblyPath);
            var directory = Path.GetDirectoryName(assemblyPath);
            var folderName = Path.GetFileName(directory);
            // A file qualifies only when its name matches its folder's name, ignoring case. For
            // example Foo/Foo.dll qualifies but Foo/Bar.dll does not.
            return fileName.Equals(folderName, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
