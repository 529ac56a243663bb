// Stand-in for the Okta API server (not available here): serves the three calls that
// Melvator.DrasaVio.OktaApi makes (get user, list factors, verify a TOTP factor) on a loopback port.
// Users and TOTP factors come from a data file given at start; every request must carry
// "Authorization: SSWS <apikey>". Each verify computes the expected RFC 6238 code itself.
//
// Data file, one entry a line ('#' starts a comment):
//   apikey <key>
//   user <login> <userId>
//   factor <userId> <factorId> <factorType> <status> <hex secret>
//
// Start: mono OktaServer.exe <data file> [port]   (port default: $OKTA_PORT, else 18089)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace OktaServer
{
    public class OktaStandIn : IDisposable
    {
        class Factor { public string Id, Type, Status; public byte[] Secret; public long LastStep = -1; }

        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, string> usersByLogin = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, List<Factor>> factorsByUser = new Dictionary<string, List<Factor>>();
        string apiKey;

        public OktaStandIn(string dataFile, int port)
        {
            foreach (var raw in File.ReadAllLines(dataFile))
            {
                var line = raw.Split('#')[0].Trim();
                if (line.Length == 0) continue;
                var f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                switch (f[0])
                {
                    case "apikey": apiKey = f[1]; break;
                    case "user": usersByLogin[f[1]] = f[2]; factorsByUser[f[2]] = new List<Factor>(); break;
                    case "factor":
                        factorsByUser[f[1]].Add(new Factor { Id = f[2], Type = f[3], Status = f[4], Secret = FromHex(f[5]) });
                        break;
                    default: throw new InvalidDataException("Unknown entry: " + line);
                }
            }
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static string Totp(byte[] secret, long step)
        {
            var msg = BitConverter.GetBytes(step);
            if (BitConverter.IsLittleEndian) Array.Reverse(msg);
            var hash = new HMACSHA1(secret).ComputeHash(msg);
            int o = hash[hash.Length - 1] & 0xf;
            int bin = ((hash[o] & 0x7f) << 24) | (hash[o + 1] << 16) | (hash[o + 2] << 8) | hash[o + 3];
            return (bin % 1000000).ToString("D6");
        }

        public static long CurrentStep()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds / 30;
        }

        static byte[] FromHex(string hex)
        {
            var b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return b;
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch { return; }
                int status; string body;
                try { body = Handle(ctx.Request, out status); }
                catch (Exception e) { status = 500; body = Error("E0000009", e.Message); }
                var bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        static string Error(string code, string summary)
        {
            // Error bodies carry only errorCode and errorSummary, while Okta's also carry
            // errorLink, errorId and errorCauses.
            return string.Format("{{\"errorCode\":\"{0}\",\"errorSummary\":\"{1}\"}}", code, summary.Replace("\"", "'"));
        }

        string Handle(HttpListenerRequest req, out int status)
        {
            Console.WriteLine("{0} {1}", req.HttpMethod, req.RawUrl);
            if (req.Headers["Authorization"] != "SSWS " + apiKey)
            {
                status = 401;
                return Error("E0000011", "Invalid token provided");
            }
            var parts = req.Url.AbsolutePath.Trim('/').Split('/');
            for (int i = 0; i < parts.Length; i++) parts[i] = Uri.UnescapeDataString(parts[i]);
            status = 404;
            if (parts.Length < 4 || parts[0] != "api" || parts[1] != "v1" || parts[2] != "users")
                return Error("E0000022", "The endpoint does not support the provided HTTP method");
            string userId;
            if (!usersByLogin.TryGetValue(parts[3], out userId))
                userId = factorsByUser.ContainsKey(parts[3]) ? parts[3] : null;
            if (userId == null)
                return Error("E0000007", "Not found: Resource not found: " + parts[3] + " (User)");
            if (parts.Length == 4 && req.HttpMethod == "GET")
            {
                status = 200;
                // Every user comes back with only an id and a fixed ACTIVE status, while Okta
                // returns the full user object with its real status and profile.
                return string.Format("{{\"id\":\"{0}\",\"status\":\"ACTIVE\"}}", userId);
            }
            if (parts.Length == 5 && parts[4] == "factors" && req.HttpMethod == "GET")
            {
                status = 200;
                var items = new List<string>();
                foreach (var f in factorsByUser[userId])
                    items.Add(string.Format("{{\"id\":\"{0}\",\"factorType\":\"{1}\",\"status\":\"{2}\"}}", f.Id, f.Type, f.Status));
                return "[" + string.Join(",", items) + "]";
            }
            if (parts.Length == 7 && parts[4] == "factors" && parts[6] == "verify" && req.HttpMethod == "POST")
            {
                var factor = factorsByUser[userId].Find(f => f.Id == parts[5]);
                if (factor == null)
                    return Error("E0000007", "Not found: Resource not found: " + parts[5] + " (UserFactor)");
                string json = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
                var m = Regex.Match(json, "\"passCode\"\\s*:\\s*\"([^\"]*)\"");
                lock (factor)
                {
                    long now = CurrentStep();
                    for (long step = now - 1; step <= now + 1; step++)
                    {
                        if (!m.Success || Totp(factor.Secret, step) != m.Groups[1].Value) continue;
                        status = 403;
                        if (step <= factor.LastStep)
                            return Error("E0000082", "Each code can only be used once. Please wait for a new code and try again.");
                        factor.LastStep = step;
                        status = 200;
                        return "{\"factorResult\":\"SUCCESS\"}";
                    }
                }
                status = 403;
                return Error("E0000068", "Invalid Passcode/Answer");
            }
            return Error("E0000022", "The endpoint does not support the provided HTTP method");
        }

        public void Dispose()
        {
            listener.Close();
        }

        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: OktaServer.exe <data file> [port]");
                return 1;
            }
            int port = args.Length > 1 ? int.Parse(args[1])
                : int.Parse(Environment.GetEnvironmentVariable("OKTA_PORT") ?? "18089");
            using (new OktaStandIn(args[0], port))
            {
                Console.WriteLine("Okta stand-in listening on http://127.0.0.1:{0}/", port);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
