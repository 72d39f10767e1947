// Stand-in for the host's Torritix.SupportAssist.Client.Utilities.StateLogger, written from the plug-in's calls:
// registration status codes, and state loggers that log each state line and keep it.
using Torritix.SupportAssist.Client.DomainModel.AddLogger;
using Torritix.SupportAssist.Client.Logger;

namespace Torritix.SupportAssist.Client.Utilities.StateLogger
{
    public class RegistrationStatus
    {
        public string? Code { get; set; }
        public string? Description { get; set; }
    }

    public static class RegistrationConstants
    {
        public static RegistrationStatus SuccessCode => New("0", "Registered");
        public static RegistrationStatus InvalidDomain => New("1001", "Invalid domain");
        public static RegistrationStatus PrivacySettingNotExists => New("1002", "Privacy setting is off");
        public static RegistrationStatus UnKownSystemError => New("1003", "Unknown system error");
        public static RegistrationStatus ServerTimeNotExists => New("1004", "Server time not available");
        public static RegistrationStatus CertificateApiFailure => New("1005", "RSA key generation failed");
        public static RegistrationStatus MissingConnectionString => New("1006", "Connection string missing");
        public static RegistrationStatus JwtCallFailure => New("1007", "JWT not available");
        public static RegistrationStatus InvalidServiceTag => New("1008", "Invalid service tag");

        private static RegistrationStatus New(string code, string description) => new() { Code = code, Description = description };
    }

    public interface ISystemStateLogger
    {
        void LogRegistryState(string state, LogOwners owner, SystemStateLogLevel level);
    }

    public class ConsumerStateLogger : ISystemStateLogger
    {
        /// <summary>Every state line logged, by either flavour.</summary>
        public static List<string> Kept { get; } = new();

        private readonly ILogger _logger;

        public ConsumerStateLogger() => _logger = LogManager.GetLogger(GetType());

        public void LogRegistryState(string state, LogOwners owner, SystemStateLogLevel level)
        {
            _logger.Info($"{owner} {level} {state}");
            lock (Kept)
            {
                Kept.Add($"{owner} {level} {state}");
            }
        }
    }

    public class CommercialStateLogger : ConsumerStateLogger;
}
