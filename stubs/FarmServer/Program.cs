// Stand-in for the farm server: the HTTP endpoints the app calls (sign-in, herd, lists, events) and log storage SAS URLs on Azurite.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using FarmServer;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("http://127.0.0.1:5080");
}
builder.Logging.AddFilter("Microsoft.AspNetCore", Microsoft.Extensions.Logging.LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
    o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
});

var farmPath = builder.Configuration["farm"] ?? Path.Combine(AppContext.BaseDirectory, "farm.json");
var farm = new Farm(JsonSerializer.Deserialize<FarmFile>(File.ReadAllText(farmPath), new JsonSerializerOptions(JsonSerializerOptions.Web) { ReadCommentHandling = JsonCommentHandling.Skip })
    ?? throw new InvalidDataException($"empty farm file {farmPath}"), DateTime.Now);

// Azurite's development account; only the blob endpoint can be moved (AZURITE_BLOB_URL).
var blobUrl = Environment.GetEnvironmentVariable("AZURITE_BLOB_URL") is { Length: > 0 } url ? url.TrimEnd('/') : "http://127.0.0.1:10000/devstoreaccount1";
var account = new CloudStorageAccount(CloudStorageAccount.DevelopmentStorageAccount.Credentials, new StorageUri(new Uri(blobUrl)), null, null, null);

var app = builder.Build();

// Repeated slashes count as one ("files//application/6/..."), so collapse them before routing.
app.Use((context, next) =>
{
    var path = context.Request.Path.Value;
    if (path != null && path.Contains("//"))
    {
        context.Request.Path = Regex.Replace(path, "/{2,}", "/");
    }
    return next(context);
});
app.Use(async (context, next) =>
{
    await next(context);
    app.Logger.LogInformation("{Method} {Path}{Query} -> {Status}", context.Request.Method, context.Request.Path, context.Request.QueryString, context.Response.StatusCode);
});
app.UseRouting();

app.MapGet("/", () => farm.Read(_ => new { farm = farm.Data.Name, farmCode = farm.Data.FarmCode, animals = farm.Herd.Count }));

// Sign-in (auth base) and forgotten password (farms base); neither needs a token.
app.MapPost("/auth/login", (LoginIn? request, HttpRequest http) =>
{
    var user = farm.SignIn(request?.Username, request?.Password);
    if (user == null)
    {
        return Results.Unauthorized();
    }
    var serviceUrl = $"{http.Scheme}://{http.Host}{http.PathBase}".TrimEnd('/');
    return Results.Ok(new
    {
        farmCode = farm.Data.FarmCode, userName = user.UserName, name = user.DisplayName, isAuthenticated = true, displayName = user.DisplayName,
        serviceBusSettings = new { @namespace = $"farm{farm.Data.FarmCode}", applicationEndpoint = serviceUrl, serviceUrl, sasToken = farm.IssueToken(user) },
    });
});

app.MapPost("/password/forgot", (PasswordIn? request) =>
{
    var user = farm.FindUser(request?.UserName);
    if (user == null)
    {
        return Results.NotFound();
    }
    app.Logger.LogInformation("Password reset sent to {User}", user.UserName);
    return Results.Ok(true);
});

// Log storage (files base): one container per application on Azurite, handed out as a container SAS URI.
async Task<IResult> WithContainer(int application, Func<CloudBlobContainer, Task<IResult>> answer)
{
    if (application <= 0)
    {
        return Results.NotFound();
    }
    try
    {
        var container = account.CreateCloudBlobClient().GetContainerReference($"app{application}-logs");
        await container.CreateIfNotExistsAsync();
        return await answer(container);
    }
    catch (Exception ex)
    {
        return Results.Problem($"blob storage at {blobUrl} failed: {ex.Message}", statusCode: 503);
    }
}

string ContainerSas(CloudBlobContainer container) => container.GetSharedAccessSignature(new SharedAccessBlobPolicy
{
    Permissions = SharedAccessBlobPermissions.Read | SharedAccessBlobPermissions.Add | SharedAccessBlobPermissions.Create
        | SharedAccessBlobPermissions.Write | SharedAccessBlobPermissions.List,
    SharedAccessStartTime = DateTimeOffset.UtcNow.AddMinutes(-5),
    SharedAccessExpiryTime = DateTimeOffset.UtcNow.AddHours(farm.Data.TokenHours),
});

