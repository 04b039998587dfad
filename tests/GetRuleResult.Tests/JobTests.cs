/*
 * Runs the built GetRuleResult program as a separate dotnet process against small workbooks, then
 * checks what it wrote: the Result, Des and Pass/Fail columns of the test-data workbook, the
 * one-line summaries appended to rule_compareRst.txt, and the dated log. Each test builds an
 * export sheet of rule rows and a test-data sheet under a fixed header. It passes both paths, the
 * temp folder and a Y or N compare flag, and requires exit code 0. The folder is made per test
 * instance and deleted in Dispose, so the summary file only accumulates lines within one test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Xunit;

namespace GetRuleResult.Tests
{
    /// <summary>
    /// Each test runs the built program on workbooks it makes in a temp folder, then reads what it wrote.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Column H is Result, J is Des and M is Pass/Fail; the two blank names fill K and L so
        /// Pass/Fail lands in the thirteenth column, where the assertions read it.
        /// </summary>
        private static readonly string[] Header = { "Case", "Select", "Kind", "Rule", "Page", "Row", "Expected", "Result", "Expected des", "Des", "", "", "Pass/Fail" };
        /// <summary>
        /// The trailing slash is needed because paths are built by plain concatenation, as in dir +
        /// "export.xlsx".
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("rule").FullName + "/";

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private static void Save(string path, params object[][] rows)
        {
            using (XLWorkbook book = new XLWorkbook())
            {
                IXLWorksheet sheet = book.AddWorksheet("Sheet1");
                // Row r, column c of rows goes to cell (r + 1, c + 1), since ClosedXML counts rows
                // and columns from 1.
                for (int r = 0; r < rows.Length; r++)
                    for (int c = 0; c < rows[r].Length; c++)
                        sheet.Cell(r + 1, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
                book.SaveAs(path);
            }
        }

        /// <summary>
        /// Writes the export and the test data (rows after the header), runs the program and returns
        /// the test data's first sheet as it saved it.
        /// </summary>
        private IXLWorksheet Run(object[][] export, string compare, params object[][] testRows)
        {
            Save(dir + "export.xlsx", export);
            Save(dir + "testdata.xlsx", new object[][] { Header }.Concat(testRows).ToArray());
            ProcessStartInfo start = new ProcessStartInfo("dotnet");
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GetRuleResult.dll"));
            // The program takes, in order, the export path, the test-data path, the output folder
            // and the compare flag.
            foreach (string arg in new[] { dir + "export.xlsx", dir + "testdata.xlsx", dir, compare })
                start.ArgumentList.Add(arg);
            using (Process process = Process.Start(start))
            {
                // A run that takes over 60 seconds or exits nonzero fails the test before any
                // output is read.
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
            }
            // The workbook is reopened from disk so the assertions see what the program saved.
            return new XLWorkbook(dir + "testdata.xlsx").Worksheet(1);
        }

        private string LastSummary()
        {
            // Trim drops any U+FEFF mark at either end of the last line, so only the summary word
            // is compared.
            return File.ReadAllLines(dir + "rule_compareRst.txt").Last().Trim('\uFEFF');
        }

        /// <summary>
        /// Column B holds the rule name with its kind prefix, E the result and G the description,
        /// whose [PageInstance:n] and [Row:n] tags the search matches against a test row's Page and
        /// Row; X1 has one row for instance 1 and one for instance 2.
        /// </summary>
        private static readonly object[][] Export =
        {
            new object[] { "No", "Rule", "", "", "Result", "", "Description" },
            new object[] { 1, "ValidationR1", "", "", "Pass", "", "[Row:1]r1" },
            new object[] { 2, "Cross ValidationX1", "", "", "Pass", "", "[PageInstance:1][Row:5]x1" },
            new object[] { 3, "Cross ValidationX1", "", "", "Fail", "", "[PageInstance:2][Row:5]x2" },
            new object[] { 4, "User ValidationU1", "", "", "Fail", "", "u1" },
            new object[] { 5, "User Cross ValidationUX1", "", "", "Pass", "", "ux1" },
        };

        [Fact]
        public void Results_AreFoundForEachKindAndInstance()
        {
            // Row e asks for X1 on page 2, row 5 and expects Fail from export row 3; f names no
            // exported rule and expects "Not Found"; g is not selected, so H stays empty, while
            // c's lowercase "y" still counts as selected.
            IXLWorksheet data = Run(Export, "N",
                new object[] { "a", "Y", "Val", "R1", "", "", "Pass" },
                new object[] { "b", "Y", "XVal", "X1", "", "", "Pass", "", "[PageInstance:1][Row:5]x1" },
                new object[] { "c", "y", "UVal", "U1", "0" },
                new object[] { "d", "Y", "UXVal", "UX1", "All Instance" },
                new object[] { "e", "Y", "XVal", "X1", 2, 5 },
                new object[] { "f", "Y", "Val", "Missing" },
                new object[] { "g", "N", "Val", "R1" });

            // Range(2, 7) reads rows 2 to 8, the seven test rows under the header.
            Assert.Equal(new[] { "Pass", "Pass", "Fail", "Pass", "Fail", "Not Found", "" },
                         Enumerable.Range(2, 7).Select(r => data.Cell("H" + r).GetString()));
            Assert.Equal("[PageInstance:1][Row:5]x1", data.Cell("J3").GetString());
            Assert.Equal("", data.Cell("J2").GetString());
            Assert.True(data.Column("M").CellsUsed().Count() == 1, "with N only the header is in M");
        }

        [Fact]
        public void Compare_WritesPassOrFailAndAppendsTheSummary()
        {
            IXLWorksheet data = Run(Export, "Y",
                new object[] { "a", "Y", "Val", "R1", "", "", "Pass" },
                new object[] { "b", "Y", "XVal", "X1", "", "", "Pass", "", "[PageInstance:1][Row:5]x1" },
                new object[] { "c", "Y", "XVal", "X1", "", "", "Pass", "", "other" },
                new object[] { "d", "Y", "UVal", "U1", "", "", "Pass" });

            // Row c fails because its expected description "other" differs from the found
            // "[PageInstance:1][Row:5]x1"; row d because U1's result is Fail.
            Assert.Equal(new[] { "Pass", "Pass", "Fail", "Fail" }, Enumerable.Range(2, 4).Select(r => data.Cell("M" + r).GetString()));
            // One failing row makes the run's summary Fail.
            Assert.Equal("Fail", LastSummary());

            Run(Export, "Y", new object[] { "a", "Y", "Val", "R1", "", "", "Pass" });
            Assert.Equal("Pass", LastSummary());

            // A selected row with no rule name stops the run, which then counts as failed.
            Run(Export, "N", new object[] { "a", "Y", "Val", "R1" }, new object[] { "b", "Y", "Val" });
            Assert.Equal("Fail", LastSummary());
            // Each of the three runs in this test appended one line.
            Assert.Equal(3, File.ReadAllLines(dir + "rule_compareRst.txt").Length);
        }

        [Fact]
        public void Log_RecordsTheRun()
        {
            Run(Export, "Y", new object[] { "a", "Y", "Val", "R1" }, new object[] { "b", "Y", "Val" });

            string log = File.ReadAllText(dir + "rule_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            Assert.Contains("---------------Start----------------", log);
            Assert.Contains("Exported file is:" + dir + "export.xlsx", log);
            Assert.Contains("TestData file is:" + dir + "testdata.xlsx", log);
            Assert.Contains("Verify row:2", log);
            Assert.Contains("ValidationR1 validation  result is:Pass", log);
            Assert.Contains("Verify row:3", log);
            Assert.Contains("Error:", log);
            Assert.Contains("---------------End----------------", log);
            // The test expects the local UTC offset without its colon, as in +0200, followed by a
            // tab, somewhere in the log.
            Assert.Contains(DateTimeOffset.Now.ToString("zzz").Replace(":", "") + "\t", log);
        }

        [Fact]
        public void Search_MarksNoFitNotFoundAndTakesTheFirstFit()
        {
            // R1 has no [Row:3] entry, so "no fit" gets Not Found; for R2 row 2 the instance-1
            // Pass is taken before the instance-2 Fail; R3 skips the untagged Fail both when an
            // instance and when a row is asked for.
            IXLWorksheet data = Run(new object[][]
                {
                    new object[] { "No", "Rule", "", "", "Result", "", "Description" },
                    new object[] { 1, "ValidationR1", "", "", "Pass", "", "[Row:1]a" },
                    new object[] { 2, "ValidationR1", "", "", "Pass", "", "[Row:2]b" },
                    new object[] { 3, "ValidationR2", "", "", "Pass", "", "[Row:1]x" },
                    new object[] { 4, "ValidationR2", "", "", "Pass", "", "[PageInstance:1][Row:2]y" },
                    new object[] { 5, "ValidationR2", "", "", "Fail", "", "[PageInstance:2][Row:2]z" },
                    new object[] { 6, "ValidationR3", "", "", "Fail", "", "plain" },
                    new object[] { 7, "ValidationR3", "", "", "Pass", "", "[PageInstance:2]ok" },
                    new object[] { 8, "ValidationR3", "", "", "Pass", "", "[Row:4]r" },
                }, "Y",
                new object[] { "no fit", "Y", "Val", "R1", "", 3 },
                new object[] { "not selected", null, "Val", "R1" },
                new object[] { "first fits", "Y", "Val", "R1", "", 1, "Pass" },
                new object[] { "first fit wins", "Y", "Val", "R2", "", 2, "Pass" },
                new object[] { "instance past plain", "Y", "Val", "R3", 2, "", "Pass" },
                new object[] { "row past untagged", "Y", "Val", "R3", "", 4, "Pass" });

            Assert.Equal(new[] { "Not Found", "", "Pass", "Pass", "Pass", "Pass" }, Enumerable.Range(2, 6).Select(r => data.Cell("H" + r).GetString()));
            // A Not Found row gets no Pass/Fail verdict, and the expected summary below is still
            // Pass.
            Assert.Equal(new[] { "", "", "Pass", "Pass", "Pass", "Pass" }, Enumerable.Range(2, 6).Select(r => data.Cell("M" + r).GetString()));
            Assert.Equal("Pass", LastSummary());
        }
    }
}
