/*
 * Copies a network index file into a per-user cache folder and returns the local path, so readers
 * parse a complete local copy. The cache name is the base name, "_", the absolute hash of the
 * lower-cased path, and the extension; for example "idx.searchix" becomes "idx_<digits>.searchix".
 * The copy is refreshed only when the size or UTC write time differs, and a static lock serializes
 * refreshes within one process.
 */
using System;
using System.IO;

namespace SearchFExtendedIndexLibrary
{
    internal static class IndexCache
    {
        // プロセス内で同一のキャッシュ更新処理を同期するためのオブジェクト
        private static readonly object SyncObject = new object();

        /// <summary>
        /// 指定されたネットワークファイルから、ローカルにキャッシュしたファイルのパスを返します。
        /// ネットワークファイルの更新日時とファイルサイズが異なる場合は、キャッシュを更新します。
        /// </summary>
        /// <param name="networkFile">ネットワーク上の元ファイルのパス</param>
        /// <returns>キャッシュ済みファイルへのパス</returns>
        public static string GetLocalCache(string networkFile)
        {
            // This throws rather than returning; the library's merge methods check that the file
            // exists before calling.
            if (!File.Exists(networkFile))
            {
                throw new FileNotFoundException(networkFile);
            }

            // アプリケーション専用のキャッシュフォルダをローカルアプリケーションデータ内に作成
            string cacheDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SearchF",
                "IndexCache");
            Directory.CreateDirectory(cacheDir);

            // キャッシュファイル名を生成（ファイル名＋ハッシュ値を付加して一意にする）
            string cacheFileName = Path.GetFileNameWithoutExtension(networkFile)
                                   + "_"
                                   + Math.Abs(networkFile.ToLowerInvariant().GetHashCode()).ToString()
                                   + Path.GetExtension(networkFile);
            string cacheFile = Path.Combine(cacheDir, cacheFileName);

            // ロックオブジェクトを利用して、キャッシュ更新の競合を防止
            lock (SyncObject)
            {
                UpdateCache(networkFile, cacheFile);
            }
            return cacheFile;
        }

        private static void UpdateCache(string networkFile, string cacheFile)
        {
            // ネットワークファイルの情報を取得
            FileInfo networkInfo = new FileInfo(networkFile);
            // With no cache file present, a copy is always made.
            bool doUpdate = true;

            // キャッシュファイルが存在する場合は、各種情報を比較
            if (File.Exists(cacheFile))
            {
                FileInfo cacheInfo = new FileInfo(cacheFile);
                // A matching size and UTC write time count as unchanged; this relies on the write
                // time copied onto the cache below.
                doUpdate = (networkInfo.Length != cacheInfo.Length) ||
                           (networkInfo.LastWriteTimeUtc != cacheInfo.LastWriteTimeUtc);
            }

            if (!doUpdate)
            {
                return;
            }

            // ネットワークファイルを一時ファイルにコピー
            string tempFile = cacheFile + ".tmp";
            // Removes a temp file left by an earlier interrupted copy.
            if (File.Exists(tempFile))
            {
                File.Delete(tempFile);
            }

            // ネットワーク上のファイルを部分ロードしないよう、完全にコピーしてキャッシュ作成
            File.Copy(networkFile, tempFile, overwrite: true);
            // Stamping the source's UTC write time onto the copy is what makes the next comparison
            // see it as unchanged.
            File.SetLastWriteTimeUtc(tempFile, networkInfo.LastWriteTimeUtc);

            // アトミックにキャッシュファイルを更新
            if (File.Exists(cacheFile))
            {
                // Swapping in a finished copy means a reader never opens a partly copied cache
                // file.
                File.Replace(tempFile, cacheFile, null);
            }
            else
            {
                File.Move(tempFile, cacheFile);
            }
        }
    }
}
