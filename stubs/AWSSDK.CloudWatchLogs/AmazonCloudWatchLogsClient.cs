// Stand-in for the AWS SDK's CloudWatch Logs client and the CloudWatch Logs service.
// It reads the log groups from the JSON file named by the environment variable CLOUDWATCH_LOGS_DATA:
// log group name -> log stream name -> list of events (Timestamp, Message).
using System.Text.Json;

using Amazon.CloudWatchLogs.Model;

namespace Amazon.CloudWatchLogs
{
    public sealed class OrderBy
    {
        public static readonly OrderBy LastEventTime = new OrderBy();
    }

    public class AmazonCloudWatchLogsClient: IDisposable
    {
        // Small pages, so that the callers' paging loops run on small data.
        private const int PageSize = 2;

        public Task<DescribeLogStreamsResponse> DescribeLogStreamsAsync(DescribeLogStreamsRequest request)
        {
            return Task.Run(() =>
            {
                var streams = LoadGroup(request.LogGroupName).Select(s => new LogStream
                {
                    LogStreamName = s.Key,
                    FirstEventTimestamp = s.Value.Min(e => e.Timestamp),
                    LastEventTimestamp = s.Value.Max(e => e.Timestamp)
                }).OrderBy(s => s.LogStreamName, StringComparer.Ordinal).ToList();

                if (request.OrderBy == OrderBy.LastEventTime)
                {
                    streams = streams.OrderBy(s => s.LastEventTimestamp).ToList();
                }

                var page = Page(streams, request.NextToken, out var end);
                return new DescribeLogStreamsResponse { LogStreams = page, NextToken = end < streams.Count ? end.ToString() : null };
            });
        }

        // Events with StartTime <= Timestamp < EndTime, oldest first; the page after the last one is empty.
        public Task<GetLogEventsResponse> GetLogEventsAsync(GetLogEventsRequest request)
        {
            return Task.Run(() =>
            {
                // StartFromHead is ignored here, whereas the service returns the newest events
                // first unless it is true.
                var events = LoadGroup(request.LogGroupName)[request.LogStreamName!]
                    .Where(e => e.Timestamp >= request.StartTime && e.Timestamp < request.EndTime)
                    .OrderBy(e => e.Timestamp).ToList();

                var page = Page(events, request.NextToken, out var end);
                return new GetLogEventsResponse { Events = page, NextForwardToken = end.ToString() };
            });
        }

        public void Dispose()
        {
        }

        // A token is the index of the first item of the page it asks for.
        private static List<T> Page<T>(List<T> items, string? token, out int end)
        {
            var start = token == null ? 0 : int.Parse(token);
            end = Math.Min(start + PageSize, items.Count);
            return items.GetRange(start, end - start);
        }

        private static Dictionary<string, List<OutputLogEvent>> LoadGroup(string? logGroupName)
        {
            var path = Environment.GetEnvironmentVariable("CLOUDWATCH_LOGS_DATA")
                ?? throw new InvalidOperationException("CLOUDWATCH_LOGS_DATA names no data file.");
            var groups = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, List<OutputLogEvent>>>>(File.ReadAllText(path))!;
            if (logGroupName == null || !groups.TryGetValue(logGroupName, out var group))
            {
                // The service raises ResourceNotFoundException with this message; this stub throws
                // InvalidOperationException instead.
                throw new InvalidOperationException("The specified log group does not exist.");
            }
            return group;
        }
    }
}