var storage = app.MapGroup("/files/application/{application:int}/storage");
storage.MapGet("/url", (int application) => WithContainer(application, c => Task.FromResult(Results.Ok(c.Uri + ContainerSas(c)))));
storage.MapGet("/urls", (int application) => WithContainer(application, c =>
{
    var sas = ContainerSas(c);
    return Task.FromResult(Results.Ok(new Dictionary<string, string>
    {
        ["logs"] = c.Uri + sas,
        ["logsConnectionString"] = $"BlobEndpoint={blobUrl};SharedAccessSignature={sas.TrimStart('?')}",
    }));
}));
storage.MapGet("/files/{deviceId}", (int application, string deviceId) => WithContainer(application, async c =>
{
    // Blob names are "<version>_<farm>_<device>_<file>"; keep those of this device.
    var names = new List<string>();
    BlobContinuationToken? token = null;
    do
    {
        var segment = await c.ListBlobsSegmentedAsync(null, true, BlobListingDetails.None, null, token, null, null);
        names.AddRange(segment.Results.OfType<CloudBlob>().Select(b => b.Name));
        token = segment.ContinuationToken;
    }
    while (token != null);
    return Results.Ok(names.Where(n => n.Split('_', 3) is { Length: 3 } parts && parts[2].StartsWith(deviceId + "_", StringComparison.Ordinal)).ToList());
}));

// Farm calls (service URL from sign-in): the token from sign-in must be in Authorization, as sent.
var api = app.MapGroup("/").AddEndpointFilter(async (context, next) =>
    farm.CheckToken(context.HttpContext.Request.Headers.Authorization.ToString()) ? await next(context) : Results.Unauthorized());

api.MapGet("/animals", () => farm.Read(_ => farm.Herd.Select(Farm.Row).ToList()));
api.MapGet("/settings", () => farm.Read(_ => new { systemAnimalType = farm.Data.SystemAnimalType, sortCodes = farm.Data.SortCodes }));
api.MapGet("/bull", () => farm.Read(_ => farm.Data.Bulls.ToList()));
api.MapGet("/code", () => farm.Read(_ => farm.Data.Codes.ToList()));
api.MapGet("/user", (string? usertype) =>
{
    var role = usertype?.Trim().ToLowerInvariant() switch
    {
        "breeder" or "1" => "Breeder",
        "veterinarian" or "0" => "Veterinarian",
        _ => null,
    };
    return role == null
        ? Results.BadRequest("usertype must be Breeder or Veterinarian")
        : Results.Ok(farm.Read(_ => farm.Data.Users.Where(u => u.Roles.Contains(role)).Select(u => new { id = u.Id, name = u.DisplayName }).ToList()));
});
api.MapGet("/animals/extended/{id:int}", (int id, string? status) =>
{
    if (status != null && !Farm.StatusNames.Contains(status) && !int.TryParse(status, out _))
    {
        return Results.BadRequest($"unknown status {status}");
    }
    return farm.Read(now => farm.Find(id) switch
    {
        // An unknown animal, or one that has left the active herd, has no card: the answer is an empty (null) record.
        var cow when cow == null || !Farm.InHerd(cow) => Results.Text("null", "application/json"),
        var cow => Results.Ok(farm.Info(cow, now)),
    });
});
api.MapGet("/animals/insemination", () => farm.Read(farm.InseminationList));
api.MapGet("/animals/sick", () => farm.Read(_ => farm.SickList()));
api.MapGet("/animals/sorted", () => farm.Read(_ => farm.SortedList()));
api.MapGet("/vetvisit", () => farm.Read(_ => farm.VetVisits()));
api.MapGet("/event/vet/additionaldata", () => farm.Read(_ => new
{
    diagnoses = farm.Data.Vet.Diagnoses.Select(x => new { id = x.Id, name = x.Name }).ToList(),
    treatments = farm.Data.Vet.Treatments.Select(x => new { id = x.Id, name = x.Name }).ToList(),
    drugs = farm.Data.Vet.Drugs.Select(x => new { id = x.Id, name = x.Name }).ToList(),
}));

api.MapPost("/event/{kind}", (string kind, Ev body) => ApplyEvent(kind, body));
api.MapPost("/animals/sort/code", (Ev body) => ApplyEvent("sort", body));

IResult ApplyEvent(string kind, Ev body)
{
    if (!Farm.EventKinds.Contains(kind))
    {
        return Results.NotFound();
    }
    lock (farm.Gate)
    {
        var cow = farm.Find(body.AnimalId);
        if (cow == null)
        {
            return Results.NotFound($"animal {body.AnimalId} not found");
        }
        var (status, error) = farm.Apply(kind, cow, body, DateTime.Now);
        app.Logger.LogInformation("Event {Kind} on {Animal}: {Result}", kind, cow.AnimalId, error ?? cow.History.Last());
        return status == 200 ? Results.Ok(true) : Results.Problem(error, statusCode: status);
    }
}

app.Run();
