// Stand-in for the Serilog.Sinks.Http package (not served by the package registry): the durable
// HTTP sink that RENNEDOR.start's Program calls. Each event is written, formatted, to a buffer file
// that rolls over at the size limit; a timer posts the buffered events to the request URI as a JSON
// array and deletes a buffer file once its events were accepted, keeping it when the post fails.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Sinks.Http.TextFormatters;

namespace Serilog
{
    public static class LoggerSinkConfigurationExtensions
    {
        /// <summary>
        /// Takes only four of the real extension method's parameters. The real method also lets
        /// callers set the sending period, the batch formatter, the HTTP client and a limit on
        /// retained buffer files; here these are fixed or absent.
        /// </summary>
        public static LoggerConfiguration DurableHttpUsingFileSizeRolledBuffers(
            this LoggerSinkConfiguration sinkConfiguration,
            string requestUri,
            string bufferBaseFileName = "Buffer",
            long? bufferFileSizeLimitBytes = null,
            ITextFormatter textFormatter = null)
        {
            return sinkConfiguration.Sink(new Sinks.Http.DurableHttpSink(requestUri, bufferBaseFileName, bufferFileSizeLimitBytes, textFormatter ?? new NormalTextFormatter()));
        }
    }
}

namespace Serilog.Sinks.Http
{
    public class DurableHttpSink : ILogEventSink, IDisposable
    {
        private static readonly HttpClient s_client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private readonly object sync = new object();
        private readonly string requestUri;
        private readonly string bufferBaseFileName;
        private readonly long? bufferFileSizeLimitBytes;
        private readonly ITextFormatter textFormatter;
        private readonly Timer timer;
        private int sending;

        public DurableHttpSink(string requestUri, string bufferBaseFileName, long? bufferFileSizeLimitBytes, ITextFormatter textFormatter)
        {
            this.requestUri = requestUri;
            this.bufferBaseFileName = bufferBaseFileName;
            this.bufferFileSizeLimitBytes = bufferFileSizeLimitBytes;
            this.textFormatter = textFormatter;
            this.timer = new Timer(_ => this.SendBuffers(), null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
        }

        /// <summary>
        /// The buffer files, oldest first: base-000.ext, base-001.ext, ...
        /// </summary>
        public IEnumerable<string> BufferFiles()
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(this.bufferBaseFileName));
            var pattern = Path.GetFileNameWithoutExtension(this.bufferBaseFileName) + "-*" + Path.GetExtension(this.bufferBaseFileName);
            return Directory.Exists(directory) ? Directory.GetFiles(directory, pattern).OrderBy(f => f, StringComparer.Ordinal) : Enumerable.Empty<string>();
        }

        private string BufferFile(int index)
        {
            return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(this.bufferBaseFileName)),
                $"{Path.GetFileNameWithoutExtension(this.bufferBaseFileName)}-{index:000}{Path.GetExtension(this.bufferBaseFileName)}");
        }

        public void Emit(LogEvent logEvent)
        {
            var writer = new StringWriter();
            this.textFormatter.Format(logEvent, writer);
            var line = writer.ToString().TrimEnd('\r', '\n') + Environment.NewLine;
            lock (this.sync)
            {
                var last = this.BufferFiles().LastOrDefault();
                int index = last == null ? 0 : int.Parse(Path.GetFileNameWithoutExtension(last).Split('-').Last());
                if (last != null && this.bufferFileSizeLimitBytes.HasValue && new FileInfo(last).Length + Encoding.UTF8.GetByteCount(line) > this.bufferFileSizeLimitBytes.Value)
                {
                    index++;
                }
                File.AppendAllText(this.BufferFile(index), line);
            }
        }

        /// <summary>
        /// Posts each buffer file's events as one JSON array; the file is deleted once the server
        /// accepted them, and kept, with the files after it, when the post fails.
        /// </summary>
        public void SendBuffers()
        {
            if (Interlocked.Exchange(ref this.sending, 1) == 1)
            {
                return;
            }
            try
            {
                foreach (var file in this.BufferFiles().ToList())
                {
                    string[] lines;
                    lock (this.sync)
                    {
                        lines = File.ReadAllLines(file);
                        File.Delete(file);
                    }
                    // Sends a whole buffer file as one array however many events it holds, whereas
                    // the real durable sink splits buffered events into batches of at most 1000
                    // events by default.
                    var body = "[" + string.Join(",", lines.Where(l => l.Length > 0)) + "]";
                    bool sent;
                    try
                    {
                        sent = s_client.PostAsync(this.requestUri, new StringContent(body, Encoding.UTF8, "application/json")).GetAwaiter().GetResult().IsSuccessStatusCode;
                    }
                    catch (Exception)
                    {
                        sent = false;
                    }
                    if (!sent)
                    {
                        lock (this.sync)
                        {
                            var newer = File.Exists(file) ? File.ReadAllLines(file) : new string[0];
                            File.WriteAllLines(file, lines.Concat(newer));
                        }
                        return;
                    }
                }
            }
            catch (IOException)
            {
                // the buffer folder went away; what is left is sent next time
            }
            finally
            {
                Interlocked.Exchange(ref this.sending, 0);
            }
        }

        public void Dispose()
        {
            this.timer.Dispose();
        }
    }
}

namespace Serilog.Sinks.Http.TextFormatters
{
    /// <summary>
    /// Writes an event as one JSON object: timestamp, level, message template, rendered message,
    /// exception and properties.
    /// </summary>
    public class NormalTextFormatter : ITextFormatter
    {
        private static readonly Serilog.Formatting.Json.JsonValueFormatter s_valueFormatter = new Serilog.Formatting.Json.JsonValueFormatter("$type");

        public void Format(LogEvent logEvent, TextWriter output)
        {
            output.Write("{\"Timestamp\":\"" + logEvent.Timestamp.ToString("o") + "\",\"Level\":\"" + logEvent.Level + "\",\"MessageTemplate\":");
            Serilog.Formatting.Json.JsonValueFormatter.WriteQuotedJsonString(logEvent.MessageTemplate.Text, output);
            output.Write(",\"RenderedMessage\":");
            Serilog.Formatting.Json.JsonValueFormatter.WriteQuotedJsonString(logEvent.RenderMessage(), output);
            if (logEvent.Exception != null)
            {
                output.Write(",\"Exception\":");
                Serilog.Formatting.Json.JsonValueFormatter.WriteQuotedJsonString(logEvent.Exception.ToString(), output);
            }
            output.Write(",\"Properties\":{");
            var first = true;
            foreach (var property in logEvent.Properties)
            {
                output.Write(first ? string.Empty : ",");
                first = false;
                Serilog.Formatting.Json.JsonValueFormatter.WriteQuotedJsonString(property.Key, output);
                output.Write(":");
                s_valueFormatter.Format(property.Value, output);
            }
            output.Write("}}");
            output.WriteLine();
        }
    }
}
