/*
 * Copies the wrapped stream into the request in 81920-byte chunks and reports progress after each
 * chunk. Its fixed length lets the client send a Content-Length header. Disposing the content also
 * disposes the wrapped stream.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace JalveVo
{
    /// <summary>
    /// Sends a stream as the request body and reports the share sent so far, from 0 to 1.
    /// </summary>
    class ProgressibleStreamContent : HttpContent
    {
        private const int bufferSize = 81920;
        private readonly Stream content;
        private readonly IProgress<double> progress;

        public ProgressibleStreamContent(Stream content, IProgress<double> progress)
        {
            this.content = content;
            this.progress = progress;
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            byte[] buffer = new byte[bufferSize];
            long sent = 0;
            int read;
            while ((read = await content.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await stream.WriteAsync(buffer, 0, read);
                sent += read;
                // The fraction divides by the stream's full Length, so it reaches 1 only if
                // reading began at position 0. For example, 163840 of 200000 bytes reports 0.8192.
                progress?.Report((double)sent / content.Length);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = content.Length;
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                content.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
