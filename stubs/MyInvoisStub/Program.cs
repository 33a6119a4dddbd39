// Stand-in for the LHDN MyInvois API, for tests and local runs; not the real service.
// Run: dotnet run --project stubs/MyInvoisStub -- [url] [clientId] [clientSecret]
// or set MYINVOIS_STUB_URL, MYINVOIS_STUB_CLIENT_ID, MYINVOIS_STUB_CLIENT_SECRET.
// Point the POS at it with POS_MYINVOIS_URL=<url>.
using MyInvoisStub;

var url = Arg(0, "MYINVOIS_STUB_URL") ?? "http://127.0.0.1:5081";
var clientId = Arg(1, "MYINVOIS_STUB_CLIENT_ID") ?? "pos-test-client";
var clientSecret = Arg(2, "MYINVOIS_STUB_CLIENT_SECRET") ?? "pos-test-secret";

var app = MyInvoisStubServer.Start(url, clientId, clientSecret);
Console.WriteLine($"MyInvois stand-in listening on {string.Join(", ", app.Urls)} (client id '{clientId}').");
Console.WriteLine($"Point the POS at it: POS_MYINVOIS_URL={url}");
app.WaitForShutdown();

string? Arg(int index, string env) =>
    args.Length > index && !string.IsNullOrWhiteSpace(args[index])
        ? args[index]
        : Environment.GetEnvironmentVariable(env) is { Length: > 0 } v ? v : null;
