/*
 * Builds an isolated test site. It composes the example host with configuration that points uSync
 * at a sync folder inside a fresh temporary folder, then loads site data from site.json, cut down
 * when the site is bare. The helper methods run one handler's export, import or report on a
 * folder, and Dispose deletes the whole temporary folder.
 */
using System.Text.Json.Nodes;

using Example;

using InMemoryCms;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

using Umbraco.Cms.Core.Configuration.Models;
using Umbraco.Cms.Core.DependencyInjection;

using uSync.BackOffice;
using uSync.BackOffice.Configuration;
using uSync.BackOffice.SyncHandlers;

namespace uSync.PeopleEdition.Tests;

/// <summary>
///  A site composed as the example host composes it, filled from example/site.json, with its files
///  in a folder of its own. A bare site has only the languages and the pages, made in another order
///  so that its ids differ from the full site's.
/// </summary>
public sealed class TestSite : IDisposable
{
    /// <summary>
    /// The folder is created when the object is made, before the constructor body runs, so
    /// SyncFolder can already use it in the configuration.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("people-").FullName;

    public IServiceProvider Services { get; }

    public TestSite(bool bare = false, Action<IUmbracoBuilder>? compose = null)
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["uSync:Folder"] = SyncFolder })
            .Build();
        Services = Host.Compose(configuration, compose);

        var siteFile = Path.Combine(Folder, "site.json");
        // site.json is read from the working folder; a copy, cut down for a bare site, is written
        // into this site's folder and loaded from there.
        var site = JsonNode.Parse(File.ReadAllText("site.json"))!.AsObject();
        if (bare)
        {
            // The bare site keeps only the languages, in reverse order, and the pages with an
            // extra Elsewhere page put first, so each page is made one place later than on the
            // full site.
            site = new JsonObject
            {
                ["languages"] = new JsonArray([.. site["languages"]!.AsArray().Reverse().Select(x => x!.DeepClone())]),
                ["pages"] = new JsonArray([new JsonObject { ["name"] = "Elsewhere" }, .. site["pages"]!.AsArray().Select(x => x!.DeepClone())])
            };
        }
        File.WriteAllText(siteFile, site.ToJsonString());
        SiteFile.Load(Services, siteFile);
    }

    public string SyncFolder => Path.Combine(Folder, "sync");

    public InMemorySite Cms => Get<InMemorySite>();

    public GlobalSettings GlobalSettings => Get<IOptions<GlobalSettings>>().Value;

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public THandler Handler<THandler>() => Services.GetServices<ISyncHandler>().OfType<THandler>().Single();

    public (List<uSyncAction> Actions, string Folder) Export<THandler>() where THandler : ISyncHandler
    {
        var handler = Handler<THandler>();
        var folder = Path.Combine(Folder, "export", handler.DefaultFolder);
        // Exports go under export plus the handler's default folder, apart from SyncFolder, and
        // the progress callback does nothing.
        return (handler.ExportAll(folder, new HandlerSettings(), (_, _, _) => { }).ToList(), folder);
    }

    public List<uSyncAction> Import<THandler>(string folder) where THandler : ISyncHandler
        => Handler<THandler>().ImportAll(folder, new HandlerSettings(), null).ToList();

    public List<uSyncAction> Report<THandler>(string folder) where THandler : ISyncHandler
        => Handler<THandler>().ReportFolder(folder, new HandlerSettings(), (_, _, _) => { }).ToList();

    /// <summary>
    /// This removes the exports, the sync folder and the site file together.
    /// </summary>
    public void Dispose() => Directory.Delete(Folder, true);
}
