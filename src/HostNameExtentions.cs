/*
 * Finds the current site's host-name mapping entry for a language and splits an entry's Name into
 * host, trailing path segment and port. The redirect module and the rewrite handlers both rely on
 * these helpers, so changing the parsing changes redirects and generated links together.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using EPiServer;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Configuration;
using EPiServer.Framework.Initialization;

namespace Dorvatix.SiteHostUrls
{
    internal static class HostNameExtentions
    {
        /// <summary>
        /// Returns the first entry of the current site's mapping whose Language equals the given
        /// code exactly (ordinal, case-sensitive) and whose Name is not the wildcard "*", or null
        /// when none matches.
        /// </summary>
        public static HostNameElement GetSiteHostByLanguage(this EPiServerFrameworkSection frameworkSection,
            string langaugeAttribute)
        {
            HostNameCollection siteHostMapping =
                frameworkSection.SiteHostMapping.Get(SiteMappingConfiguration.Instance.SiteId);

            return
                siteHostMapping.Cast<HostNameElement>()
                    .Where(host => host.Language.Equals(langaugeAttribute) && !host.Name.Equals("*"))
                    .FirstOrDefault();
        }

        public static string GetHost(this HostNameElement hostNameElement)
        {
            // For "site.test:8080/se" this gives "site.test": after the first character, matching
            // stops at the first ':', '/' or '|'.
            return Regex.Match(hostNameElement.Name, @"^.[^/|:]*").ToString();
        }

        public static string GetLanguageSegment(this HostNameElement hostNameElement)
        {
            // For "site.test:8080/se" this gives "/se"; a Name with no slash gives an empty
            // string.
            return Regex.Match(hostNameElement.Name, @"/\w*$").ToString();
        }

        public static int GetPort(this HostNameElement hostNameElement, HttpContext httpContext)
        {
            Match portSegmentMatch = Regex.Match(hostNameElement.Name, @"(?<=:)\d*");

            // A Name with a colon but no digits after it falls through to the request or site URL
            // port.
            if (portSegmentMatch.Success && !string.IsNullOrEmpty(portSegmentMatch.Value))
            {
                // HostName port is defined so we use it
                return int.Parse(portSegmentMatch.Value);
            }

            if (httpContext == null)
            {
                // HttpContext is null, fallback is to use defined SiteUrl
                return new UrlBuilder(UriSupport.SiteUrl.ToString()).Port;
            }

            // Otherwise, we just use what's given to us.
            return httpContext.Request.Url.Port;
        }
    }
}
