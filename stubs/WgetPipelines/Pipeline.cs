// Replacement for the outside WgetPipelines library, which no package registry serves: a small
// segmented HTTP downloader with only the members that CalmeNix calls.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace WgetPipelines
{
    public delegate Task PartHandler(HttpRequestMessage request, HttpResponseMessage response, HttpContent content, Chain chain, int index);

    public sealed class ProgressSnapshot
    {
        public ProgressSnapshot(long bytesDownloaded, long targetBytes, TimeSpan elapsed)
        {
            BytesDownloaded = bytesDownloaded;
            TargetBytes = targetBytes;
            BytesPerSecond = elapsed.TotalSeconds > 0 ? (long)(bytesDownloaded / elapsed.TotalSeconds) : 0;
        }

        public long BytesDownloaded { get; }
        public long TargetBytes { get; }
        public long BytesPerSecond { get; }
        public double Percent => TargetBytes > 0 ? 100.0 * BytesDownloaded / TargetBytes : 0;
    }

    /// <summary>
    /// One part of a download; Progress holds what that part fetched and how fast.
    /// </summary>
    public sealed class Chain
    {
        public ProgressSnapshot Progress { get; internal set; }
    }

    public sealed class PipelineBuilder
    {
        private readonly HttpClient http;
        private readonly int parts;
        private PartHandler onPart;
        private IProgress<ProgressSnapshot> progress;

        internal PipelineBuilder(HttpClient http, int parts)
        {
            this.http = http;
            this.parts = parts;
        }

        public PipelineBuilder WithOnPart(PartHandler handler)
        {
            onPart = handler;
            return this;
        }

        public PipelineBuilder WithProgress(IProgress<ProgressSnapshot> progress)
        {
            this.progress = progress;
            return this;
        }

        public Pipeline Build()
        {
            return new Pipeline(http, parts, onPart, progress);
        }
    }

    public sealed class Pipeline
    {
        private readonly HttpClient http;
        private readonly int parts;
        private readonly PartHandler onPart;
        private readonly IProgress<ProgressSnapshot> progress;
        private readonly Stopwatch watch = new Stopwatch();
        private long downloaded;
        private long target;
        private long lastReport;

        internal Pipeline(HttpClient http, int parts, PartHandler onPart, IProgress<ProgressSnapshot> progress)
        {
            this.http = http;
            this.parts = parts;
            this.onPart = onPart;
            this.progress = progress;
        }

        public static PipelineBuilder ForHttpClient(HttpClient http, int parts)
        {
            return new PipelineBuilder(http, parts);
        }

        /// <summary>
        /// Fetches url into path in ranged parts when the server gives a length and accepts byte
        /// ranges, else in one request.
        /// </summary>
        public static async Task DownloadFileAsync(Pipeline pipeline, string url, string path)
        {
            long length = -1;
            using (HttpResponseMessage head = await pipeline.http.SendAsync(new HttpRequestMessage(HttpMethod.Head, url)))
            {
                if (head.IsSuccessStatusCode && head.Headers.AcceptRanges.Contains("bytes"))
                {
                    length = head.Content.Headers.ContentLength ?? -1;
                }
            }
            int count = length >= pipeline.parts ? pipeline.parts : 1;
            using (FileStream file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                file.SetLength(Math.Max(length, 0));
            }
            pipeline.downloaded = 0;
            pipeline.target = Math.Max(length, 0);
            pipeline.watch.Restart();
            await Task.WhenAll(Enumerable.Range(0, count).Select(i => count == 1
                ? pipeline.DownloadPartAsync(url, path, i, 0, -1)
                : pipeline.DownloadPartAsync(url, path, i, length * i / count, length * (i + 1) / count - 1)));
            pipeline.Report();
        }

        private async Task DownloadPartAsync(string url, string path, int index, long from, long to)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
            if (to >= 0)
            {
                request.Headers.Range = new RangeHeaderValue(from, to);
            }
            using (HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                if (to >= 0 && response.StatusCode != HttpStatusCode.PartialContent)
                {
                    throw new HttpRequestException("The server ignored the range of part " + index + ".");
                }
                if (to < 0)
                {
                    target = response.Content.Headers.ContentLength ?? 0;
                }
                Stopwatch partWatch = Stopwatch.StartNew();
                long partBytes = 0;
                using (Stream input = await response.Content.ReadAsStreamAsync())
                using (FileStream output = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                {
                    output.Position = from;
                    byte[] buffer = new byte[81920];
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, read);
                        partBytes += read;
                        Interlocked.Add(ref downloaded, read);
                        if (watch.ElapsedMilliseconds - Interlocked.Read(ref lastReport) >= 100)
                        {
                            Report();
                        }
                    }
                }
                Chain chain = new Chain { Progress = new ProgressSnapshot(partBytes, partBytes, partWatch.Elapsed) };
                if (onPart != null)
                {
                    await onPart(request, response, response.Content, chain, index);
                }
            }
        }

        private void Report()
        {
            Interlocked.Exchange(ref lastReport, watch.ElapsedMilliseconds);
            progress?.Report(new ProgressSnapshot(Interlocked.Read(ref downloaded), target, watch.Elapsed));
        }
    }
}
