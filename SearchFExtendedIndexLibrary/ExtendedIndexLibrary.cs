/*
 * Keeps a map from file and folder paths to their last write time and directory flag, filled from
 * the file system, from path-list files or by direct calls, and saves it to disk as
 * gzip-compressed UTF-8 JSON. Save writes to a ".tmp" file next to the target and then swaps it
 * in, retrying while either file is locked. The load and merge methods read through IndexCache's
 * local copy of the file, never the given path itself. A second map, keyed by bare file name, is
 * filled only by the OnFileName load methods.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace SearchFExtendedIndexLibrary
{
    /// <summary>
    /// Path is only filled by MergeFromFileOnFileNameExtendedIndexes, which copies the dictionary
    /// key into it; entries made elsewhere leave it null because their key already holds the path.
    /// </summary>
    public class ExtendedIndex
    {
        public string Path { get; set; }
        public DateTime UpdateTime { get; set; }
        public bool IsDirectory { get; set; }
    }
    
    public class ExtendedIndexLibrary
    {
        public static readonly string FILE_TYPE = "拡張インデックスファイル";
        public static readonly string INDEX_FILE_EXTENSION = ".searchix";

        /// <summary>
        /// Keyed by the path exactly as given, using the default case-sensitive comparer, so "C:\A"
        /// and "c:\a" are two entries.
        /// </summary>
        public Dictionary<string, ExtendedIndex> ExtendedIndexes { get; set; } = new Dictionary<string, ExtendedIndex>();
        /// <summary>
        /// Keyed by file name alone, so unlike ExtendedIndexes it can hold only one entry per name;
        /// Save serializes it together with ExtendedIndexes.
        /// </summary>
        public Dictionary<string, ExtendedIndex> OnFileNameExtendedIndexes { get; set; } = new Dictionary<string, ExtendedIndex>();

        /// <summary>
        /// 指定されたインデックスファイルを保存します。
        /// 一時ファイルをロックリトライ＋置換方式で作成し、処理に失敗した場合は一時ファイルを削除します。
        /// </summary>
        /// <param name="indexFile">保存先のファイルパス</param>
        /// <param name="timeout">リトライ処理のタイムアウト時間（デフォルト：10秒）</param>
        /// <param name="retryInterval">リトライ間隔（デフォルト：200ミリ秒）</param>
        public void Save(string indexFile, TimeSpan? timeout = null, TimeSpan? retryInterval = null)
        {
            if (string.IsNullOrEmpty(indexFile))
            {
                throw new ArgumentException("ファイルパスが正しく指定されていません。", nameof(indexFile));
            }

            TimeSpan actualTimeout = timeout ?? TimeSpan.FromSeconds(10);
            TimeSpan actualRetryInterval = retryInterval ?? TimeSpan.FromMilliseconds(200);

            // The target only changes in ReplaceFileWithRetry, so a failed write leaves the
            // previous index intact.
            string tempFile = indexFile + ".tmp";
            try
            {
                // The usings dispose in reverse order, flushing JSON, text, then the gzip footer,
                // and finally releasing the FileShare.None handle; all of this must finish before
                // the temp file can be replaced.
                using (FileStream fs = CreateTempFileWithRetry(tempFile, actualTimeout, actualRetryInterval))
                using (GZipStream gz = new GZipStream(fs, CompressionLevel.Optimal))
                using (StreamWriter writer = new StreamWriter(gz, new UTF8Encoding(false)))
                using (JsonTextWriter jsonWriter = new JsonTextWriter(writer))
                {
                    JsonSerializer serializer = JsonSerializer.CreateDefault();
                    // Serializes every public property of this object, which includes both
                    // dictionaries and the read-only Count.
                    serializer.Serialize(jsonWriter, this);
                }

                ReplaceFileWithRetry(tempFile, indexFile, actualTimeout, actualRetryInterval);
            }
            catch
            {
                // Runs on any failure, including the TimeoutException from either retry helper;
                // the original exception is then rethrown unchanged.
                CleanupFile(tempFile);
                throw;
            }
        }

        /// <summary>
        /// 一時ファイルを作成する際に、ロックされている場合はリトライします。
        /// タイムアウト時には一時ファイル削除を試み、再試行します。
        /// </summary>
        private FileStream CreateTempFileWithRetry(string tempFile, TimeSpan timeout, TimeSpan retryInterval)
        {
            // The timeout is measured from the first attempt, so with the defaults of 10 s and 200
            // ms there are about 50 tries before the final forced attempt.
            DateTime start = DateTime.UtcNow;
            while (true)
            {
                try
                {
                    // FileMode.Create truncates a leftover temp file, and FileShare.None makes a
                    // concurrent save fail here with an IOException, which leads to a wait and
                    // retry.
                    return new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None);
                }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
                {
                    if (DateTime.UtcNow - start < timeout)
                    {
                        System.Threading.Thread.Sleep(retryInterval);
                    }
                    else
                    {
                        // タイムアウト時：一時ファイルを削除試み、再試行
                        CleanupFile(tempFile);
                        // This is the single attempt after the timeout; any exception here, not
                        // only I/O ones, is wrapped in a TimeoutException with the cause as its
                        // inner exception.
                        try
                        {
                            return new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None);
                        }
                        catch (Exception ex)
                        {
                            throw new TimeoutException($"一時ファイル '{tempFile}' のロック解除待機がタイムアウトしました。", ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 一時ファイルをターゲットファイルに置換する処理を、ロックされている場合はリトライします。
        /// </summary>
        private void ReplaceFileWithRetry(string tempFile, string targetFile, TimeSpan timeout, TimeSpan retryInterval)
        {
            DateTime start = DateTime.UtcNow;
            while (true)
            {
                try
                {
                    // File.Replace needs an existing target, so the first save moves the file
                    // instead; the null backup argument means the old content is discarded.
                    if (File.Exists(targetFile))
                    {
                        File.Replace(tempFile, targetFile, null);
                    }
                    else
                    {
                        File.Move(tempFile, targetFile);
                    }
                    return;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // The check runs only after a failed try, so even a zero timeout gets one
                    // attempt.
                    if (DateTime.UtcNow - start >= timeout)
                    {
                        // タイムアウト時：再試行せず、例外を投げる
                        throw new TimeoutException($"ターゲットファイル '{targetFile}' の置換処理がタイムアウトしました。", ex);
                    }
                    System.Threading.Thread.Sleep(retryInterval);
                }
            }
        }

        /// <summary>
        /// 指定されたファイルが存在する場合は、例外を無視して削除を試みます。
        /// </summary>
        private void CleanupFile(string filePath)
        {
            // Deletion errors are swallowed so that the exception Save rethrows stays the original
            // one.
            if (File.Exists(filePath))
            {
                try
                {
                    File.Delete(filePath);
                }
                catch
                {
                    // 削除に失敗しても上位の例外処理に進むため、ここではスルー
                }
            }
        }

        /// <summary>
        /// Only ExtendedIndexes is cleared, so a missing file leaves an empty map;
        /// OnFileNameExtendedIndexes keeps its contents.
        /// </summary>
        public void Load(string indexFile)
        {
            ExtendedIndexes.Clear();
            MergeFromFile(indexFile);
        }

        /// <summary>
        /// 指定されたネットワークファイルからローカルキャッシュを作成し、そのキャッシュを読み込んで既存のインデックスにマージします。
        /// </summary>
        public void MergeFromFile(string networkFile)
        {
            // ネットワークファイルが存在しなければ終了（空のライブラリのまま）
            if (!File.Exists(networkFile))
            {
                return;
            }

            // ネットワーク上のファイルから、キャッシュを取得または更新
            string cacheFile = IndexCache.GetLocalCache(networkFile);

            // キャッシュファイルを開く（ネットワークファイルの部分ロードを防ぐため）
            using (FileStream fs = new FileStream(cacheFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (GZipStream gz = new GZipStream(fs, CompressionMode.Decompress))
            using (StreamReader reader = new StreamReader(gz, Encoding.UTF8))
            using (JsonTextReader jsonReader = new JsonTextReader(reader))
            {
                JsonSerializer serializer = new JsonSerializer();
                // The file is read as a whole library, but only its ExtendedIndexes map is used.
                ExtendedIndexLibrary tempLib = serializer.Deserialize<ExtendedIndexLibrary>(jsonReader);

                // A file containing JSON null, or lacking the dictionary, leaves this library
                // unchanged.
                if (tempLib == null || tempLib.ExtendedIndexes == null)
                {
                    return;
                }

                foreach (var index in tempLib.ExtendedIndexes)
                {
                    // An entry from the file replaces an existing entry with the same key whatever
                    // its UpdateTime, unlike Merge, which keeps the newer one.
                    this.ExtendedIndexes[index.Key] = index.Value;
                }
            }
        }

        /// <summary>
        /// Only the file-name map is cleared; ExtendedIndexes is not touched.
        /// </summary>
        public void LoadOnFileNameExtendedIndexes(string indexFile)
        {
            OnFileNameExtendedIndexes.Clear();
            MergeFromFileOnFileNameExtendedIndexes(indexFile);
        }

        public void MergeFromFileOnFileNameExtendedIndexes(string networkFile)
        {
            if (!File.Exists(networkFile))
            {
                return;
            }

            using (FileStream fs = new FileStream(IndexCache.GetLocalCache(networkFile), FileMode.Open, FileAccess.Read, FileShare.Read))
            using (GZipStream gz = new GZipStream(fs, CompressionMode.Decompress))
            using (StreamReader reader = new StreamReader(gz, Encoding.UTF8))
            using (JsonTextReader jsonReader = new JsonTextReader(reader))
            {
                JsonSerializer serializer = new JsonSerializer();
                ExtendedIndexLibrary tempLib = serializer.Deserialize<ExtendedIndexLibrary>(jsonReader);

                if (tempLib == null || tempLib.ExtendedIndexes == null)
                {
                    return;
                }

                foreach (var index in tempLib.ExtendedIndexes)
                {
                    // Folders are skipped, so only files get a name key.
                    if (!index.Value.IsDirectory)
                    {
                        string fileName = Path.GetFileName(index.Key);
                        // The key becomes just the name, so the full path is kept in the entry;
                        // this changes the deserialized object, which is not shared with this
                        // library's ExtendedIndexes.
                        index.Value.Path = index.Key;
                        // Names that collide overwrite each other: for "C:\a\x.txt" followed by
                        // "D:\b\x.txt", only the D: entry remains under "x.txt".
                        OnFileNameExtendedIndexes[fileName] = index.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites any existing entry without comparing times and leaves Path null.
        /// </summary>
        public void SetIndex(string path, DateTime updateTime, bool isDirectory)
        {
            ExtendedIndexes[path] = new ExtendedIndex
            {
                UpdateTime = updateTime,
                IsDirectory = isDirectory
            };
        }

        public bool TryGetIndex(string path, out ExtendedIndex index)
        {
            return ExtendedIndexes.TryGetValue(path, out index);
        }

        public bool Remove(string path)
        {
            return ExtendedIndexes.Remove(path);
        }

        public void Clear()
        {
            ExtendedIndexes.Clear();
        }

        /// <summary>
        /// Counts ExtendedIndexes only, not the file-name map.
        /// </summary>
        public int Count => ExtendedIndexes.Count;

        /// <summary>
        /// A folder that does not exist is ignored without error.
        /// </summary>
        public void AddFolder(string folderPath)
        {
            if (!Directory.Exists(folderPath))
            {
                return;
            }
            AddFolderRecursive(folderPath);
        }

        private void AddFolderRecursive(string folderPath)
        {
            try
            {
                // The folder is recorded before its contents are listed, so if listing fails the
                // folder entry remains while its files and subfolders are missing; times are
                // local, as in AddPath.
                this.ExtendedIndexes[folderPath] = new ExtendedIndex
                {
                    UpdateTime = Directory.GetLastWriteTime(folderPath),
                    IsDirectory = true
                };

                string[] files = Directory.GetFiles(folderPath);
                foreach (var file in files)
                {
                    try
                    {
                        // A file whose time can't be read is skipped alone; the rest of the folder
                        // continues.
                        this.ExtendedIndexes[file] = new ExtendedIndex
                        {
                            UpdateTime = File.GetLastWriteTime(file),
                            IsDirectory = false
                        };
                    }
                    catch
                    {
                        // アクセス不可のファイルは無視
                    }
                }

                string[] subFolders = Directory.GetDirectories(folderPath);
                foreach (var subFolder in subFolders)
                {
                    // Depth-first; a failing subfolder is caught inside its own call, so its
                    // siblings are still scanned.
                    AddFolderRecursive(subFolder);
                }
            }
            catch
            {
                // フォルダにアクセスできない場合は無視
            }
        }

        /// <summary>
        /// The newer entry wins and ties keep the existing one: an existing entry at 10:00 beats an
        /// incoming one at 09:00 or at 10:00. Incoming entry objects are stored by reference, not
        /// copied.
        /// </summary>
        public void Merge(ExtendedIndexLibrary other)
        {
            foreach (var kvp in other.ExtendedIndexes)
            {
                if (ExtendedIndexes.TryGetValue(kvp.Key, out var existing))
                {
                    if (kvp.Value.UpdateTime > existing.UpdateTime)
                    {
                        ExtendedIndexes[kvp.Key] = kvp.Value;
                    }
                }
                else
                {
                    ExtendedIndexes[kvp.Key] = kvp.Value;
                }
            }
        }

        public void AddPath(string path, string pattern)
        {
            System.Text.RegularExpressions.Regex regex = null;
            // A null or whitespace pattern means no filter; an invalid pattern throws from the
            // Regex constructor before any path is checked.
            if (!string.IsNullOrWhiteSpace(pattern))
            {
                regex = new System.Text.RegularExpressions.Regex(pattern, System.Text.RegularExpressions.RegexOptions.None);
            }
            AddPath(path, regex);
        }

        public void AddPath(string path, System.Text.RegularExpressions.Regex regex = null)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            // The path is trimmed before matching and lookup, so the stored key has no surrounding
            // whitespace.
            path = path.Trim();

            // IsMatch finds the pattern anywhere in the path unless it is anchored: "txt" matches
            // both "a.txt" and "txt\b.log", while "\.txt$" matches only the first.
            if (regex != null && !regex.IsMatch(path))
            {
                return;
            }

            var fileInfo = new FileInfo(path);
            // A file is checked before a folder, and a path that is neither is dropped silently.
            if (fileInfo.Exists)
            {
                ExtendedIndexes[path] = new ExtendedIndex
                {
                    UpdateTime = fileInfo.LastWriteTime,
                    IsDirectory = false
                };
            }
            else
            {
                var dirInfo = new DirectoryInfo(path);
                if (dirInfo.Exists)
                {
                    ExtendedIndexes[path] = new ExtendedIndex
                    {
                        UpdateTime = dirInfo.LastWriteTime,
                        IsDirectory = true
                    };
                }
            }
        }

        public void AddPathListFile(string listFile, string pattern)
        {
            System.Text.RegularExpressions.Regex regex = null;
            if (!string.IsNullOrWhiteSpace(pattern))
            {
                regex = new System.Text.RegularExpressions.Regex(pattern, System.Text.RegularExpressions.RegexOptions.None);
            }
            AddPathListFile(listFile, regex);
        }

        public void AddPathListFile(string listFile, System.Text.RegularExpressions.Regex regex = null)
        {
            if (!File.Exists(listFile))
            {
                return;
            }

            // The file is read lazily, one line at a time, and each line goes through AddPath,
            // which drops blank lines and applies the filter.
            var lines = File.ReadLines(listFile);
            foreach (var line in lines)
            {
                AddPath(line, regex);
            }
        }

        public void SaveJson(string jsonFile)
        {
            // This writes plain indented JSON without gzip, so the load methods, which decompress,
            // can't read this output.
            string json = JsonConvert.SerializeObject(this, Formatting.Indented);
            File.WriteAllText(jsonFile, json, new UTF8Encoding(false));
        }
    }
}
