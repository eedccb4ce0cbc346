/*
 * Exercises ExtendedIndexLibrary directly. Each test builds entries with SetIndex or AddFolder,
 * round-trips them through Save and Load (or LoadOnFileNameExtendedIndexes), and checks the result
 * as a Listing string, where a trailing '/' marks IsDirectory. The two fixed times Older and Newer
 * let Merge's time comparison and the saved UpdateTime be checked exactly. The IsDirectory flag
 * also marks which side's entry survived a merge.
 */
using System;
using System.IO;
using System.Linq;
using SearchFExtendedIndexLibrary;
using Xunit;

namespace SearchFExtendedIndex.Tests
{
    public class LibraryTests : TempFolderTest
    {
        private static readonly DateTime Older = new DateTime(2020, 1, 1);
        private static readonly DateTime Newer = new DateTime(2024, 6, 1);

        [Fact]
        public void SavedEntriesComeBackAndLoadDropsWhatTheInstanceHeld()
        {
            var index = new ExtendedIndexLibrary();
            index.SetIndex("/x/file", Older, false);
            index.SetIndex("/x/folder", Newer, true);
            index.SetIndex("/x/removed", Older, false);
            // The removed entry must be absent after the round trip, so Remove has to take effect
            // before Save writes the file.
            index.Remove("/x/removed");
            index.Save(InRoot("x.searchix"));
            var loaded = new ExtendedIndexLibrary();
            // '/x/held' never reaches the file, so its absence after Load shows that Load replaces
            // the entries already held instead of adding to them.
            loaded.SetIndex("/x/held", Older, false);

            loaded.Load(InRoot("x.searchix"));

            Assert.Equal("/x/file;/x/folder/", Listing(loaded.ExtendedIndexes));
            Assert.Equal(Older, loaded.ExtendedIndexes["/x/file"].UpdateTime);
        }

        [Fact]
        public void FileNameIndexHoldsFilesByNameWithTheirFullPath()
        {
            var index = new ExtendedIndexLibrary();
            index.AddFolder(MakeTree());
            index.Save(InRoot("data.searchix"));
            var loaded = new ExtendedIndexLibrary();

            loaded.LoadOnFileNameExtendedIndexes(InRoot("data.searchix"));

            // Only the two files appear, keyed by bare name, so folders are not part of this
            // index, and b.txt still resolves to its full path under data/sub.
            Assert.Equal(new[] { "a.txt", "b.txt" }, loaded.OnFileNameExtendedIndexes.Keys.OrderBy(k => k));
            Assert.Equal(InRoot("data/sub/b.txt"), loaded.OnFileNameExtendedIndexes["b.txt"].Path);
        }

        [Fact]
        public void MergeTakesNewerEntriesKeepsOlderOrEqualOnesAndAddsNewPaths()
        {
            var index = new ExtendedIndexLibrary();
            index.SetIndex("/newer", Older, false);
            index.SetIndex("/older", Newer, false);
            index.SetIndex("/equal", Older, false);
            var other = new ExtendedIndexLibrary();
            // Every entry in other is a folder. A trailing '/' in the result therefore shows that
            // other's entry replaced the local one. That should happen only for '/newer' and the
            // new '/added', while '/older' and '/equal' keep their own entries.
            other.SetIndex("/newer", Newer, true);
            other.SetIndex("/older", Older, true);
            other.SetIndex("/equal", Older, true);
            other.SetIndex("/added", Older, true);

            index.Merge(other);

            Assert.Equal("/added/;/equal;/newer/;/older", Listing(index.ExtendedIndexes));
        }

        [Fact]
        public void BadInputThrowsOrLeavesTheEntriesAsTheyWere()
        {
            var index = new ExtendedIndexLibrary();
            index.SetIndex("/kept", Older, false);

            Assert.Throws<ArgumentException>(() => index.Save(""));
            // ThrowsAny also accepts types derived from ArgumentException, which is what the
            // unbalanced pattern '(' is expected to raise.
            Assert.ThrowsAny<ArgumentException>(() => index.AddPath(Root, "("));
            Assert.ThrowsAny<ArgumentException>(() => index.AddPathListFile(InRoot("list.txt"), "("));
            // A missing index file and a missing folder are expected to be ignored without
            // throwing and without touching '/kept'.
            index.MergeFromFile(InRoot("missing.searchix"));
            index.AddFolder(InRoot("missing"));

            Assert.Equal("/kept", Listing(index.ExtendedIndexes));
        }

        [Fact]
        public void SavingOverAnIndexReplacesItAndLoadReadsTheNewOne()
        {
            string file = InRoot("x.searchix");
            var first = new ExtendedIndexLibrary();
            first.SetIndex("/first", Older, false);
            first.Save(file);
            Assert.Equal("/first", Listing(LoadIndex(file).ExtendedIndexes));
            var second = new ExtendedIndexLibrary();
            second.SetIndex("/second", Newer, true);
            second.SetIndex("/second/file", Newer, false);

            second.Save(file);

            // No '.tmp' file may be left next to the index once Save has replaced it.
            Assert.False(File.Exists(file + ".tmp"));
            Assert.Equal("/second/;/second/file", Listing(LoadIndex(file).ExtendedIndexes));
        }
    }
}
