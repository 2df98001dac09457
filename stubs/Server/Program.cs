// Stand-in for the add-in's server: a small in-memory HTTP service on HttpListener that answers
// the add-in's version, sign-in, upload, send and SAML calls and prints each event as one line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml;
using Newtonsoft.Json;

namespace Server
{
    class StoredFile
    {
        public string Id, Name, Sha1;
        public byte[] Data;
    }

    class PendingUpload
    {
        public string Key, UploadId;
        public SortedDictionary<int, byte[]> Parts = new SortedDictionary<int, byte[]>();
    }

    class Refused : Exception
    {
        public int Status;
        public string Why;

        public override string Message => Why;
    }

    class Channel
    {
        public string id, owner, name, message;
        public List<string> contacts, files;
        public bool ccMe;
    }

    partial class Program
    {
        static int port;
        static string minVersion = "1.0.0.0", latestVersion = "1.0.0.0", samlIdp, samlUser;
        static bool saveSent = true, saveAttachments = true, direct;
        static long chunkSize, maxFileSize;
        static int lastFile, lastUpload;

        static Dictionary<string, string> users = new Dictionary<string, string>();
        static Dictionary<string, string> sessions = new Dictionary<string, string>();
        static HashSet<string> samlRequests = new HashSet<string>();
        static Dictionary<string, StoredFile> files = new Dictionary<string, StoredFile>();
        static Dictionary<string, PendingUpload> uploads = new Dictionary<string, PendingUpload>();
        static List<Channel> channels = new List<Channel>();

