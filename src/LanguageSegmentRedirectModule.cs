/*
 * Sends a 301 for page requests that carry a language and a page id in the query when they arrive
 * on a host other than the one mapped to that language. It also redirects requests on the mapped
 * host whose path carries a language segment that the host entry does not define. The target comes
 * from the URL rewrite provider, whose conversion also runs the rewrite handlers that set the
 * mapped host.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Configuration;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Web;

namespace Dorvatix.SiteHostUrls
{
    public class LanguageSegmentRedirectModule : IHttpModule
    {
        public void Init(HttpApplication context)
        {
            context.BeginRequest += context_BeginRequest;
        }

        public void Dispose()
        {
        }

        private void context_BeginRequest(object sender, System.EventArgs e)
        {
            Stopwatch timer = new Stopwatch();
            timer.Start();

            BeginRequestInternal(sender, e);

            timer.Stop();
        }

        private void BeginRequestInternal(object sender, System.EventArgs e)
        {
            HttpContext httpContext = (sender as HttpApplication).Context;

            UrlBuilder urlBuilder = new UrlBuilder(httpContext.Request.Url.ToString());
            // Only requests whose URL exposes both a language and a page id are considered; all
            // others pass through untouched.
            if (string.IsNullOrEmpty(urlBuilder.QueryLanguage) || string.IsNullOrEmpty(urlBuilder.QueryId))
            {
                return;
            }

            var siteHost = EPiServerFrameworkSection.Instance.GetSiteHostByLanguage(urlBuilder.QueryLanguage);
            if (siteHost == null)
            {
                return;
            }
            string hostName = siteHost.GetHost();
            // On the mapped host a redirect is needed only when the raw URL begins with the
            // language's URL segment, such as "/sv/", and that segment differs from the one ending
            // the host entry. A request on any other host always goes on to the redirect.
            if (httpContext.Request.Url.Host.Equals(hostName, System.StringComparison.OrdinalIgnoreCase))
            {
                LanguageBranch requestLanguageBranch = LanguageBranch.Load(urlBuilder.QueryLanguage);
                // Falls back to the raw language code when no language branch loads.
                string requestUrlSegment = requestLanguageBranch != null ? requestLanguageBranch.CurrentUrlSegment : urlBuilder.QueryLanguage;
                bool urlStartsWithLanguage = Regex.IsMatch(httpContext.Request.RawUrl, string.Format("^/{0}/", requestUrlSegment), RegexOptions.IgnoreCase);

                string languageSegment = siteHost.GetLanguageSegment();

                if (!urlStartsWithLanguage)
                {
                    return;
                }

                if (("/" + requestUrlSegment).Equals(languageSegment, System.StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
            
            PageReference pageReference = PageReference.ParseUrl(httpContext.Request.Url.PathAndQuery);
            if (PageReference.IsNullOrEmpty(pageReference))
            {
                return;
            }

            UrlBuilder localUrlBuilder = new UrlBuilder(httpContext.Request.Url);
            // When the provider reports that conversion failed, no redirect is sent.
            if (!Global.UrlRewriteProvider.ConvertToExternal(localUrlBuilder, pageReference, System.Text.Encoding.UTF8))
            {
                return;
            }
            httpContext.Response.Clear();
            httpContext.Response.RedirectLocation = localUrlBuilder.ToString();
            httpContext.Response.Status = "301 Moved Permanently";
            httpContext.Response.StatusCode = 301;
            // Ending the response stops further processing, so the client gets the 301 with its
            // Location header.
            httpContext.Response.End();
        }
    }
}
