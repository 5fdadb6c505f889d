/*
 * Checks how a page link is converted to its external form in a freshly started site, outside any
 * HTTP request. Convert builds a throwaway site folder holding the test's assemblies and its
 * web.config, optionally with one text swap, and asks the ASP.NET host to start it in an
 * application domain of its own. Host then runs inside that domain: it captures console output as
 * the log, starts the site's initialization, converts the link through the global rewrite provider
 * and hands back the link and the log. Every case gets a new domain, so static state left by one
 * case never reaches another.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Hosting;
using EPiServer;
using EPiServer.Core;
using EPiServer.Web;
using Xunit;

namespace Dorvatix.SiteHostUrls.Tests
{
    /// <summary>Links converted outside a request, each in a site of its own configuration.</summary>
    public class LinkTests
    {
        private const string Link = "http://localhost/Templates/Page.aspx?id=3&epslanguage=";

        [Fact]
        public void LinkGoesToTheLanguagesHostOnceTheSiteHasStarted()
        {
            Assert.Equal("https://site.se:8080/se/Templates/Page.aspx?id=3", Convert(Link + "sv"));
        }

        [Fact]
        public void SwitchOffLeavesTheHostsConversion()
        {
            // Swapping disable="false" for "true" in the copied web.config switches the host
            // mapping off, so only the provider's own step is left: it drops epslanguage=sv and
            // puts "/sv" in front of the path, while the host stays localhost.
            Assert.Equal("http://localhost/sv/Templates/Page.aspx?id=3",
                Convert(Link + "sv", "disable=\"false\"", "disable=\"true\""));
        }

        /// <summary>
        /// In the last case the link has no id, so ParseUrl gives an empty page reference, and the
        /// expected link keeps localhost with only the "/sv" segment added by the provider.
        /// </summary>
        [Theory]
        [InlineData(Link + "en", "https://site.test/Templates/Page.aspx?id=3")]
        [InlineData("http://localhost/sv?id=3&epslanguage=sv", "https://site.se:8080/se/?id=3")]
        [InlineData("http://localhost/svenska?id=3&epslanguage=sv", "https://site.se:8080/se/svenska?id=3")]
        [InlineData(Link + "da", "https://site.test/da/Templates/Page.aspx?id=3")]
        [InlineData("http://localhost/Templates/Page.aspx?epslanguage=sv", "http://localhost/sv/Templates/Page.aspx")]
        public void OutsideARequestTheSiteUrlFillsWhatTheMappingLacks(string link, string expected)
        {
            Assert.Equal(expected, Convert(link));
        }

        [Fact]
        public void AnErrorIsLoggedAndGenerationGoesOn()
        {
            string log;
            // The swapped-in host entry carries port 70000, which is above the 65535 limit that
            // UriBuilder accepts; the link must still come out with the name site.no and the
            // default port, while the failure shows up in the log.
            Assert.Equal("http://site.no/Templates/Page.aspx?id=3",
                Convert(Link + "nb", out log, "<add name=\"*\" />", "<add name=\"site.no:70000\" language=\"nb\" />"));
            // The log is whatever log4net wrote to the console during the conversion, as captured
            // by Host.
            Assert.Contains("ERROR Dorvatix.SiteHostUrls.UrlRewriterHandlers - Error occured", log);
        }

        private static string Convert(string link, string from = "", string to = "")
        {
            string log;
            return Convert(link, out log, from, to);
        }

        private static string Convert(string link, out string log, string from, string to)
        {
            // A site of its own, which the ASP.NET host starts in an application domain of its own.
            string site = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            foreach (string assembly in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
                File.Copy(assembly, Path.Combine(site, "bin", Path.GetFileName(assembly)));
            string text = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web.config"));
            // The Length check is needed because string.Replace throws when the text to replace is
            // empty, which is the default for both parameters.
            File.WriteAllText(Path.Combine(site, "web.config"), from.Length > 0 ? text.Replace(from, to) : text);
            try
            {
                // CreateApplicationHost loads Host from the site's bin folder, which is why every
                // DLL is copied there first; it returns a proxy into the new domain, so the call
                // below runs inside the site.
                var host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", site);
                return host.StartAndConvert(link, out log);
            }
            finally
            {
                // The folder is deleted whether the conversion returns or throws, so each case
                // leaves no site behind.
                Directory.Delete(site, true);
            }
        }

        /// <summary>
        /// Host derives from MarshalByRefObject so that calls from the test's domain reach the
        /// instance living in the site's domain.
        /// </summary>
        public class Host : MarshalByRefObject
        {
            public string StartAndConvert(string link, out string log)
            {
                var output = new StringWriter();
                Console.SetOut(output);
                // The host makes one InitializationModule for each HttpApplication it pools.
                new InitializationModule().Init(null);
                // The second Init must find the static flag set by the first and must not run the
                // initialization engine again.
                new InitializationModule().Init(null);
                var url = new UrlBuilder(link);
                // ConvertToExternal rewrites url in place, so its return value is ignored and the
                // string built from url is the result.
                Global.UrlRewriteProvider.ConvertToExternal(url, PageReference.ParseUrl(link), Encoding.UTF8);
                log = output.ToString();
                return url.ToString();
            }
        }
    }
}
