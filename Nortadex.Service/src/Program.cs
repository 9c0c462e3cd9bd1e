using Microsoft.Extensions.Logging.Abstractions;
using Nortadex.Core.PDF;
using Nortadex.Core.Search;
using Nortadex.Core.Storage;
using Nortadex.Service.Endpoints;
using Nortadex.Service.Workers;

var builder = WebApplication.CreateBuilder(args);

// Listens where the add-in looks for it, unless --urls says otherwise.
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5150");

// Nortadex:DataFolder holds nortadex.db and the stored PDFs; Nortadex:TessDataFolder the trained data.
var dataFolder = builder.Configuration["Nortadex:DataFolder"]
    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Nortadex");
var tessDataFolder = builder.Configuration["Nortadex:TessDataFolder"] ?? Path.Combine(dataFolder, "tessdata");
var storageFolder = Path.Combine(dataFolder, "documents");
var dbPath = Path.Combine(dataFolder, "nortadex.db");
Directory.CreateDirectory(storageFolder);

builder.Services.AddSingleton(new DocumentRepository(dbPath));
builder.Services.AddSingleton(new LinkRepository(dbPath));
builder.Services.AddSingleton(sp => new SearchIndex(dbPath, sp.GetRequiredService<ILogger<SearchIndex>>()));
builder.Services.AddSingleton<MultiDocSearcher>();
builder.Services.AddSingleton<PdfReader>();
builder.Services.AddSingleton(sp => new OcrProcessor(sp.GetRequiredService<ILogger<OcrProcessor>>(), tessDataFolder));
builder.Services.AddSingleton<ImportQueue>();
builder.Services.AddHostedService<ImportWorker>();

var app = builder.Build();

await app.Services.GetRequiredService<SearchIndex>().InitializeAsync();

app.MapStatusEndpoints();
app.MapDocumentEndpoints(storageFolder);
app.MapLinkEndpoints();
app.MapSearchEndpoints();

app.Run();

/// <summary>Entry point, visible to the tests' WebApplicationFactory.</summary>
public partial class Program;
