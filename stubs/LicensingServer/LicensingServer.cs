// Stand-in for the licensing server behind http://licensing.example/service/, which can't be had
// here. It listens on a loopback port, and the program reaches it through the HTTP proxy setting
// pointed at that port, so the addresses in the code stay as they are. It refuses every
// activation and every validation with "0!" and a reason, whatever the key, and never accepts.
// A plain TcpListener serves it: Mono's HttpListener takes a proxied request for another host
// only on a prefix that listens on every interface.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CalmeTec.Stubs
{
    public class LicensingServer : IDisposable
    {
        public const string Reason = "This licence key is not valid.";

        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public LicensingServer()
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port { get; private set; }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                using (client)
                using (var stream = client.GetStream())
                {
                    // The request line holds the absolute address, as a proxy gets it.
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    var target = (reader.ReadLine() ?? "").Split(' ');
                    int length = 0;
                    string header;
                    while (!string.IsNullOrEmpty(header = reader.ReadLine()))
                    {
                        if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                            length = int.Parse(header.Substring(15).Trim());
                    }
                    var form = new char[length];
                    for (int read = 0, n = 1; read < length && n > 0; read += n)
                        n = reader.Read(form, read, length - read);

                    var path = target.Length > 1 ? new Uri(new Uri("http://licensing.example"), target[1]).AbsolutePath : "";
                    var known = path == "/service/activate" || path == "/service/validate";
                    var body = known ? "0!" + Reason : "";
                    var response = Encoding.ASCII.GetBytes((known ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") +
                        "\r\nContent-Type: text/plain\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n" + body);
                    stream.Write(response, 0, response.Length);
                }
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
