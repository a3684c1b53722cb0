/*
 * Runs the ParserProcess executable that sits beside the test assembly as a child process and
 * checks its exit code, standard output, standard error and the files it writes. Every test goes
 * through Run, which feeds the input on standard input and collects both output streams. The
 * shared job is a PJL-wrapped PostScript document with two pages.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using Xunit;

namespace ParserProcess.Tests
{
    public class ParserProcessTests
    {
        /// <summary>
        /// The two %%Page markers are why the analysis test expects exactly two Page lines.
        /// </summary>
        const string Job = "\u001b%-12345X@PJL JOB\r\n@PJL ENTER LANGUAGE=POSTSCRIPT\r\n%!PS-Adobe-3.0\n%%Page: 1 1\nshowpage\n%%Page: 2 2\nshowpage\n%%EOF\n";

        /// <summary>
        /// Starts the process with all three standard streams redirected and writes the input. It
        /// reads standard output to its end, then standard error, and waits for exit before reading
        /// the exit code.
        /// </summary>
        static (int exitCode, string output, string error) Run(string arguments, string input = "")
        {
            var start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ParserProcess.exe"), arguments)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (var process = Process.Start(start))
            {
                process.StandardInput.Write(input);
                // Closing standard input marks the end of the job, so a child that reads its input
                // to the end can finish.
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEnd();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output, error);
            }
        }

        [Fact]
        public void AnalysisPrintsTheLanguagesAndOneLinePerPage()
        {
            var (exitCode, output, _) = Run($"{Guid.NewGuid()} 0 False False", Job);
            Assert.Equal(0, exitCode);
            // The output is trimmed and split on the platform newline, so it must be exactly these
            // three lines: the detected languages first, then one line per page.
            Assert.Equal(new[] { "Printing Languages:Pjl PostScript", "Page 1", "Page 2" }, output.Trim().Split(new[] { Environment.NewLine }, StringSplitOptions.None));
        }

        [Fact]
        public void PreviewWritesTheFirstPageAsPngInTheJobStore()
        {
            var store = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            var job = Guid.NewGuid();
            // Six arguments, where the last two are the job GUID and the quoted store folder. The
            // preview is expected at store/job.png and nothing on standard output.
            var (exitCode, output, _) = Run($"{Guid.NewGuid()} 36 False True {job} \"{store}\"", Job);
            Assert.Equal(0, exitCode);
            Assert.Equal("", output);
            using (var preview = Image.FromFile(Path.Combine(store, job + ".png")))
                Assert.Equal(new Size(298, 421), preview.Size);
        }

        [Fact]
        public void BadArgumentsAreReportedWithExitCodeMinusOne()
        {
            var (exitCode, _, error) = Run($"{Guid.NewGuid()} 300 False");
            // 255 is the low byte of -1, which is how an exit status of -1 is seen where statuses
            // are kept to one byte. Three arguments are reported as a wrong count.
            Assert.Equal(255, exitCode);
            Assert.Contains("Incorrect count of arguments [3].", error);
            // A first argument that is not a GUID is also refused.
            Assert.Equal(255, Run("not-a-guid 300 False False").exitCode);
        }
    }
}
