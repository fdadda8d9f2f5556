/*
 * Renders an RD Web Pages response on the server by applying its Site.xsl stylesheet through XSLT.
 * Render scans the page prolog for a text/xsl xml-stylesheet instruction ahead of an RDWAPage
 * root, maps its href from the Pages URL onto the Pages directory, and asks GetTransform for a
 * compiled transform. GetTransform compiles through StylesheetResolver, which limits each loaded
 * stylesheet to .xsl or .xslt files under the root, records file stamps and, with SSO on, adds the
 * SSO hooks. The transform or the compile failure is cached per path and SSO flag under a lock.
 * During the transform, LocalizedStringsResolver serves only the page's RDWAStrings.xml, and
 * LimitedMemoryStream caps the output at 16 MiB.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Xsl;

namespace AlvoNex
{
    internal sealed class RdWebPageRenderer
    {
        /// <summary>
        /// Caps the page body and each stylesheet or localization file at 8 MiB (8,388,608 bytes);
        /// ReaderSettings reuses the same number as a character limit.
        /// </summary>
        internal const int MaxInputBytes = 8 * 1024 * 1024;

        /// <summary>
        /// Script text that StylesheetResolver inserts into stylesheets when SSO is enabled.
        /// </summary>
        private readonly string injection;
        /// <summary>
        /// Guards cache; entries are keyed by full stylesheet path plus SSO flag, compared
        /// case-insensitively, so paths differing only in case share an entry.
        /// </summary>
        private readonly object cacheLock = new object();
        private readonly Dictionary<string, CacheEntry> cache =
            new Dictionary<string, CacheEntry>( StringComparer.OrdinalIgnoreCase );

        internal RdWebPageRenderer( string injection ) { this.injection = injection; }

        /// <summary>
        /// A new settings object on each call: a DOCTYPE makes the reader throw XmlException,
        /// nothing external is resolved, document size is capped, and the underlying stream or
        /// reader is closed with the XmlReader.
        /// </summary>
        internal static XmlReaderSettings ReaderSettings()
        {
            return new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaxInputBytes,
                CloseInput = true
            };
        }

        /// <summary>
        /// Returns null when the body is not a page to render: no text/xsl stylesheet before the
        /// first element, a first element other than RDWAPage, or XML that fails before an href is
        /// found. Throws InvalidDataException for an oversized page or a stylesheet reference
        /// outside the Pages directory or not named Site.xsl. reloaded runs after a fresh compile.
        /// </summary>
        internal byte[] Render( byte[] body, Uri pageUrl, string pagesVirtualPath,
            string pagesPhysicalPath, bool ssoEnabled, Action reloaded = null )
        {
            string href = null;
            // Parse errors before any stylesheet href is known mean the body is not renderable XML
            // and yield null; once href is set, an XmlException propagates to the caller.
            try
            {
                // This first pass reads only the prolog; the loop ends at the first element, so
                // the rest of the body is not parsed here.
                using ( XmlReader reader = XmlReader.Create( new MemoryStream( body, false ), ReaderSettings() ) )
                {
                    while ( reader.Read() )
                    {
                        // The instruction's pseudo-attributes are parsed by wrapping them in a
                        // dummy element, e.g. type="text/xsl" href="Site.xsl" becomes <stylesheet
                        // type="text/xsl" href="Site.xsl"/>, so quoting and entity rules are those
                        // of XML.
                        if ( reader.NodeType == XmlNodeType.ProcessingInstruction && reader.Name == "xml-stylesheet" )
                        {
                            XmlDocument doc = new XmlDocument { XmlResolver = null };
                            using ( XmlReader pi = XmlReader.Create(
                                new StringReader( "<stylesheet " + reader.Value + "/>" ),
                                ReaderSettings() ) )
                            {
                                doc.Load( pi );
                            }
                            string type = doc.DocumentElement.GetAttribute( "type" );
                            // Each matching instruction overwrites href, so the last text/xsl or
                            // application/xslt+xml one before the root is used; other types leave
                            // href as it was.
                            if ( type == "text/xsl" || type == "application/xslt+xml" )
                            {
                                href = doc.DocumentElement.GetAttribute( "href" );
                            }
                        }
                        if ( reader.NodeType == XmlNodeType.Element )
                        {
                            // The first element always ends the scan: RDWAPage with an href goes
                            // on to rendering, anything else, including RDWAPage without a
                            // stylesheet, returns null.
                            if ( reader.LocalName == "RDWAPage" && !string.IsNullOrEmpty( href ) ) { break; }
                            return null;
                        }
                    }
                }
            }
            catch ( XmlException ) when ( href == null ) { return null; }
            // Also reached when the body contains no element at all.
            if ( string.IsNullOrEmpty( href ) ) { return null; }
            // The size check comes after detection, so a body that is not an RD Web page returns
            // null whatever its size.
            if ( body.Length > MaxInputBytes ) { throw new InvalidDataException( "RD Web page exceeds the rendering limit." ); }
            Uri stylesheet = new Uri( pageUrl, href );
            // The stylesheet must share scheme, host and port with the page, start with
            // pagesVirtualPath (case-insensitive prefix test) and carry no fragment.
            if ( !string.Equals( stylesheet.GetLeftPart( UriPartial.Authority ), pageUrl.GetLeftPart( UriPartial.Authority ), StringComparison.OrdinalIgnoreCase ) ||
                 !stylesheet.AbsolutePath.StartsWith( pagesVirtualPath, StringComparison.OrdinalIgnoreCase ) ||
                 !string.IsNullOrEmpty( stylesheet.Fragment ) ) { throw new InvalidDataException( "RD Web stylesheet must be local to the Pages directory." ); }
            // With pagesVirtualPath /RDWeb/Pages/ the example leaves Site.xsl; percent-escapes are
            // decoded so the file name test and the path join see real characters.
            string fileName = Uri.UnescapeDataString( stylesheet.AbsolutePath.Substring( pagesVirtualPath.Length ) );
            // Only a file named Site.xsl, in any case and any subfolder, is accepted as the entry
            // stylesheet.
            if ( !string.Equals( Path.GetFileName( fileName ), "Site.xsl", StringComparison.OrdinalIgnoreCase ) )
            {
                throw new InvalidDataException( "Unsupported RD Web stylesheet." );
            }
            // The joined path is checked again in GetTransform, which rejects anything resolving
            // outside pagesPhysicalPath or through a reparse point.
            string path = Path.Combine( pagesPhysicalPath,
                fileName.Replace( '/', Path.DirectorySeparatorChar ) );
            XslCompiledTransform transform = GetTransform( path, pagesPhysicalPath, ssoEnabled, reloaded );
            // Second pass: the whole body becomes the transform input, read with the same limits.
            using ( XmlReader source = XmlReader.Create( new MemoryStream( body, false ), ReaderSettings() ) )
            using ( LimitedMemoryStream output = new LimitedMemoryStream( 16 * 1024 * 1024 ) )
            {
                // Output settings come from the stylesheet's xsl:output; only the encoding (UTF-8
                // without BOM) and CloseOutput are overridden, the latter so the stream is still
                // open for ToArray after the writer is disposed.
                XmlWriterSettings settings = transform.OutputSettings.Clone();
                settings.Encoding = new UTF8Encoding( false );
                settings.CloseOutput = false;
                using ( XmlWriter writer = XmlWriter.Create( output, settings ) )
                {
                    // This resolver serves document() calls made by the stylesheet and allows only
                    // the page's RDWAStrings.xml.
                    transform.Transform( source, null, writer,
                        new LocalizedStringsResolver( pagesPhysicalPath, pagesVirtualPath, pageUrl ) );
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Validates the path, then returns the cached transform when every recorded dependency is
        /// unchanged, rethrows a cached failure inside its retry window, or compiles anew.
        /// Compiling happens inside the lock, so concurrent requests wait for one compile.
        /// </summary>
        private XslCompiledTransform GetTransform( string path, string root, bool ssoEnabled, Action reloaded )
        {
            // A fresh resolver per call, so its Dependencies and hook flags describe only this
            // compile.
            StylesheetResolver resolver = new StylesheetResolver( root, ssoEnabled, injection );
            path = resolver.Validate( new Uri( Path.GetFullPath( path ) ) );
            // Key is the full path followed by |True or |False; SSO and non-SSO compiles are
            // cached apart because only the SSO one carries hooks.
            string key = path + "|" + ssoEnabled;
            lock ( cacheLock )
            {
                CacheEntry entry;
                if ( cache.TryGetValue( key, out entry ) && entry.IsCurrent( resolver ) )
                {
                    // A failure entry stays current until its 5-second retry time passes or a
                    // dependency changes, so repeated requests get the cached error instead of
                    // recompiling.
                    if ( entry.Failure != null ) { throw new InvalidDataException( "Stylesheet compilation recently failed; retry after correction.", entry.Failure ); }
                    return entry.Transform;
                }
                // At 32 entries the whole cache is emptied before adding, bounding memory without
                // tracking use.
                if ( cache.Count >= 32 ) { cache.Clear(); }
                XslCompiledTransform transform = new XslCompiledTransform();
                // Any failure, including missing SSO hooks, is cached with the dependencies seen
                // so far and rethrown. The entry file and every xsl:include or xsl:import go
                // through the resolver; XsltSettings enables document() and disables embedded
                // script.
                try
                {
                    using ( Stream stream = resolver.Open( path ) )
                    using ( XmlReader reader = XmlReader.Create( stream, ReaderSettings(), new Uri( path ).AbsoluteUri ) )
                    { transform.Load( reader, new XsltSettings( true, false ), resolver ); }
                    // Hook flags accumulate across every file opened, so SSO needs both a head and
                    // a launch call somewhere in the loaded set.
                    if ( ssoEnabled && ( !resolver.HasHead || !resolver.HasLaunch ) )
                    { throw new InvalidDataException( "The RD Web stylesheet does not contain the required AlvoNex SSO hooks." ); }
                }
                catch ( Exception ex ) { cache[key] = new CacheEntry( null, resolver.Dependencies, ex ); throw; }
                cache[key] = new CacheEntry( transform, resolver.Dependencies );
                // Runs inside the lock and only after a successful compile, never on a cache hit.
                if ( reloaded != null ) { reloaded(); }
                return transform;
            }
        }

        /// <summary>
        /// Change token "ticks:length" from the UTC last-write time and the size in bytes; a change
        /// in either invalidates a cache entry.
        /// </summary>
        private static string Stamp( string path )
        {
            FileInfo info = new FileInfo( path );
            return info.LastWriteTimeUtc.Ticks + ":" + info.Length;
        }

        /// <summary>
        /// Normalizes path and requires it strictly under root (root itself fails, since a
        /// separator must follow), then walks up to root rejecting any component that is a reparse
        /// point such as a symbolic link or junction. root must be a full path without trailing
        /// separator; both resolvers trim it. A missing path makes File.GetAttributes throw.
        /// </summary>
        private static string ValidateLocalPath( string path, string root )
        {
            path = Path.GetFullPath( path );
            if ( !path.StartsWith( root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase ) )
            { throw new InvalidDataException( "Resource access is outside the approved directory." ); }
            for ( string part = path; part != null; part = Path.GetDirectoryName( part ) )
            {
                FileAttributes attributes = File.GetAttributes( part );
                if ( ( attributes & FileAttributes.ReparsePoint ) != 0 ) { throw new InvalidDataException( "Resource links are not supported." ); }
                // root itself is checked before the loop stops; its ancestors are not.
                if ( string.Equals( part, root, StringComparison.OrdinalIgnoreCase ) ) { break; }
            }
            return path;
        }

        /// <summary>
        /// Holds either a compiled transform or a failure, plus the stamp of each file read while
        /// compiling.
        /// </summary>
        private sealed class CacheEntry
        {
            internal readonly XslCompiledTransform Transform;
            private readonly Dictionary<string, string> dependencies;
            internal readonly Exception Failure;
            /// <summary>
            /// Set at construction, so a failed compile is retried no sooner than 5 seconds later.
            /// </summary>
            private readonly DateTime retryAfter = DateTime.UtcNow.AddSeconds( 5 );
            internal CacheEntry( XslCompiledTransform transform, Dictionary<string, string> dependencies, Exception failure = null ) { Transform = transform; this.dependencies = dependencies; Failure = failure; }
            /// <summary>
            /// False once a failure's retry time passes or any dependency is missing or restamped.
            /// Each dependency is also revalidated through the resolver, which throws rather than
            /// returning false if a file has become a reparse point or left the root.
            /// </summary>
            internal bool IsCurrent( StylesheetResolver resolver )
            {
                if ( Failure != null && DateTime.UtcNow >= retryAfter )
                { return false; }
                foreach ( KeyValuePair<string, string> dependency in dependencies )
                {
                    if ( !File.Exists( dependency.Key ) || Stamp( dependency.Key ) != dependency.Value )
                    { return false; }
                    resolver.Validate( new Uri( dependency.Key ) );
                }
                return true;
            }
        }

        /// <summary>
        /// Document resolver for the transform: derives from the page URL the one RDWAStrings.xml
        /// beside the page and serves only that file, reparsed with the shared limits.
        /// </summary>
        private sealed class LocalizedStringsResolver : XmlResolver
        {
            private readonly string root;
            private readonly Uri stringsUrl;
            private readonly string stringsPath;

            internal LocalizedStringsResolver( string root, string pagesVirtualPath, Uri pageUrl )
            {
                this.root = Path.GetFullPath( root ).TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar );
                // Resolved against the page URL, so it names the file in the page's own folder,
                // e.g. /RDWeb/Pages/en-US/RDWAStrings.xml for a page in en-US.
                stringsUrl = new Uri( pageUrl, "RDWAStrings.xml" );
                if ( !stringsUrl.AbsolutePath.StartsWith( pagesVirtualPath, StringComparison.OrdinalIgnoreCase ) )
                { throw new InvalidDataException( "Localization is outside the Pages directory." ); }
                string relative = Uri.UnescapeDataString( stringsUrl.AbsolutePath.Substring( pagesVirtualPath.Length ) );
                stringsPath = Path.GetFullPath( Path.Combine( this.root, relative.Replace( '/', Path.DirectorySeparatorChar ) ) );
            }

            /// <summary>
            /// Credentials are discarded; this resolver never fetches over the network.
            /// </summary>
            public override System.Net.ICredentials Credentials { set { } }

            /// <summary>
            /// A file URI matches by full local path; http or https matches by URL path only, so
            /// host and port are not compared; any other scheme is refused.
            /// </summary>
            private bool IsCurrentPageStrings( Uri absoluteUri )
            {
                if ( absoluteUri.IsFile )
                {
                    return string.Equals( Path.GetFullPath( absoluteUri.LocalPath ), stringsPath,
                        StringComparison.OrdinalIgnoreCase );
                }
                if ( absoluteUri.Scheme != Uri.UriSchemeHttp && absoluteUri.Scheme != Uri.UriSchemeHttps )
                { return false; }
                return string.Equals( absoluteUri.AbsolutePath, stringsUrl.AbsolutePath,
                    StringComparison.OrdinalIgnoreCase );
            }

            /// <summary>
            /// The stylesheet may name the strings file by URL or by file path; either way the
            /// bytes come from stringsPath on disk.
            /// </summary>
            public override object GetEntity( Uri absoluteUri, string role, Type ofObjectToReturn )
            {
                if ( absoluteUri.IsUnc || !string.IsNullOrEmpty( absoluteUri.UserInfo ) ||
                     !string.IsNullOrEmpty( absoluteUri.Query ) || !string.IsNullOrEmpty( absoluteUri.Fragment ) ||
                     !IsCurrentPageStrings( absoluteUri ) )
                {
                    throw new InvalidDataException(
                        "Only the current page's RDWAStrings.xml may be read." );
                }
                if ( ofObjectToReturn != null && ofObjectToReturn != typeof( Stream ) )
                { throw new XmlException( "Only localization streams are supported." ); }
                // Checked at read time, so a missing file or a reparse point surfaces here as an
                // exception during the transform.
                string path = ValidateLocalPath( stringsPath, root );
                if ( new FileInfo( path ).Length > MaxInputBytes )
                { throw new InvalidDataException( "Localization exceeds the rendering limit." ); }
                // Loaded and saved again instead of streamed, so the transform gets a document
                // that has passed the DTD and size limits.
                XmlDocument document = new XmlDocument { XmlResolver = null };
                using ( XmlReader reader = XmlReader.Create( path, RdWebPageRenderer.ReaderSettings() ) )
                { document.Load( reader ); }
                MemoryStream stream = new MemoryStream();
                document.Save( stream );
                stream.Position = 0;
                return stream;
            }
        }

        /// <summary>
        /// Loads each stylesheet file of one compile: the entry file through Open and includes or
        /// imports through GetEntity. Each file must be .xsl or .xslt under root, is stamped into
        /// Dependencies and, with SSO on, gets the hooks before being handed back as a fresh
        /// stream.
        /// </summary>
        private sealed class StylesheetResolver : XmlResolver
        {
            private readonly string root;
            private readonly bool sso;
            private readonly string injection;
            /// <summary>
            /// Set once any loaded file has the RDWAPage head or a launch call; GetTransform checks
            /// both after Load.
            /// </summary>
            internal bool HasHead;
            internal bool HasLaunch;
            /// <summary>
            /// Full path to "ticks:length" stamp for each file read in this compile.
            /// </summary>
            internal readonly Dictionary<string, string> Dependencies = new Dictionary<string, string>( StringComparer.OrdinalIgnoreCase );
            internal StylesheetResolver( string root, bool sso, string injection ) { this.root = Path.GetFullPath( root ).TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar ); this.sso = sso; this.injection = injection; }
            public override System.Net.ICredentials Credentials { set { } }
            /// <summary>
            /// Accepts only local, non-UNC file URIs without query or fragment and with an .xsl or
            /// .xslt extension in any case, then applies the root and reparse-point checks; returns
            /// the full path.
            /// </summary>
            internal string Validate( Uri uri )
            {
                if ( !uri.IsFile || uri.IsUnc || !string.IsNullOrEmpty( uri.Query ) || !string.IsNullOrEmpty( uri.Fragment ) )
                { throw new InvalidDataException( "External stylesheet access is prohibited." ); }
                string path = Path.GetFullPath( uri.LocalPath );
                string extension = Path.GetExtension( path ).ToLowerInvariant();
                if ( extension != ".xsl" && extension != ".xslt" )
                { throw new InvalidDataException( "Stylesheet access is outside the approved directory." ); }
                return ValidateLocalPath( path, root );
            }
            internal Stream Open( string path )
            {
                path = Validate( new Uri( Path.GetFullPath( path ) ) );
                // Once 32 files are recorded any further Open fails, and each file may be at most
                // 8 MiB.
                if ( Dependencies.Count >= 32 || new FileInfo( path ).Length > MaxInputBytes )
                { throw new InvalidDataException( "Stylesheet exceeds the rendering limit." ); }
                string stamp = Stamp( path );
                // Recorded before parsing, so a failure entry still lists this file and is
                // invalidated when it changes.
                Dependencies[path] = stamp;
                XmlDocument document = new XmlDocument { XmlResolver = null };
                using ( XmlReader reader = XmlReader.Create( path, RdWebPageRenderer.ReaderSettings() ) )
                { document.Load( reader ); }
                // Stamping before and after the parse detects a file rewritten mid-read; the
                // IOException is cached as a failure like any other.
                if ( stamp != Stamp( path ) ) { throw new IOException( "Stylesheet changed while being read; retry the request." ); }
                Dependencies[path] = stamp;
                if ( sso )
                {
                    bool head, launch;
                    // Hooks are applied per file, so the head template and the launch calls may
                    // come from different included files.
                    RdWebStylesheet.AddSsoHooks( document, injection, out head, out launch );
                    HasHead |= head;
                    HasLaunch |= launch;
                }
                // Written back as UTF-8 without BOM so the compiler reads the modified document.
                MemoryStream stream = new MemoryStream();
                using ( XmlWriter writer = XmlWriter.Create( stream, new XmlWriterSettings
                { Encoding = new UTF8Encoding( false ), CloseOutput = false } ) )
                { document.Save( writer ); }
                stream.Position = 0;
                return stream;
            }
            /// <summary>
            /// Receives include and import locations already made absolute; only stream requests
            /// are served.
            /// </summary>
            public override object GetEntity( Uri absoluteUri, string role, Type ofObjectToReturn )
            {
                if ( ofObjectToReturn != null && ofObjectToReturn != typeof( Stream ) )
                { throw new XmlException( "Only stylesheet streams are supported." ); }
                return Open( Validate( absoluteUri ) );
            }
        }

        /// <summary>
        /// Throws as soon as a write would push the length past limit; Render uses 16 MiB.
        /// </summary>
        private sealed class LimitedMemoryStream : MemoryStream
        {
            private readonly int limit;
            internal LimitedMemoryStream( int limit ) { this.limit = limit; }
            public override void Write( byte[] buffer, int offset, int count )
            {
                // Example: with 16,777,216 allowed, a 4,096-byte write at length 16,775,000 throws
                // because 16,779,096 exceeds it.
                if ( Length + count > limit ) { throw new InvalidDataException( "Rendered page exceeds the output limit." ); }
                base.Write( buffer, offset, count );
            }
        }
    }
}
