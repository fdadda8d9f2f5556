/*
 * Decides what body to send for a captured RD Web Pages response and adapts it for RD Gateway SSO.
 * Process first tries server-side rendering through the supplied render delegate; when that yields
 * nothing it prepares the page for browser rendering. There an XML page's Site.xsl reference is
 * rewritten to request variant=alvonex, or an HTML page rendered by Windows gets the SSO script
 * and launch-handler swaps from RdWebStylesheet. RdWebPageResult carries the outcome, including a
 * prefix-and-offset form for pages too large to render. WarningThrottle limits how often a
 * recurring warning is reported.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace AlvoNex
{
    internal static class RdWebPageResponder
    {
        /// <summary>
        /// Bytes read from the start of an oversized page when looking for the stylesheet
        /// reference; the prolog must fit in these 64 KiB.
        /// </summary>
        internal const int PrologScanBytes = 65536;
        /// <summary>
        /// Process fills {0} with the exception type name only, not its message.
        /// </summary>
        internal const string RenderFailedWarning =
            "RD Web server-side rendering failed (T7847): {0}. The page was sent unrendered for browser rendering.";
        internal const string TooLargeWarning =
            "RD Web page exceeded the server-side rendering limit (T7847) and was sent unrendered.";
        /// <summary>
        /// {0} receives the problem text from AddSsoHooksToHtml.
        /// </summary>
        internal const string SsoHooksWarning =
            "RD Web page rendered by Windows could not be prepared for AlvoNex RD Gateway SSO " +
            "(T8156): {0}. Resource launches from this page will not use SSO.";

        /// <summary>
        /// Decides how a captured Pages response is sent: rendered on the server
        /// where possible, otherwise unrendered and, with SSO on, prepared for it.
        /// A page too large to render is passed through with a warning.
        /// </summary>
        internal static RdWebPageResult Process( Stream captured, string httpMethod, int statusCode,
            bool ssoEnabled, Func<byte[], byte[]> render, string ssoInjection = null )
        {
            byte[] original = null;
            try
            {
                // Pages over the 8 MiB render limit are never fully buffered: only the prolog is
                // read, and the result leaves Body null with Prefix and PassThroughFrom describing
                // what to send.
                if ( captured.Length > RdWebPageRenderer.MaxInputBytes )
                {
                    captured.Position = 0;
                    // Example: a 10 MiB page reads 65,536 bytes; Math.Min keeps the length at most
                    // 65,536, so the int cast holds.
                    byte[] prolog = new byte[ (int) Math.Min( PrologScanBytes, captured.Length ) ];
                    ReadExactly( captured, prolog );
                    RdWebPageResult tooLarge = new RdWebPageResult { Warning = TooLargeWarning };
                    byte[] prefix;
                    int consumed;
                    // If the prolog and the RDWAPage start tag do not fit in the scanned bytes, no
                    // redirect is made and the page passes through unchanged.
                    if ( ssoEnabled && TryRedirectStylesheetReference( prolog, out prefix, out consumed ) )
                    {
                        tooLarge.Prefix = prefix;
                        tooLarge.PassThroughFrom = consumed;
                        tooLarge.BodyChanged = true;
                    }
                    return tooLarge;
                }
                captured.Position = 0;
                original = new byte[ captured.Length ];
                ReadExactly( captured, original );
                // Rendering is tried only for a non-empty body with status 200 or 400 and above;
                // HEAD requests and other 2xx or 3xx statuses skip it.
                if ( httpMethod != "HEAD" && original.Length > 0 && ( statusCode == 200 || statusCode >= 400 ) )
                {
                    // A null result falls through to browser rendering; an exception is handled in
                    // the catch below.
                    byte[] rendered = render( original );
                    if ( rendered != null ) { return new RdWebPageResult { Body = rendered, Rendered = true, BodyChanged = true }; }
                }
                return ForBrowserRendering( original, ssoEnabled, ssoInjection, null );
            }
            catch ( Exception ex )
            {
                // Only the type name goes into the warning, e.g. InvalidDataException.
                string warning = string.Format( RenderFailedWarning, ex.GetType().Name );
                // A failure while reading the capture leaves no buffered body, so only the warning
                // is returned.
                if ( original == null ) { return new RdWebPageResult { Warning = warning }; }
                // Falls back to browser rendering with the warning attached; if even that throws,
                // the original bytes are sent unchanged.
                try { return ForBrowserRendering( original, ssoEnabled, ssoInjection, warning ); }
                catch ( Exception ) { return new RdWebPageResult { Body = original, Warning = warning }; }
            }
        }

        /// <summary>
        /// The page goes to the browser unrendered: with SSO on, the stylesheet
        /// reference is redirected or the HTML receives the SSO hooks; otherwise
        /// the body is untouched. A page that cannot be prepared keeps its bytes.
        /// </summary>
        private static RdWebPageResult ForBrowserRendering( byte[] original, bool ssoEnabled,
            string ssoInjection, string warning )
        {
            byte[] prefix;
            int consumed;
            // An XML page with a Site.xsl reference is handled first: the rewritten reference
            // requests variant=alvonex, so no HTML hooks are added.
            if ( ssoEnabled && TryRedirectStylesheetReference( original, out prefix, out consumed ) )
            {
                // Splice, e.g. a 40-byte prefix replacing the first 30 bytes of a 1,000-byte page
                // gives 1,010 bytes.
                byte[] redirected = new byte[ prefix.Length + original.Length - consumed ];
                Buffer.BlockCopy( prefix, 0, redirected, 0, prefix.Length );
                Buffer.BlockCopy( original, consumed, redirected, prefix.Length, original.Length - consumed );
                return new RdWebPageResult { Body = redirected, BodyChanged = true, Warning = warning };
            }
            // Without an injection script the HTML cannot be hooked and the page is sent as is.
            if ( ssoEnabled && ssoInjection != null )
            {
                byte[] hooked;
                string problem;
                if ( TryAddHtmlSsoHooks( original, ssoInjection, out hooked, out problem ) )
                {
                    // Only one warning is carried; a render-failure warning takes precedence over
                    // the hook warning.
                    string hookWarning = problem == null ? null : string.Format( SsoHooksWarning, problem );
                    // hooked is null when nothing changed, so the original is sent and BodyChanged
                    // stays false.
                    return new RdWebPageResult( )
                    {
                        Body = hooked ?? original, BodyChanged = hooked != null, Warning = warning ?? hookWarning
                    };
                }
            }
            return new RdWebPageResult { Body = original, Warning = warning };
        }

        /// <summary>
        /// Injects the SSO script into the head of an already rendered page and
        /// points its launch handlers at it, keeping any UTF-8 preamble.
        /// Returns false when the data is not an RD Web page; hooked is null when
        /// the page needed no change.
        /// </summary>
        internal static bool TryAddHtmlSsoHooks( byte[] data, string injection, out byte[] hooked, out string problem )
        {
            hooked = null;
            problem = null;
            // A UTF-8 BOM is skipped for decoding and copied back unchanged in front of the
            // result.
            int offset = StartsWith( data, Utf8Preamble ) ? Utf8Preamble.Length : 0;
            string text;
            // The strict decoder throws on invalid UTF-8 (DecoderFallbackException derives from
            // ArgumentException), so bodies that are not UTF-8 are left alone.
            try { text = new UTF8Encoding( false, true ).GetString( data, offset, data.Length - offset ); }
            catch ( ArgumentException ) { return false; }
            string patched = RdWebStylesheet.AddSsoHooksToHtml( text, injection, out problem );
            if ( patched == null ) { return false; }
            // Value comparison: when no hook changed the text, hooked stays null.
            if ( patched != text )
            {
                byte[] added = new UTF8Encoding( false ).GetBytes( patched );
                hooked = new byte[ offset + added.Length ];
                Buffer.BlockCopy( data, 0, hooked, 0, offset );
                Buffer.BlockCopy( added, 0, hooked, offset, added.Length );
            }
            return true;
        }

        private static readonly byte[] Utf8Preamble = { 0xEF, 0xBB, 0xBF };

        /// <summary>
        /// Matches href with either quote; group 1 is the name and equals sign, group 2 the quote,
        /// and the backreference requires the same closing quote. The value may contain neither
        /// quote character.
        /// </summary>
        private static readonly Regex HrefPseudoAttribute =
            new Regex( @"(\bhref\s*=\s*)(['""])(?<href>[^'""]*)\2", RegexOptions.CultureInvariant );

        /// <summary>
        /// Adds the SSO variant parameter to a page's Site.xsl stylesheet reference.
        /// Returns the rewritten document start and how many original bytes it replaces.
        /// </summary>
        internal static bool TryRedirectStylesheetReference( byte[] data, out byte[] prefix, out int consumed )
        {
            prefix = null;
            consumed = 0;
            Encoding encoding;
            string declaration = null;
            try
            {
                // XmlTextReader is used for its Encoding property, which gives the encoding the
                // bytes were read with, needed to re-encode the rewritten prefix.
                using ( XmlTextReader reader = new XmlTextReader( new MemoryStream( data, false ) ) )
                {
                    reader.DtdProcessing = DtdProcessing.Prohibit;
                    reader.XmlResolver = null;
                    bool rdwaOutput = false;
                    while ( reader.Read( ) )
                    {
                        // Only the first xml-stylesheet instruction is kept, whatever its type.
                        if ( reader.NodeType == XmlNodeType.ProcessingInstruction && reader.Name == "xml-stylesheet" && declaration == null )
                        { declaration = reader.Value; }
                        // The scan ends at the first element; the page qualifies only if that
                        // element is RDWAPage.
                        if ( reader.NodeType == XmlNodeType.Element )
                        { rdwaOutput = reader.LocalName == "RDWAPage"; break; }
                    }
                    if ( !rdwaOutput || declaration == null ) { return false; }
                    encoding = reader.Encoding;
                }
            }
            catch ( XmlException ) { return false; }
            if ( encoding == null ) { return false; }
            Match hrefMatch = HrefPseudoAttribute.Match( declaration );
            // The text/xsl check is a substring test on the whole declaration, not on its type
            // pseudo-attribute.
            if ( !hrefMatch.Success || !declaration.Contains( "text/xsl" ) ) { return false; }
            // Character references such as &amp; are decoded before the path and query are split;
            // a fragment leaves the reference unchanged.
            string href = System.Net.WebUtility.HtmlDecode( hrefMatch.Groups["href"].Value );
            if ( href.IndexOf( '#' ) >= 0 )
            { return false; }
            int query = href.IndexOf( '?' );
            string path = query < 0 ? href : href.Substring( 0, query );
            string existingQuery = query < 0 ? null : href.Substring( query + 1 );
            string[] pathSegments = path.Split( '/', '\\' );
            // Only a last path segment of Site.xsl qualifies, and a reference already carrying
            // variant=alvonex is left alone, so the rewrite happens at most once.
            if ( !pathSegments[ pathSegments.Length - 1 ].Equals( "Site.xsl", StringComparison.OrdinalIgnoreCase ) ||
                 ( existingQuery != null && Array.Exists( existingQuery.Split( '&' ), delegate( string parameter ) { return parameter.Equals( "variant=alvonex", StringComparison.OrdinalIgnoreCase ); } ) ) )
            { return false; }
            // Examples: Site.xsl becomes Site.xsl?variant=alvonex; Site.xsl?v=2 becomes
            // Site.xsl?v=2&amp;variant=alvonex; Site.xsl? or Site.xsl?v=2&amp; get variant=alvonex
            // appended directly. The separator is written as &amp; because it goes into markup.
            string suffix = existingQuery == null
                ? "?variant=alvonex"
                : ( existingQuery.Length == 0 || existingQuery.EndsWith( "&" ) ? "variant=alvonex" : "&amp;variant=alvonex" );
            // A matching preamble is kept as raw bytes and the rest decoded, so positions are
            // found in characters and converted back to bytes.
            byte[] preamble = encoding.GetPreamble();
            int xml = preamble.Length != 0 && StartsWith( data, preamble ) ? preamble.Length : 0;
            string text = encoding.GetString( data, xml, data.Length - xml );
            int instructionStart;
            int instructionEnd;
            if ( !FindStylesheetInstruction( text, out instructionStart, out instructionEnd ) ) { return false; }
            string instruction = text.Substring( instructionStart, instructionEnd - instructionStart );
            // Confirms the instruction found in the text is the one the reader reported, by
            // searching for its trimmed pseudo-attribute text.
            if ( instruction.IndexOf( declaration.Trim( ), StringComparison.Ordinal ) < 0 ) { return false; }
            // Count 1 rewrites only the first href; the raw value text is kept and only the suffix
            // is added.
            string newInstruction = HrefPseudoAttribute.Replace( instruction, delegate( Match m )
            { return m.Groups[1].Value + m.Groups[2].Value + m.Groups["href"].Value + suffix + m.Groups[2].Value; }, 1 );
            // Everything up to and including the rewritten instruction; bytes after the
            // instruction end are copied by the caller from consumed onward.
            string withoutContent = text.Substring( 0, instructionStart ) + newInstruction;
            // Counted in the original encoding, e.g. a 3-byte BOM plus 120 ASCII characters up to
            // the instruction end gives 123.
            consumed = xml + encoding.GetByteCount( text.Substring( 0, instructionEnd ) );
            byte[] replacement = encoding.GetBytes( withoutContent );
            prefix = new byte[ xml + replacement.Length ];
            Buffer.BlockCopy( data, 0, prefix, 0, xml );
            Buffer.BlockCopy( replacement, 0, prefix, xml, replacement.Length );
            return true;
        }

        /// <summary>Finds the xml-stylesheet processing instruction among the leading instructions and comments.</summary>
        private static bool FindStylesheetInstruction( string text, out int start, out int end )
        {
            start = end = -1;
            int cursor = 0;
            // Only comments and processing instructions, the XML declaration included, may precede
            // the stylesheet instruction; a DOCTYPE, an element or any other markup ends the
            // search with false. Text between them, such as whitespace, is skipped because only
            // '<' is searched for.
            while ( ( cursor = text.IndexOf( '<', cursor ) ) >= 0 )
            {
                if ( string.CompareOrdinal( text, cursor, "<!--", 0, 4 ) == 0 )
                {
                    int comment = text.IndexOf( "-->", cursor + 4, StringComparison.Ordinal );
                    if ( comment < 0 ) { return false; }
                    cursor = comment + 3;
                    continue;
                }
                if ( string.CompareOrdinal( text, cursor, "<?", 0, 2 ) != 0 ) { return false; }
                int instructionEnd = text.IndexOf( "?>", cursor + 2, StringComparison.Ordinal );
                if ( instructionEnd < 0 ) { return false; }
                // The character after the name must be whitespace or '?', so a longer name such as
                // xml-stylesheet2 does not match.
                if ( string.CompareOrdinal( text, cursor, "<?xml-stylesheet", 0, 16 ) == 0 &&
                     cursor + 16 < text.Length && ( char.IsWhiteSpace( text[ cursor + 16 ] ) || text[ cursor + 16 ] == '?' ) )
                {
                    start = cursor; end = instructionEnd + 2; return true;
                }
                cursor = instructionEnd + 2;
            }
            return false;
        }

        /// <summary>
        /// Byte prefix test; an empty value matches any data.
        /// </summary>
        private static bool StartsWith( byte[] data, byte[] value )
        {
            if ( data.Length < value.Length ) { return false; }
            for ( int i = 0; i < value.Length; i++ ) { if ( data[ i ] != value[ i ] ) { return false; } }
            return true;
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked for; a stream ending early
        /// throws EndOfStreamException, which Process turns into a warning.
        /// </summary>
        private static void ReadExactly( Stream stream, byte[] buffer )
        {
            int total = 0;
            while ( total < buffer.Length )
            {
                int read = stream.Read( buffer, total, buffer.Length - total );
                if ( read == 0 ) { throw new EndOfStreamException( ); }
                total += read;
            }
        }
    }

    /// <summary>
    /// Body is null when Process did not buffer the page; for an oversized page, Prefix and
    /// PassThroughFrom describe the splice instead.
    /// </summary>
    internal sealed class RdWebPageResult
    {
        internal byte[] Body;
        internal byte[] Prefix;
        internal long PassThroughFrom;
        internal bool Rendered;
        /// <summary>
        /// True whenever the bytes to send differ from the captured ones.
        /// </summary>
        internal bool BodyChanged;
        internal string Warning;
    }

    /// <summary>Rate limits a recurring warning.</summary>
    internal sealed class WarningThrottle
    {
        private readonly TimeSpan interval;
        /// <summary>
        /// Clock source; defaults to DateTime.UtcNow.
        /// </summary>
        private readonly Func<DateTime> utcNow;
        private readonly object gate = new object();
        private DateTime next = DateTime.MinValue;

        internal WarningThrottle( TimeSpan interval, Func<DateTime> utcNow = null )
        {
            this.interval = interval;
            this.utcNow = utcNow ?? ( delegate { return DateTime.UtcNow; } );
        }

        /// <summary>
        /// The first call succeeds because next starts at MinValue; later calls fail until interval
        /// has passed since the last success, e.g. with five minutes a success at 10:00 blocks
        /// calls until 10:05.
        /// </summary>
        internal bool TryAcquire( )
        {
            lock ( gate )
            {
                DateTime now = utcNow( );
                if ( now < next ) { return false; }
                next = now + interval;
                return true;
            }
        }
    }

    /// <summary>
    /// Prepares RD Web stylesheets and HTML for AlvoNex RD Gateway SSO.
    /// All matching is culture-invariant.
    /// </summary>
    internal static class RdWebStylesheet
    {
        /// <summary>
        /// Marks the injected script; finding it prevents a second injection in both the XSLT and
        /// the HTML paths.
        /// </summary>
        private const string HtmlScriptId = "alvonex-sso-launch";

        /// <summary>
        /// goRDP as a whole word followed by optional whitespace and '('; the lookahead keeps the
        /// parenthesis out of the match, so only the name is replaced.
        /// </summary>
        private static readonly Regex LaunchCall =
            new Regex( @"\bgoRDP(?=\s*\()", RegexOptions.CultureInvariant );
        /// <summary>
        /// A page rendered by Windows is recognized by a script tag loading renderscripts.js.
        /// </summary>
        private static readonly Regex RenderedPageMarker =
            new Regex( @"<script\b[^>]*\bsrc\s*=\s*[""'][^""']*\brenderscripts\.js[""']",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant );
        private static readonly Regex HeadEnd =
            new Regex( @"</head\s*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant );
        /// <summary>
        /// Only onmouseup handlers beginning with goRDP( are rewritten; group 1 keeps the attribute
        /// name, equals sign and quote.
        /// </summary>
        private static readonly Regex HtmlLaunchHandler =
            new Regex( @"(\sonmouseup\s*=\s*([""'])\s*)goRDP(?=\s*\()",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant );
        /// <summary>
        /// Any handler still starting with goRDP( after rewriting, e.g. an onclick, is reported as
        /// a problem.
        /// </summary>
        private static readonly Regex UnhookedLaunchHandler =
            new Regex( @"\son[a-z]+\s*=\s*[""']\s*goRDP\s*\(",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant );

        /// <summary>
        /// Works on the XSLT source: adds the script to the literal head in the template matching
        /// /RDWAPage and renames goRDP calls in attributes and text inside templates matching
        /// appfeed:Resource. hasHead reports that head even when the script was already there.
        /// </summary>
        internal static void AddSsoHooks( XmlDocument document, string injection, out bool hasHead, out bool hasLaunch )
        {
            XmlNamespaceManager namespaces = new XmlNamespaceManager( document.NameTable );
            namespaces.AddNamespace( "xsl", "http://www.w3.org/1999/XSL/Transform" );
            XmlNode head = document.SelectSingleNode(
                "//xsl:template[@match='/RDWAPage']/*[local-name()='html']/*[local-name()='head']", namespaces );
            hasHead = head != null;
            // The script takes the head's own namespace so it serializes like its sibling
            // elements; InnerText stores the injection as a text node.
            if ( head != null && head.SelectSingleNode( "*[@id='" + HtmlScriptId + "']" ) == null )
            {
                XmlElement script = document.CreateElement( "script", head.NamespaceURI );
                script.SetAttribute( "id", HtmlScriptId );
                script.SetAttribute( "type", "text/javascript" );
                script.InnerText = injection;
                head.AppendChild( script );
            }

            hasLaunch = false;
            // Match strings are compared literally, so templates written with another prefix or
            // extra predicates are not found.
            foreach ( XmlNode template in document.SelectNodes(
                "//xsl:template[@match='appfeed:Resource']", namespaces ) )
            {
                foreach ( XmlNode node in template.SelectNodes( ".//@* | .//text()" ) )
                {
                    string value = node.Value;
                    if ( value == null ) { continue; }
                    // Already-hooked values still set hasLaunch, so a file processed twice still
                    // passes the SSO check.
                    if ( LaunchCall.IsMatch( value ) )
                    {
                        node.Value = LaunchCall.Replace( value, "goAlvoNexRDP" );
                        hasLaunch = true;
                    }
                    else if ( value.Contains( "goAlvoNexRDP(" ) )
                    {
                        hasLaunch = true;
                    }
                }
            }
        }

        /// <summary>
        /// Prepares an RD Web page rendered by Windows. Returns the HTML with the
        /// same hooks the XSLT path adds: the client script inside <c>head</c> and
        /// each <c>onmouseup</c> <c>goRDP</c> launch handler swapped for
        /// <c>goAlvoNexRDP</c>. Null means the string is not an RD Web page and
        /// must be left alone.
        /// </summary>
        internal static string AddSsoHooksToHtml( string html, string injection, out string problem )
        {
            problem = null;
            if ( html == null || !RenderedPageMarker.IsMatch( html ) ) { return null; }
            // Skipped when the id is already present in double quotes, so a second call adds no
            // second script.
            if ( html.IndexOf( "id=\"" + HtmlScriptId + "\"", StringComparison.OrdinalIgnoreCase ) < 0 )
            {
                Match end = HeadEnd.Match( html );
                // Inserted right before the first </head>; an injection containing </script would
                // close the tag early, so it is refused and reported instead.
                if ( end.Success && injection.IndexOf( "</script", StringComparison.OrdinalIgnoreCase ) < 0 )
                {
                    html = html.Insert( end.Index, "<script id=\"" + HtmlScriptId +
                        "\" type=\"text/javascript\">" + injection + "</script>" );
                }
                else { problem = "no </head> to add the AlvoNex SSO script to"; }
            }
            // Launch handlers are rewritten even when the script could not be added.
            html = HtmlLaunchHandler.Replace( html, delegate( Match m ) { return m.Groups[1].Value + "goAlvoNexRDP"; } );
            if ( UnhookedLaunchHandler.IsMatch( html ) )
            {
                // Problems accumulate, joined by "; ".
                problem = ( problem == null ? "" : problem + "; " ) + "unrecognized resource launch handler";
            }
            return html;
        }
    }
}
