// Stand-in for the host's Torritix.SupportAssist.Client.Utilities, written from the plug-in's calls.
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Torritix.SupportAssist.Client.DomainModel;

namespace Torritix.SupportAssist.Client.Utilities
{
    public static class TaskExtensions
    {
        public static T GetAsyncResult<T>(this Task<T> task, bool continueOnCapturedContext = true) =>
            task.ConfigureAwait(continueOnCapturedContext).GetAwaiter().GetResult();

        public static void GetAsyncResult(this Task task, bool continueOnCapturedContext = true) =>
            task.ConfigureAwait(continueOnCapturedContext).GetAwaiter().GetResult();
    }

    public static class DateTimeExtensions
    {
        /// <summary>Seconds since the Unix epoch.</summary>
        public static long ToUnixTimeStamp(this DateTime dateTime) => new DateTimeOffset(dateTime).ToUnixTimeSeconds();
    }

    public static class StringExtensions
    {
        public static bool EqualsIgnoreCase(this string? value, string? other) => string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
    }

    public static class ExtensionUtility
    {
        public static bool GetBoolValueFromString(string? value, bool defaultValue) => bool.TryParse(value, out bool result) ? result : defaultValue;
    }

    public static class EnumUtility<T> where T : struct, Enum
    {
        /// <summary>The value of that name, ignoring case; default when it does not parse.</summary>
        public static T Parse(string? value) => Enum.TryParse(value, true, out T result) ? result : default;
    }

