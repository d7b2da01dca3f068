// Stand-in for the host's library CECommon: the progress messages an activity reports to the host.
namespace CECommon
{
    public enum ProgressTypes
    {
        Activity_Document,
        Warning,
        Error
    }

    public class ProgressMessage
    {
        public ProgressMessage(string message, int processId, ProgressTypes type)
        {
            Message = message;
            ProcessId = processId;
            Type = type;
        }

        public string Message { get; }
        public int ProcessId { get; }
        public ProgressTypes Type { get; }
    }

    public class ConsoleProgress<T> : IProgress<T>
    {
        private readonly Action<T> handler;

        public ConsoleProgress(Action<T> handler)
        {
            this.handler = handler;
        }

        public void Report(T value)
        {
            handler(value);
        }
    }
}
