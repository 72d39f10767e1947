// Stand-in for the Torritix registration service, written from the plug-in's calls: registrations in memory,
// assets from assets.json beside it; every answer is computed from the request and what it holds.
// Usage: dotnet run --project stubs/RegistrationServer [-- http://localhost:5738]
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Utilities;

RegistrationServer.Create(args.FirstOrDefault() ?? RegistrationServer.DefaultUrl).Run();

public static class RegistrationServer
{
    public const string DefaultUrl = "http://localhost:5738";
    private static readonly JsonSerializerOptions Json = JsonSerializerOptionsUtility.JsonSerializeEncoderOptions();

    private sealed class Registration
    {
        public string Id { get; } = Guid.NewGuid().ToString();
        public required string ServiceTag { get; init; }
        public required ClientDto Client { get; set; }
        public string? ConnectionString { get; set; }
        public string? Passcode { get; set; }
        public bool IsAnonymous => Client.ProviderType == "Anonymous";
    }

    public static WebApplication Create(string url)
    {
        var app = WebApplication.CreateBuilder().Build();
        app.Urls.Add(url);
        var registrations = new Dictionary<string, Registration>();
        var assets = JsonSerializer.Deserialize<List<AssetResponse>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "assets.json")), Json)!;

        Registration? ByTag(string? tag) => registrations.Values.FirstOrDefault(r => r.ServiceTag == tag);

        app.MapPost("/registration", async (HttpRequest request) =>
        {
            var client = await Body<ClientDto>(request);
            if (string.IsNullOrEmpty(Header(request, "AuthToken")))
                return Error(401, "4001", "AuthToken header missing.");
            if (string.IsNullOrEmpty(client?.Device?.ServiceTag))
                return Error(400, "4002", "Device.ServiceTag missing.");
            if (client.SubClientType == "COMMERCIAL"
                && (!(Header(request, "symKey") is { } symKey && symKey.StartsWith("SYM ") && !string.IsNullOrWhiteSpace(symKey[4..])) || !long.TryParse(Header(request, "ntpValue"), out _)))
                return Error(400, "4003", "symKey or ntpValue header missing.");
            lock (registrations)
            {
                var old = ByTag(client.Device.ServiceTag);
                registrations.Remove(old?.Id ?? string.Empty);
                var registration = new Registration { ServiceTag = client.Device.ServiceTag, Client = client, ConnectionString = old?.ConnectionString };
                registrations[registration.Id] = registration;
                return Answer(registration, client.EnableConnectivity);
            }
        });

        app.MapPut("/registration", (HttpRequest request) => Update(request, false));
        app.MapPatch("/registration", (HttpRequest request) => Update(request, true));

        async Task<IResult> Update(HttpRequest request, bool needsBearer)
        {
            var client = await Body<ClientDto>(request);
            if (needsBearer && Header(request, "Authorization")?.StartsWith("Bearer ") != true)
                return Error(401, "4004", "Authorization header missing.");
            lock (registrations)
            {
                if (client?.RegistrationId == null || !registrations.TryGetValue(client.RegistrationId, out var registration))
                    return Error(404, "4005", "Registration is not known.");
                var kept = registration.Client;
                client.PrimaryContact ??= kept.PrimaryContact;
                client.SecondaryContact ??= kept.SecondaryContact;
                client.Shipping ??= kept.Shipping;
                client.Device ??= kept.Device;
                client.Device!.DeviceKey ??= kept.Device?.DeviceKey;
                registration.Client = client;
                return Answer(registration, client.EnableConnectivity);
            }
        }

        app.MapDelete("/registration", async (HttpRequest request) =>
        {
            var deRegister = await Body<DeRegisterDto>(request);
            lock (registrations)
            {
                registrations.Remove(deRegister?.Id ?? string.Empty);
            }
            return Results.Json(new DeRegisterDto { Id = deRegister?.Id, RegistrationStatus = "DEREGISTERED" }, Json);
        });

        app.MapGet("/contacts", (HttpRequest request) =>
        {
            if (string.IsNullOrEmpty(Header(request, "accessToken")))
                return Error(401, "4004", "accessToken header missing.");
            lock (registrations)
            {
                if (ByTag(Header(request, "DeviceID")) is not { } registration)
                    return Error(404, "4005", "Registration is not known.");
                var client = registration.Client;
                return Results.Json(new ClientDto
                {
                    RegistrationId = registration.Id, PrimaryContact = client.PrimaryContact, SecondaryContact = client.SecondaryContact, Shipping = client.Shipping
                }, Json);
            }
        });

        app.MapGet("/assets", (string? serviceTag, bool? retailInfo) =>
        {
            lock (registrations)
            {
                bool registered = ByTag(serviceTag) is { IsAnonymous: false };
                return Results.Json(assets.Where(a => a.ServiceTag == serviceTag).Select(a => new AssetResponse
                {
                    ServiceTag = a.ServiceTag, CompanyNumber = a.CompanyNumber, LocalChannel = a.LocalChannel, ProductLOB = a.ProductLOB,
                    ShippedDate = a.ShippedDate, ProductLineDescription = a.ProductLineDescription,
                    RetailInfo = retailInfo == true ? new RetailInfo { RetailTag = a.RetailInfo?.RetailTag == true, RetailTagRegistration = registered } : null
                }).ToList(), Json);
            }
        });

        IResult Passcode(string? serviceTag)
        {
            lock (registrations)
            {
                if (ByTag(serviceTag) is not { } registration)
                    return Error(404, "4005", "Registration is not known.");
                registration.Passcode ??= RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
                return Results.Json(new TorritixConnectResponse { Passcode = registration.Passcode, SatcStatus = "", OpenSR = "", Type = "TorritixConnect" }, Json);
            }
        }

        app.MapGet("/connect", (string? serviceTag) => Passcode(serviceTag));
        app.MapGet("/satd/connect", (string? serviceTag) => Passcode(serviceTag));

        app.MapPut("/satd/identity", async (HttpRequest request) =>
        {
            var identity = await Body<IdentityChangeDto>(request);
            string message;
            try
            {
                message = Encoding.UTF8.GetString(Convert.FromBase64String(Header(request, "authMsg") ?? string.Empty));
            }
            catch (FormatException)
            {
                return Error(400, "4006", "authMsg is not base64.");
            }
            lock (registrations)
            {
                var parts = message.Split(',');
                if (parts.Length != 2 || !registrations.TryGetValue(parts[1], out var registration) || registration.ServiceTag != parts[0])
                    return Error(404, "4005", "authMsg names no live registration.");
                if (!Verifies(message, Header(request, "authToken"), registration.Client.Device?.DeviceKey))
                    return Error(401, "4007", "authToken signature does not verify against the device key.");
                if (!long.TryParse(Header(request, "ntpValue"), out long ntp) || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ntp) > 300)
                    return Error(400, "4010", "ntpValue is not within 5 minutes of the server time.");
                if (identity?.Device?.DeviceKey is not { Modulus.Length: > 0, Exponent.Length: > 0 } newKey)
                    return Error(400, "4008", "Device.DeviceKey missing.");
                registration.Client.Device!.DeviceKey = newKey;
                return Results.Json(new IdentityChangeDto { RegistrationId = registration.Id, RegistrationStatus = "KeyAcknowleged" }, Json);
            }
        });

        return app;
    }

    private static bool Verifies(string message, string? authToken, DeviceKeyDto? key)
    {
        if (authToken?.StartsWith("SGN ") != true || key?.Modulus == null || key.Exponent == null)
            return false;
        try
        {
            using var rsa = RSA.Create(new RSAParameters { Modulus = Convert.FromBase64String(key.Modulus), Exponent = Convert.FromBase64String(key.Exponent) });
            return rsa.VerifyData(Encoding.UTF8.GetBytes(message), Convert.FromBase64String(authToken[4..]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static IResult Answer(Registration registration, bool enableConnectivity)
    {
        if (enableConnectivity)
            registration.ConnectionString ??= $"HostName=hub.torritix.example;DeviceId={registration.ServiceTag};SharedAccessKey={Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))}";
        return Results.Json(new ClientDto
        {
            RegistrationId = registration.Id,
            Device = new DeviceDto { ServiceTag = registration.ServiceTag, Provisioning = new ProvisioningDeviceDto { ConnectionString = registration.ConnectionString } }
        }, Json);
    }

    private static string? Header(HttpRequest request, string name) => request.Headers.TryGetValue(name, out var value) ? value.ToString() : null;

    private static async Task<T?> Body<T>(HttpRequest request)
    {
        try
        {
            return await JsonSerializer.DeserializeAsync<T>(request.Body, Json);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new ClientDto { ErrorCode = code, ErrorMessage = message }, Json, statusCode: status);
}
