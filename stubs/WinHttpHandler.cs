// Stand-in for System.Net.Http.WinHttpHandler, which is WinHTTP and part of Windows. Compiled into
// the connector only off Windows, where it is the framework's HttpClientHandler and nothing more.
namespace System.Net.Http {
    public class WinHttpHandler : HttpClientHandler {}
}
