/*
 * Pairs a request test with an asynchronous rewrite of the response, and tags the pair with flags
 * that say what the rewrite needs. Predicate decides which requests it applies to. Transformer
 * receives the HttpContext and a Stream and returns a task that yields a context.
 */
using System;
using System.IO;
using System.Web;

namespace AlvoNex.Iis {
    /// <summary>
    /// The values are separate bits, so they combine: RequiresAuthorization | RequiresUsername is
    /// 3.
    /// </summary>
    [Flags]
    public enum ResponseTransformerFlags {
        None = 0,
        RequiresAuthorization = 1 << 0,
        RequiresUsername = 1 << 1
    }

    public class ResponseTransformer {
        public ResponseTransformer(Func<HttpRequest, bool> predicate, Func<HttpContext, Stream, System.Threading.Tasks.Task<HttpContext>> transformer, ResponseTransformerFlags flags) {
            Predicate = predicate;
            Transformer = transformer;
            Flags = flags;
        }
        /// <summary>
        /// Without flags, the transformer requires neither authorization nor a username.
        /// </summary>
        public ResponseTransformer(Func<HttpRequest, bool> predicate, Func<HttpContext, Stream, System.Threading.Tasks.Task<HttpContext>> transformer) : this(predicate, transformer, ResponseTransformerFlags.None) {}
        public ResponseTransformerFlags Flags { get; set; }
        public Func<HttpRequest, bool> Predicate { get; set; }
        public Func<HttpContext, Stream, System.Threading.Tasks.Task<HttpContext>> Transformer { get; set; }
    }
}
