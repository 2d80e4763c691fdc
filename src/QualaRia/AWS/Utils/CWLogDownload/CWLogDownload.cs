/*
 * Downloads the events of each log stream in one CloudWatch Logs log group that overlaps a date
 * range, writing each stream to its own text file. Download pages through the group's streams on
 * the calling thread and filters them by their first and last event times. It hands each match to
 * a background task that calls DownloadLogsFromStream. A semaphore sized by maxThreads throttles
 * how many tasks run at once. m_workerCount tracks live tasks so Download can poll until they
 * finish, and m_downloadedCount counts successful files for DownloadFileCount. The shared client
 * is used by every task, so it must not be disposed until Download returns.
 */
using System.IO;

using Amazon.CloudWatchLogs.Model;
using Amazon.CloudWatchLogs;

namespace QualaRia.AWS.Utils
{
    public class CWLogDownload: IDisposable
    {
        public string? LogGroupName { get; set; }
        public DateTime StartDateTime { get; set; }
        public DateTime EndDateTime { get; set; }
        public string? DownloadLocation { get; set; }

        /// <summary>
        /// One client is shared by the listing loop and every download task; Dispose releases it.
        /// </summary>
        private AmazonCloudWatchLogsClient m_client = new AmazonCloudWatchLogsClient();
        private Semaphore m_threadCount;
        /// <summary>
        /// These fields are changed only through Interlocked, and volatile lets the polling loop in
        /// Download see each update.
        /// </summary>
        private volatile int m_workerCount;
        private volatile int m_downloadedCount;
        private int m_taskWaitTimeMS;

        public CWLogDownload(string logGroupName, 
            DateTime startDate, DateTime endDate, 
            string downloadLocation,
            int maxThreads, int taskWaitTimeMS)
        {
            LogGroupName = logGroupName;
            StartDateTime = startDate;
            EndDateTime = endDate;
            DownloadLocation = downloadLocation;
            // The semaphore starts with all maxThreads slots free; the Semaphore constructor
            // throws if maxThreads is below one.
            m_threadCount = new Semaphore(maxThreads, maxThreads);
            m_taskWaitTimeMS = taskWaitTimeMS;
        }

