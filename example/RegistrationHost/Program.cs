// The example host: does the SupportAssist agent's part for the Registration plug-in, and no more.
// It loads a state file, builds the agent with the host stand-ins, starts the plug-in, then runs one command a line
// from standard input through IRegistrationManager and prints each result as JSON (logs go to standard error).
// Usage: dotnet run --project example/RegistrationHost -- example/RegistrationHost/consumer.json
using System.Text.Json;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Host;
using Torritix.SupportAssist.Client.Plugin.Registration;
using Torritix.SupportAssist.Client.Utilities;
using Torritix.SupportAssist.Client.Utilities.StateLogger;

// Loads the state named by the first argument, or "consumer.json" when none is given, builds the
// agent on it, starts the Registration plug-in and prints its plug-in info. Each input line then
// runs through a switch: the first word picks the call and the rest is its argument. Every result
// goes through Print with the same serializer options. A JsonException from a bad argument is
// printed, and the loop carries on until input ends.
var json = JsonSerializerOptionsUtility.JsonSerializeEncoderOptions();
var state = CentralDataStore.Load(args.Length > 0 ? args[0] : "consumer.json");
var agent = Agent.WithHostPlugins(state);
// The casts to concrete types let the "state" command read the uploads and notifications these
// plug-ins record.
var fileUpload = (FileUpload)agent.Plugin<IFileUpload>()!;
var notifications = (NotificationManager)agent.Plugin<INotificationManager>()!;
IRegistrationManager registration = new RegistrationManager(agent);
registration.OnStartPlugin();
Print(registration.GetAgentPluginInfo());

while (Console.ReadLine() is { } line)
{
    // The line is split at its first space only, so "login a b" gives the command "login" and the
    // argument "a b". An empty line gives [""], which the "" arm maps to null.
    var parts = line.Trim().Split(' ', 2);
    string argument = parts.Length > 1 ? parts[1] : string.Empty;
    try
    {
        Print(parts[0] switch
        {
            "register" => await registration.RegisterAsync(Request(argument)),
            "anonymous" => await registration.DoAnonymousRegistrationAsync(false),
            "pending" => await Done(registration.PerformPendingRegistrationAsync()),
            "contacts" => await registration.GetContactsAsync(state.AccessToken!),
            "update-contacts" => await registration.UpdateContactsAsync(JsonSerializer.Deserialize<Customer>(argument, json)!, state.AccessToken!),
            "deregister" => await registration.DeRegisterAsync(state.AccessToken!),
            "update-version" => await Done(registration.UpdateVersionAsync()),
            "assets" => await registration.GetAssetDeviceDetailsAsync(),
            "passcode" => await registration.GetTorritixConnectPasscodeAsync(state.AccessToken!),
            "reset" => await Done(registration.ResetRegistrationDetailsAsync()),
            "login" => state.AccessToken = argument,
            "raise" => Run(() => agent.RaiseEvent(argument)),
            "state" => new
            {
                Store = state,
                Events = agent.SubscribedEvents(),
                Uploads = fileUpload.Uploads,
                ProcessedNotifications = notifications.Processed,
                DeletedNotifications = notifications.Deleted,
                StateLog = ConsumerStateLogger.Kept
            },
            "stop" => Run(registration.OnStopPlugin),
            "" => null,
            _ => $"Unknown command {parts[0]}"
        });
    }
    catch (JsonException ex)
    {
        Print($"Bad JSON: {ex.Message}");
    }
}

// An empty argument gives a default request. The stored token fills AccessToken only when the JSON
// left it null.
RegisterRequest Request(string argument)
{
    var request = argument.Length == 0 ? new RegisterRequest() : JsonSerializer.Deserialize<RegisterRequest>(argument, json)!;
    request.AccessToken ??= state.AccessToken;
    return request;
}

// Run and Done turn void work into the string "done", so every switch arm yields a value to print.
static object Run(Action action)
{
    action();
    return "done";
}

static async Task<object> Done(Task task)
{
    await task;
    return "done";
}

void Print(object? value) => Console.WriteLine(JsonSerializer.Serialize(value, json));
