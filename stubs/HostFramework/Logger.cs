// Stand-in for the host's Torritix.SupportAssist.Client.Logger, written from the plug-in's calls:
// lines "time level logger: message" to standard error.
namespace Torritix.SupportAssist.Client.Logger
{
    public interface ILogger
    {
        void Debug(string message);
        void Info(string message);
        void Warning(string message);
        void Error(string message);
    }

    public static class LogManager
    {
        public static ILogger GetLogger(Type type) => new ConsoleLogger(type.Name);

        public static ILogger GetLogger(string name) => new ConsoleLogger(name);

        private sealed class ConsoleLogger(string name) : ILogger
        {
            public void Debug(string message) => Write("DEBUG", message);
            public void Info(string message) => Write("INFO", message);
            public void Warning(string message) => Write("WARN", message);
            public void Error(string message) => Write("ERROR", message);

            private void Write(string level, string message) =>
                Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {name}: {message}");
        }
    }
}
