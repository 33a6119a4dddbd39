// Stand-in for the licence/SMS/cloud-sync server, for tests and local runs; not the real service.
// Run: dotnet run --project stubs/LicenseServerStub [-- http://127.0.0.1:5080]
// URL from the first argument, else STUB_URL, else http://127.0.0.1:5080 (loopback only).
// STUB_SYNC_FILE, when set, keeps the cloud-sync store in that JSON file across runs.
using PosStubs;

var url = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("STUB_URL");
if (string.IsNullOrWhiteSpace(url))
    url = "http://127.0.0.1:5080";
var file = Environment.GetEnvironmentVariable("STUB_SYNC_FILE");

var app = LicenseServerStub.Start(url, string.IsNullOrWhiteSpace(file) ? null : file);
Console.WriteLine($"Licence/SMS/cloud-sync stand-in listening on {string.Join(", ", app.Urls)} (not the real service). Ctrl+C stops it.");
app.WaitForShutdown();
