/*
 * Holds one search result: its full path, its file name, and its path relative to the source
 * folder, all fixed at construction. MatchedKeyword stays settable.
 */
using System.IO;

namespace FileBatchFinder.Models
{
    /// <summary>
    /// 搜索结果中的一个文件
    /// </summary>
    public class FileItem
    {
        public FileItem(string fullPath, string? sourceFolder)
        {
            FullPath = fullPath;
            FileName = Path.GetFileName(fullPath);
            SourceFolder = sourceFolder;
            // For example, source C:\A and file C:\A\sub\x.txt give sub\x.txt; a null or empty
            // source gives "".
            RelativePath = string.IsNullOrEmpty(sourceFolder) ? "" : Path.GetRelativePath(sourceFolder, fullPath);
        }

        /// <summary>
        /// 文件完整路径
        /// </summary>
        public string FullPath { get; }

        /// <summary>
        /// 文件名（含扩展名）
        /// </summary>
        public string FileName { get; }

        /// <summary>
        /// 所属源文件夹
        /// </summary>
        public string? SourceFolder { get; }

        /// <summary>
        /// 相对于源文件夹的路径；没有源文件夹时为空，操作时平铺放置
        /// </summary>
        public string RelativePath { get; }

        /// <summary>
        /// 匹配到的关键词
        /// </summary>
        public string MatchedKeyword { get; set; } = "";
    }
}
