using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SearchFExtendedIndexLibrary;
using Xunit;

// The maker tests swap Console.Out, and every test points the local cache at its own folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SearchFExtendedIndex.Tests
{
    /// <summary>
    /// Each test works in a temp folder of its own, removed afterwards; the library's local cache
    /// (under XDG_DATA_HOME on Linux) is kept there too.
    /// </summary>
    public abstract class TempFolderTest : IDisposable
    {
        protected readonly string Root = Directory.CreateTempSubdirectory("searchix").FullName;

        protected TempFolderTest()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "cache"));
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }

        protected string InRoot(string name)
        {
            return Path.Combine(Root, name);
        }

        /// <summary>Makes data/, data/a.txt, data/sub/ and data/sub/b.txt and returns data/.</summary>
        protected string MakeTree()
        {
            Directory.CreateDirectory(InRoot("data/sub"));
            File.WriteAllText(InRoot("data/a.txt"), "a");
            File.WriteAllText(InRoot("data/sub/b.txt"), "b");
            return InRoot("data");
        }

        protected static ExtendedIndexLibrary LoadIndex(string indexFile)
        {
            var index = new ExtendedIndexLibrary();
            index.Load(indexFile);
            return index;
        }

        /// <summary>The keys in order, relative to Root, with "/" after each folder.</summary>
        protected string Listing(Dictionary<string, ExtendedIndex> entries)
        {
            return string.Join(";", entries.OrderBy(e => e.Key, StringComparer.Ordinal)
                .Select(e => e.Key.Replace(Root, "") + (e.Value.IsDirectory ? "/" : "")));
        }
    }
}
