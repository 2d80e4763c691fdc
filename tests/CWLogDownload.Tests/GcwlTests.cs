using Xunit;

namespace QualaRia.AWS.Utils.Tests
{
    // One class: the console and the environment belong to the whole process.
    public class GcwlTests: IDisposable
    {
        private const string Group = "/aws/lambda/logtest";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test writes into its own empty
        /// folder, and Dispose removes it.
        /// </summary>
        private readonly string m_folder = Directory.CreateTempSubdirectory("gcwl").FullName;

        public GcwlTests()
        {
            // The stub client reads its log groups from this file, which must be copied next to
            // the test assembly.
            Environment.SetEnvironmentVariable("CLOUDWATCH_LOGS_DATA", Path.Combine(AppContext.BaseDirectory, "logtest.json"));
        }

        public void Dispose()
        {
            Directory.Delete(m_folder, true);
        }

        /// <summary>
        /// Runs the program as from the command line, so argument parsing and error printing are
        /// tested too.
        /// </summary>
        private static string Run(params string[] args)
        {
            var output = new StringWriter();
            Console.SetOut(output);
            typeof(CWLogDownload).Assembly.EntryPoint!.Invoke(null, new object[] { args });
            return output.ToString();
        }

        private string[] Files()
        {
            // Sorted so that the expected arrays do not depend on the order the file system lists
            // files in.
            return Directory.GetFiles(m_folder).Select(f => Path.GetFileName(f)).Order().ToArray();
        }

        [Fact]
        public void HelpPrintsSyntax()
        {
            Assert.Contains("Syntax:", Run());
            Assert.Contains("Syntax:", Run("-help"));
        }

        [Fact]
        public void WrongArgumentCountPrintsInvalidParameters()
        {
            var output = Run(Group, "2024-05-01");
            Assert.StartsWith("Invalid parameters.", output);
            Assert.Contains("Syntax:", output);
        }

        [Fact]
        public void DownloadWritesOneFilePerStreamInRange()
        {
            var output = Run(Group, "2024-05-01", "2024-05-07", m_folder);

            // This stream starts after the end date, so it gets a message but no file.
            Assert.Contains("Skipping downloading logs for 2024/05/09/[$LATEST]5a93b0,", output);
            Assert.EndsWith("3 logs have been downloaded." + Environment.NewLine, output);
            Assert.Equal(new[] { "2024-04-30-[$LATEST]3b61e9", "2024-05-02-[$LATEST]8f2c1a", "2024-05-05-[$LATEST]d04e77" }, Files());
            // A stream that begins before the range and ends after it keeps only its events in the range.
            Assert.Equal(new[] { $"{new DateTime(2024, 5, 1, 0, 0, 1)}, END RequestId: 7d15" },
                File.ReadAllLines(Path.Combine(m_folder, "2024-04-30-[$LATEST]3b61e9")));
            Assert.Equal(new[]
            {
                $"{new DateTime(2024, 5, 2, 9, 15, 0)}, START RequestId: 41b7",
                $"{new DateTime(2024, 5, 2, 9, 15, 1)}, Reading order 1001",
                $"{new DateTime(2024, 5, 2, 9, 15, 2)}, Order 1001 shipped",
                $"{new DateTime(2024, 5, 2, 9, 15, 3)}, END RequestId: 41b7",
                $"{new DateTime(2024, 5, 2, 9, 15, 4)}, REPORT RequestId: 41b7 Duration: 812.40 ms"
            }, File.ReadAllLines(Path.Combine(m_folder, "2024-05-02-[$LATEST]8f2c1a")));
            Assert.Equal(new[]
            {
                $"{new DateTime(2024, 5, 5, 18, 40, 10)}, START RequestId: 9c02",
                $"{new DateTime(2024, 5, 5, 18, 40, 11)}, END RequestId: 9c02"
            }, File.ReadAllLines(Path.Combine(m_folder, "2024-05-05-[$LATEST]d04e77")));
        }

        [Theory]
        [InlineData("/aws/lambda/missing", "2024-05-01", "The specified log group does not exist.")]
        [InlineData(Group, "first of May", "not recognized as a valid DateTime")]
        public void ErrorPrintsMessageAndNoCount(string group, string startDate, string message)
        {
            var output = Run(group, startDate, "2024-05-07", m_folder);

            Assert.StartsWith("Error: ", output);
            Assert.Contains(message, output);
            // The count line is only printed after a run that did not fail as a whole.
            Assert.DoesNotContain("downloaded", output);
        }

        [Fact]
        public void DownloadErrorIsReportedForItsStream()
        {
            // The folder does not exist, so each stream's write fails on its own, and none is
            // counted.
            var output = Run(Group, "2024-05-01", "2024-05-07", Path.Combine(m_folder, "missing"));

            Assert.Contains("Error downloading logs for 2024/05/02/[$LATEST]8f2c1a: Could not find a part of the path", output);
            Assert.EndsWith("0 logs have been downloaded." + Environment.NewLine, output);
        }

        [Fact]
        public void SeveralThreadsDownloadTheStreamsInRange()
        {
            using (var tool = new CWLogDownload(Group, new DateTime(2024, 5, 1), new DateTime(2024, 5, 7), m_folder, 3, 100))
            {
                tool.Download();
                Assert.Equal(3, tool.DownloadFileCount);
            }
            Assert.Equal(3, Files().Length);
        }
    }
}
