/*
 * Reads a test-data workbook, looks up each selected rule in an exported Excel sheet and writes
 * that rule's result back into the test-data row, with an optional Pass/Fail comparison. Main
 * drives Excel through COM. For each selected row it builds a search text from columns C and D,
 * walks the whole-cell matches in the exported sheet with Find and FindNext, and takes the first
 * match whose description fits the wanted page instance and row index. The result goes to column
 * H, and when requested the description goes to J and the comparison to M; selected rows with no
 * fitting match get "Not Found". setCompareRst and the error handler both clear the shared ruleRst
 * flag, so the single Pass or Fail written at the end covers the whole run.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Collections;
using Microsoft.Office.Interop.Excel;
using System.Reflection;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace GetRuleResult
{
    /// <summary>
    /// Main holds all the lookup logic, and the helpers below only write files or compare strings.
    /// ruleRst is the one piece of state they share.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Overall outcome of the run. It starts true, and setCompareRst or an error that stops the
        /// loop sets it to false, so a single failed comparison makes the run "Fail".
        /// </summary>
        static bool ruleRst = true;

        /// <summary>
        /// main
        /// Arguments: string exportFileName,string testDataFileName,string LogFilePath,string isComapreVerify
        /// </summary>
        /// <param name="args"></param>
        static void Main(string[] args)
        {
            // The four arguments are read by position with no count check, so a missing argument
            // throws here, before the try block, and no Pass or Fail is written.
            string exportFileName = args[0];
            string testDataFileName = args[1];
            string logFilePath = args[2];
            // Only an exact, upper-case "Y" turns on the comparison written to column M; "y" or
            // any other value turns it off.
            bool isComapreVerify = (args[3] == "Y" ? true : false);

            // The folder and file name are joined with no separator, so logFilePath must already
            // end in one. Every run on the same day appends to the same log file.
            string LogFile = logFilePath + "rule_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";
            // WriteCompareRst appends to this file, so it gains one Pass or Fail line per
            // completed run instead of being overwritten.
            string ruleCompareRstFile = logFilePath + "rule_compareRst.txt";

            // Type.Missing is passed for each optional COM parameter of Open and Find so that
            // Excel uses its own default for it.
            object Nothing = Type.Missing;
            // This Excel instance is closed only by the cleanup in the finally block. An exception
            // thrown before the try block starts leaves it running.
            Microsoft.Office.Interop.Excel.Application excel = new Microsoft.Office.Interop.Excel.Application();
            Workbook wbTestData = excel.Workbooks.Open(testDataFileName, Nothing, Nothing, Nothing, Nothing, Nothing,
                                         Nothing, Nothing, Nothing, Nothing, Nothing, Nothing, Nothing, Nothing, Nothing);
            Worksheet wsTestData = (Worksheet)wbTestData.Worksheets[1];

            // The loop uses this row count of the used range as its last row number and starts at
            // row 2, so row 1 of the test sheet is never read.
            int Testtotalrows = wsTestData.UsedRange.Rows.Count;
            Workbook wbReference = excel.Workbooks.Open(exportFileName, Nothing, Nothing, Nothing, Nothing, Nothing,
                                         Nothing, Nothing, Nothing, Nothing, Nothing, Nothing, Nothing, Nothing, Nothing);
            Worksheet wsReference = (Worksheet)wbReference.Worksheets[1];

            Range foundcell, nextfoundcell;
            // find is true when at least one match was seen but none fitted the wanted instance or
            // row yet. A true value left at the end of a row marks that row "Not Found".
            bool find = false;

            WriteLog(LogFile, "---------------Start----------------");
            WriteLog(LogFile, "Exported file is:" + exportFileName);
            WriteLog(LogFile, "TestData file is:" + testDataFileName);

            try
            {
                for (int Testrow = 2; Testrow <= Testtotalrows; Testrow++)
                {
                    // findstr and find are reset for every row so that the outcome of one row
                    // cannot carry into the next. Rows whose column B is not "Y" leave find false
                    // and get nothing written.
                    object findstr = null;
                    find = false;

                    string testcasename, ruletype, pageinstance, rowIndex, posttype;
                    // Optional columns that are empty keep these "" defaults, and "" means "no
                    // restriction" in the instance and row checks below.
                    testcasename = ruletype = pageinstance = rowIndex = posttype = "";

                    WriteLog(LogFile, "Verify row:" + Testrow);
                    // Column B selects the row, compared case-insensitively with "Y"; an empty cell
                    // does not select it. Column C gives the rule kind and column D gives the name
                    // appended to the prefix.
                    if (string.Compare((wsTestData.get_Range("B" + Testrow.ToString())).Value2?.ToString(), "Y", true) == 0)
                    {
                        //ID#3567 Support compare this specified row rule result.
                        testcasename = wsTestData.get_Range("D" + Testrow).Value2.ToString();
                        
                        // A kind other than the four listed leaves findstr null, and the row is
                        // marked "Not Found" without a search.
                        if (string.Compare((wsTestData.get_Range("C" + Testrow)).Value2.ToString(), "Val", true) == 0)
                            findstr = "Validation" + testcasename;
                        else if (string.Compare((wsTestData.get_Range("C" + Testrow)).Value2.ToString(), "XVal", true) == 0)
                            findstr = "Cross Validation" + testcasename;
                        else if (string.Compare((wsTestData.get_Range("C" + Testrow)).Value2.ToString(), "UVal", true) == 0)
                            findstr = "User Validation" + testcasename;
                        else if (string.Compare((wsTestData.get_Range("C" + Testrow)).Value2.ToString(), "UXVal", true) == 0)
                            findstr = "User Cross Validation" + testcasename;

                        try
                        {
                            pageinstance = wsTestData.get_Range("E" + Testrow).Value2.ToString();
                        }
                        catch (Exception ex)
                        { }

                        try
                        {
                            rowIndex = wsTestData.get_Range("F" + Testrow).Value2.ToString();
                        }
                        catch (Exception ex)
                        { }

                        try
                        {
                            ruletype = wsTestData.get_Range("G" + Testrow).Value2.ToString();
                        }
                        catch (Exception ex)
                        { }

                        try
                        {
                            posttype = wsTestData.get_Range("I" + Testrow).Value2.ToString();
                        }
                        catch (Exception ex)
                        { }

                        // xlWhole means the entire cell text must equal findstr. For example, kind
                        // "Val" with name "Age" matches only a cell reading exactly
                        // "ValidationAge". The match can sit in any column of the exported sheet's
                        // used range.
                        foundcell = findstr == null ? null : wsReference.UsedRange.Find(findstr, Nothing, Nothing, Microsoft.Office.Interop.Excel.XlLookAt.xlWhole, Nothing,
                                            Microsoft.Office.Interop.Excel.XlSearchDirection.xlNext, Nothing, Nothing, Nothing);
                        // Holds the row numbers already visited. Because FindNext wraps back to
                        // the first match after the last one, seeing a row again means every match
                        // has been tried.
                        ArrayList foundcellList = new ArrayList();
                        if (foundcell != null)
                        {
                            // With default arguments get_Address returns an absolute address:
                            // "$C$12" becomes "C$12" after Substring(1), and Split('$')[1] then
                            // gives "12".
                            string foundRow = foundcell.get_Address(Nothing, Nothing, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Nothing, Nothing).Substring(1).Split('$')[1];
                            foundcellList.Add(foundRow);
                            String result, des;

                            // An empty, "0" or "All Instance" page instance accepts a match from
                            // any instance; only the row index, if given, is then checked.
                            if (pageinstance.Equals("") || pageinstance.Equals("0") || pageinstance.Equals("All Instance"))
                            {
                                // Column E of the exported sheet holds the rule result and column
                                // G its description. The casts need text or empty cells, because a
                                // numeric cell would not cast to String.
                                result = (String)wsReference.get_Range("E" + foundRow).Value2;
                                des = (String)wsReference.get_Range("G" + foundRow).Value2;

                                // An empty row index accepts the first match as it is. A non-empty
                                // one must equal the row number parsed from the description.
                                if (rowIndex.Length > 0)
                                {
                                    // The row number is the text after "Row:" up to the next ']'.
                                    // For example, "[Row:3][Col:2]msg" becomes "[#3][Col:2]msg",
                                    // then "3][Col:2]msg", which gives "3". A description with no
                                    // "Row:" gives "", which fits no row index.
                                    string rowstr = des.Replace("Row:", "#");
                                    //[if Row: or Col: exits in des, get special row field rule result.
                                    string rowValue = des.Contains("Row:") ? rowstr.Split('#')[1].Substring(0, rowstr.Split('#')[1].IndexOf(']')) : "";
                                    // The comparison is exact text equality, so a row index of
                                    // "03" does not match "3".
                                    if (rowValue.Equals(rowIndex))
                                    {
                                        // The same write pattern recurs in every accepting branch:
                                        // column H gets the result, and it is logged. With a post
                                        // type, column J also gets the description and the
                                        // comparison also checks it; without one, "" is compared
                                        // to "" and that half always passes.
                                        wsTestData.get_Range("H" + Testrow).Value2 = result;
                                        WriteLog(LogFile, findstr + " validation  result is:" + result);
                                        if (posttype != "") //p1 rule
                                        {
                                            wsTestData.get_Range("J" + Testrow).Value2 = des;
                                            // compare with dv result
                                            if (isComapreVerify)
                                                wsTestData.get_Range("M" + Testrow).Value2 = setCompareRst(ruletype, result, posttype, des);
                                        }
                                        else
                                        {
                                            if (isComapreVerify)
                                                wsTestData.get_Range("M" + Testrow).Value2 = setCompareRst(ruletype, result, "", "");
                                        }
                                    }
                                    else
                                        find = true;
                                }
                                else
                                {
                                    wsTestData.get_Range("H" + Testrow).Value2 = result;
                                    WriteLog(LogFile, findstr + " validation  result is:" + result);
                                    if (posttype != "") //p1 rule
                                    {
                                        wsTestData.get_Range("J" + Testrow).Value2 = des;
                                        // compare with dv result
                                        if (isComapreVerify)
                                            wsTestData.get_Range("M" + Testrow).Value2 = setCompareRst(ruletype, result, posttype, des);
                                    }
                                    else
                                    {
                                        if (isComapreVerify)
                                            wsTestData.get_Range("M" + Testrow).Value2 = setCompareRst(ruletype, result, "", "");
                                    }
                                }
                            }
                            else
                            {
                                // Only the description is read here. The result in column E is
                                // read after the instance, and any row index, have matched.
                                des = (String)wsReference.get_Range("G" + foundRow).Value2;
                                // When a specific instance is wanted, only descriptions starting
                                // with a page prefix are considered here. If this match has none,
                                // the following matches are searched.
                                if (des.StartsWith("[PageInstance"))
                                {
                                    // The instance is the text before the first ']' with the
                                    // prefix removed: "[PageInstance:2][Row:3]msg" gives "2".
                                    string page = des.Split(']')[0].Replace("[PageInstance:", "");
                                    if (page.Equals(pageinstance))
                                    {
                                        string rowstr;
                                        if (rowIndex.Length > 0)
                                        {
                                            // Removing the instance prefix leaves "[Row:3]msg".
                                            // Text before the first ']' then gives "[Row:3", and
                                            // dropping "[Row:" leaves "3".
                                            rowstr = des.Replace("[PageInstance:" + page + "]", "");
                                            string rowValue = rowstr.Split(']')[0].Replace("[Row:", "");
                                            if (rowValue.Equals(rowIndex))
                                            {
                                                result = (String)wsReference.get_Range("E" + foundRow).Value2;
                                                wsTestData.get_Range("H" + Testrow).Value2 = result;
                                                WriteLog(LogFile, findstr + " validation  result is:" + result);
                                                if (posttype != "") //p1 rule
                                                {
                                                    wsTestData.get_Range("J" + Testrow).Value2 = des;
                                                    // compare with dv result
                                                    if (isComapreVerify)
                                                        wsTestData.get_Range("M" + Testrow).Value2 = setCompareRst(ruletype, result, posttype, des);
                                                }
                                                else
                                                {
                                                    if (isComapreVerify)
                                                        wsTestData.get_Range("M" + Testrow).Value2 = setCompareRst(ruletype, result, "", "");
                                                }
                                            }
                                            else
                                                find = true;
                                        }
                                        else
                                        {
                                            result = (String)wsReference.get_Range("E" + foundRow).Value2;
                                            wsTestData.get_Range("H" + Testrow).Value2 = result;
                                            WriteLog(LogFile, findstr + " validation  result is:" + result);
                                            if (posttype != "") //p1 rule
                                            {
                                                wsTestData.get_Range("J" + Testrow).Value2 = des;
                                                // compare with dv result
                                                if (isComapreVerify)
                                                    wsTestData.get_Range("M" + Testrow).Value2 = setCompareRst(ruletype, result, posttype, des);
                                            }
                                            else
                                            {
                                                if (isComapreVerify)
                                                    wsTestData.get_Range("M" + Testrow).Value2 = setCompareRst(ruletype, result, "", "");
                                            }
                                        }
                                    }
                                    else
                                        find = true;
                                }
                                else
                                    find = true;
                            }

                            // Cleared so that the loop below runs only when the first match was
                            // rejected.
                            nextfoundcell = null;
                            // FindNext continues from foundcell with the same criteria as the Find
                            // above.
                            if (find)
                                nextfoundcell = wsReference.UsedRange.FindNext(foundcell);

                            // The loop ends when a match fits (find set false), when Find returns
                            // nothing, or when a row repeats (find stays set: no match fitted).
                            while (find && nextfoundcell != null)
                            {
                                // The row number is taken from the address the same way as for the
                                // first match.
                                string nextfoundRow = nextfoundcell.get_Address(Nothing, Nothing, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Nothing, Nothing).Substring(1).Split('$')[1];
                                des = (String)wsReference.get_Range("G" + nextfoundRow).Value2;

                                // A row already in the list means the search has wrapped around
                                // without any match fitting, so the loop breaks with find still
                                // true.
                                if (!foundcellList.Contains(nextfoundRow))
                                {
                                    foundcellList.Add(nextfoundRow);

                                    // The checks in this loop repeat the ones made on the first
                                    // match, and setting find to false on an accepted match ends
                                    // the while loop.
                                    if (pageinstance.Equals("") || pageinstance.Equals("0") || pageinstance.Equals("All Instance"))
                                    {
                                        String text = (String)wsReference.get_Range("E" + nextfoundRow).Value2;

                                        if (rowIndex.Length > 0)
                                        {
                                            string rowstr = des.Replace("Row:", "#");
                                            //[if Row: or Col: exits in des, get special row field rule result.
                                            string rowValue = des.Contains("Row:") ? rowstr.Split('#')[1].Substring(0, rowstr.Split('#')[1].IndexOf(']')) : "";
                                            if (rowValue.Equals(rowIndex))
                                            {
                                                find = false;
                                                wsTestData.get_Range("H" + Testrow).Value2 = text;
                                                WriteLog(LogFile, findstr + " validation  result is:" + text);
                                                if (posttype != "") //p1 rule
                                                {
                                                    wsTestData.get_Range("J" + Testrow).Value2 = des;
                                                    // compare with dv result
                                                    if (isComapreVerify)
                                                        wsTestData.get_Range("M" + Testrow).Value2 = setCompareRst(ruletype, text, posttype, des);
                                                }
                                                else
                                                {
                                                    if (isComapreVerify)
                                                        wsTestData.get_Range("M" + Testrow).Value2 = setCompareRst(ruletype, text, "", "");
                                                }
                                            }
                                            else
                                                find = true;
                                        }
                                        else
                                        {
                                            wsTestData.get_Range("H" + Testrow).Value2 = text;
                                            WriteLog(LogFile, findstr + " validation  result is:" + text);

                                            if (posttype != "") //p1 rule
                                            {
                                                wsTestData.get_Range("J" + Testrow).Value2 = des;
                                                // compare with dv result
                                                if (isComapreVerify)
                                                    wsTestData.get_Range("M" + Testrow).Value2 = setCompareRst(ruletype, text, posttype, des);
                                            }
                                            else
                                            {
                                                if (isComapreVerify)
                                                    wsTestData.get_Range("M" + Testrow).Value2 = setCompareRst(ruletype, text, "", "");
                                            }
                                            find = false;
                                        }
                                    }
                                    else
                                    {
                                        // There is no else here: a description without the
                                        // instance prefix leaves find true, and the search moves
                                        // on to the next match.
                                        if (des.StartsWith("[PageInstance"))
                                        {
                                            string page = des.Split(']')[0].Replace("[PageInstance:", "");
                                            if (page.Equals(pageinstance))
                                            {
                                                //find the specified instance result
                                                if (rowIndex.Length > 0)
                                                {
                                                    string rowstr = des.Replace("[PageInstance:" + page + "]", "");
                                                    string rowValue = rowstr.Split(']')[0].Replace("[Row:", "");
                                                    if (rowValue.Equals(rowIndex))
                                                    {
                                                        String text = (String)wsReference.get_Range("E" + nextfoundRow).Value2;
                                                        find = false;
                                                        wsTestData.get_Range("H" + Testrow).Value2 = text;
                                                        WriteLog(LogFile, findstr + " validation  result is:" + text);
                                                        if (posttype != "") //p1 rule
                                                        {
                                                            wsTestData.get_Range("J" + Testrow).Value2 = des;
                                                            // compare with dv result
                                                            if (isComapreVerify)
                                                                wsTestData.get_Range("M" + Testrow).Value2 = setCompareRst(ruletype, text, posttype, des);
                                                        }
                                                        else
                                                        {
                                                            if (isComapreVerify)
                                                                wsTestData.get_Range("M" + Testrow).Value2 = setCompareRst(ruletype, text, "", "");
                                                        }
                                                    }
                                                    else
                                                        find = true;
                                                }
                                                else
                                                {
                                                    String text = (String)wsReference.get_Range("E" + nextfoundRow).Value2;
                                                    find = false;
                                                    wsTestData.get_Range("H" + Testrow).Value2 = text;
                                                    WriteLog(LogFile, findstr + " validation  result is:" + text);

                                                    if (posttype != "") //p1 rule
                                                    {
                                                        wsTestData.get_Range("J" + Testrow).Value2 = des;
                                                        // compare with dv result
                                                        if (isComapreVerify)
                                                            wsTestData.get_Range("M" + Testrow).Value2 = setCompareRst(ruletype, text, posttype, des);
                                                    }
                                                    else
                                                    {
                                                        if (isComapreVerify)
                                                            wsTestData.get_Range("M" + Testrow).Value2 = setCompareRst(ruletype, text, "", "");
                                                    }
                                                }
                                            }
                                            else
                                                find = true;
                                        }
                                    }
                                    // The next match is fetched even after an accepted one, but
                                    // the while condition then stops because find is false.
                                    nextfoundcell = wsReference.UsedRange.FindNext(nextfoundcell);
                                }
                                else
                                    break;
                            }

                        }
                        else
                        {
                            // No cell matched the search text at all, or the rule kind in column C
                            // was not one of the four listed.
                            wsTestData.get_Range("H" + Testrow).Value2 = "Not Found";
                        }

                    }
                    // Matches existed but none fitted the instance or row index. Any value an
                    // earlier write left in H is overwritten.
                    if (find)
                        wsTestData.get_Range("H" + Testrow).Value2 = "Not Found";
                }

                // Reached only when every row was processed without an exception.
                WriteLog(LogFile, "Complate....");
            }
            catch (Exception ex)
            {
                // An error ends the rows after it, so it is logged and the run counts as failed.
                WriteLog(LogFile, "Error:" + ex.Message);
                ruleRst = false;
            }
            finally
            {
                WriteLog(LogFile, "---------------End----------------");

                // "Pass" is written only if no comparison returned "Fail" and no exception stopped
                // the loop.
                if (ruleRst)
                    WriteCompareRst(ruleCompareRstFile, "Pass");
                else
                    WriteCompareRst(ruleCompareRstFile, "Fail");

                // Only the test-data workbook is saved, because the results were written into its
                // columns H, J and M. Errors during cleanup are ignored so that the program still
                // exits.
                try
                {
                    wbReference.Close(System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                    wbTestData.Save();
                    wbTestData.Close(System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                    excel.Quit();
                }
                catch (Exception ex)
                { }
                // The exit code is always 0, whatever the outcome. Callers must read the compare
                // file to learn whether the run passed.
                Environment.Exit(0);
            }
        }
        /// <summary>
        /// write log
        /// </summary>
        /// <param name="LogFile">LogFile</param>
        /// <param name="logTxt">log content</param>
        public static void WriteLog(string LogFile, string logTxt)
        {
            // Any I/O error is swallowed, so a failed log write never stops the comparison run.
            try
            {
                // The file is created empty first when absent, and the stream below then opens it
                // for appending.
                if (!File.Exists(LogFile))
                {
                    File.Create(LogFile).Close();
                }
                FileStream FS = new FileStream(LogFile, FileMode.Append, FileAccess.Write);
                StreamWriter SW = new StreamWriter(FS, System.Text.Encoding.GetEncoding("UTF-8"));
                DateTime dt = DateTime.Now; //当前时间
                // "{0:s}" gives a sortable local time such as 2000-01-31T09:05:00, followed by the
                // machine's offset such as +0800.
                SW.WriteLine(string.Format("{0:s}", dt) + dt.ToString("zzz").Replace(":", "") + "\t" + logTxt);
                // The writer is flushed and closed before the stream, so each call leaves its line
                // on disk and holds no open handle between calls.
                SW.Flush();
                SW.Close();
                FS.Close();
            }
            catch (Exception exc)
            {
            }
        }

        /// <summary>
        /// Appends the given text as one UTF-8 line to the result file, creating the file when
        /// absent. Errors are swallowed, as in WriteLog.
        /// </summary>
        public static void WriteCompareRst(string RuleCompareRstFile, string Result)
        {
            try
            {
                if (!File.Exists(RuleCompareRstFile))
                {
                    File.Create(RuleCompareRstFile).Close();
                }
                FileStream FS = new FileStream(RuleCompareRstFile, FileMode.Append, FileAccess.Write);
                StreamWriter SW = new StreamWriter(FS, Encoding.GetEncoding("UTF-8"));
                SW.WriteLine(Result);
                SW.Flush();
                SW.Close();
                FS.Close();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Kills every running process whose name is exactly "EXCEL", including Excel instances
        /// this program did not start.
        /// </summary>
        public static void closeExcelProcess()
        {
            Process[] processes = Process.GetProcesses();

            foreach (Process process in processes)
            {
                if (process.ProcessName == "EXCEL")
                    process.Kill();
            }
        }

        /// <summary>
        /// Case-sensitive, culture-aware equality. string.Compare treats two nulls as equal and a
        /// null as less than any string, so an empty cell result (null) fails against a non-null
        /// expected value.
        /// </summary>
        public static bool compareTwoValue(string value1, string value2)
        {
            if (string.Compare(value1, value2, false) == 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Returns "Pass" only when the rule type equals the result and the post type equals the
        /// description. For example, ("Error", "Error", "", "") passes. Any mismatch also clears
        /// the shared ruleRst flag, which turns the whole run into "Fail".
        /// </summary>
        public static string setCompareRst(string value1, string value2, string value11, string value22)
        {
            if(compareTwoValue(value1, value2) && compareTwoValue(value11, value22))
                return "Pass";
            else
            {
                ruleRst = false;
                return "Fail";
            }
        }
    }
}
