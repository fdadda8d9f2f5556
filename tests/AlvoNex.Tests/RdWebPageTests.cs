/*
 * Unit tests for rendering RD Web Access pages. RdWebPageRenderer applies the page's Site.xsl to
 * the XML page; RdWebPageResponder chooses between rendering, passing a page through, and
 * rewriting its stylesheet reference; RdWebStylesheet adds the SSO launch script and handler. Each
 * test instance gets its own temporary Pages folder holding a small stylesheet and the strings
 * file it loads through document(). The folder is deleted again in Dispose. Render and Process fix
 * the URL, base path and script, so the tests vary only the body, the SSO flag and the status.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using Xunit;

namespace AlvoNex.Tests {
    /// <summary>
    /// IDisposable lets xUnit delete each instance's temporary folder after its test.
    /// </summary>
    public class RdWebPageTests : IDisposable {
        /// <summary>
        /// The page template reads Title from en-US/RDWAStrings.xml, resolved relative to the
        /// stylesheet. Each resource becomes a link whose onmouseup calls goRDP, which is the
        /// handler the SSO hooks look for.
        /// </summary>
        const string Xsl = @"<?xml version=""1.0"" encoding=""utf-8""?>
<xsl:stylesheet version=""1.0"" xmlns:xsl=""http://www.w3.org/1999/XSL/Transform"" xmlns:appfeed=""urn:appfeed"">
  <xsl:output method=""html"" encoding=""utf-8""/>
  <xsl:template match=""/RDWAPage""><html><head><title><xsl:value-of select=""document('en-US/RDWAStrings.xml')/strings/string[@id='Title']""/></title></head>
    <body><xsl:apply-templates select=""//appfeed:Resource""/></body></html></xsl:template>
  <xsl:template match=""appfeed:Resource""><a href=""#"" onmouseup=""goRDP(this, '{@file}')""><xsl:value-of select=""@title""/></a></xsl:template>
</xsl:stylesheet>";
        /// <summary>
        /// PageBytes fills {0} with the stylesheet href.
        /// </summary>
        const string Page = @"<?xml version=""1.0"" encoding=""utf-8""?>
<?xml-stylesheet type=""text/xsl"" href=""{0}""?>
<RDWAPage xmlns:appfeed=""urn:appfeed""><appfeed:Resource title=""Calc"" file=""calc.rdp""/></RDWAPage>";
        /// <summary>
        /// HTML that is already rendered, with renderscripts.js and a goRDP handler, used for the
        /// paths that pass a page through or only hook it.
        /// </summary>
        const string Html = "<html><head><script src=\"../renderscripts.js\"></script></head><body><a onmouseup=\"goRDP(this, 'c.rdp')\">c</a></body></html>";
        static readonly Uri Url = new Uri("https://h/RDWeb/Pages/en-US/Default.aspx");
        /// <summary>
        /// A new GUID folder per instance, with Pages nested one level below it so Dispose can
        /// delete the parent in one call.
        /// </summary>
        readonly string pages = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Pages");

        public RdWebPageTests() {
            Directory.CreateDirectory(Path.Combine(pages, "en-US"));
            File.WriteAllText(Path.Combine(pages, "Site.xsl"), Xsl);
            File.WriteAllText(Path.Combine(pages, "en-US", "RDWAStrings.xml"), "<strings><string id='Title'>Work Resources</string></strings>");
        }

        public void Dispose() => Directory.Delete(Path.GetDirectoryName(pages), true);

        static byte[] PageBytes(string href = "../Site.xsl") => Encoding.UTF8.GetBytes(string.Format(Page, href));

        /// <summary>
        /// A new renderer is built on every call, so no cached transform carries over between
        /// calls.
        /// </summary>
        byte[] Render(byte[] body, bool sso, Action reloaded = null) =>
            new RdWebPageRenderer("function goAlvoNexRDP(){}").Render(body, Url, "/RDWeb/Pages/", pages, sso, reloaded);

        [Fact]
        public void RendersPageWithStringsAndSsoHooksAndCachesTheTransform() {
            var reloads = 0;
            var renderer = new RdWebPageRenderer("function goAlvoNexRDP(){}");
            // One renderer renders the same page twice but reports a reload only once, so the
            // transform is reused while the stylesheet stays the same.
            var html = Encoding.UTF8.GetString(renderer.Render(PageBytes(), Url, "/RDWeb/Pages/", pages, true, () => reloads++));
            renderer.Render(PageBytes(), Url, "/RDWeb/Pages/", pages, true, () => reloads++);
            Assert.Contains("<title>Work Resources</title>", html);
            Assert.Contains("id=\"alvonex-sso-launch\"", html);
            Assert.Contains("goAlvoNexRDP(this, 'calc.rdp')", html);
            Assert.Equal(1, reloads);
            // With SSO off, the output holds no alvonex text anywhere.
            Assert.DoesNotContain("alvonex", Encoding.UTF8.GetString(Render(PageBytes(), false)));
        }

        [Fact]
        public void LeavesPagesThatAreNotRdWebUnrendered() {
            // Render returns null for plain HTML, for a stylesheet instruction on a root other
            // than RDWAPage, and for an RDWAPage with no stylesheet instruction.
            Assert.Null(Render(Encoding.UTF8.GetBytes(Html), true));
            Assert.Null(Render(Encoding.UTF8.GetBytes("<?xml-stylesheet type=\"text/xsl\" href=\"../Site.xsl\"?><Other/>"), true));
            Assert.Null(Render(Encoding.UTF8.GetBytes("<RDWAPage/>"), true));
        }

        [Fact]
        public void RefusesStylesheetsOutsidePagesAndTooLargePages() {
            // A stylesheet above Pages, on another host, or with a name other than Site.xsl is
            // refused with InvalidDataException.
            Assert.Throws<InvalidDataException>(() => Render(PageBytes("../../Other/Site.xsl"), false));
            Assert.Throws<InvalidDataException>(() => Render(PageBytes("https://evil/RDWeb/Pages/Site.xsl"), false));
            Assert.Throws<InvalidDataException>(() => Render(PageBytes("../Other.xsl"), false));
            // A comment of MaxInputBytes characters pushes the body past the size limit.
            var large = PageBytes().Concat(Encoding.UTF8.GetBytes("<!--" + new string('x', RdWebPageRenderer.MaxInputBytes) + "-->"));
            Assert.Throws<InvalidDataException>(() => Render(large, false));
        }

        [Fact]
        public void StylesheetWithoutLaunchHooksFailsWithSsoAndPageIsRedirected() {
            // With no goRDP to hook, the renderer throws when SSO is on. Process turns that into
            // the render-failed warning, leaves Rendered false, and returns the page with its
            // stylesheet reference pointed at the alvonex variant.
            File.WriteAllText(Path.Combine(pages, "Site.xsl"), Xsl.Replace("goRDP", "launch"));
            Assert.Throws<InvalidDataException>(() => Render(PageBytes(), true));
            var result = Process(PageBytes(), true, body => Render(body, true));
            Assert.Equal(string.Format(RdWebPageResponder.RenderFailedWarning, "InvalidDataException"), result.Warning);
            Assert.Contains("href=\"../Site.xsl?variant=alvonex\"", Encoding.UTF8.GetString(result.Body));
            Assert.False(result.Rendered);
        }

        /// <summary>
        /// Wraps the body in a stream and uses method GET. Status defaults to 200.
        /// </summary>
        static RdWebPageResult Process(byte[] body, bool sso, Func<byte[], byte[]> render, int status = 200) =>
            RdWebPageResponder.Process(new MemoryStream(body), "GET", status, sso, render, "function goAlvoNexRDP(){}");

        [Fact]
        public void ResponderRendersOrPassesPagesThrough() {
            // A page rendered with SSO on has both Rendered and BodyChanged set.
            var rendered = Process(PageBytes(), true, body => Render(body, true));
            Assert.True(rendered.Rendered && rendered.BodyChanged);
            // With status 302 and SSO off, the body comes back byte for byte and BodyChanged stays
            // false.
            var redirect = Process(PageBytes(), false, body => Render(body, false), 302);
            Assert.Equal(PageBytes(), redirect.Body);
            Assert.False(redirect.BodyChanged);
            // When render returns null, the HTML itself is hooked: the script is placed right
            // before </head> and goRDP in the handler becomes goAlvoNexRDP.
            var hooked = Encoding.UTF8.GetString(Process(Encoding.UTF8.GetBytes(Html), true, body => null).Body);
            Assert.Contains("<script id=\"alvonex-sso-launch\" type=\"text/javascript\">function goAlvoNexRDP(){}</script></head>", hooked);
            Assert.Contains("onmouseup=\"goAlvoNexRDP(this", hooked);
        }

        [Fact]
        public void TooLargePageIsSentUnrenderedWithRedirectedStylesheet() {
            // Appending MaxInputBytes zero bytes makes the page too large. Because render throws
            // if it is ever called, the test passing shows it is never called.
            var large = PageBytes().Concat(new byte[RdWebPageRenderer.MaxInputBytes]);
            var result = Process(large, true, body => throw new InvalidOperationException());
            Assert.Equal(RdWebPageResponder.TooLargeWarning, result.Warning);
            // Only the prefix up to the rewritten stylesheet instruction is new. PassThroughFrom
            // is the offset where the original body carries on: its length minus the newline and
            // the RDWAPage element.
            Assert.EndsWith("href=\"../Site.xsl?variant=alvonex\"?>", Encoding.UTF8.GetString(result.Prefix));
            Assert.Equal(PageBytes().Length - "\n<RDWAPage xmlns:appfeed=\"urn:appfeed\"><appfeed:Resource title=\"Calc\" file=\"calc.rdp\"/></RDWAPage>".Length, result.PassThroughFrom);
        }

        [Fact]
        public void HtmlHooksReportWhatTheyCannotHook() {
            // When nothing can be hooked, the result is null and problem says why.
            Assert.Null(RdWebStylesheet.AddSsoHooksToHtml("<html><head></head></html>", "x", out var problem));
            // With no </head> and an onclick handler, both problems are reported, joined by "; ".
            // Feeding the result back in gives the same text.
            var html = RdWebStylesheet.AddSsoHooksToHtml("<script src='renderscripts.js'></script><a onclick=\"goRDP(1)\">", "x", out problem);
            Assert.Equal("no </head> to add the AlvoNex SSO script to; unrecognized resource launch handler", problem);
            Assert.Equal(html, RdWebStylesheet.AddSsoHooksToHtml(html, "x", out problem));
            // The script goes right before </head>, after the existing renderscripts.js tag.
            Assert.Equal("<script src=\"renderscripts.js\"></script><script id=\"alvonex-sso-launch\" type=\"text/javascript\">x</script></head>",
                RdWebStylesheet.AddSsoHooksToHtml("<script src=\"renderscripts.js\"></script></head>", "x", out problem));
            // A script body containing </script> is not inserted, and problem then names only the
            // head case.
            Assert.DoesNotContain("alvonex-sso-launch", RdWebStylesheet.AddSsoHooksToHtml(Html, "</script>", out problem));
            Assert.Equal("no </head> to add the AlvoNex SSO script to", problem);
        }

        [Fact]
        public void StylesheetReferenceRedirectKeepsQueryAndIsNotRepeated() {
            // A query that is already present keeps its parameters and gains variant=alvonex after
            // an XML-escaped &amp;.
            Assert.True(RdWebPageResponder.TryRedirectStylesheetReference(PageBytes("../Site.xsl?a=1"), out var prefix, out _));
            Assert.EndsWith("href=\"../Site.xsl?a=1&amp;variant=alvonex\"?>", Encoding.UTF8.GetString(prefix));
            // Returns false when the variant is already there, when the href is not Site.xsl, or
            // when there is no stylesheet instruction at all.
            Assert.False(RdWebPageResponder.TryRedirectStylesheetReference(PageBytes("../Site.xsl?variant=alvonex"), out prefix, out _));
            Assert.False(RdWebPageResponder.TryRedirectStylesheetReference(PageBytes("../Other.xsl"), out prefix, out _));
            Assert.False(RdWebPageResponder.TryRedirectStylesheetReference(Encoding.UTF8.GetBytes(Html), out prefix, out _));
        }

        [Fact]
        public void XslDocumentGetsHooksOnce() {
            var document = new XmlDocument();
            document.LoadXml(Xsl);
            // Hooking twice leaves a single script element, and both flags still report the head
            // and launch hooks as present.
            RdWebStylesheet.AddSsoHooks(document, "x", out var head, out var launch);
            RdWebStylesheet.AddSsoHooks(document, "x", out head, out launch);
            Assert.True(head && launch);
            Assert.Single(document.GetElementsByTagName("script"));
        }
    }

    /// <summary>
    /// Joins two arrays into a new one, used to build oversized bodies.
    /// </summary>
    static class Bytes {
        public static byte[] Concat(this byte[] a, byte[] b) {
            var all = new byte[a.Length + b.Length];
            a.CopyTo(all, 0);
            b.CopyTo(all, a.Length);
            return all;
        }
    }
}
