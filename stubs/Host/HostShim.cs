// Host shim: makes Mono's ASP.NET pipeline act as IIS integrated mode does where the connector
// relies on it. Registered in each application's Web.config before the connector. Not part of
// the connector.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Web;

namespace AlvoNex.Host {
    public class HostShim : IHttpModule {
        const string FilterKey = "AlvoNex.Host.Filter";

        public void Init(HttpApplication application) {
            // IIS lets modules edit request headers; Mono makes the collection read-only.
            application.BeginRequest += delegate {
                typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic)
                    .SetValue(application.Request.Headers, false);
            };
            // After an async handler ends on another thread Mono loses HttpContext.Current for the
            // rest of the request; IIS keeps it.
            foreach (var name in new[] { "ResolveRequestCache", "PostResolveRequestCache", "PostMapRequestHandler", "AcquireRequestState",
                "PostAcquireRequestState", "PreRequestHandlerExecute", "PostRequestHandlerExecute", "ReleaseRequestState",
                "PostReleaseRequestState", "UpdateRequestCache", "PostUpdateRequestCache", "EndRequest" }) {
                typeof(HttpApplication).GetEvent(name).AddEventHandler(application, new EventHandler(delegate {
                    HttpContext.Current = application.Context;
                }));
            }
            // Mono aborts the thread when Response.End is called in an async event handler, and at
            // times the abort comes back as the request's error; IIS ends the request there, as
            // written.
            application.Error += delegate {
                if (application.Server.GetLastError() is System.Threading.ThreadAbortException) {
                    application.Server.ClearError();
                }
            };
            application.PostMapRequestHandler += delegate {
                if (application.Context.Handler is DefaultHttpHandler) {
                    application.Context.Handler = new BufferedStaticFile();
                }
            };
            // Mono applies and drops Response.Filter when the handler flushes (static files) or after
            // PostReleaseRequestState; IIS keeps it until the end of the request, where the
            // connector reads it back.
            application.PreRequestHandlerExecute += delegate {
                application.Context.Items[FilterKey] = application.Response.Filter;
            };
            application.UpdateRequestCache += delegate {
                if (application.Context.Items[FilterKey] is Stream filter) {
                    application.Response.Filter = filter;
                }
            };
        }

        public void Dispose() {}

        /// <summary>
        /// Mono sends a static file with a final flush inside its handler, before EndRequest, where
        /// the connector rewrites the captured body; IIS buffers it through the filter. This
        /// handler takes Mono's place and leaves the file in the buffer.
        /// </summary>
        class BufferedStaticFile : IHttpHandler {
            public bool IsReusable => true;

            public void ProcessRequest(HttpContext context) {
                var path = context.Request.PhysicalPath;
                if (!File.Exists(path)) {
                    throw new HttpException(404, "Not found");
                }
                context.Response.ContentType = MimeMapping.GetMimeMapping(path);
                context.Response.WriteFile(path);
            }
        }
    }
}
