/*
 * Turns pasted text, a TXT file or the sheet1.xml worksheet of an .xlsx workbook into a list of
 * keyword strings. ImportFromExcel picks a reader by file extension. ImportFromXlsx opens the
 * workbook as a zip archive and reads its XML parts directly, first building the shared-string
 * table that text cells point into. ParseFromText splits the text on several separators and
 * removes duplicates that differ only in case. The two file imports keep duplicates in their
 * original order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Xml.Linq;

namespace FileBatchFinder.Services
{
    public class KeywordImportService
    {
        /// <summary>
        /// 从TXT文件导入关键词，每行一个关键词
        /// </summary>
        public List<string> ImportFromTxt(string filePath)
        {
            var keywords = new List<string>();
            
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("TXT文件不存在", filePath);
            }

            // Every line is trimmed and blank lines are dropped; repeated keywords are kept as
            // they appear.
            var lines = File.ReadAllLines(filePath);
            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                if (!string.IsNullOrEmpty(trimmed))
                {
                    keywords.Add(trimmed);
                }
            }

            return keywords;
        }

        /// <summary>
        /// 从Excel文件导入关键词（读取第一个工作表的所有单元格）
        /// </summary>
        public List<string> ImportFromExcel(string filePath)
        {
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("Excel文件不存在", filePath);
            }

            // The check ignores case, so ".XLSX" is accepted; the content is not checked, and a
            // file with this extension that is not a zip archive fails when it is opened.
            var extension = Path.GetExtension(filePath).ToLowerInvariant();
            
            if (extension == ".xlsx")
            {
                return ImportFromXlsx(filePath);
            }
            else if (extension == ".xls")
            {
                throw new NotSupportedException("暂不支持旧版.xls格式，请将文件另存为.xlsx格式后重试");
            }
            else
            {
                throw new NotSupportedException($"不支持的文件格式: {extension}");
            }
        }

        private List<string> ImportFromXlsx(string filePath)
        {
            var keywords = new List<string>();

            using var archive = ZipFile.OpenRead(filePath);
            
            // 读取共享字符串表
            var sharedStrings = new List<string>();
            // A workbook with no text cells may lack this part, in which case the table stays
            // empty.
            var sharedStringsEntry = archive.GetEntry("xl/sharedStrings.xml");
            if (sharedStringsEntry != null)
            {
                using var stream = sharedStringsEntry.Open();
                var doc = XDocument.Load(stream);
                var ns = doc.Root?.Name.Namespace ?? XNamespace.None;
                
                // Rich-text entries are split across the t elements of their r runs, which are
                // joined here; the phonetic text in rPh elements is left out.
                foreach (var si in doc.Root?.Elements(ns + "si") ?? Enumerable.Empty<XElement>())
                {
                    var t = si.Elements(ns + "t").Concat(si.Elements(ns + "r").Elements(ns + "t"));
                    var text = string.Join("", t.Select(element => element.Value));
                    // Blank entries are kept so that every cell index points to its own string;
                    // they are not returned as keywords.
                    sharedStrings.Add(text.Trim());
                }
            }

            // 读取工作表数据
            var sheetEntry = archive.GetEntry("xl/worksheets/sheet1.xml");
            if (sheetEntry == null)
            {
                throw new InvalidDataException("无法找到工作表数据");
            }

            using var sheetStream = sheetEntry.Open();
            var sheetDoc = XDocument.Load(sheetStream);
            var sheetNs = sheetDoc.Root?.Name.Namespace ?? XNamespace.None;

            // 读取所有行的所有单元格
            var rows = sheetDoc.Root?.Element(sheetNs + "sheetData")?.Elements(sheetNs + "row") ?? Enumerable.Empty<XElement>();
            
            foreach (var row in rows)
            {
                var cells = row.Elements(sheetNs + "c");
                
                foreach (var cell in cells)
                {
                    // The t attribute has no namespace, unlike the elements. A cell without a v
                    // element, such as an inline string stored in an is element, yields nothing.
                    var cellType = cell.Attribute("t")?.Value; // 数据类型
                    var cellValue = cell.Element(sheetNs + "v");
                    
                    if (cellValue != null)
                    {
                        var value = cellValue.Value;
                        string text = "";

                        // 根据类型处理值
                        if (cellType == "s" && sharedStrings.Count > 0)
                        {
                            // 字符串，需要从共享字符串表获取
                            if (int.TryParse(value, out int idx) && idx < sharedStrings.Count)
                            {
                                text = sharedStrings[idx];
                            }
                        }
                        else
                        {
                            // Non-string cells give their stored text as is: numbers such as "42"
                            // or "3.5", booleans as "0" or "1", and dates as their serial number.
                            text = value;
                        }

                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            keywords.Add(text.Trim());
                        }
                    }
                }
            }

            return keywords;
        }

        /// <summary>
        /// 从文本内容解析关键词（逗号、分号、制表符或换行分隔）
        /// </summary>
        public List<string> ParseFromText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return new List<string>();

            // Both ASCII and full-width commas and semicolons split the text. In Windows line
            // endings the empty piece between '\r' and '\n' is removed by RemoveEmptyEntries.
            var separators = new[] { ',', '，', ';', '；', '\n', '\r', '\t' };
            
            // Pieces made only of spaces are removed after trimming. Distinct keeps the first
            // spelling it meets, so "Foo,foo" gives just "Foo".
            return text.Split(separators, StringSplitOptions.RemoveEmptyEntries)
                       .Select(k => k.Trim())
                       .Where(k => !string.IsNullOrEmpty(k))
                       .Distinct(StringComparer.OrdinalIgnoreCase)
                       .ToList();
        }
    }
}
