/*
 * The command-line entry point checks for exactly four arguments (log group, start date, end date,
 * folder) and parses the dates. It reads the thread count and poll interval from application
 * settings, runs CWLogDownload and prints how many files were written. Any exception from parsing
 * or downloading is reported as a single error line.
 */
using System.Configuration;

using Amazon.CloudWatchLogs.Model;
using Amazon.CloudWatchLogs;

namespace QualaRia.AWS.Utils
{
    class Program
    {
        static void Main(string[] args)
        {
            // With no arguments, or a first argument of -help in any letter case, the program
            // prints usage and exits.
            if (args.Length == 0 || String.Compare(args[0], "-help", ignoreCase: true) == 0)
            {
                Help();
                return;
            }

            if (args.Length != 4)
            {
                Console.WriteLine("Invalid parameters.");
                Help();
                return;
            }

            try
            {
                var logGroupName = args[0];
                // Dates are parsed with the current culture, so 5/1/2024 may be read as the first
                // of May or the fifth of January depending on the machine.
                var startDate = DateTime.Parse(args[1]);
                var endDate = DateTime.Parse(args[2]);
                var downloadFolder = args[3];
                var count = GetLogs(logGroupName, startDate, endDate, downloadFolder);

                Console.WriteLine("{0} logs have been downloaded.", count);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: {0}", e.Message);
            }
        }

        static void Help()
        {
            Console.WriteLine("Utility to download CloudWatch logs from AWS.");
            Console.WriteLine("Syntax:");
            Console.WriteLine("  gcwl <log group name> <start date> <end date> <download folder>");
            Console.WriteLine("Parameters:");
            Console.WriteLine("  log group name   - AWS log group name");
            Console.WriteLine("  start date       - Start date from when logs are required");
            Console.WriteLine("  end date         - End date till when logs are required");
            Console.WriteLine("  download folder  - Folder where logs will be written. Folder must exist.");
            Console.WriteLine("Example:");
            Console.WriteLine("  dotnet gcwl.dll \"/aws/lambda/logtest\" 5/1/2024 5/7/2024 .");
            Console.WriteLine("(c) Jane Example, 2024.");
            Console.WriteLine("Web: https://tools.example");
            Console.WriteLine("Mail: contact@tools.example");
        }

        static int GetLogs(string logGroupName, DateTime startDate, DateTime endDate, string downloadFolder)
        {
            // These default to one concurrent download and a 2000 ms poll interval when a setting
            // is absent or not a valid integer.
            var maxThreadCount = GetAppSetting<int>("ThreadCount", 1);
            var taskWaitTimeMS = GetAppSetting<int>("TaskWaitTimeMS", 2000);

            // The using block disposes the client only after Download has waited for every task.
            using (CWLogDownload tool = new CWLogDownload(logGroupName, startDate, endDate, downloadFolder, maxThreadCount, taskWaitTimeMS))
            {
                tool.Download();
                return tool.DownloadFileCount;
            }
        }

        static T GetAppSetting<T>(string key, T defaultValue)
        {
            try
            {
                // A missing key yields null, which Convert.ChangeType cannot convert to a value
                // type such as int, so it throws and the default is returned. Text such as abc
                // fails the same way.
                return (T)Convert.ChangeType(ConfigurationManager.AppSettings[key], typeof(T));
            }
            catch
            {
                return defaultValue;
            }
        }
    }
}
