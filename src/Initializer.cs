/*
 * Attaches both rewrite handlers to the site's URL rewrite provider at startup, after the
 * InitializationModule it depends on has run. The before-conversion handler must fire before the
 * after-conversion one.
 */
using EPiServer;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Web;

namespace Dorvatix.SiteHostUrls
{
    [ModuleDependency(typeof(InitializationModule))]
    internal class Initializer : IInitializableModule
    {
        public void Initialize(InitializationEngine context)
        {
            Global.UrlRewriteProvider.ConvertingToExternal += UrlRewriterHandlers.ConvertingToExternal;
            Global.UrlRewriteProvider.ConvertedToExternal += UrlRewriterHandlers.ConvertedToExternal;
        }

        public void Preload(string[] parameters)
        {
        }

        public void Uninitialize(InitializationEngine context)
        {
        }
    }
}
