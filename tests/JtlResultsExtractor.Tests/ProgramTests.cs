/*
 * Tests the built extractor end to end. The constructor writes four .jtl files into a fresh temp
 * folder. Each test calls Run with a working directory and a string of typed answers, then checks
 * the printed text and the CSV files left in the results folder. Dispose removes both temp
 * folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace JtlResultsExtractor.Tests
{
    // Runs the built program as a user does: in a pseudo-terminal (util-linux script), because it
    // reads keys with Console.ReadKey, with the answers typed into it.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Expected lines of the summary file, in order. Two tests compare them whole against the
        /// file, so any added, missing or reordered line fails both.
        /// </summary>
        static readonly string[] ExpectedSummary =
        {
            "Test 1", "T1;120;80",
            "Test 2", "T2;500.00;2.00",
            "Test 3", "T3;200.00;5.00",
            "Test 4", "T4;1000.00;1.00",
        };

        readonly string resultsFolder = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own pair of fresh
        /// folders. emptyFolder holds no .jtl files, and the prompted tests start there.
        /// </summary>
        readonly string emptyFolder = Directory.CreateTempSubdirectory().FullName;

        public ProgramTests()
        {
            WriteJtl("log_T1.jtl", "1700000000000,120,login,200", "1700000000001,80,login,200");
            WriteJtl("log_T2.jtl", "1700000000000,500,get,200", "1700000000001,300,get,200",
                "1700000000002,700,get,200", "1700000000003,500,get,200");
            // The test expects this comma-less row to be reported as wrong at 2.line.
            WriteJtl("log_T3.jtl", "1700000000000,100,put,200", "no comma here", "1700000000002,300,put,200");
            WriteJtl("log_T4.jtl", "1700000000000,1000,delete,200");
        }

        public void Dispose()
        {
            // The delete is recursive because the runs add CSV files to resultsFolder.
            Directory.Delete(resultsFolder, true);
            Directory.Delete(emptyFolder, true);
        }

        [Fact]
        public void InFolderRunWritesSummaryAndReportsWrongRows()
        {
            var output = Run(resultsFolder, "k");

            Assert.Equal(ExpectedSummary, File.ReadAllLines(Path.Combine(resultsFolder, "_parsed_results.csv")));
            Assert.Contains(string.Format("[ERROR] @{0} -> 2.line: Wrong format!",
                Path.Combine(resultsFolder, "log_T3.jtl")), output);
            // When run from the results folder itself, the program must parse without asking.
            Assert.DoesNotContain("Do you wish to start parsing?", output);
        }

        [Fact]
        public void PromptedRunAsksAgainUntilEachAnswerIsValid()
        {
            // Each prompt is expected twice, so the typed text gives one rejected answer before an
            // accepted one: the empty folder, then x before y, then ab before out.csv. The final k
            // is the last key.
            var output = Run(emptyFolder, string.Format("{0}\n{1}\nxyab\nout.csv\nk", emptyFolder, resultsFolder));

            Assert.Equal(2, Count(output, "Please enter valid tests result folder path:"));
            Assert.Equal(2, Count(output, "Do you wish to start parsing? (y/n)"));
            Assert.Equal(2, Count(output, "Please enter a filename for the output csv (at least 3 chars long):"));
            Assert.Equal(ExpectedSummary, File.ReadAllLines(Path.Combine(resultsFolder, "out.csv")));
            // A custom name is used instead of the default file, not in addition to it.
            Assert.False(File.Exists(Path.Combine(resultsFolder, "_parsed_results.csv")));
        }

        [Fact]
        public void PromptedRunAnsweredNoWritesNothing()
        {
            Run(emptyFolder, string.Format("{0}\nn", resultsFolder));

            Assert.Empty(Directory.GetFiles(resultsFolder, "*.csv"));
        }

        static int Count(string text, string part)
        {
            // Split gives one more part than there are non-overlapping matches; for example, two
            // matches give three parts.
            return text.Split(part).Length - 1;
        }

        void WriteJtl(string name, params string[] rows)
        {
            File.WriteAllLines(Path.Combine(resultsFolder, name),
                new[] { "timeStamp,elapsed,label,responseCode" }.Concat(rows));
        }

        static string Run(string workingDirectory, string typed)
        {
            var program = Path.Combine(AppContext.BaseDirectory, "JtlResultsExtractor.dll");
            // script runs dotnet in a pseudo-terminal so that Console.ReadKey has a terminal. -q
            // silences its banner, -e passes on the child's exit status, -c gives the command, and
            // /dev/null discards the typescript.
            var startInfo = new ProcessStartInfo("script",
                new[] { "-qec", string.Format("dotnet \"{0}\"", program), "/dev/null" })
            {
                WorkingDirectory = workingDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using (var process = Process.Start(startInfo))
            {
                // Reading starts before any input is written, so a full output pipe cannot stall
                // the child while the test waits.
                var output = process.StandardOutput.ReadToEndAsync();
                process.StandardInput.Write(typed);
                process.StandardInput.Flush();
                var exited = process.WaitForExit(60000);
                if (false == exited)
                {
                    // Kill the whole process tree, script and dotnet, before the assert fails the
                    // test.
                    process.Kill(true);
                }
                Assert.True(exited, "The program did not exit.");
                return output.Result;
            }
        }
    }
}
