/*
 * Tests FileOperationService on files written under src in the temporary folder. Each file holds
 * "new " plus its relative path, so a copied file can be told apart from a prepared "old" one in
 * dst. Run executes with dst as target and src as root, no progress callback and no cancellation.
 * Together the tests cover preview counts, the three conflict rules, flat and structured
 * placement, delete of missing files, cancellation, and failed or self-targeted overwrites.
 */
using FileBatchFinder.Models;
using FileBatchFinder.Services;
using Xunit;
using static FileBatchFinder.Services.FileOperationService;

namespace FileBatchFinder.Tests
{
    public class FileOperationServiceTests : TempFolder
    {
        private readonly FileOperationService _service = new FileOperationService();

        private List<FileItem> Items(params string[] relativePaths)
        {
            return relativePaths.Select(p => new FileItem(Write("src/" + p, "new " + p), PathOf("src"))).ToList();
        }

        private OperationProgress Run(List<FileItem> files, OperationType type, ConflictResolution conflict, bool preserveStructure = false)
        {
            return _service.ExecuteOperation(files, type, conflict, preserveStructure, PathOf("dst"), PathOf("src"), null, () => false);
        }

        [Fact]
        public void PreviewCountsFilesClashesAndEveryNewFolder()
        {
            var files = Items("x.txt", "s1/s2/y.txt");
            Write("dst/x.txt", "old");

            // With structure kept, x.txt clashes with dst/x.txt, and s1/s2/y.txt needs both dst/s1
            // and dst/s1/s2, giving 2 files, 1 conflict and 2 new folders. Delete has no target,
            // so it reports only the file count.
            var preview = _service.PreviewOperation(files, OperationType.Copy, ConflictResolution.Skip, true, PathOf("dst"), PathOf("src"));
            var delete = _service.PreviewOperation(files, OperationType.Delete, ConflictResolution.Skip, true, PathOf("dst"), PathOf("src"));

            Assert.Equal((2, 1, 2), (preview["totalCount"], preview["conflictCount"], preview["newFolderCount"]));
            Assert.Equal((2, 0, 0), (delete["totalCount"], delete["conflictCount"], delete["newFolderCount"]));
        }

        [Fact]
        public void CopyFollowsEachConflictRuleAndKeepsStructure()
        {
            var files = Items("x.txt", "s1/y.txt");
            Write("dst/x.txt", "old");

            // Skip leaves the clashing dst/x.txt as "old" and copies s1/y.txt into a matching
            // dst/s1 subfolder.
            var skip = Run(files, OperationType.Copy, ConflictResolution.Skip, true);
            Assert.Equal((1, 1, 0), (skip.SuccessCount, skip.SkipCount, skip.FailCount));
            Assert.Equal("old", File.ReadAllText(PathOf("dst/x.txt")));
            Assert.Equal("new s1/y.txt", File.ReadAllText(PathOf("dst/s1/y.txt")));

            // Rename keeps both files by adding " (1)" before the extension.
            var rename = Run(files.Take(1).ToList(), OperationType.Copy, ConflictResolution.Rename);
            Assert.Equal(1, rename.SuccessCount);
            Assert.Equal("new x.txt", File.ReadAllText(PathOf("dst/x (1).txt")));

            var overwrite = Run(files.Take(1).ToList(), OperationType.Copy, ConflictResolution.Overwrite);
            Assert.Equal(1, overwrite.SuccessCount);
            Assert.Equal("new x.txt", File.ReadAllText(PathOf("dst/x.txt")));

            // A target of only whitespace is rejected with this error text.
            var noTarget = _service.ExecuteOperation(files, OperationType.Copy, ConflictResolution.Skip, false, " ", PathOf("src"), null, () => false);
            Assert.Equal("目标文件夹不能为空", noTarget.LastError);
        }

        [Fact]
        public void CutMovesFlatAndDeleteSkipsVanishedFiles()
        {
            var files = Items("x.txt", "s1/y.txt");

            // Without structure, Cut flattens s1/y.txt to dst/y.txt and removes both sources.
            var cut = Run(files, OperationType.Cut, ConflictResolution.Skip);
            Assert.Equal(2, cut.SuccessCount);
            Assert.True(File.Exists(PathOf("dst/x.txt")) && File.Exists(PathOf("dst/y.txt")));
            Assert.False(File.Exists(files[0].FullPath) || File.Exists(files[1].FullPath));

            // Only the freshly written x.txt still exists; the two files already moved are counted
            // as skipped, not failed.
            var delete = Run(Items("x.txt").Concat(files).ToList(), OperationType.Delete, ConflictResolution.Skip);
            Assert.Equal((1, 2), (delete.SuccessCount, delete.SkipCount));
            Assert.False(File.Exists(PathOf("src/x.txt")));
        }

        [Fact]
        public void CancelStopsBeforeTheNextFile()
        {
            var files = Items("a.txt", "b.txt", "c.txt");
            int callbacks = 0;

            // The cancel check returns true once the first progress callback has run, so exactly
            // one file is deleted and the rest stay. Delete needs neither target nor root, so both
            // are empty.
            var result = _service.ExecuteOperation(files, OperationType.Delete, ConflictResolution.Skip, false, "", "",
                p => callbacks++, () => callbacks > 0);

            Assert.Equal((1, 1), (result.SuccessCount, result.CurrentIndex));
            Assert.True(File.Exists(files[1].FullPath) && File.Exists(files[2].FullPath));
        }

        [Fact]
        public void OverwriteKeepsTheOldFileWhenTheCopyFails()
        {
            var vanished = Items("x.txt");
            File.Delete(vanished[0].FullPath);
            Write("dst/x.txt", "old");
            var self = Items("self.txt");

            // The source was deleted beforehand, so the copy fails and the existing dst/x.txt must
            // keep its old content.
            var failed = Run(vanished, OperationType.Copy, ConflictResolution.Overwrite);
            // Copying or cutting a file onto itself with Overwrite must leave it intact.
            _service.ExecuteOperation(self, OperationType.Copy, ConflictResolution.Overwrite, false, PathOf("src"), PathOf("src"), null, () => false);
            _service.ExecuteOperation(self, OperationType.Cut, ConflictResolution.Overwrite, false, PathOf("src"), PathOf("src"), null, () => false);

            Assert.Equal(1, failed.FailCount);
            Assert.Equal("old", File.ReadAllText(PathOf("dst/x.txt")));
            Assert.Equal("new self.txt", File.ReadAllText(self[0].FullPath));
        }
    }
}
