/*
 * Scans source folders for files and filters them into FileItem lists in one of three ways: by a
 * name keyword, by an extension, or by the file lying below the top level of its source folder.
 * Each public search first gathers every path through GetAllFiles, which reports progress once per
 * source folder. It then tests each path and ties each match to its source folder with
 * FindSourceFolder. All name, extension and folder comparisons ignore case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FileBatchFinder.Models;

namespace FileBatchFinder.Services
{
    public class FileSearchService
    {
        public enum SearchMode
        {
            ByFileName,   // 按文件名搜索
            ByFileType,   // 按文件类型搜索
            MoveToParent  // 移动到上级（所有文件）
        }

        /// <summary>
        /// 按文件名搜索 - 支持模糊匹配和精准匹配
        /// </summary>
        public List<FileItem> SearchByFileName(List<string> sourceFolders, List<string> keywords, 
            KeywordMatchMode matchMode, bool includeSubfolders, 
            IProgress<(int current, int total, string currentFolder)>? progress = null)
        {
            var results = new List<FileItem>();
            // All paths are gathered before any filtering, so the progress reports cover only the
            // scanning phase.
            var allFiles = GetAllFiles(sourceFolders, includeSubfolders, progress);

            foreach (var file in allFiles)
            {
                // The name is compared without its extension. The keyword "report" matches
                // "Report.PDF" both exactly and fuzzily, but the keyword "report.pdf" matches it
                // in neither mode.
                var fileName = Path.GetFileNameWithoutExtension(file);
                bool matched = false;
                string matchedKeyword = "";

                // The first keyword that matches wins and is stored as MatchedKeyword, and later
                // keywords are not tried; blank keywords are skipped, so an all-blank list matches
                // nothing.
                foreach (var keyword in keywords)
                {
                    if (string.IsNullOrWhiteSpace(keyword)) continue;

                    if (matchMode == KeywordMatchMode.Fuzzy)
                    {
                        if (fileName.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            matched = true;
                            matchedKeyword = keyword;
                            break;
                        }
                    }
                    else // Exact
                    {
                        if (string.Equals(fileName, keyword, StringComparison.OrdinalIgnoreCase))
                        {
                            matched = true;
                            matchedKeyword = keyword;
                            break;
                        }
                    }
                }

                if (matched)
                {
                    // The first listed folder that holds the path is used, so with overlapping
                    // roots such as "C:\A" and "C:\A\B" a file under B gets "C:\A".
                    var sourceFolder = FindSourceFolder(sourceFolders, file);
                    var item = new FileItem(file, sourceFolder)
                    {
                        MatchedKeyword = matchedKeyword
                    };
                    results.Add(item);
                }
            }

            return results;
        }

        /// <summary>
        /// 按文件类型搜索
        /// </summary>
        public List<FileItem> SearchByFileType(List<string> sourceFolders, List<string> extensions, 
            bool includeSubfolders, 
            IProgress<(int current, int total, string currentFolder)>? progress = null)
        {
            var results = new List<FileItem>();
            var allFiles = GetAllFiles(sourceFolders, includeSubfolders, progress);

            // Entries are lowercased and given a leading dot, so "TXT" and ".txt" become the same
            // set entry. Because Path.GetExtension returns only the last extension, "gz" matches
            // "a.tar.gz" but "tar.gz" never matches anything.
            var normalizedExts = extensions
                .Where(e => !string.IsNullOrWhiteSpace(e))
                .Select(e => e.StartsWith(".") ? e.ToLowerInvariant() : "." + e.ToLowerInvariant())
                .ToHashSet();

            foreach (var file in allFiles)
            {
                // A file with no extension yields "", which is never in the set, since blank
                // entries were removed and the rest all start with a dot.
                var ext = Path.GetExtension(file).ToLowerInvariant();
                if (normalizedExts.Contains(ext))
                {
                    var sourceFolder = FindSourceFolder(sourceFolders, file);
                    // MatchedKeyword holds the lowercased extension that was found, not the user's
                    // own spelling of it.
                    var item = new FileItem(file, sourceFolder)
                    {
                        MatchedKeyword = ext
                    };
                    results.Add(item);
                }
            }

            return results;
        }

        /// <summary>
        /// 移动到上级 - 所有文件
        /// </summary>
        public List<FileItem> SearchMoveToParent(List<string> sourceFolders, bool includeSubfolders, 
            IProgress<(int current, int total, string currentFolder)>? progress = null)
        {
            var results = new List<FileItem>();
            var allFiles = GetAllFiles(sourceFolders, includeSubfolders, progress);

            foreach (var file in allFiles)
            {
                var sourceFolder = FindSourceFolder(sourceFolders, file);
                // Files that no listed folder claims are left out of this search.
                if (sourceFolder != null)
                {
                    // Example: with source "C:\A", the file "C:\A\B\x.txt" leaves "B\x.txt" and is
                    // included, while "C:\A\x.txt" leaves "x.txt" and is not. Without
                    // includeSubfolders only top-level files are listed, so the result is empty.
                    var relativePath = file.Substring(sourceFolder.Length).TrimStart('\\', '/');
                    if (relativePath.Contains("\\") || relativePath.Contains("/"))
                    {
                        var item = new FileItem(file, sourceFolder)
                        {
                            MatchedKeyword = "移动至上级"
                        };
                        results.Add(item);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// 找出文件所属的源文件夹：第一个在路径分隔符处与文件路径前缀相符的源文件夹，因此 "C:\A" 不包含 "C:\AB\x.txt"
        /// </summary>
        private static string? FindSourceFolder(List<string> sourceFolders, string file)
        {
            // The trailing-separator tests let a folder given as "C:\A\" match directly, because
            // the character after such a prefix is not itself a separator.
            return sourceFolders.FirstOrDefault(f => file.StartsWith(f, StringComparison.OrdinalIgnoreCase) &&
                (f.EndsWith('\\') || f.EndsWith('/') || file[f.Length] == '\\' || file[f.Length] == '/'));
        }

        private List<string> GetAllFiles(List<string> sourceFolders, bool includeSubfolders, 
            IProgress<(int current, int total, string currentFolder)>? progress = null)
        {
            var allFiles = new List<string>();
            // Unreadable folders are skipped where they stand, so the rest of the tree is still
            // found; hidden and system files are not skipped.
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = includeSubfolders,
                IgnoreInaccessible = true,
                AttributesToSkip = 0
            };
            // The total is the number of listed folders, not files, because the file count is
            // unknown until each folder has been scanned.
            int totalFolders = sourceFolders.Count;
            int currentFolderIndex = 0;

            foreach (var sourceFolder in sourceFolders)
            {
                // Every listed folder is counted, missing ones too, so the last report is N of N.
                currentFolderIndex++;
                progress?.Report((currentFolderIndex, totalFolders, sourceFolder));

                // A missing folder still uses up its progress step but adds no files.
                if (!Directory.Exists(sourceFolder)) continue;

                try
                {
                    // GetFiles returns a whole folder tree at once, so an exception that escapes
                    // it drops every file from that source folder, not just the one bad entry.
                    var files = Directory.GetFiles(sourceFolder, "*", options);
                    allFiles.AddRange(files);
                }
                catch (UnauthorizedAccessException)
                {
                    // 跳过无权限访问的文件夹
                }
                catch (PathTooLongException)
                {
                    // 跳过路径过长的文件夹
                }
                catch (Exception)
                {
                    // 其他错误跳过
                }
            }

            // Overlapping source folders searched recursively list the shared files once per
            // folder, so the same path can appear twice in the results.
            return allFiles;
        }

        public enum KeywordMatchMode
        {
            Fuzzy,      // 模糊匹配（包含）
            Exact       // 精准匹配（完全相同）
        }
    }
}
