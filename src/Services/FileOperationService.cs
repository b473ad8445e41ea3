/*
 * Runs a batch copy, move or delete over a list of FileItem entries, or predicts what such a run
 * would do without touching any file. ExecuteOperation sends Delete to ExecuteDelete and Copy or
 * Cut to ExecuteCopyOrMove, which it calls only when a target folder is given. Both loops check
 * shouldCancel before each file and update one shared OperationProgress instance. After each file
 * they pass that instance to the callback. Name clashes are skipped, overwritten or given a
 * numbered name by GetRenamedPath. PreviewOperation builds destination paths the same way and
 * counts existing destination files and missing directories.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FileBatchFinder.Models;

namespace FileBatchFinder.Services
{
    public class FileOperationService
    {
        /// <summary>
        /// 操作类型
        /// </summary>
        public enum OperationType
        {
            Copy,   // 复制
            Cut,    // 剪切（移动）
            Delete  // 删除
        }

        /// <summary>
        /// 同名处理方式
        /// </summary>
        public enum ConflictResolution
        {
            Skip,      // 跳过
            Overwrite, // 覆盖
            Rename     // 自动重命名
        }

        /// <summary>
        /// 执行文件操作，返回操作结果
        /// </summary>
        public OperationProgress ExecuteOperation(
            List<FileItem> files,
            OperationType operationType,
            ConflictResolution conflictResolution,
            bool preserveStructure,
            string targetFolder,
            string rootFolder,
            Action<OperationProgress> progressCallback,
            Func<bool> shouldCancel)
        {
            // TotalCount is set before any work so that Percent is valid from the first callback;
            // an empty list gives TotalCount 0, and the loops then never run.
            var result = new OperationProgress
            {
                TotalCount = files.Count
            };

            if (operationType == OperationType.Delete)
            {
                // 删除操作不需要保留结构和目标文件夹
                ExecuteDelete(files, result, progressCallback, shouldCancel);
            }
            else
            {
                // A blank target returns at once with every counter at zero and only LastError
                // set, so callers must check LastError to notice that nothing ran.
                if (string.IsNullOrWhiteSpace(targetFolder))
                {
                    result.LastError = "目标文件夹不能为空";
                    return result;
                }

                ExecuteCopyOrMove(files, operationType, conflictResolution, preserveStructure, 
                    targetFolder, rootFolder, result, progressCallback, shouldCancel);
            }

            return result;
        }

        private void ExecuteDelete(List<FileItem> files, OperationProgress progress, 
            Action<OperationProgress> progressCallback, Func<bool> shouldCancel)
        {
            for (int i = 0; i < files.Count; i++)
            {
                // Cancelling stops before the next file and sends no further callback, so
                // SuccessCount plus SkipCount plus FailCount can end below TotalCount while
                // finished files stay deleted.
                if (shouldCancel()) break;

                // CurrentIndex is one-based: with 4 files the third one reports 3, and Percent
                // gives 75.
                progress.CurrentIndex = i + 1;
                progress.CurrentFile = files[i].FileName;

                try
                {
                    // A path that no longer exists counts as skipped rather than failed.
                    if (File.Exists(files[i].FullPath))
                    {
                        File.Delete(files[i].FullPath);
                        progress.SuccessCount++;
                    }
                    else
                    {
                        progress.SkipCount++;
                    }
                }
                catch (Exception ex)
                {
                    progress.FailCount++;
                    // LastError keeps only the most recent failure; earlier messages are replaced,
                    // while FailCount keeps the total.
                    progress.LastError = $"删除失败 [{files[i].FileName}]: {ex.Message}";
                }

                // The same progress object is passed every time, so a callback that stores it will
                // see later updates to it.
                progressCallback?.Invoke(progress);
            }
        }

        private void ExecuteCopyOrMove(List<FileItem> files, OperationType operationType, 
            ConflictResolution conflictResolution, bool preserveStructure,
            string targetFolder, string rootFolder, OperationProgress progress,
            Action<OperationProgress> progressCallback, Func<bool> shouldCancel)
        {
            for (int i = 0; i < files.Count; i++)
            {
                if (shouldCancel()) break;

                progress.CurrentIndex = i + 1;
                progress.CurrentFile = files[i].FileName;

                try
                {
                    string destinationPath;

                    // With an empty RelativePath the file falls back to the flat name even when
                    // structure is kept. Example: target "D:\Out" and RelativePath "sub\a.txt"
                    // give "D:\Out\sub\a.txt", and the flat case gives "D:\Out\a.txt".
                    if (preserveStructure && !string.IsNullOrEmpty(files[i].RelativePath))
                    {
                        // 保留结构
                        destinationPath = Path.Combine(targetFolder, files[i].RelativePath);
                    }
                    else
                    {
                        // 直接平铺
                        destinationPath = Path.Combine(targetFolder, files[i].FileName);
                    }

                    // 检查同名冲突
                    bool overwrite = false;
                    // In flat mode, two sources with the same name meet here too: once the first
                    // has been written, the second finds it and follows conflictResolution.
                    if (File.Exists(destinationPath))
                    {
                        switch (conflictResolution)
                        {
                            case ConflictResolution.Skip:
                                // The callback is raised here because continue jumps past the one
                                // at the end of the loop body.
                                progress.SkipCount++;
                                progressCallback?.Invoke(progress);
                                continue;

                            case ConflictResolution.Overwrite:
                                // The copy or move itself replaces the existing file, so when it
                                // fails the old file is still there.
                                overwrite = true;
                                break;

                            case ConflictResolution.Rename:
                                // Example: if "a.txt" and "a (1).txt" both exist, the file is
                                // written as "a (2).txt".
                                destinationPath = GetRenamedPath(destinationPath);
                                break;
                        }
                    }

                    // 确保目标目录存在
                    var destDir = Path.GetDirectoryName(destinationPath);
                    if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                    {
                        // CreateDirectory also creates every missing parent, so a deep
                        // RelativePath needs no extra steps.
                        Directory.CreateDirectory(destDir);
                    }

                    // 执行复制或移动
                    if (operationType == OperationType.Copy)
                    {
                        // Only Overwrite sets the overwrite flag, so with Skip or Rename a clash
                        // that appears after the File.Exists check throws and is counted as a failure.
                        File.Copy(files[i].FullPath, destinationPath, overwrite);
                    }
                    else
                    {
                        // A successful move removes the source, so a Cut cannot be undone by
                        // cancelling later.
                        File.Move(files[i].FullPath, destinationPath, overwrite);
                    }

                    progress.SuccessCount++;
                }
                catch (Exception ex)
                {
                    progress.FailCount++;
                    progress.LastError = $"{(operationType == OperationType.Copy ? "复制" : "移动")}失败 [{files[i].FileName}]: {ex.Message}";
                }

                progressCallback?.Invoke(progress);
            }
        }

        /// <summary>
        /// Inserts " (n)" before the extension, starting at 1 and counting up until no file has
        /// that path. For "report.tar.gz" the stem is "report.tar" and the extension ".gz", giving
        /// "report.tar (1).gz".
        /// </summary>
        private string GetRenamedPath(string originalPath)
        {
            var directory = Path.GetDirectoryName(originalPath) ?? "";
            var fileName = Path.GetFileNameWithoutExtension(originalPath);
            var extension = Path.GetExtension(originalPath);

            int counter = 1;
            string newPath;

            do
            {
                newPath = Path.Combine(directory, $"{fileName} ({counter}){extension}");
                counter++;
            }
            while (File.Exists(newPath));

            return newPath;
        }

        /// <summary>
        /// 预览操作
        /// </summary>
        public Dictionary<string, int> PreviewOperation(
            List<FileItem> files,
            OperationType operationType,
            ConflictResolution conflictResolution,
            bool preserveStructure,
            string? targetFolder,
            string rootFolder)
        {
            // The callers read these three fixed key names, so renaming a key changes what they
            // see.
            var result = new Dictionary<string, int>
            {
                { "totalCount", files.Count },
                { "conflictCount", 0 },
                { "newFolderCount", 0 }
            };

            // Delete, or a blank target, returns only the total, with both other counts at zero.
            if (operationType == OperationType.Delete || string.IsNullOrWhiteSpace(targetFolder))
            {
                return result;
            }

            var newFolders = new HashSet<string>();

            foreach (var file in files)
            {
                string destinationPath;

                if (preserveStructure && !string.IsNullOrEmpty(file.RelativePath))
                {
                    destinationPath = Path.Combine(targetFolder, file.RelativePath);
                }
                else
                {
                    destinationPath = Path.Combine(targetFolder, file.FileName);
                }

                // 检查冲突
                if (File.Exists(destinationPath))
                {
                    // Only files that exist right now are counted. Two batch files that share a
                    // flat destination name are not counted as a clash here, though the second of
                    // them hits a clash during ExecuteOperation.
                    result["conflictCount"]++;
                }

                // 统计新建的目录
                // A HashSet is used so each new directory is counted once however many files go
                // into it. Every missing parent up to an existing folder is counted, as
                // ExecuteOperation creates them all.
                for (var destDir = Path.GetDirectoryName(destinationPath);
                    !string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir);
                    destDir = Path.GetDirectoryName(destDir))
                {
                    newFolders.Add(destDir);
                }
            }

            result["newFolderCount"] = newFolders.Count;

            return result;
        }

        /// <summary>
        /// 操作进度信息
        /// </summary>
        public class OperationProgress
        {
            public int CurrentIndex { get; set; }
            public int TotalCount { get; set; }
            public string? CurrentFile { get; set; }
            /// <summary>
            /// Example: CurrentIndex 3 of TotalCount 4 gives 75.0. A total of zero returns 0
            /// instead of the NaN that 0.0/0 would give.
            /// </summary>
            public double Percent => TotalCount > 0 ? (double)CurrentIndex / TotalCount * 100 : 0;
            public int SuccessCount { get; set; }
            public int SkipCount { get; set; }
            public int FailCount { get; set; }
            public string? LastError { get; set; }
        }
    }
}
