/*
 * Carries one progress or log line: its text, a process id (0 by default) and a kind (Normal by
 * default). The nested ConsoleProgress<T> is an IProgress<T> that passes each report to its
 * delegate synchronously.
 */
namespace CECommon.Structures
{
    /// <summary>Progress message kinds.</summary>
    public enum ProgressTypes
    {
        Normal,
        Info,
        Debug,
        Warning,
        Error,
    }

    /// <summary>A progress or log line.</summary>
    public class ProgressMessage
    {
        public ProgressMessage(string message, int processId = 0, ProgressTypes progressType = ProgressTypes.Normal)
        {
            Message = message;
            ProcessId = processId;
            ProgressType = progressType;
        }

        /// <summary>
        /// Takes the kind before the process id and forwards to the main constructor in that
        /// constructor's order, so a caller can set a kind without giving a process id.
        /// </summary>
        public ProgressMessage(string message, ProgressTypes type, int processId = 0) : this(message, processId, type) { }

        public string Message { get; }
        public int ProcessId { get; }
        public ProgressTypes ProgressType { get; }

        public override string ToString() => $"[{ProgressType}] {Message}";

        /// <summary>Hands each report straight to the handler, on the caller's thread.</summary>
        public class ConsoleProgress<T> : IProgress<T>
        {
            private readonly Action<T> handler;

            public ConsoleProgress(Action<T> handler) { this.handler = handler; }

            public void Report(T value) => handler(value);
        }
    }
}
