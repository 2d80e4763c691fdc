// Stand-in for the AWS SDK's CloudWatch Logs request and response types: only the members gcwl uses.
namespace Amazon.CloudWatchLogs.Model
{
    public class DescribeLogStreamsRequest
    {
        public string? LogGroupName { get; set; }
        public OrderBy? OrderBy { get; set; }
        public string? NextToken { get; set; }
    }

    public class DescribeLogStreamsResponse
    {
        public List<LogStream> LogStreams { get; set; } = new List<LogStream>();
        public string? NextToken { get; set; }
    }

    public class LogStream
    {
        public string LogStreamName { get; set; } = "";
        public DateTime FirstEventTimestamp { get; set; }
        public DateTime LastEventTimestamp { get; set; }
    }

    public class GetLogEventsRequest
    {
        public string? LogGroupName { get; set; }
        public string? LogStreamName { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        // Events always come oldest first here.
        public bool StartFromHead { get; set; }
        public string? NextToken { get; set; }
    }

    public class GetLogEventsResponse
    {
        public List<OutputLogEvent> Events { get; set; } = new List<OutputLogEvent>();
        public string? NextForwardToken { get; set; }
    }

    public class OutputLogEvent
    {
        /// <summary>
        /// The SDK gives this as milliseconds since the epoch in a long; this stub uses DateTime.
        /// </summary>
        public DateTime Timestamp { get; set; }
        public string Message { get; set; } = "";
    }
}
