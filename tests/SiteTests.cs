using System.IO;
using System.Net;
using Xunit;

namespace Dorvatix.SiteHostUrls.Tests
{
    /// <summary>Requests to the example site, which tests/run serves on 127.0.0.1:8080.</summary>
    public class SiteTests
    {
        private const string Page = "/Templates/Page.aspx";

        [Theory]
        [InlineData("site.test:8080", Page + "?id=3&epslanguage=sv")]
        [InlineData("site.se:8080", "/sv" + Page + "?id=3&epslanguage=sv")]
        public void PageRequestOnTheWrongHostIsMovedPermanently(string host, string pathAndQuery)
        {
            // Whether the host is site.test or site.se with an "/sv" prefix, an sv page request
            // must end up at the sv host with its "/se" segment, and without the epslanguage key.
            Assert.Equal("301 http://site.se:8080/se/Templates/Page.aspx?id=3", Get(host, pathAndQuery));
        }

        [Theory]
        [InlineData("site.se:8080", "/se" + Page + "?id=3&epslanguage=sv")]
        [InlineData("site.test:8080", "/fi" + Page + "?id=3&epslanguage=fi")]
        [InlineData("site.test:8080", Page + "?id=3")]
        [InlineData("site.test:8080", Page + "?id=3&epslanguage=da")]
        public void OtherRequestsPassThrough(string host, string pathAndQuery)
        {
            // Only the three-digit status code at the start of the result is checked, so text in a
            // body or Location can't cause a false match.
            Assert.DoesNotContain("301", Get(host, pathAndQuery).Substring(0, 3));
        }

        [Theory]
        [InlineData("site.se:8080", "http://localhost" + Page + "?id=3&epslanguage=en", "http://site.test:8080/Templates/Page.aspx?id=3")]
        [InlineData("site.test:8080", "/svenska?id=3&epslanguage=sv", "http://site.test:8080/svenska?id=3")]
        [InlineData("site.test:8080", "http://localhost" + Page + "?id=3&epslanguage=da", "http://localhost/da/Templates/Page.aspx?id=3")]
        [InlineData("site.test:8080", "http://localhost" + Page + "?id=3&epslanguage=fi", "http://localhost/fi/Templates/Page.aspx?id=3")]
        public void InsideARequestTheRequestFillsWhatTheMappingLacks(string host, string link, string expected)
        {
            // The page converts the link given in its "link" query key and writes the result as
            // its body. The link is URL-encoded so that its own "?" and "&" stay inside that
            // single key.
            Assert.Equal("200 " + expected, Get(host, Page + "?link=" + WebUtility.UrlEncode(link)));
        }

        private static string Get(string host, string pathAndQuery)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:8080" + pathAndQuery);
            request.Host = host;
            // With auto-redirect off, a 301 stays visible, and its Location header is what the
            // tests compare.
            request.AllowAutoRedirect = false;
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                // A status that HttpWebRequest treats as an error arrives as a WebException that
                // still carries the response, so that response is reported like any other.
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            using (var body = new StreamReader(response.GetResponseStream()))
                return (int)response.StatusCode + " " + (response.Headers["Location"] ?? body.ReadToEnd().Trim());
        }
    }
}
