/*
 * Finds the .jtl files in a folder, reads the second comma-separated column of each as latencies,
 * and writes a semicolon-separated summary CSV into that folder. Main asks for a folder until one
 * holding .jtl files is given. It groups files by the "T1." to "T4." markers in their names and
 * reads each through LoadLatenciesFromCsv and LoadCsv. It then passes the rows to
 * SaveResultsAsCsv. Test 1 rows hold a file's first two latencies, while Test 2 to 4 rows hold
 * average latency and operations per second.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JtlResultsExtractor
{
    class Program
    {
        const string ColumnSeparator = ";";

        static void Main()
        {
            // Stays true only when the working directory already holds .jtl files; in that case
            // the confirmation and filename prompts are skipped and the default filename is used.
            var isFirstStart = true;

            var testsResultsLocation = Environment.CurrentDirectory;
            // Each entered path is rechecked, so the loop exits only for an existing folder with
            // at least one .jtl file.
            while (false == Directory.Exists(testsResultsLocation) ||
                0 == Directory.GetFiles(testsResultsLocation, "*.jtl").Length)
            {
                isFirstStart = false;
                Console.WriteLine("\nPlease enter valid tests result folder path:");
                testsResultsLocation = Console.ReadLine();
            }

            var logFilesPaths = Directory.GetFiles(testsResultsLocation, "*.jtl");

            Console.WriteLine(string.Format("Found {0} .jtl files.", logFilesPaths.Length));
            if (false == isFirstStart)
            {
                var pressedKey = new ConsoleKeyInfo();
                // A default ConsoleKeyInfo has no Y or N key, so the question is asked at least
                // once, and any other key repeats it.
                while (pressedKey.Key != ConsoleKey.Y && pressedKey.Key != ConsoleKey.N)
                {
                    Console.WriteLine("Do you wish to start parsing? (y/n)");
                    pressedKey = Console.ReadKey();
                }
                if (pressedKey.Key == ConsoleKey.N)
                {
                    return;
                }
            }

            var parsedResults = new List<string>() { "Test 1" };
            // Test 1 rows write only the first two parsed values, so each matching file needs at
            // least two readable data rows.
            foreach (var path in logFilesPaths.Where(name => name.Contains("T1.")))
            {
                var latency = LoadLatenciesFromCsv(path);
                parsedResults.Add(string.Format("{0}{1}{2}{1}{3}", GetTestTitle(path), ColumnSeparator,
                    latency[0], latency[1]));
            }

            // A header row is added for each of Tests 2 to 4 even when no file matches.
            for (int testId = 2; testId <= 4; testId++)
            {
                parsedResults.Add(string.Format("Test {0}", testId));
                foreach (var path in logFilesPaths.Where(name => name.Contains(string.Format("T{0}.", testId))))
                {
                    var latencies = LoadLatenciesFromCsv(path);
                    var sum = latencies.Sum();
                    // With no parsed rows, the double division 0 / 0 gives NaN.
                    var avgLatency = sum / latencies.Count;
                    // The divisor is double, so the division is floating-point. Example: 4 latencies
                    // summing 2000 ms give 4 / (2000 / 1000)
                    // = 2 operations per second; a zero sum gives infinity.
                    var avgOpPerSec = latencies.Count / (sum / 1000);
                    // The 0.00 format writes two decimals using the current culture's separator.
                    parsedResults.Add(string.Format("{0}{1}{2:0.00}{1}{3:0.00}", GetTestTitle(path), ColumnSeparator,
                        avgLatency, avgOpPerSec));
                }
            }

            var filename = "_parsed_results.csv";
            if (false == isFirstStart)
            {
                do
                {
                    Console.WriteLine("\nPlease enter a filename for the output csv (at least 3 chars long):");
                    filename = Console.ReadLine();
                }
                while (filename.Length < 3);
            }
            SaveResultsAsCsv(Path.Combine(testsResultsLocation, filename), parsedResults);
            Console.WriteLine("[Press any key to continue]");
            Console.ReadKey();
        }

        static string GetTestTitle(string filename)
        {
            // Removes every "log_" and ".jtl" from the file name, so "C:\r\log_T2.jtl" gives "T2".
            return new FileInfo(filename).Name
                .Replace("log_", string.Empty)
                .Replace(".jtl", string.Empty);
        }

        static List<double> LoadLatenciesFromCsv(string path)
        {
            // Column 1 is the second field, and double.Parse runs here, outside LoadCsv's catch,
            // using the current culture.
            return LoadCsv(path, 1)[0].Select(double.Parse).ToList();
        }

        /// <summary>
        /// Returns one list per requested column index, in the same order, holding that column's
        /// values from every row that parsed.
        /// </summary>
        static List<string>[] LoadCsv(string path, params int[] columnIds)
        {
            var fetchedLines = new List<string>[columnIds.Length];
            for (int i = 0; i < fetchedLines.Length; i++)
            {
                fetchedLines[i] = new List<string>();
            }

            using (var sr = new StreamReader(path))
            {
                var lineCnt = 0;
                // Skip CSV headers
                sr.ReadLine();
                while (false == sr.EndOfStream)
                {
                    // Counts data rows from 1, so the reported line number excludes the header.
                    lineCnt++;
                    try
                    {
                        // A plain comma split, so a quoted field containing commas shifts the
                        // later columns.
                        var columns = sr.ReadLine()
                            .Split(',');
                        var iter = 0;
                        foreach (var columnId in columnIds)
                        {
                            fetchedLines[iter++].Add(columns[columnId]);
                        }
                    }
                    catch (Exception)
                    {
                        Console.WriteLine(string.Format("[ERROR] @{0} -> {1}.line: Wrong format!", path, lineCnt));
                    }
                }
            }

            return fetchedLines;
        }

        static void SaveResultsAsCsv(string path, List<string> data)
        {
            // Creates the file, or overwrites an existing one, and writes each entry on its own
            // line.
            using (var sw = new StreamWriter(path))
            {
                data.ForEach((string entry) => { sw.WriteLine(entry); });
            }
            Console.WriteLine("File saved as " + path);
        }
    }
}
