// Stand-in for Windows.Web: the resolver through which a WebView reads local stream URIs.
using System;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Web
{
    public interface IUriToStreamResolver
    {
        IAsyncOperation<IInputStream> UriToStreamAsync(Uri uri);
    }
}
