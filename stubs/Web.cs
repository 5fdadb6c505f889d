/*
 * Stand-in for EPiServer CMS, which no registry serves: the URL rewrite provider with its
 * conversion events, and the HTTP module that runs the site's initialization once.
 */
using System;
using System.Text;
using System.Web;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Initialization;
using log4net.Config;

namespace EPiServer.Web
{
    public class UrlRewriteEventArgs : EventArgs
    {
        public UrlBuilder Url { get; set; }
        public object Internal { get; set; }
        public bool IsModified { get; set; }
    }

    public class UrlRewriteProvider
    {
        public event EventHandler<UrlRewriteEventArgs> ConvertingToExternal;
        public event EventHandler<UrlRewriteEventArgs> ConvertedToExternal;

        /// <summary>
        /// Turns the "epslanguage" query key into the leading path segment of its language, unless
        /// the path already starts with it, and tells whether it did.
        /// </summary>
        public bool ConvertToExternal(UrlBuilder url, object internalObject, Encoding encoding)
        {
            var args = new UrlRewriteEventArgs { Url = url, Internal = internalObject };
            if (ConvertingToExternal != null)
                ConvertingToExternal(this, args);

            string language = url.QueryLanguage;
            if (!string.IsNullOrEmpty(language))
            {
                url.QueryCollection.Remove("epslanguage");
                string segment = "/" + LanguageBranch.Load(language).CurrentUrlSegment;
                if (!url.Path.StartsWith(segment, StringComparison.OrdinalIgnoreCase))
                    url.Path = segment + url.Path;
            }

            if (ConvertedToExternal != null)
                ConvertedToExternal(this, args);
            return !string.IsNullOrEmpty(language);
        }
    }

    /// <summary>
    /// Registered in web.config; runs the site's initialization modules once per application, and
    /// as a module itself configures log4net from the site's configuration.
    /// </summary>
    public class InitializationModule : IHttpModule, IInitializableModule
    {
        private static readonly object _lock = new object();
        private static bool _initialized;

        public void Init(HttpApplication context)
        {
            lock (_lock)
            {
                if (!_initialized)
                    new InitializationEngine().Initialize();
                _initialized = true;
            }
        }

        public void Dispose()
        {
        }

        public void Initialize(InitializationEngine context)
        {
            XmlConfigurator.Configure();
        }

        public void Preload(string[] parameters)
        {
        }

        public void Uninitialize(InitializationEngine context)
        {
        }
    }
}
