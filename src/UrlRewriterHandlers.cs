/*
 * Rewrites outgoing page links so each language's links use the host name mapped to that language.
 * Before conversion the language is copied into a private query key. After conversion that key is
 * read and removed, the language path segment is stripped, the host's own segment is prepended,
 * and host, port and scheme are set. Both handlers do nothing when the module is disabled in
 * configuration.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Configuration;
using EPiServer.Framework.Initialization;
using EPiServer.Web;
using log4net;
using log4net.Core;

namespace Dorvatix.SiteHostUrls
{
    internal class UrlRewriterHandlers
    {
        /// <summary>
        /// Query key that carries the language between the two handlers; it is removed at the start
        /// of ConvertedToExternal.
        /// </summary>
        private const string QueryStringLanguageParam = "keepepslanguage";
        private static ILog _log = LogManager.GetLogger(typeof(UrlRewriterHandlers));

        public static void ConvertingToExternal(object sender, UrlRewriteEventArgs e)
        {
            if (Configuration.ModuleSection.Configuration.Disable)
                return;

            if (!string.IsNullOrEmpty(e.Url.QueryLanguage))
            {
                // We cant use internal.language since we lose this info in altering it, so we add a new
                // querykey for internal use which will be removed afterwards.
                e.Url.QueryCollection.Add(QueryStringLanguageParam, e.Url.QueryLanguage);
            }
        }

        public static void ConvertedToExternal(object sender, UrlRewriteEventArgs e)
        {
            if (Configuration.ModuleSection.Configuration.Disable)
                return;

            try
            {
                string language = e.Url.QueryCollection[QueryStringLanguageParam];
                // The key is removed before any early return, so it does not stay in a converted
                // URL.
                e.Url.QueryCollection.Remove(QueryStringLanguageParam);

                if (PageReference.IsNullOrEmpty(e.Internal as PageReference) || string.IsNullOrEmpty(language))
                {
                    Log(Level.Debug, "Skipping url:" + e.Url.ToString(), null);
                    return;
                }

                string oldUrl = e.Url.ToString();

                // Get the site url by the language id
                HostNameElement siteHost = EPiServerFrameworkSection.Instance.GetSiteHostByLanguage(language);
                if (siteHost == null)
                {
                    Log(Level.Debug, "No siteHost mapping found for langauge:" + language, null);

                    // Without a mapping, links built outside a request get scheme, host and port
                    // from the configured site URL; inside a request they stay as converted.
                    if (HttpContext.Current == null)
                    {
                        Log(Level.Debug, "HttpContext is null -> using siteUrl settings" + language, null);
                        e.IsModified = true;
                        e.Url.Port = EPiServer.UriSupport.SiteUrl.Port;
                        e.Url.Scheme = EPiServer.UriSupport.SiteUrl.Scheme;
                        e.Url.Host = EPiServer.UriSupport.SiteUrl.Host;
                        Log(Level.Debug, string.Format("Url changed {0} -> {1}", oldUrl, e.Url.ToString()), null);
                    }
                    return;
                }

                var languageBranch = LanguageBranch.Load(language);
                // Falls back to the raw language code when no language branch loads.
                string currentLanguageUrlSegment = languageBranch != null ? languageBranch.CurrentUrlSegment : language;

                // Remove any language segments since this will be decided by hostname
                var localeRegex = new Regex(string.Format("^/{0}(?=/|$)", currentLanguageUrlSegment), RegexOptions.IgnoreCase);
                // The pattern matches "/sv" and "/sv/about" but not "/svenska". Inside a request a
                // path without the segment is left alone; outside a request the rewrite goes on.
                if (!localeRegex.IsMatch(e.Url.Path.ToString()) && HttpContext.Current != null)
                {
                    Log(Level.Debug, "Skipping url:" + e.Url.ToString(), null);
                    return;
                }

                if (HttpContext.Current != null)
                {
                    // Check if the specific language is a sub-language for an existing URL
                    // Should thus not be rewritten.
                    string requestHost = Regex.Match(HttpContext.Current.Request.Headers["host"], @"^.*?(?=$|:|/)").ToString();

                    // requestHost is the Host header cut at any port or slash. If an entry starts
                    // with that host and later contains "/segment", as "site.test/sv" does for
                    // host "site.test", the link stays on the current host.
                    var siteHostMapping = EPiServerFrameworkSection.Instance.SiteHostMapping.Get(
                        SiteMappingConfiguration.Instance.SiteId);

                    var subSiteElement =
                        siteHostMapping.Cast<HostNameElement>()
                            .Where(
                                host =>
                                    Regex.IsMatch(host.Name, string.Format("^{0}(?=:|/).*?/{1}", Regex.Escape(requestHost), currentLanguageUrlSegment), RegexOptions.IgnoreCase))
                            .FirstOrDefault();

                    if (subSiteElement != null)
                    {
                        Log(Level.Debug, string.Format("{0} is left alone as it's defined as a sub-language for {1}", e.Url.ToString(), requestHost), null);
                        return;
                    }
                }

                //Set new host and remove language segment from the url
                e.IsModified = true;
                // Example: entry "site.test:8080/se", segment "sv", path "/sv/about/" gives
                // "/about/", then "/se/about/", with host "site.test" and port 8080.
                e.Url.Path = localeRegex.Replace(e.Url.Path, string.Empty);
                e.Url.Host = siteHost.GetHost();

                // Append the host language segment if any
                string languageSegment = siteHost.GetLanguageSegment();
                if (!string.IsNullOrEmpty(languageSegment))
                {
                    e.Url.Path = languageSegment + e.Url.Path;
                }

                e.Url.Port = siteHost.GetPort(HttpContext.Current);
                // The scheme follows the current request; outside a request it comes from the
                // configured site URL.
                e.Url.Scheme = HttpContext.Current != null ? HttpContext.Current.Request.Url.Scheme : EPiServer.UriSupport.SiteUrl.Scheme;

                Log(Level.Debug, string.Format("Url changed {0} -> {1}", oldUrl, e.Url.ToString()), null);
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so link generation goes on with whatever
                // changes were made before the failure.
                Log(Level.Error, "Error occured", ex);
            }
        }

        private static void Log(Level logLevel, string message, Exception ex)
        {
            // Passing this type lets log4net report the calling handler, not this wrapper, as the
            // log location.
            _log.Logger.Log(typeof(UrlRewriterHandlers), logLevel, message, ex);
        }
    }
}
