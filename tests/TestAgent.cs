/*
 * Sets up a test environment for the agent: a static constructor gives Mono's registry a fresh
 * temporary folder, stores credentials through the SetCredentials program's Main via reflection,
 * and starts a loopback server. It then writes endpoint values so that the in-process Program and
 * agents started by RunAgent talk to that server. The order matters. The registry path must be in
 * the environment before any registry access, and endpoint values can only be written once the
 * server's ports exist. TestServer records each request under a lock so tests can read it with
 * Requests or wait with WaitFor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using AgentService2;

namespace AgentTests
{
    /// <summary>
    /// Points Mono's registry at a folder of the tests' own, stores credentials the way a user
    /// does, with SetCredentials, and points the agent at TestServer, before anything reads the
    /// agent's settings.
    /// </summary>
    static class TestAgent
    {
        public const string User = "tester";
        public const string Password = " Oil Pass ";
        public const string AgentKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Cydetro\Agent";

        /// <summary>
        /// A new GUID per process keeps registry and certificate files apart between runs; the "N"
        /// format gives 32 hex digits without dashes.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "agenttests-" + Guid.NewGuid().ToString("N"));
        public static readonly TestServer Server;

        static TestAgent()
        {
            // The child processes started by RunAgent with UseShellExecute off inherit this
            // variable, so they read the same registry folder as the tests.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
            SetCredentials(User, Password);
            Server = new TestServer(Folder);
            // The storage value is host and port with no scheme, on the TLS port, while the REST
            // and notify values are full HTTP URLs.
            Microsoft.Win32.Registry.SetValue(AgentKey, "RESTEndpoint", "http://127.0.0.1:" + Server.Port + "/REST");
            Microsoft.Win32.Registry.SetValue(AgentKey, "notificationUrl", "http://127.0.0.1:" + Server.Port + "/notify");
            Microsoft.Win32.Registry.SetValue(AgentKey, "CydetroStorageUrl", "127.0.0.1:" + Server.TlsPort);
            ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => true;
        }

        /// <summary>
        /// The empty body is enough: calling it runs the static constructor before a test reads the
        /// agent's settings.
        /// </summary>
        public static void Init() { }

        public static void SetCredentials(params string[] args)
        {
            // Main is found as a non-public static method. The args array is wrapped in an object
            // array so it arrives as Main's single string[] parameter rather than being spread
            // out.
            Assembly.Load("SetCredentials").GetType("SetCredentials.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        /// <summary>
        /// Calls one of Program's own methods, unwrapping what it throws.
        /// </summary>
        public static object Call(string method, params object[] args)
        {
            try
            {
                // Lookup is by name alone, so Program must have exactly one static method of that
                // name.
                return typeof(Program).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).Invoke(null, args);
            }
            catch (TargetInvocationException ex)
            {
                // Rethrowing the inner exception lets tests assert on the exception type that
                // Program's method threw.
                throw ex.InnerException;
            }
        }

        /// <summary>
        /// Runs the agent as a user would, under Mono, with the tests' registry.
        /// </summary>
        public static int RunAgent(string arguments)
        {
            var exe = typeof(Program).Assembly.Location;
            // The executable path is quoted so spaces in it survive as one argument.
            using (var p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardInput = true }))
            {
                if (!p.WaitForExit(60000))
                    p.Kill();
                return p.ExitCode;
            }
        }
    }

    /// <summary>
    /// The agent's back end on loopback: HTTP for REST and notifications, and TLS for storage,
    /// which stores nothing and answers with Answer's status. Each request is recorded as
    /// "METHOD path body".
    /// </summary>
    sealed class TestServer
    {
        public readonly int Port;
        public readonly int TlsPort;
        /// <summary>
        /// Server threads add entries and test threads read them, so every access locks this list.
        /// </summary>
        readonly List<string> requests = new List<string>();
        readonly X509Certificate2 certificate;

        /// <summary>
        /// Gives status, content type and body for a request line and its body; the default
        /// answers 404 to notifications, 201 to storage, a signature valid for an hour, and an
        /// empty 200.
        /// </summary>
        public Func<string, string, (int, string, string)> Answer;

        public TestServer(string folder)
        {
            // Reset runs first so that Answer is set before either listener thread can call it.
            Reset();
            var listener = new HttpListener();
            Port = FreePort();
            listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            listener.Start();
            // One background thread handles HTTP requests one at a time and does not keep the test
            // process alive.
            new Thread(() => { while (true) Serve(listener.GetContext()); }) { IsBackground = true }.Start();

            Directory.CreateDirectory(folder);
            var pem = Path.Combine(folder, "cert.pem");
            var pfx = Path.Combine(folder, "cert.pfx");
            // Writes a self-signed RSA key and certificate into one PEM file, which the next
            // command bundles into a PFX protected by the password "x".
            Process.Start("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=localhost -keyout \"" + pem + "\" -out \"" + pem + "\"").WaitForExit();
            Process.Start("openssl", "pkcs12 -export -in \"" + pem + "\" -out \"" + pfx + "\" -passout pass:x -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1").WaitForExit();
            certificate = new X509Certificate2(pfx, "x");
            var tls = new TcpListener(IPAddress.Loopback, 0);
            tls.Start();
            TlsPort = ((IPEndPoint)tls.LocalEndpoint).Port;
            new Thread(() => { while (true) ServeTls(tls.AcceptTcpClient()); }) { IsBackground = true }.Start();
        }

        public void Reset()
        {
            // The counter is captured by the new lambda, so numbering restarts on each Reset: the
            // first token request gets "?sig=1", the next "?sig=2".
            var tokens = 0;
            // Order decides overlaps: any PUT, including storage requests from ServeTls, gets 201
            // before the token check is reached.
            Answer = (request, body) =>
                request.StartsWith("GET /notify") ? (404, "text/plain", "") :
                request.StartsWith("PUT ") ? (201, "text/plain", "") :
                request.Contains("/StorageAccessTokens") ? (200, "application/json", "{\"Signature\":\"?sig=" + Interlocked.Increment(ref tokens) + "\",\"Duration\":\"PT1H\"}") :
                (200, "text/plain", "");
            lock (requests) requests.Clear();
        }

        public string[] Requests
        {
            get { lock (requests) return requests.ToArray(); }
        }

        public bool WaitFor(Func<string, bool> match)
        {
            // Polls a fresh snapshot until a request matches or 10 seconds pass, then returns
            // false.
            return SpinWait.SpinUntil(() => Array.Exists(Requests, r => match(r)), 10000);
        }

        /// <summary>
        /// Binding port 0 lets the system pick a free port, which is released so HttpListener can
        /// be given a concrete number.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        void Serve(HttpListenerContext context)
        {
            // AbsolutePath drops the query, so "GET /REST/x?y=1" is recorded as "GET /REST/x "
            // when the body is empty.
            var request = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
            var body = new StreamReader(context.Request.InputStream).ReadToEnd();
            lock (requests) requests.Add(request + " " + body);
            var (status, type, text) = Answer(request, body);
            var data = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }

        void ServeTls(TcpClient client)
        {
            try
            {
                using (client)
                using (var ssl = new SslStream(client.GetStream()))
                {
                    ssl.AuthenticateAsServer(certificate);
                    var head = new StringBuilder();
                    // Reads one byte at a time until the blank line that ends the headers,
                    // treating each byte as one character.
                    while (!head.ToString().EndsWith("\r\n\r\n"))
                        head.Append((char)ssl.ReadByte());
                    var lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None);
                    var length = Array.Find(lines, l => l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase));
                    // 15 is the length of "Content-Length:", so "Content-Length: 12" gives 12.
                    var remaining = length == null ? 0 : int.Parse(length.Substring(15).Trim());
                    var buffer = new byte[4096];
                    // The body is read in chunks of up to 4096 bytes and discarded; only the
                    // request line is recorded.
                    while (remaining > 0)
                        remaining -= ssl.Read(buffer, 0, Math.Min(remaining, buffer.Length));
                    // Cuts the protocol version at the last space. "PUT /c/b?sig=1 HTTP/1.1"
                    // becomes "PUT /c/b?sig=1", and unlike the HTTP side the query is kept.
                    var request = lines[0].Substring(0, lines[0].LastIndexOf(' '));
                    lock (requests) requests.Add(request);
                    // Only the status from Answer is used. Connection: close matches serving one
                    // request per connection.
                    var reply = Encoding.ASCII.GetBytes("HTTP/1.1 " + Answer(request, "").Item1 + " Stored\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    ssl.Write(reply, 0, reply.Length);
                }
            }
            catch (IOException)
            {
            }
        }
    }
}
