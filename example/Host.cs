using InMemoryCms;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.DependencyInjection;
using Umbraco.Cms.Core.Strings;

namespace Example;

/// <summary>
///  Does the host's part: Umbraco's own composition (type loader, composers, build) over the
///  in-memory CMS stand-in, in place of a running Umbraco site.
/// </summary>
public static class Host
{
    /// <param name="compose">More composition, run after the composers (tests use it).</param>
    public static IServiceProvider Compose(IConfiguration configuration, Action<IUmbracoBuilder>? compose = null)
    {
        var services = new ServiceCollection();
        services.AddSingleton(configuration);
        services.AddLogging();
        services.AddSingleton<IShortStringHelper, DefaultShortStringHelper>();

        var loggerFactory = NullLoggerFactory.Instance;
        var assemblies = new DefaultUmbracoAssemblyProvider(typeof(Host).Assembly, loggerFactory, null);
        var typeLoader = new TypeLoader(
            new TypeFinder(loggerFactory.CreateLogger<TypeFinder>(), assemblies, null, null), loggerFactory.CreateLogger<TypeLoader>());

        var builder = new UmbracoBuilder(services, configuration, typeLoader);
        services.AddInMemoryCms();
        builder.AddComposers();
        compose?.Invoke(builder);
        builder.Build();
        return services.BuildServiceProvider();
    }
}
