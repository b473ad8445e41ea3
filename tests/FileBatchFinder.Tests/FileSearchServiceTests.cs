/*
 * Tests the three searches of FileSearchService on files created in the temporary folder. Names
 * reduces results to sorted file names so results can be compared regardless of order. Beyond
 * matching rules, the tests check which listed folder a file is attributed to when paths share a
 * prefix or overlap, and that unreadable or missing folders do not stop a search.
 */
using FileBatchFinder.Models;
using FileBatchFinder.Services;
using Xunit;
using static FileBatchFinder.Services.FileSearchService;

namespace FileBatchFinder.Tests
{
    public class FileSearchServiceTests : TempFolder
    {
        private readonly FileSearchService _service = new FileSearchService();

        /// <summary>
        /// 同步记录进度报告
        /// </summary>
        private sealed class Recorder<T> : IProgress<T>
        {
            public List<T> Reports { get; } = new List<T>();

            public void Report(T value) => Reports.Add(value);
        }

        /// <summary>
        /// Ordinal sorting puts uppercase first: "Report2.docx" comes before "notes.txt" because
        /// 'R' is 82 and 'n' is 110.
        /// </summary>
        private static string[] Names(List<FileItem> items) => items.Select(i => i.FileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();

        [Fact]
        public void SearchByFileNameMatchesFuzzyOrExactOverSeveralFolders()
        {
            Write("a/report.pdf");
            Write("a/notes.txt");
            Write("a/sub/Report2.docx");
            Write("b/report.txt");
            var folders = new List<string> { PathOf("a"), PathOf("b") };
            var keywords = new List<string> { "REP", "notes" };

            // Fuzzy matching ignores case, so "REP" finds report.pdf, report.txt and Report2.docx.
            // Report2.docx lies in a subfolder and is found only with subfolders included.
            var fuzzy = _service.SearchByFileName(folders, keywords, KeywordMatchMode.Fuzzy, true);
            var top = _service.SearchByFileName(folders, keywords, KeywordMatchMode.Fuzzy, false);
            // In exact mode "report" still finds report.txt, so a keyword equal to the name
            // without its extension counts; Report2.docx only contains the keyword and is not
            // found.
            var exact = _service.SearchByFileName(folders, new List<string> { "report", "report.pdf" }, KeywordMatchMode.Exact, true);

            Assert.Equal(new[] { "Report2.docx", "notes.txt", "report.pdf", "report.txt" }, Names(fuzzy));
            var sub = fuzzy.Single(i => i.FileName == "Report2.docx");
            // MatchedKeyword keeps the keyword as typed, and the path is relative to the folder
            // where the file was found.
            Assert.Equal(("REP", PathOf("a"), Path.Combine("sub", "Report2.docx")), (sub.MatchedKeyword, sub.SourceFolder, sub.RelativePath));
            Assert.Equal(new[] { "notes.txt", "report.pdf", "report.txt" }, Names(top));
            Assert.Equal(new[] { "report.pdf", "report.txt" }, Names(exact));
        }

        [Fact]
        public void SearchByFileTypeTakesExtensionsWithOrWithoutDot()
        {
            Write("a.TXT");
            Write("sub/b.pdf");
            Write("c.docx");
            Write("noext");

            // Extensions match with or without the dot and in any case; a file without an
            // extension is never matched, and MatchedKeyword is stored in lowercase dotted form.
            var results = _service.SearchByFileType(new List<string> { Root }, new List<string> { "txt", ".PDF" }, true);

            Assert.Equal(new[] { "a.TXT", "b.pdf" }, Names(results));
            Assert.Equal(".txt", results.Single(i => i.FileName == "a.TXT").MatchedKeyword);
        }

        [Fact]
        public void MoveToParentCutsEveryFileBelowIntoItsSourceFolder()
        {
            Write("src/top.txt");
            Write("src/sub/x.txt");
            Write("src/sub/deep/y.txt");
            var operations = new FileOperationService();

            // Only files below the source folder are returned; top.txt already sits in it and is
            // left alone.
            var results = _service.SearchMoveToParent(new List<string> { PathOf("src") }, true);
            // 与主窗口一样：按源文件夹分批剪切，平铺到该源文件夹
            foreach (var group in results.GroupBy(r => r.SourceFolder))
            {
                operations.ExecuteOperation(group.ToList(), FileOperationService.OperationType.Cut,
                    FileOperationService.ConflictResolution.Skip, false, group.Key, group.Key, null, () => false);
            }

            Assert.Equal(new[] { "x.txt", "y.txt" }, Names(results));
            Assert.True(File.Exists(PathOf("src/x.txt")) && File.Exists(PathOf("src/y.txt")) && File.Exists(PathOf("src/top.txt")));
            Assert.False(File.Exists(PathOf("src/sub/x.txt")) || File.Exists(PathOf("src/sub/deep/y.txt")));
        }

        [Fact]
        public void SourceFolderMatchesOnlyOnSeparatorBoundary()
        {
            // The path of AB begins with the path of A, so these files test that attribution
            // requires a separator after the folder path.
            Write("A/x.txt");
            Write("AB/sub/y.txt");
            var folders = new List<string> { PathOf("A"), PathOf("AB") };

            var byType = _service.SearchByFileType(folders, new List<string> { "txt" }, true);
            var byName = _service.SearchByFileName(folders, new List<string> { "y" }, KeywordMatchMode.Fuzzy, true);
            var move = _service.SearchMoveToParent(folders, true);
            // Root contains AB, so every .txt file lies in both listed folders.
            var overlapping = _service.SearchByFileType(new List<string> { Root, PathOf("AB") }, new List<string> { "txt" }, true);

            Assert.Equal(PathOf("AB"), byType.Single(i => i.FileName == "y.txt").SourceFolder);
            Assert.Equal(PathOf("AB"), byName.Single().SourceFolder);
            var moved = Assert.Single(move);
            Assert.Equal((PathOf("AB"), Path.Combine("sub", "y.txt")), (moved.SourceFolder, moved.RelativePath));
            // 源文件夹重叠时，列表中第一个包含该文件的文件夹优先
            Assert.All(overlapping, i => Assert.Equal(Root, i.SourceFolder));
        }

        [Fact]
        public void UnreadableBranchIsSkippedAndEveryListedFolderIsReported()
        {
            string ok = Write("src/sub/ok.txt");
            // 非 root 进程读不了 /proc/1/map_files，本机这样的沙箱里 root 也读不了：它代替一个无权访问的子文件夹
            File.CreateSymbolicLink(PathOf("src/locked"), "/proc/1/map_files");
            var progress = new Recorder<(int current, int total, string currentFolder)>();
            // missing and other are never created, yet each listed folder must still produce one
            // progress report.
            var folders = new List<string> { PathOf("src"), PathOf("missing"), PathOf("other") };

            var results = _service.SearchMoveToParent(folders, true, progress);

            Assert.Contains(results, i => i.FullPath == ok);
            Assert.Equal(new[] { 1, 2, 3 }, progress.Reports.Select(r => r.current));
            Assert.Equal((3, 3, PathOf("other")), progress.Reports.Last());
        }
    }
}
