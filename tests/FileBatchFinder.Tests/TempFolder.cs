/*
 * Each test instance gets its own fresh "fbf_" directory under the system temp path, plus helpers
 * that build or write files inside it. Dispose deletes the whole tree.
 */
namespace FileBatchFinder.Tests
{
    /// <summary>
    /// 每个测试一个临时文件夹，测试结束时删除
    /// </summary>
    public abstract class TempFolder : IDisposable
    {
        protected readonly string Root = Directory.CreateTempSubdirectory("fbf_").FullName;

        protected string Write(string relativePath, string content = "x")
        {
            string path = Path.Combine(Root, relativePath);
            // Creates any missing parent folders so nested relative paths can be written.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Only builds the path; nothing is created.
        /// </summary>
        protected string PathOf(string relativePath) => Path.Combine(Root, relativePath);

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
