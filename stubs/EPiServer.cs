/*
 * Stand-in for EPiServer CMS, which no registry serves: URL building, the site URL, page
 * references and language branches, only as far as this plug-in calls them.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Web;

namespace EPiServer
{
    public class UrlBuilder
    {
        private readonly UriBuilder _uri;

        public UrlBuilder(string url) : this(new Uri(url))
        {
        }

        public UrlBuilder(Uri url)
        {
            _uri = new UriBuilder(url);
            QueryCollection = HttpUtility.ParseQueryString(_uri.Query);
        }

        public NameValueCollection QueryCollection { get; private set; }

        public string QueryLanguage
        {
            get { return QueryCollection["epslanguage"]; }
        }

        public string QueryId
        {
            get { return QueryCollection["id"]; }
        }

        public string Path
        {
            get { return _uri.Path; }
            set { _uri.Path = value; }
        }

        public string Host
        {
            get { return _uri.Host; }
            set { _uri.Host = value; }
        }

        public int Port
        {
            get { return _uri.Port; }
            set { _uri.Port = value; }
        }

        public string Scheme
        {
            get { return _uri.Scheme; }
            set { _uri.Scheme = value; }
        }

        public override string ToString()
        {
            _uri.Query = QueryCollection.ToString();
            return _uri.Uri.ToString();
        }
    }

    public static class UriSupport
    {
        /// <summary>The site's own URL, from the appSettings key "siteUrl".</summary>
        public static Uri SiteUrl
        {
            get { return new Uri(ConfigurationManager.AppSettings["siteUrl"]); }
        }
    }

    public static class Global
    {
        private static readonly Web.UrlRewriteProvider _urlRewriteProvider = new Web.UrlRewriteProvider();

        public static Web.UrlRewriteProvider UrlRewriteProvider
        {
            get { return _urlRewriteProvider; }
        }
    }
}

namespace EPiServer.Core
{
    public class PageReference
    {
        private readonly int _id;

        private PageReference(int id)
        {
            _id = id;
        }

        /// <summary>The page whose id the URL's "id" query key gives; empty when there is none.</summary>
        public static PageReference ParseUrl(string url)
        {
            int id;
            int.TryParse(HttpUtility.ParseQueryString(url.Substring(url.IndexOf('?') + 1))["id"], out id);
            return new PageReference(id);
        }

        public static bool IsNullOrEmpty(PageReference pageReference)
        {
            return pageReference == null || pageReference._id <= 0;
        }
    }
}

namespace EPiServer.DataAbstraction
{
    public class LanguageBranch
    {
        public string CurrentUrlSegment { get; private set; }

        /// <summary>A language's URL segment is its language code in lower case.</summary>
        public static LanguageBranch Load(string languageId)
        {
            return new LanguageBranch { CurrentUrlSegment = languageId.ToLowerInvariant() };
        }
    }
}
