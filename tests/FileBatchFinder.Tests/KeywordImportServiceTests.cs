/*
 * Tests KeywordImportService's three input paths: one-keyword-per-line text files, .xlsx workbooks
 * assembled by hand as zip archives, and free text split on separators. Each test gets a new
 * instance, so it also gets its own service and its own temporary folder from TempFolder, which
 * disposal deletes.
 */
using System.IO.Compression;
using FileBatchFinder.Services;
using Xunit;

namespace FileBatchFinder.Tests
{
    public class KeywordImportServiceTests : TempFolder
    {
        private readonly KeywordImportService _service = new KeywordImportService();

        private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

        [Fact]
        public void ImportFromTxtTakesOneTrimmedKeywordALine()
        {
            // Covers CRLF and LF endings, blank and whitespace-only lines being dropped, and
            // non-ASCII text kept as-is.
            string file = Write("k.txt", " alpha \r\n\r\nbeta\n   \n甲乙\n");

            Assert.Equal(new[] { "alpha", "beta", "甲乙" }, _service.ImportFromTxt(file));
        }

        [Fact]
        public void ImportFromXlsxReadsEveryCellOfTheFirstSheet()
        {
            string file = PathOf("k.xlsx");
            // The archive holds just a shared-string table and one sheet, each written as raw XML.
            using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
            {
                // 第 1 项为空白，第 2 项为带注音（rPh）的富文本
                AddEntry(zip, "xl/sharedStrings.xml", $"<sst xmlns=\"{Main}\"><si><t>alpha</t></si><si><t> </t></si>" +
                    "<si><r><t>be</t></r><r><rPr><b/></rPr><t>ta</t></r><rPh sb=\"0\" eb=\"1\"><t>ベ</t></rPh></si><si><t>gamma</t></si></sst>");
                // Trace: A1 gives "alpha". B1 joins the runs "be" and "ta" and leaves out the
                // phonetic text. C1 is whitespace and is skipped. A2 gives "gamma". B2 has no t
                // attribute, so its literal 42 is kept.
                AddEntry(zip, "xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"{Main}\"><sheetData>" +
                    "<row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\" t=\"s\"><v>2</v></c><c r=\"C1\" t=\"s\"><v>1</v></c></row>" +
                    "<row r=\"2\"><c r=\"A2\" t=\"s\"><v>3</v></c><c r=\"B2\"><v>42</v></c></row></sheetData></worksheet>");
            }

            Assert.Equal(new[] { "alpha", "beta", "gamma", "42" }, _service.ImportFromExcel(file));
        }

        private static void AddEntry(ZipArchive zip, string name, string xml)
        {
            // Disposing the writer flushes it and closes the entry stream before the next entry or
            // the archive is handled.
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(xml);
        }

        [Fact]
        public void ImportFromExcelRefusesXlsAndOtherTypes()
        {
            // The files hold only "x". .xls gets a message pointing to .xlsx, while any other
            // extension gets a generic message naming it.
            var xls = Assert.Throws<NotSupportedException>(() => _service.ImportFromExcel(Write("k.xls")));
            var csv = Assert.Throws<NotSupportedException>(() => _service.ImportFromExcel(Write("k.csv")));

            Assert.Contains("另存为.xlsx", xls.Message);
            Assert.Equal("不支持的文件格式: .csv", csv.Message);
        }

        [Fact]
        public void ParseFromTextSplitsOnEverySeparatorAndDropsDuplicates()
        {
            // Input mixes ASCII and full-width commas and semicolons, tabs and line breaks. "A"
            // and "B" are dropped as repeats of "a" and "b", and " e " is trimmed.
            var keywords = _service.ParseFromText("a, b；c;\tA\r\nd，B\n\n e ");

            Assert.Equal(new[] { "a", "b", "c", "d", "e" }, keywords);
        }
    }
}
