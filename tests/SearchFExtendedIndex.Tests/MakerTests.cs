/*
 * Runs the SearchFExtendedIndexMaker program in-process through RunMaker and checks the index
 * files its modes write. /i indexes a folder, /l indexes paths read from a list file with an
 * optional pattern, /j writes an index out as JSON, and /a merges two indexes into a third.
 * Results are read back with LoadIndex and compared as Listing strings, mostly against Tree, the
 * layout that MakeTree creates.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using SearchFExtendedIndexLibrary;
using Xunit;

namespace SearchFExtendedIndex.Tests
{
    public class MakerTests : TempFolderTest
    {
        private const string Tree = "/data/;/data/a.txt;/data/sub/;/data/sub/b.txt";

        /// <summary>
        /// Loads the maker assembly by name and calls its entry point with args as the single
        /// string-array argument, returning what it printed. Console.Out is restored in finally, so
        /// a run that throws still leaves the console as it was.
        /// </summary>
        private static string RunMaker(params string[] args)
        {
            var output = new StringWriter();
            var previous = Console.Out;
            Console.SetOut(output);
            try
            {
                Assembly.Load("SearchFExtendedIndexMaker").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(previous);
            }
            return output.ToString();
        }

        [Fact]
        public void FolderModeIndexesTheFolderItsSubfolderAndFiles()
        {
            RunMaker("/i", MakeTree(), InRoot("data.searchix"));

            Assert.Equal(Tree, Listing(LoadIndex(InRoot("data.searchix")).ExtendedIndexes));
        }

        [Fact]
        public void ListModeIndexesOnlyExistingTrimmedPathsThatMatchThePattern()
        {
            string data = MakeTree();
            // The list mixes a valid file, a folder padded with spaces, a path that does not
            // exist, an empty line and a file inside the listed folder.
            File.WriteAllLines(InRoot("list.txt"), new[]
            {
                data + "/a.txt", "  " + data + "/sub  ", data + "/missing.txt", "", data + "/sub/b.txt"
            });

            RunMaker("/l", InRoot("list.txt"), InRoot("all.searchix"));
            RunMaker("/l", InRoot("list.txt"), InRoot("sub.searchix"), "sub");

            // data/ itself was never listed, so it is absent. The padded sub line is trimmed and
            // kept, and the missing and empty lines are dropped. With the pattern 'sub', only
            // matching entries remain, so a.txt drops out.
            Assert.Equal("/data/a.txt;/data/sub/;/data/sub/b.txt", Listing(LoadIndex(InRoot("all.searchix")).ExtendedIndexes));
            Assert.Equal("/data/sub/;/data/sub/b.txt", Listing(LoadIndex(InRoot("sub.searchix")).ExtendedIndexes));
        }

        [Fact]
        public void JsonModeWritesTheEntriesOfTheIndex()
        {
            RunMaker("/i", MakeTree(), InRoot("data.searchix"));

            RunMaker("/j", InRoot("data.searchix"), InRoot("data.json"));

            var json = JsonConvert.DeserializeObject<ExtendedIndexLibrary>(File.ReadAllText(InRoot("data.json")));
            Assert.Equal(Tree, Listing(json.ExtendedIndexes));
        }

        [Fact]
        public void MergeModeKeepsBothIndexesAndTheSecondWinsOnTheSamePath()
        {
            string data = MakeTree();
            RunMaker("/i", data, InRoot("first.searchix"));
            var second = new ExtendedIndexLibrary();
            second.SetIndex(data + "/a.txt", new DateTime(2000, 1, 1), false);
            second.SetIndex(InRoot("other"), new DateTime(2000, 1, 1), true);
            second.Save(InRoot("second.searchix"));

            RunMaker("/a", InRoot("first.searchix"), InRoot("second.searchix"), InRoot("merged.searchix"));

            var merged = LoadIndex(InRoot("merged.searchix")).ExtendedIndexes;
            Assert.Equal(Tree + ";/other/", Listing(merged));
            // The second index's 2000 time must survive on a.txt, so in /a mode the second index's
            // entry replaces the first's for the same path.
            Assert.Equal(new DateTime(2000, 1, 1), merged[data + "/a.txt"].UpdateTime);
        }

        [Fact]
        public void MissingOrUnknownArgumentsPrintTheUsageAndWriteNothing()
        {
            string output = InRoot("out.searchix");

            string none = RunMaker();
            string unknown = RunMaker("/x", Root, output);
            // /a needs three paths after the switch, so two count as too few.
            string tooFew = RunMaker("/a", output, output);

            Assert.Contains("/a <Index1> <Index2> <OutputIndex>", none);
            Assert.Equal(none, unknown);
            Assert.Equal(none, tooFew);
            // An empty Root also shows that the cache folder under XDG_DATA_HOME, set inside Root,
            // was not created.
            Assert.Empty(Directory.GetFileSystemEntries(Root));
        }
    }
}
