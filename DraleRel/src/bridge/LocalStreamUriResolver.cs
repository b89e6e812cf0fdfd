/*
 * Maps each URI path requested by a web view to an input stream. UriToStreamAsync takes the URI's
 * absolute path and hands it to GetContent, which checks a fixed set of paths in order. Three
 * fixed paths return strings built in memory and turned into UTF-8 streams. Paths under
 * "/relativePath/", and "/index.html" when an index location is set, open files in the app's local
 * data folder. Every other path falls through to the zip helper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using Windows.Web;
using DraleRel.utils;
using System.Text;
using Windows.Storage;

namespace DraleRel.bridge
{
    class LocalStreamUriResolver : IUriToStreamResolver
    {
        /// <summary>
        /// Fallback source for any path that none of GetContent's checks match.
        /// </summary>
        private InMemoryZipHelper zipHelper;
        /// <summary>
        /// Markup inserted verbatim into the third-party HTML template's div.
        /// </summary>
        private string thirdPartyMraidContent;
        private string zentezaMRAIDMinJSContent;

        protected IDiagnosticLog m_log;
        /// <summary>
        /// Optional; when it is non-blank, "/index.html" is served from the local folder instead of
        /// the zip.
        /// </summary>
        protected string m_indexFileLocation;

        public LocalStreamUriResolver(InMemoryZipHelper zipHelper, string thirdPartyMraidContent, string zentezaMRAIDMinJSContent, string indexFileLocation = null)
        {
            this.zipHelper = zipHelper;
            this.thirdPartyMraidContent = thirdPartyMraidContent;
            this.zentezaMRAIDMinJSContent = zentezaMRAIDMinJSContent;
            this.m_log = InstanceManager.Environment[InstanceManager.GetDefaultNameSpace()].GetLogger<LocalStreamUriResolver>();
            this.m_indexFileLocation = indexFileLocation;
        }

        public Windows.Foundation.IAsyncOperation<IInputStream> UriToStreamAsync(Uri uri)
        {
            if (uri == null)
            {
                throw new Exception("URI cannot be null");
            }

            string path = uri.AbsolutePath;
            return GetContent(path).AsAsyncOperation();
        }

        private async Task<IInputStream> GetContent(string path)
        {
            try
            {
                // The fixed paths are checked before the zip fallback, so they take priority over
                // zip entries with the same path.
                if ((path == "/zentezaThirdPartyMraid.html"))
                {
                    return await LoadThirdPartyMraidContent();
                }

                if (path == "/zenteza.mraid.min.js")
                {
                    return await LoadMraidMinJS();
                }

                if (path == "/mraid.js")
                {
                    return await LoadMRAIDJSContent();
                }

                if (path.StartsWith("/relativePath/"))
                {
                    return await getLocalCachedFile(path.Substring("/relativePath/".Length));
                }

                if ("/index.html".Equals(path) && !string.IsNullOrWhiteSpace(m_indexFileLocation))
                {
                    // The index location is expected to start with the "/relativePath/" prefix,
                    // because that many characters are cut off without checking. A shorter value
                    // throws here and ends up as "Invalid path".
                    return await getLocalCachedFile(m_indexFileLocation.Substring("/relativePath/".Length));
                }
                     
                return await zipHelper.getFileAsync(path);
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
                // The caller gets only a generic message; the original exception's details are
                // written to the log.
                throw new Exception("Invalid path");
            }

        }

        private async Task<IInputStream> getLocalCachedFile(string path)
        {
            var img = await StorageFile.GetFileFromApplicationUriAsync(new Uri("ms-appdata:///local/" + path));
            // The trailing separator keeps sibling folders from passing the prefix check. With
            // root "C:\x\LocalState\", the path "C:\x\LocalStateOther\f" fails.
            string localRoot = ApplicationData.Current.LocalFolder.Path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!img.Path.StartsWith(localRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("File is outside the local folder: " + path);
            }
            return await img.OpenAsync(FileAccessMode.Read);
        }

        private async Task<IInputStream> convertToInputStream(string inputString)
        {

            InMemoryRandomAccessStream s = null;
            byte[] buffer = Encoding.UTF8.GetBytes(inputString);
            MemoryStream stream = new MemoryStream(buffer);
            // The copy runs on the thread pool, and s is assigned inside the lambda.
            await Task.Run(() =>
                {
                    s = new InMemoryRandomAccessStream();
                    var to = s.AsStreamForWrite();
                    stream.CopyTo(to);
                    to.Flush();
                });

            // Writing leaves the stream's position at its end, so reading starts again from offset
            // 0.
            return s == null ? null : s.GetInputStreamAt(0);
        }

        private async Task<IInputStream> LoadMRAIDJSContent()
        {
            return await convertToInputStream(@"!function(n){'use strict';n.zenteza=n.zenteza||{}}(window); ;;;");
        }

        private async Task<IInputStream> LoadThirdPartyMraidContent()
        {
            // The relative script src is requested again through this resolver and served as
            // "/zenteza.mraid.min.js".
            var header = "<!DOCTYPE html><html><head><meta charset='UTF-8'><meta name='viewport' content='width=device-width, initial-scale=1, user-scalable=no'><title>Zenteza Third-Party MRAID Template</title><script src='zenteza.mraid.min.js'></script></head>";
            var body = "<body style='width:100%;margin:0;padding:0;text-align:center;'><div id='adTemplate'>" + this.thirdPartyMraidContent + "</div></body></html>\n";
            return await convertToInputStream(header + body);
        }


        private async Task<IInputStream> LoadMraidMinJS()
        {
            return await convertToInputStream(this.zentezaMRAIDMinJSContent);
        }

    }
}
