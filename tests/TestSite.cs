/*
 * Small HTTP server for tests. A background thread answers each request from an in-memory map of
 * paths to bytes until Dispose closes the listener.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CalmeTec.Tests
{
    /// <summary>
    /// Serves the given paths on 127.0.0.1; any other path is a 404.
    /// </summary>
    public class TestSite : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, byte[]> _files;

        public TestSite(Dictionary<string, byte[]> files)
        {
            _files = files;
            // Binding a TcpListener to port 0 finds a free port, which is released right away so
            // that HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _listener.Prefixes.Add(Address);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Address { get; private set; }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    // GetContext blocks until a request arrives; once the listener is closed it
                    // throws, and the empty catch ends the thread.
                    var context = _listener.GetContext();
                    byte[] body;
                    // Only the path is matched, so any query string is ignored.
                    if (_files.TryGetValue(context.Request.Url.AbsolutePath, out body))
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    else
                        context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
