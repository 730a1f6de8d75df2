// The example host: composes Umbraco with the add-on over the in-memory CMS stand-in, fills the site
// from a site file, lists the add-ons and manifests, then runs each "<action> <folder>" pair.
//   dotnet run --project example -- example/site.json export out report out
using Example;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using Umbraco.Cms.Core.Manifest;

using uSync.BackOffice;
using uSync.BackOffice.Configuration;
using uSync.BackOffice.Models;
using uSync.BackOffice.SyncHandlers;

var services = Host.Compose(new ConfigurationBuilder().Build());
SiteFile.Load(services, args[0]);

foreach (var addOn in services.GetServices<ISyncAddOn>())
    Console.WriteLine($"Add-on: {addOn.DisplayName} {addOn.Version}");

var manifests = new List<PackageManifest>();
services.GetRequiredService<ManifestFilterCollection>().Filter(manifests);
foreach (var manifest in manifests)
    Console.WriteLine($"Manifest: {manifest.PackageName} {manifest.Version}");

var handlers = services.GetServices<ISyncHandler>().OrderBy(x => x.Priority).ToList();
for (var i = 1; i + 1 < args.Length; i += 2)
{
    Console.WriteLine($"== {args[i]} {args[i + 1]}");
    foreach (var handler in handlers)
    {
        var folder = Path.Combine(args[i + 1], handler.DefaultFolder);
        var actions = args[i] switch
        {
            "export" => handler.ExportAll(folder, new HandlerSettings(), (_, _, _) => { }),
            "report" => handler.ReportFolder(folder, new HandlerSettings(), (_, _, _) => { }),
            "import" => handler.ImportAll(folder, new HandlerSettings(), null),
            _ => throw new ArgumentException($"Unknown action {args[i]}: use export, report or import")
        };

        foreach (var action in actions)
        {
            Console.WriteLine($"{handler.Alias}\t{action.Name}\t{action.Change}\t{action.Message}");
            foreach (var change in action.Details)
                Console.WriteLine($"\t\t{change.Path}: '{change.OldValue}' -> '{change.NewValue}'");
        }
    }
}
