/*
 * Reads a mode switch from the first argument and drives one ExtendedIndexLibrary instance through
 * a fixed sequence of calls. The modes convert an index to JSON, index a folder, build an index
 * from a path list with an optional pattern, or merge two indexes. Each mode loads or adds content
 * first and writes the output path last. Too few arguments or an unknown mode prints usage and
 * returns before anything is written.
 */
using System;
using System.Text.RegularExpressions;

namespace SearchFExtendedIndexMaker
{
    class Program
    {
        static void Main(string[] args)
        {
            
            // With no arguments there is no mode to read, so this check must come before args[0]
            // is accessed.
            if ( args.Length == 0)
            {
                ShowUsage();
                return;
            }

            var mode = args[0];

            var eix = new SearchFExtendedIndexLibrary.ExtendedIndexLibrary();

            switch (mode)
            {
                case "/j":
                    if ( args.Length < 3)
                    {
                        ShowUsage();
                        return;
                    }
                    else
                    {
                        eix.Load(args[1]);
                        eix.SaveJson(args[2]);
                    }
                    break;
                case "/i":
                    if (args.Length < 3)
                    {
                        ShowUsage();
                        return;
                    }
                    else
                    {
                        eix.AddFolder(args[1]);
                        eix.Save(args[2]);
                    }
                    break;
                case "/l":
                    if (args.Length < 3)
                    {
                        ShowUsage();
                        return;
                    }
                    else
                    {
                        // With exactly three arguments the pattern is absent; the cast to Regex
                        // selects the Regex overload, since a bare null would be ambiguous beside
                        // the string overload used below.
                        if (args.Length < 4)
                        {
                            eix.AddPathListFile(args[1], (Regex)null);
                        }
                        else
                        {
                            eix.AddPathListFile(args[1], args[3]);
                        }
                        eix.Save(args[2]);
                    }
                    break;
                case "/a":
                    if ( args.Length < 4)
                    {
                        ShowUsage();
                        return;
                    }
                    else
                    {
                        // The first index becomes the instance's starting content, the second is
                        // merged into it, and only the combined result is saved to the third path.
                        eix.Load(args[1]);
                        eix.MergeFromFile(args[2]);
                        eix.Save(args[3]);
                    }
                    break;
                default:
                    ShowUsage();
                    return;
            }

        }
        /// <summary>
        /// Lists every mode with its argument order; the bracketed Pattern is optional and applies
        /// only to /l.
        /// </summary>
        static void ShowUsage()
        {
            Console.WriteLine("SearchF Extended Index Maker");
            Console.WriteLine();
            Console.WriteLine("  /j <indexFile> <JsonFile>");
            Console.WriteLine("      インデックスファイルをJSONファイルで保存");
            Console.WriteLine();
            Console.WriteLine("  /i <FolderPath> <IndexFile>");
            Console.WriteLine("      フォルダーをインデックス化");
            Console.WriteLine();
            Console.WriteLine("  /l <PathListFile> <IndexFile> [Pattern]");
            Console.WriteLine("      パス一覧ファイルからインデックス作成");
            Console.WriteLine();
            Console.WriteLine("  /a <Index1> <Index2> <OutputIndex>");
            Console.WriteLine("      インデックスを結合");
        }
    }
}
