// Stand-in for the web services that the app posts to with HttpClient at fixed https addresses:
// Relive, SmashRun and TrainAsOne (they keep what a post with a token sends, in Folder) and the
// receipt server (a billing stand-in: it answers unpaid, unless a test's own call to MarkPaid says
// otherwise). Start runs it as a proxy on the loopback and points HttpClient.DefaultProxy at it; each
// CONNECT gets a certificate for its host, signed by an authority made at start and added to the
// current user's Root store (under $HOME, so HOME must stay as it is from then on).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Web
{
    /// <summary>
    /// Serve takes one proxied connection: it reads the request head, answers anything but CONNECT
    /// with 404, confirms the tunnel, then speaks TLS as the named host with a certificate that
    /// Certificate makes once per host and the certificates cache keeps. Handle then reads a single
    /// request, its body sized by Content-Length, and routes it by method, host and path: receipt
    /// checks go to Receipt, posts to the three upload endpoints are stored, and everything else
    /// gets 404. Each stored post takes the next number after the .json files already in Folder
    /// when Start ran, so a restart on the same folder continues the numbering, and every answer
    /// closes the connection.
    /// </summary>
    public static class Services
    {
        static readonly ConcurrentDictionary<string, X509Certificate2> certificates = new ConcurrentDictionary<string, X509Certificate2>();
        static readonly ConcurrentDictionary<string, DateTime> paidUntil = new ConcurrentDictionary<string, DateTime>();
        static X509Certificate2 authority;
        static int posts;

        /// <summary>Where the three services keep each post: "NNNN-host.json" (path and fields) and "NNNN-host.dat" (the file).</summary>
        public static string Folder { get; private set; }

        public static void Start(string folder)
        {
            Folder = folder;
            Directory.CreateDirectory(folder);
            posts = Directory.GetFiles(folder, "*.json").Length;
            var request = new CertificateRequest("CN=Web services stand-in authority", ECDsa.Create(ECCurve.NamedCurves.nistP256), HashAlgorithmName.SHA256);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            authority = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.RemoveRange(store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, authority.Subject, false));
                store.Add(X509CertificateLoader.LoadCertificate(authority.RawData));
            }
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            HttpClient.DefaultProxy = new WebProxy(new Uri("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port));
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        /// <summary>A test's own call: the receipt server answers that receipt paid until that date.</summary>
        public static void MarkPaid(string receipt, DateTime until)
        {
            paidUntil[receipt] = until;
        }

        static async Task Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    string[] head = ReadHead(stream);
                    string[] line = head[0].Split(' ');
                    if (line[0] != "CONNECT")
                    {
                        await Answer(stream, 404, "text/plain", "");
                        return;
                    }
                    string host = line[1].Split(':')[0];
                    await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"));
                    using (var tls = new SslStream(stream))
                    {
                        await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = certificates.GetOrAdd(host, Certificate) });
                        await Handle(host, tls);
                    }
                }
                catch (Exception e) when (e is IOException || e is AuthenticationException || e is SocketException)
                {
                    Console.WriteLine("Web services stand-in: " + e.Message);
                }
            }
        }

        static X509Certificate2 Certificate(string host)
        {
            var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName(host);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(authority, true, false));
            using (X509Certificate2 signed = request.Create(authority, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30), RandomNumberGenerator.GetBytes(8)))
                return signed.CopyWithPrivateKey(key);
        }

        static async Task Handle(string host, Stream stream)
        {
            string[] head = ReadHead(stream);
            var headers = head.Skip(1).Select(h => h.Split(':', 2)).ToDictionary(h => h[0].Trim(), h => h[1].Trim(), StringComparer.OrdinalIgnoreCase);
            byte[] body = new byte[headers.TryGetValue("Content-Length", out string length) ? int.Parse(length) : 0];
            await stream.ReadExactlyAsync(body);
            string[] line = head[0].Split(' ');
            string[] target = line[1].Split('?', 2);
            string path = target[0];
            Dictionary<string, string> query = Pairs(target.Length > 1 ? target[1] : "");
            headers.TryGetValue("Content-Type", out string type);

            if (line[0] == "POST" && host == "verify.striderapp.example" && path.StartsWith("/verify/"))
            {
                bool itunes = path == "/verify/checkitunessubv3.php" || path == "/verify/sandboxcheckitunessubv3.php";
                if (itunes || path == "/verify/checkplaysubv2.php")
                {
                    Pairs(Encoding.UTF8.GetString(body)).TryGetValue("receiptInfo", out string receipt);
                    await Answer(stream, 200, "application/json", Receipt(receipt ?? "", itunes));
                    return;
                }
            }
            bool upload = line[0] == "POST" && ((host == "public.api.relive.cc" && path == "/v1/upload")
                || (host == "api.smashrun.com" && path == "/v1/my/activities/")
                || (host == "beta.trainasone.com" && (path == "/api/sync/activity/gpx" || path == "/api/sync/activity/fit")));
            if (!upload)
            {
                await Answer(stream, 404, "text/plain", "");
                return;
            }
            headers.TryGetValue("Authorization", out string authorization);
            // Any bearer token that is not blank passes here, and the token is not checked against
            // any account, unlike the real services, which reject tokens they did not issue.
            if (authorization == null || !authorization.StartsWith("Bearer ") || authorization.Substring(7).Trim().Length == 0)
            {
                await Answer(stream, 401, "text/plain", "");
                return;
            }
            byte[] file = body;
            if (type != null && type.StartsWith("multipart/form-data"))
            {
                file = null;
                foreach (var part in Parts(body, type))
                {
                    if (part.Name == "file")
                        file = part.Data;
                    else
                        query[part.Name] = Encoding.UTF8.GetString(part.Data);
                }
            }
            string name = Path.Combine(Folder, Interlocked.Increment(ref posts).ToString("d4") + "-" + host);
            File.WriteAllBytes(name + ".dat", file ?? new byte[0]);
            File.WriteAllText(name + ".json", JsonSerializer.Serialize(new { Path = path, Fields = query }));
            await Answer(stream, 200, "application/json", "{}");
        }

        /// <summary>Unpaid: a status on which the app cancels (21006, expired); paid: 0 and the end date.</summary>
        static string Receipt(string receipt, bool itunes)
        {
            bool known = paidUntil.TryGetValue(receipt, out DateTime until);
            bool paid = known && until.Date >= DateTime.Today;
            var answer = new Dictionary<string, object>
            {
                ["result"] = paid ? 0 : 21006,
                ["date"] = (known ? until : DateTime.Today).ToString("yyyy-MM-ddTHH:mm:ss")
            };
            if (itunes)
                answer["latest_code"] = receipt;
            return JsonSerializer.Serialize(answer);
        }

        static string[] ReadHead(Stream stream)
        {
            var bytes = new List<byte>();
            while (bytes.Count < 4 || bytes[bytes.Count - 4] != '\r' || bytes[bytes.Count - 3] != '\n' || bytes[bytes.Count - 2] != '\r' || bytes[bytes.Count - 1] != '\n')
            {
                int b = stream.ReadByte();
                if (b < 0)
                    throw new IOException("The connection closed before the request's headers ended.");
                bytes.Add((byte)b);
            }
            return Encoding.ASCII.GetString(bytes.ToArray()).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        }

        static Dictionary<string, string> Pairs(string encoded)
        {
            return encoded.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2))
                .ToDictionary(p => WebUtility.UrlDecode(p[0]), p => p.Length > 1 ? WebUtility.UrlDecode(p[1]) : "");
        }

        /// <summary>The parts of a multipart/form-data body: each one's field name and bytes.</summary>
        static IEnumerable<(string Name, byte[] Data)> Parts(byte[] body, string type)
        {
            string boundary = type.Split("boundary=")[1].Split(';')[0].Trim('"');
            byte[] delimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary);
            byte[] text = Encoding.ASCII.GetBytes("\r\n").Concat(body).ToArray();
            int start = text.AsSpan().IndexOf(delimiter);
            while (start >= 0)
            {
                start += delimiter.Length;
                int next = text.AsSpan(start).IndexOf(delimiter);
                if (next < 0)
                    yield break;
                byte[] part = text.AsSpan(start + 2, next - 2).ToArray();
                int split = part.AsSpan().IndexOf("\r\n\r\n"u8);
                string disposition = Encoding.UTF8.GetString(part, 0, split).Split("\r\n")
                    .First(h => h.StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase));
                string name = disposition.Split(';').Select(p => p.Trim()).First(p => p.StartsWith("name=")).Substring(5).Trim('"');
                yield return (name, part.AsSpan(split + 4).ToArray());
                start += next;
            }
        }

        static async Task Answer(Stream stream, int status, string type, string body)
        {
            byte[] content = Encoding.UTF8.GetBytes(body);
            string reason = status == 200 ? "OK" : status == 401 ? "Unauthorized" : "Not Found";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(string.Format("HTTP/1.1 {0} {1}\r\nContent-Type: {2}\r\nContent-Length: {3}\r\nConnection: close\r\n\r\n",
                status, reason, type, content.Length)));
            await stream.WriteAsync(content);
            await stream.FlushAsync();
        }
    }
}
