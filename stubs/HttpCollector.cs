// Stands in for the log collector that the Http logger POSTs to: it takes POSTs whose body is a JSON
// array of entries, appends each entry as a line to a file, prints it, and answers 200.
using System;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;

namespace Platform.Logging.Stubs
{
    public class HttpCollector : IDisposable
    {
        private readonly HttpListener _Listener = new HttpListener();
        private readonly string _File;

        public HttpCollector(int port, string file)
        {
            _File = file;
            _Listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _Listener.Start();
            Task.Run(ServeAsync);
        }

        /// <summary>
        /// Ends with an exception once the listener is closed.
        /// </summary>
        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext context = await _Listener.GetContextAsync();
                using (JsonDocument body = JsonDocument.Parse(context.Request.InputStream))
                {
                    foreach (JsonElement entry in body.RootElement.EnumerateArray())
                    {
                        File.AppendAllText(_File, entry.GetRawText() + Environment.NewLine);
                        Console.WriteLine(entry.GetRawText());
                    }
                }
                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _Listener.Close();
        }
    }
}