        public void Download()
        {
            // Define the request to list all log streams in the specified log group
            var listLogStreamsRequest = new DescribeLogStreamsRequest
            {
                LogGroupName = LogGroupName,
                OrderBy = OrderBy.LastEventTime
            };

            DescribeLogStreamsResponse? response = null;
            var bIsRequestFinish = false;
            string? nextToken = null;
            // Both counters are reset so that a second Download call on the same instance counts
            // from zero.
            m_workerCount = 0;
            m_downloadedCount = 0;

            do
            {
                if (nextToken != null)
                {
                    listLogStreamsRequest.NextToken = nextToken;
                }

                // Retrieve the log streams
                response = m_client.DescribeLogStreamsAsync(listLogStreamsRequest).Result;

                foreach (var logStream in response.LogStreams)
                {
                    string outFilePath;

                    // Wait for a thread to be available 
                    m_threadCount.WaitOne();

                    // Ignore the log streams which end before or begin after the date range
                    if (logStream.LastEventTimestamp >= StartDateTime && logStream.FirstEventTimestamp <= EndDateTime)
                    {
                        Console.WriteLine("Downloading logs for {0}.", logStream.LogStreamName);
                        // DownloadLocation must already exist, because File.CreateText does not
                        // create folders.
                        outFilePath = Path.Combine(DownloadLocation, GetSanitisedFilename(logStream.LogStreamName));

                        // Update the Thread count
                        Interlocked.Increment(ref m_workerCount);

                        // Download the logs from the specified log stream.
                        Task.Run(() =>
                        {
                            try
                            {
                                // Ensures that a no more than the maximum number of threads downloads files at the same time.
                                m_threadCount.WaitOne();

                                // Do the download operation in background.
                                DownloadLogsFromStream(logStream.LogStreamName, outFilePath);

                                Console.WriteLine("Wrote file {0}.", outFilePath);
                                // Only downloads that completed without an exception reach this
                                // count.
                                Interlocked.Increment(ref m_downloadedCount);
                            }
                            catch (ThreadInterruptedException)
                            {
                            }
                            catch (Exception e)
                            {
                                // Report the failed stream and leave no partial file behind.
                                Console.WriteLine("Error downloading logs for {0}: {1}", logStream.LogStreamName, e.Message);
                                // outFilePath is declared inside the loop, so each task captures
                                // and deletes only its own file.
                                if (File.Exists(outFilePath))
                                {
                                    File.Delete(outFilePath);
                                }
                            }
                            finally
                            {
                                // Always release the semaphore
                                m_threadCount.Release();
                                // Update the Thread count
                                Interlocked.Decrement(ref m_workerCount);
                            }
                        });
                    }
                    else
                    {
                        Console.WriteLine("Skipping downloading logs for {0}, FirstEventTimestamp: {1}, LastEventTimestamp: {2}.",
                            logStream.LogStreamName, logStream.FirstEventTimestamp, logStream.LastEventTimestamp);
                    }

                    // This returns the slot taken at the top of the loop, whether the stream was
                    // queued or skipped.
                    m_threadCount.Release();
                }

                // A null token means the last page of streams has been read.
                if (response.NextToken == null)
                {
                    bIsRequestFinish = true;
                }
                else
                {
                    nextToken = response.NextToken;
                }
            } while (!bIsRequestFinish); // Continue until all log streams are fetched

            //Wait for all threads to finish download.
            while (m_workerCount != 0)
            {
                Thread.Sleep(m_taskWaitTimeMS);
            }
        }

        public int DownloadFileCount { get { return m_downloadedCount; } }
        private string GetSanitisedFilename(string name)
        {
            // Both slash kinds become dashes and asterisks are dropped, so a stream name yields a
            // single file name; for example, a/b*c becomes a-bc.
            return name.Replace("/", "-").Replace("\\", "-").Replace("*", "");
        }

        private void WriteLine(TextWriter writer, string format, params object[] args)
        {
            writer.WriteLine(format, args);
        }

        private void DownloadLogsFromStream(string logStreamName, string outFilePath)
        {
            // Fetch the logs from each log stream within the time range
            var getLogsRequest = new GetLogEventsRequest
            {
                LogGroupName = LogGroupName,
                LogStreamName = logStreamName,
                StartTime = StartDateTime,
                EndTime = EndDateTime,
                StartFromHead = true
            };

            GetLogEventsResponse response = null;
            var bIsRequestFinish = false;            
            string? nextToken = null;

            // CreateText replaces any existing file with the same name.
            using (var writer = File.CreateText(outFilePath))
            {
                do
                {
                    if (nextToken != null)
                    {
                        getLogsRequest.NextToken = nextToken;
                    }

                    response = m_client.GetLogEventsAsync(getLogsRequest).Result;
                    foreach (var logEvent in response.Events)
                    {
                        // Each event becomes one line: its timestamp, a comma, then its message
                        // with surrounding whitespace trimmed.
                        WriteLine(writer, "{0}, {1}", logEvent.Timestamp, logEvent.Message.Trim());
                    }

                    // The loop stops on a missing forward token or on an empty page; the
                    // empty-page check ends it even when a token keeps being returned.
                    if (response.NextForwardToken == null || response.Events.Count == 0)
                    {
                        bIsRequestFinish = true;
                    }
                    else
                    {
                        nextToken = response.NextForwardToken;
                    }
                } while (!bIsRequestFinish); // Continue until all log events are fetched
            }
        }

        public void Dispose()
        {
            if (m_client != null)
            {
                m_client.Dispose();
                // Setting the field to null makes a second Dispose call do nothing.
                m_client = null;
            }
        }
    }
}
