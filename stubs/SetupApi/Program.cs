// Stand-in for the program's web API: only the calls the program makes, on 127.0.0.1, with its files in a data folder.
// dotnet run --project stubs/SetupApi -- --urls http://127.0.0.1:5080 --data <folder>
// The window's API field then reads http://127.0.0.1:5080/api.
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5080");
var data = Path.GetFullPath(builder.Configuration["data"] ?? throw new InvalidOperationException("Start with --data <folder>."));
var semanticsPath = Path.Combine(data, "car-setup-semantics.json");
var uploads = Directory.CreateDirectory(Path.Combine(data, "uploads", "setupadvisor")).FullName;
var api = builder.Build();

// Licence check: the stand-in of a licence server always refuses; no input, setting or file makes it allow.
api.MapGet("/api/sshffb/authorize", (int iracingUserId, string? app, string? driverName) => new
{
    allowed = false,
    reason = "stand_in_refuses",
    message = "Stand-in van de licentieserver: geen licentie, toegang geweigerd.",
    iracingUserId,
    app,
    driverName
});

// Car setup database: PUT (admin publish) stores the body, GET (startup sync) returns what was last stored.
api.MapGet("/api/setupadvisor/car-setup-semantics", () =>
    File.Exists(semanticsPath) ? Results.File(semanticsPath, "application/json") : Results.NotFound());
api.MapPut("/api/setupadvisor/car-setup-semantics", async (HttpRequest request) =>
{
    using var body = new MemoryStream();
    await request.Body.CopyToAsync(body);
    await File.WriteAllBytesAsync(semanticsPath, body.ToArray());
    return Results.NoContent();
});

// Update feed: latest.json and the package it names, as copied into <data>/uploads/setupadvisor/.
api.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(uploads), RequestPath = "/uploads/setupadvisor" });

api.Run();
