// Stand-in for the cloud services that NorreFen reaches: an HTTPS proxy on 127.0.0.1 that
// terminates TLS for login.microsoftonline.com, graph.microsoft.com and outlook.office365.com
// with a certificate signed by a local CA (make-certs.sh), and answers their requests itself
// (SignIn.cs, Graph.cs). Requests sent plainly to its port are answered the same way.
//
//   mono CloudStandIn.exe --port 8443 --app-id APP --secret SECRET --mailboxes a@x,b@x
//                         [--denied c@x] [--rate N] [--certs DIR]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStandIn
{
    internal class Request
    {
        public string Method;
        public string Path;
        public Dictionary<string, string> Query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Body;
        /// <summary>The URL that the request names, as the client saw it.</summary>
        public string Url;
    }

    internal class Response
    {
        public int Status;
        public string Body = "";
        public Dictionary<string, string> Headers = new Dictionary<string, string>();

        public Response(int status, string body = "") { Status = status; Body = body; }
    }

    internal static class Program
    {
        private static readonly string[] Hosts = { "login.microsoftonline.com", "graph.microsoft.com", "outlook.office365.com" };
        private static X509Certificate2 s_certificate;
        private static SignIn s_signIn;
        private static Graph s_graph;

        private static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
            string value;
            string certs = options.TryGetValue("certs", out value) ? value : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certs");
            s_certificate = new X509Certificate2(Path.Combine(certs, "server.pfx"), "");
            s_signIn = new SignIn(options["app-id"], options["secret"]);
            s_graph = new Graph(s_signIn, List(options, "mailboxes"), List(options, "denied"),
                options.TryGetValue("rate", out value) ? int.Parse(value) : 0);
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(options["port"]));
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                // A thread of its own: a kept-alive connection waits on its socket for as long as
                // the client keeps it, and on the thread pool such waits starve new connections.
                Task.Factory.StartNew(() => Serve(client), TaskCreationOptions.LongRunning);
            }
        }

        private static string[] List(Dictionary<string, string> options, string name)
        {
            string value;
            return options.TryGetValue(name, out value) ? value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    string host = "127.0.0.1";
                    string head = ReadHead(stream);
                    if (head != null && head.StartsWith("CONNECT ", StringComparison.Ordinal))
                    {
                        host = head.Split(' ')[1].Split(':')[0];
                        if (!Hosts.Contains(host, StringComparer.OrdinalIgnoreCase))
                        {
                            Write(stream, new Response(403, "this proxy serves only " + string.Join(", ", Hosts)));
                            return;
                        }
                        byte[] ok = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                        stream.Write(ok, 0, ok.Length);
                        var tls = new SslStream(stream);
                        tls.AuthenticateAsServer(s_certificate, false, SslProtocols.Tls12, false);
                        stream = tls;
                        head = ReadHead(stream);
                    }
                    while (head != null)
                    {
                        Request request = Parse(head, stream, host);
                        Response response = Route(request);
                        Console.WriteLine(request.Method + " " + request.Url + " -> " + response.Status);
                        Write(stream, response);
                        head = ReadHead(stream);
                    }
                }
                catch (Exception e) when (e is IOException || e is AuthenticationException || e is ObjectDisposedException)
                {
                    // The client went away.
                }
            }
        }

        private static Response Route(Request request)
        {
            try
            {
                if (request.Path.StartsWith("/v1.0/", StringComparison.Ordinal)) return s_graph.Handle(request);
                return s_signIn.Handle(request) ?? new Response(404, "{\"error\":\"not_found\"}");
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return new Response(500, "{\"error\":{\"code\":\"InternalServerError\",\"message\":\"" + e.Message.Replace("\"", "'") + "\"}}");
            }
        }

        /// <summary>Reads a request line and headers, up to the blank line; null at the end of the stream.</summary>
        private static string ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                int b = stream.ReadByte();
                if (b < 0) return null;
                head.Append((char)b);
            }
            return head.ToString();
        }

        private static Request Parse(string head, Stream stream, string host)
        {
            string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            string[] first = lines[0].Split(' ');
            var request = new Request { Method = first[0] };
            foreach (string line in lines.Skip(1))
            {
                int colon = line.IndexOf(':');
                request.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            string target = first[1];
            if (target.StartsWith("http", StringComparison.OrdinalIgnoreCase)) target = new Uri(target).PathAndQuery;
            string value;
            request.Url = (host == "127.0.0.1" ? "http://" : "https://") + (request.Headers.TryGetValue("Host", out value) ? value : host) + target;
            int q = target.IndexOf('?');
            request.Path = Uri.UnescapeDataString(q < 0 ? target : target.Substring(0, q));
            if (q >= 0)
            {
                foreach (string pair in target.Substring(q + 1).Split('&'))
                {
                    int eq = pair.IndexOf('=');
                    request.Query[Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq))] = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                }
            }
            int length = request.Headers.TryGetValue("Content-Length", out value) ? int.Parse(value) : 0;
            var body = new byte[length];
            // Only a Content-Length body is read; a chunked body, which an HTTP/1.1 server must
            // accept, is read here as empty, and its chunks are then taken as the next request
            // head.
            for (int read = 0; read < length;)
            {
                int n = stream.Read(body, read, length - read);
                if (n <= 0) throw new IOException("body cut short");
                read += n;
            }
            request.Body = Encoding.UTF8.GetString(body);
            return request;
        }

        private static void Write(Stream stream, Response response)
        {
            byte[] body = Encoding.UTF8.GetBytes(response.Body);
            // The reason phrase is the HttpStatusCode name, so a 404 goes out as "NotFound" rather
            // than the standard "Not Found".
            var head = new StringBuilder("HTTP/1.1 " + response.Status + " " + ((HttpStatusCode)response.Status) + "\r\n");
            if (body.Length > 0) head.Append("Content-Type: " + (response.Body.StartsWith("{") ? "application/json" : "text/plain") + "\r\n");
            foreach (var h in response.Headers) head.Append(h.Key + ": " + h.Value + "\r\n");
            head.Append("Content-Length: " + body.Length + "\r\n\r\n");
            byte[] bytes = Encoding.ASCII.GetBytes(head.ToString());
            stream.Write(bytes, 0, bytes.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }
    }
}