        static void Main(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[++i]); break;
                    case "--user":
                        string[] up = args[++i].Split(new[] { ':' }, 2);
                        users[up[0]] = up.Length > 1 ? up[1] : "";
                        break;
                    case "--min-version": minVersion = args[++i]; break;
                    case "--latest-version": latestVersion = args[++i]; break;
                    case "--save-sent": saveSent = bool.Parse(args[++i]); break;
                    case "--save-attachments": saveAttachments = bool.Parse(args[++i]); break;
                    case "--direct": direct = true; break;
                    case "--chunk-size": chunkSize = long.Parse(args[++i]); break;
                    case "--max-file-size": maxFileSize = long.Parse(args[++i]); break;
                    case "--saml-idp": samlIdp = args[++i]; break;
                    case "--saml-user": samlUser = args[++i]; break;
                    default:
                        Console.Error.WriteLine("unknown option " + args[i]);
                        Environment.Exit(2);
                        break;
                }
            }

            if (port == 0)
            {
                // Asks the system for a free port, then hands it to HttpListener.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }

            var listener = new HttpListener();
            listener.Prefixes.Add(Base + "/");
            listener.Start();
            Log("listening on " + Base + "/");

            // One request at a time, so the in-memory stores need no locking.
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                try
                {
                    Serve(ctx);
                    ctx.Response.Close();
                }
                catch (Exception e)
                {
                    // The client went away (for example a cancelled upload): drop the connection.
                    Log("dropped " + ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + ": " + e.Message);
                    ctx.Response.Abort();
                }
            }
        }

        static void Serve(HttpListenerContext ctx)
        {
            try
            {
                Handle(ctx);
            }
            catch (Refused r)
            {
                Log(r.Message);
                Reply(ctx, r.Status, new { error = r.Message });
            }
            catch (Exception e) when (!(e is HttpListenerException || e is IOException))
            {
                Log("error " + ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + ": " + e.Message);
                Reply(ctx, 500, new { error = e.Message });
            }
        }

        static string Base => "http://127.0.0.1:" + port;

        static string PutUrl(string key, int part) => Base + "/put/" + key + "/" + part + "/";

        static void Log(string line)
        {
            Console.Out.WriteLine(line);
            Console.Out.Flush();
        }

        // body is sent as is when bytes, as UTF-8 when a string, and as JSON otherwise.
        static void Reply(HttpListenerContext ctx, int status, object body, string contentType = "application/json")
        {
            byte[] data = body as byte[] ?? Encoding.UTF8.GetBytes(body as string ?? JsonConvert.SerializeObject(body));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
        }

        // Refuses the request unless ok: the main loop prints why and answers status with {"error": why}.
        static void Require(bool ok, int status, string why)
        {
            if (!ok)
            {
                throw new Refused { Status = status, Why = why };
            }
        }

        static void Redirect(HttpListenerContext ctx, string location)
        {
            ctx.Response.StatusCode = 302;
            ctx.Response.AddHeader("Location", location);
        }

        static byte[] ReadBody(HttpListenerRequest req)
        {
            using (var ms = new MemoryStream())
            {
                req.InputStream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        // The caller's email: a known user in Basic auth, or the owner of the sessionid cookie; else null.
        static string Authorized(HttpListenerRequest req)
        {
            string auth = req.Headers["Authorization"];
            if (auth != null && auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                string[] up = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6).Trim())).Split(new[] { ':' }, 2);
                string pw;
                if (up.Length == 2 && users.TryGetValue(up[0], out pw) && pw == up[1])
                {
                    return up[0];
                }
            }
            Cookie c = req.Cookies["sessionid"];
            string email;
            return c != null && sessions.TryGetValue(c.Value, out email) ? email : null;
        }

        static StoredFile Store(string name, byte[] data)
        {
            using (var sha = SHA1.Create())
            {
                var f = new StoredFile { Id = "f" + (++lastFile), Name = name, Data = data };
                f.Sha1 = String.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
                files[f.Id] = f;
                Log("upload " + f.Id + " " + name + " " + data.Length + " bytes sha1=" + f.Sha1);
                return f;
            }
        }

        static void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            string method = req.HttpMethod, path = req.Url.AbsolutePath;
            string[] seg = path.Trim('/').Split('/');

            if (method == "GET" && path == "/outlook/version/")
            {
                Reply(ctx, 200, new { minVersion, latestVersion });
            }
            else if (method == "GET" && path == "/channels/")
            {
                Reply(ctx, 200, channels);
            }
            else if (method == "GET" && seg.Length == 2 && seg[0] == "files")
            {
                Require(files.TryGetValue(seg[1], out StoredFile f), 404, "no file " + seg[1]);
                ctx.Response.AddHeader("X-File-Name", f.Name);
                Reply(ctx, 200, f.Data, "application/octet-stream");
            }
            else if (method == "PUT" && seg.Length == 3 && seg[0] == "put")
            {
                // A single & runs both look-ups, so u and part are both set afterwards.
                Require(uploads.TryGetValue(seg[1], out PendingUpload u) & int.TryParse(seg[2], out int part), 404, "put refused: no upload " + seg[1]);
                u.Parts[part] = ReadBody(req);
                Log("put " + u.Key + " part " + part + " " + u.Parts[part].Length + " bytes");
                Reply(ctx, 200, new { });
            }
            else if (method == "GET" && path == "/saml/login/")
            {
                string idp = req.QueryString["idp"];
                Require(samlIdp != null && idp == samlIdp, 404, "saml login refused: unknown idp " + idp);
                string id = "id" + Guid.NewGuid().ToString("N");
                samlRequests.Add(id);
                Log("saml login " + idp + " request=" + id);
                Redirect(ctx, Base + "/saml/idp/?request=" + id);
            }
            else if (method == "GET" && path == "/saml/idp/")
            {
                string id = req.QueryString["request"];
                Require(id != null && samlRequests.Contains(id), 404, "saml idp refused: unknown request " + id);
                string xml = "<Response InResponseTo=\"" + id + "\"><Assertion><Subject><NameID>"
                    + HttpUtility.HtmlEncode(samlUser ?? "") + "</NameID></Subject></Assertion></Response>";
                Log("saml idp request=" + id + " user=" + samlUser);
                Reply(ctx, 200, "<html><body onload=\"document.forms[0].submit()\">"
                    + "<form method=\"post\" action=\"" + Base + "/saml/acs/\">"
                    + "<input type=\"hidden\" name=\"SAMLResponse\" value=\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(xml)) + "\"/>"
                    + "<input type=\"hidden\" name=\"RelayState\" value=\"" + id + "\"/></form></body></html>", "text/html; charset=utf-8");
            }
            else if (method == "POST" && path == "/saml/acs/")
            {
                SamlAcs(ctx);
            }
            else
            {
                string user = Authorized(req);
                Require(user != null, 401, path == "/outlook/checkauth/" ? "login failed" : "unauthorized " + method + " " + path);
                if (method == "GET" && path == "/outlook/checkauth/")
                {
                    Log("login ok " + user);
                    Reply(ctx, 200, new { saveSent, saveAttachments });
                }
                else if (method == "POST" && path == "/files/upload/")
                {
                    FilesUpload(ctx, ReadMultipart(req));
                }
                else if (method == "POST" && path == "/outlook/get_upload_url/")
                {
                    GetUploadUrl(ctx, ReadMultipart(req));
                }
                else if (method == "POST" && path == "/outlook/browser_complete/")
                {
                    BrowserComplete(ctx, ReadMultipart(req));
                }
                else if (method == "POST" && path == "/outlook/send/")
                {
                    SendChannel(ctx, ReadMultipart(req), user);
                }
                else
                {
                    Require(false, 404, "not found " + method + " " + path);
                }
            }
        }

        static void SamlAcs(HttpListenerContext ctx)
        {
            var form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(ReadBody(ctx.Request)));
            string id = null, email = null;
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(form["SAMLResponse"] ?? "")));
                id = doc.DocumentElement.GetAttribute("InResponseTo");
                email = doc.SelectSingleNode("/Response/Assertion/Subject/NameID")?.InnerText;
            }
            catch (Exception)
            {
            }
            // Remove succeeds only for an issued request that was not used yet.
            Require(!String.IsNullOrEmpty(email) && id != null && samlRequests.Remove(id), 403, "saml acs refused: bad response for request " + id);
            string sid = Guid.NewGuid().ToString();
            sessions[sid] = email;
            Log("saml session " + email + " request=" + id);
            ctx.Response.AddHeader("Set-Cookie", "sessionid=" + sid + "; Path=/");
            Redirect(ctx, "/outlook/checkauth/");
        }

        static void FilesUpload(HttpListenerContext ctx, List<Part> parts)
        {
            Part file = parts.FirstOrDefault(p => p.Name == "file" && p.FileName != null);
            Require(file != null, 400, "upload refused: no file part");
            Require(maxFileSize <= 0 || file.Data.Length <= maxFileSize, 413, "upload refused: " + file.FileName + " " + file.Data.Length + " bytes is too large");
            StoredFile f = Store(file.FileName, file.Data);
            Reply(ctx, 200, new { files = new[] { new { id = f.Id, sha1 = f.Sha1 } } });
        }

        static void GetUploadUrl(HttpListenerContext ctx, List<Part> parts)
        {
            long.TryParse(Field(parts, "size"), out long size);
            string key = Field(parts, "key");
            Require(maxFileSize <= 0 || size <= maxFileSize, 413, "upload refused: " + size + " bytes is too large");
            if (direct)
            {
                Reply(ctx, 200, new { directUpload = true });
                return;
            }

            PendingUpload u;
            int partNum = 1;
            if (String.IsNullOrEmpty(key))
            {
                // A new upload: chunked (with an upload id) only when the file is larger than one chunk.
                u = new PendingUpload { Key = "k" + (++lastUpload) };
                u.UploadId = chunkSize > 0 && size > chunkSize ? "u" + lastUpload : null;
                uploads[u.Key] = u;
                Log("upload start " + u.Key + " " + (u.UploadId ?? "single") + " " + size + " bytes");
            }
            else
            {
                Require(uploads.TryGetValue(key, out u) && u.UploadId != null && u.UploadId == Field(parts, "upload_id")
                    && int.TryParse(Field(parts, "part_num"), out partNum), 400, "upload-url refused: unknown upload " + key);
                Log("upload-url " + u.Key + " " + u.UploadId + " part " + partNum);
            }
            if (u.UploadId == null)
            {
                Reply(ctx, 200, new { directUpload = false, multipart = false, chunk_size = 0, url = PutUrl(u.Key, 1), fields = new { u.Key } });
            }
            else
            {
                Reply(ctx, 200, new { directUpload = false, multipart = true, chunk_size = chunkSize, url = PutUrl(u.Key, partNum), fields = new { u.UploadId, u.Key } });
            }
        }

        static void BrowserComplete(HttpListenerContext ctx, List<Part> parts)
        {
            string key = Field(parts, "Key") ?? "";
            Require(uploads.TryGetValue(key, out PendingUpload u) && u.UploadId == Field(parts, "UploadId"), 400, "complete refused: unknown upload " + key);
            long.TryParse(Field(parts, "size"), out long size);
            // SortedDictionary hands the parts back in part order.
            byte[] data = u.Parts.Values.SelectMany(b => b).ToArray();
            Require(data.Length == size, 400, "complete refused: " + key + " has " + data.Length + " of " + size + " bytes");
            uploads.Remove(key);
            StoredFile f = Store(Field(parts, "file_name"), data);
            Reply(ctx, 200, new[] { new { id = f.Id, sha1 = f.Sha1 } });
        }

        static void SendChannel(HttpListenerContext ctx, List<Part> parts, string user)
        {
            List<string> links = parts.Where(p => p.Name == "links").Select(p => p.Text).ToList();
            string missing = links.FirstOrDefault(l => !files.ContainsKey(l));
            Require(missing == null, 400, "send refused: unknown file " + missing);
            var c = new Channel
            {
                id = "c" + (channels.Count + 1),
                owner = user,
                name = Field(parts, "name") ?? "",
                message = Field(parts, "message") ?? "",
                contacts = (Field(parts, "contacts") ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList(),
                files = links,
                ccMe = String.Equals(Field(parts, "ccMe"), "True", StringComparison.OrdinalIgnoreCase)
            };
            channels.Add(c);
            Log("channel " + c.id + " \"" + c.name + "\" contacts=" + String.Join(",", c.contacts) + " files=" + String.Join(",", c.files));
            Reply(ctx, 200, new { c.id });
        }
    }
}