    public static class DeviceDetailsExtensions
    {
        /// <summary>With mode TOKEN, a SHA-256 hex token of the device name; else the name.</summary>
        public static string? GetHostNameByPii(this DeviceDetails deviceDetails, string mode) =>
            mode == "TOKEN" && deviceDetails.DeviceName != null
                ? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(deviceDetails.DeviceName))).ToLowerInvariant()
                : deviceDetails.DeviceName;
    }

    public static class Iso3166Helper
    {
        // ISO 3166-1: each alpha-2 code followed by its numeric code.
        private const string Codes =
            "AD020AE784AF004AG028AI660AL008AM051AO024AQ010AR032AS016AT040AU036AW533AX248AZ031BA070BB052BD050BE056BF854BG100BH048BI108" +
            "BJ204BL652BM060BN096BO068BQ535BR076BS044BT064BV074BW072BY112BZ084CA124CC166CD180CF140CG178CH756CI384CK184CL152CM120CN156" +
            "CO170CR188CU192CV132CW531CX162CY196CZ203DE276DJ262DK208DM212DO214DZ012EC218EE233EG818EH732ER232ES724ET231FI246FJ242FK238" +
            "FM583FO234FR250GA266GB826GD308GE268GF254GG831GH288GI292GL304GM270GN324GP312GQ226GR300GS239GT320GU316GW624GY328HK344HM334" +
            "HN340HR191HT332HU348ID360IE372IL376IM833IN356IO086IQ368IR364IS352IT380JE832JM388JO400JP392KE404KG417KH116KI296KM174KN659" +
            "KP408KR410KW414KY136KZ398LA418LB422LC662LI438LK144LR430LS426LT440LU442LV428LY434MA504MC492MD498ME499MF663MG450MH584MK807" +
            "ML466MM104MN496MO446MP580MQ474MR478MS500MT470MU480MV462MW454MX484MY458MZ508NA516NC540NE562NF574NG566NI558NL528NO578NP524" +
            "NR520NU570NZ554OM512PA591PE604PF258PG598PH608PK586PL616PM666PN612PR630PS275PT620PW585PY600QA634RE638RO642RS688RU643RW646" +
            "SA682SB090SC690SD729SE752SG702SH654SI705SJ744SK703SL694SM674SN686SO706SR740SS728ST678SV222SX534SY760SZ748TC796TD148TF260" +
            "TG768TH764TJ762TK772TL626TM795TN788TO776TR792TT780TV798TW158TZ834UA804UG800UM581US840UY858UZ860VA336VC670VE862VG092VI850" +
            "VN704VU548WF876WS882YE887YT175ZA710ZM894ZW716";

        /// <summary>The numeric code of an alpha-2 code, alone or on either side of ':' or '-'; "0" when unknown.</summary>
        public static string NumericIsoCode(string? country)
        {
            foreach (var part in (country ?? string.Empty).Split(':', '-'))
            {
                var alpha2 = part.Trim().ToUpperInvariant();
                for (int i = 0; alpha2.Length == 2 && i < Codes.Length; i += 5)
                {
                    if (string.CompareOrdinal(Codes, i, alpha2, 0, 2) == 0)
                    {
                        return Codes.Substring(i + 2, 3);
                    }
                }
            }
            return "0";
        }
    }

    public class CultureLookup
    {
        public string? Language { get; set; }
        public string? Culture { get; set; }
    }

    public static class ApplicationConstants
    {
        /// <summary>Languages the SupportAssist server registers in.</summary>
        public static readonly List<string> SupportedLanguages =
            ["en", "ar", "cs", "da", "de", "el", "es", "fi", "fr", "he", "hu", "it", "ja", "ko", "nb", "nl", "pl", "pt", "ru", "sk", "sl", "sv", "tr", "zh"];

        /// <summary>The culture a language registers with by default.</summary>
        public static readonly List<CultureLookup> DefaultCultureLookup =
        [
            new() { Language = "zh", Culture = "CN" },
            new() { Language = "pt", Culture = "BR" },
            new() { Language = "ar", Culture = "SA" },
            new() { Language = "nb", Culture = "NO" },
        ];
    }

    public static class JsonSerializerOptionsUtility
    {
        private static readonly JsonSerializerOptions Options = new()
        {
            PropertyNameCaseInsensitive = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Converters = { new JsonStringEnumConverter() },
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        public static JsonSerializerOptions JsonSerializeEncoderOptions() => Options;
    }

    public static class CommonUtility
    {
        public static DebugLogsRequest GetDebugLogInfo(EDebugLogType logType) => new() { LogType = logType };
    }

    public static class RetryPolicyManager
    {
        /// <summary>Runs the action; while RetryWhen holds and attempts remain, OnBeginRetry and, if it allows, runs again.</summary>
        public static Task<T> ExecuteAsync<T>(Func<T> action, Action<RetryOptions<T>> configure)
        {
            var options = new RetryOptions<T>();
            configure(options);
            T result = action();
            int retryCount = 0;
            while (retryCount < options.Attempts && options.ShouldRetry(result, retryCount))
            {
                retryCount++;
                if (!options.BeginRetry(result, retryCount))
                {
                    break;
                }
                result = action();
            }
            return Task.FromResult(options.EndRetry(result, retryCount));
        }
    }

    public class RetryOptions<T>
    {
        internal int Attempts { get; private set; }
        internal Func<T, int, bool> ShouldRetry { get; private set; } = (_, _) => false;
        internal Func<T, int, bool> BeginRetry { get; private set; } = (_, _) => true;
        internal Func<T, int, T> EndRetry { get; private set; } = (result, _) => result;

        public RetryOptions<T> RetryWhen(Func<T, int, bool> condition) { ShouldRetry = condition; return this; }
        public RetryOptions<T> OnBeginRetry(Func<T, int, bool> onBegin) { BeginRetry = onBegin; return this; }
        public RetryOptions<T> RetryAttempts(int attempts) { Attempts = attempts; return this; }
        public RetryOptions<T> OnEndRetry(Func<T, int, T> onEnd) { EndRetry = onEnd; return this; }
    }

    /// <summary>The service keys per environment (stand-in strings here), and the key that decrypts endPoints.json.</summary>
    public class TorritixServerAccessProvider
    {
        public const string AccessProviderKey = "registration-plugin-access-provider-key";
        public static TorritixServerAccessProvider Instance { get; } = new();

        public string SITSASRegistrationEApiKey => nameof(SITSASRegistrationEApiKey);
        public string UATSASRegistrationEApiKey => nameof(UATSASRegistrationEApiKey);
        public string PRODSASRegistrationEApiKey => nameof(PRODSASRegistrationEApiKey);
        public string SITRegistrationEapiAccessCard => nameof(SITRegistrationEapiAccessCard);
        public string UATRegistrationEapiAccessCard => nameof(UATRegistrationEapiAccessCard);
        public string PRODRegistrationEapiAccessCard => nameof(PRODRegistrationEapiAccessCard);
        public string SITGetRegistrationEApiKey => nameof(SITGetRegistrationEApiKey);
        public string UATGetRegistrationEApiKey => nameof(UATGetRegistrationEApiKey);
        public string PRODGetRegistrationEApiKey => nameof(PRODGetRegistrationEApiKey);
        public string SITGetRegistrationAccessCard => nameof(SITGetRegistrationAccessCard);
        public string UATGetRegistrationAccessCard => nameof(UATGetRegistrationAccessCard);
        public string PRODGetRegistrationAccessCard => nameof(PRODGetRegistrationAccessCard);
        public string SITDeviceAssetAccessCard => nameof(SITDeviceAssetAccessCard);
        public string UATDeviceAssetAccessCard => nameof(UATDeviceAssetAccessCard);
        public string PRODDeviceAssetAccessCard => nameof(PRODDeviceAssetAccessCard);
        public string SITDeviceAssetEApiKey => nameof(SITDeviceAssetEApiKey);
        public string UATDeviceAssetEApiKey => nameof(UATDeviceAssetEApiKey);
        public string PRODDeviceAssetEApiKey => nameof(PRODDeviceAssetEApiKey);
        public string SITTorritixConnectAccessCard => nameof(SITTorritixConnectAccessCard);
        public string UATTorritixConnectAccessCard => nameof(UATTorritixConnectAccessCard);
        public string PRODTorritixConnectAccessCard => nameof(PRODTorritixConnectAccessCard);
        public string SITTorritixConnectEApiKey => nameof(SITTorritixConnectEApiKey);
        public string UATTorritixConnectEApiKey => nameof(UATTorritixConnectEApiKey);
        public string[] PRODTorritixConnectEApiKey => [nameof(PRODTorritixConnectEApiKey) + "1", nameof(PRODTorritixConnectEApiKey) + "2"];
        public string SITSatdTorritixGatewayEApiKey => nameof(SITSatdTorritixGatewayEApiKey);
        public string UATSatdTorritixGatewayEApiKey => nameof(UATSatdTorritixGatewayEApiKey);
        public string[] PRODSatdTorritixGatewayEApiKey => [nameof(PRODSatdTorritixGatewayEApiKey) + "1", nameof(PRODSatdTorritixGatewayEApiKey) + "2"];
    }
}
