/*
 * Runs a minimal HTTP/1.1 server on a raw TcpListener. Start binds all interfaces and starts a
 * background accept loop. Each accepted connection is handled on the thread pool and serves one
 * request before it is closed. Handle parses with Read, passes the Request to Route and sends the
 * Response with Write; an exception in Route becomes a 500 JSON error. Stop clears running and
 * closes the listener, which ends the loop. Activity messages from the handlers go out through
 * Note.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Garra
{
    partial class Server
    {
        /// <summary>
        /// One serializer is shared by the request handlers to parse JSON bodies.
        /// </summary>
        public static readonly JavaScriptSerializer Js = new JavaScriptSerializer();

        TcpListener listener;
        Thread thread;
        volatile bool running;
        /// <summary>
        /// Holds the exception message when Start fails to bind.
        /// </summary>
        public string Error;

        public event Action<string> Activity;

        void Note(string what)
        {
            var a = Activity;
            // A copy of the delegate is taken before the null check, and subscriber exceptions are
            // swallowed so they cannot break the request being handled.
            if (a != null) { try { a(what); } catch { } }
        }

        // ---------- rede ----------
        public bool Start(int port)
        {
            try
            {
                listener = new TcpListener(IPAddress.Any, port);
                // Up to 64 connections may wait in the backlog before being accepted.
                listener.Start(64);
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                return false;
            }
            running = true;
            // A background thread does not keep the process alive after the main thread exits.
            thread = new Thread(Loop) { IsBackground = true, Name = "garra-http" };
            thread.Start();
            return true;
        }

        public void Stop()
        {
            running = false;
            try { listener.Stop(); } catch { }
        }

        void Loop()
        {
            while (running)
            {
                try
                {
                    // AcceptTcpClient blocks. After Stop it throws; running is then false and the
                    // loop exits. Other failures wait 50 ms and try again.
                    var c = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(Handle, c);
                }
                catch
                {
                    if (!running) break;
                    Thread.Sleep(50);
                }
            }
        }

        void Handle(object state)
        {
            var sock = (TcpClient)state;
            try
            {
                // The 8 s timeouts limit how long a slow client holds a pool thread. A timeout
                // throws, the outer catch swallows it, and finally closes the socket.
                sock.ReceiveTimeout = 8000;
                sock.SendTimeout = 8000;
                var st = sock.GetStream();
                var req = Read(st, (IPEndPoint)sock.Client.RemoteEndPoint);
                // Null means the header or body was malformed, too large or cut off; the socket is
                // closed without a reply.
                if (req == null) return;

                Response resp;
                try { resp = Route(req); }
                catch (Exception ex) { resp = Response.Json(500, Err(ex.Message)); }
                Write(st, resp);
            }
            catch { }
            finally { try { sock.Close(); } catch { } }
        }

        // ---------- HTTP ----------
        static Request Read(NetworkStream s, IPEndPoint remote)
        {
            // The buffer is 64 KiB, but reading stops once 16 KiB have arrived without the end of
            // the header block. Bytes after the header in buf are the start of the body.
            var buf = new byte[65536];
            int len = 0, headEnd = -1;
            while (headEnd < 0)
            {
                if (len >= 16 * 1024) return null;
                int n = s.Read(buf, len, buf.Length - len);
                if (n <= 0) return null;
                len += n;
                // Searches all of buf again on each read for CRLF CRLF; headEnd points just past
                // it.
                for (int i = 3; i < len; i++)
                    if (buf[i - 3] == 13 && buf[i - 2] == 10 && buf[i - 1] == 13 && buf[i] == 10)
                    { headEnd = i + 1; break; }
            }

            var head = Encoding.ASCII.GetString(buf, 0, headEnd);
            var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            var first = lines[0].Split(' ');
            // The request line needs a method and a target; the HTTP version is not checked.
            if (first.Length < 2) return null;

            var r = new Request { Method = first[0].ToUpperInvariant(), Remote = remote.Address };
            string url = first[1];
            int q = url.IndexOf('?');
            // The path is percent-decoded, so "%20" becomes a space, but "+" is left as it is.
            r.Path = Uri.UnescapeDataString(q >= 0 ? url.Substring(0, q) : url);

            if (q >= 0)
                foreach (var kv in url.Substring(q + 1).Split('&'))
                {
                    if (kv.Length == 0) continue;
                    int i = kv.IndexOf('=');
                    // In the query, "+" becomes a space before percent-decoding, so "a+b%2B" reads
                    // as "a b+". A key without "=" gets "", and a repeated key keeps its last
                    // value.
                    var key = Uri.UnescapeDataString((i >= 0 ? kv.Substring(0, i) : kv).Replace('+', ' '));
                    var val = i >= 0 ? Uri.UnescapeDataString(kv.Substring(i + 1).Replace('+', ' ')) : "";
                    r.Query[key] = val;
                }

            for (int i = 1; i < lines.Length; i++)
            {
                int c = lines[i].IndexOf(':');
                // Lines without a colon, including the empty line ending the header block, are
                // skipped. A repeated header keeps its last value.
                if (c > 0) r.Headers[lines[i].Substring(0, c).Trim()] = lines[i].Substring(c + 1).Trim();
            }

            int contentLen = 0;
            string cl;
            // A missing or unparsable Content-Length means an empty body; lengths over 60000
            // reject the request.
            if (r.Headers.TryGetValue("Content-Length", out cl)) int.TryParse(cl, out contentLen);
            if (contentLen > 60000) return null;

            var body = new byte[contentLen];
            int have = len - headEnd;
            // Body bytes read together with the header are copied first. Anything past contentLen
            // is dropped.
            Array.Copy(buf, headEnd, body, 0, Math.Min(have, contentLen));
            while (have < contentLen)
            {
                int n = s.Read(body, have, contentLen - have);
                // If the peer closes early, the body keeps only the bytes that arrived.
                if (n <= 0) break;
                have += n;
            }
            r.Body = Encoding.UTF8.GetString(body, 0, Math.Min(have, contentLen));
            return r;
        }

        static string StatusText(int s)
        {
            switch (s)
            {
                case 200: return "OK";
                case 204: return "No Content";
                case 400: return "Bad Request";
                case 401: return "Unauthorized";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 429: return "Too Many Requests";
                case 500: return "Internal Server Error";
                // Codes not listed, such as the 405 from Static, keep their number but carry the
                // reason phrase "Bad Request".
                default: return "Bad Request";
            }
        }

        static void Write(NetworkStream s, Response r)
        {
            var head = new StringBuilder();
            head.Append("HTTP/1.1 ").Append(r.Status).Append(' ').Append(StatusText(r.Status)).Append("\r\n");
            head.Append("Content-Type: ").Append(r.ContentType).Append("\r\n");
            // The length comes from Body, so a Response must have a non-null Body when it gets
            // here.
            head.Append("Content-Length: ").Append(r.Body.Length).Append("\r\n");
            head.Append("Cache-Control: ").Append(r.CacheControl).Append("\r\n");
            head.Append("Access-Control-Allow-Origin: *\r\n");
            head.Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n");
            head.Append("Access-Control-Allow-Headers: Content-Type\r\n");
            // Answers Private Network Access preflights, which browsers send before a public page
            // calls a server on a private address.
            head.Append("Access-Control-Allow-Private-Network: true\r\n");
            head.Append("X-Content-Type-Options: nosniff\r\n");
            // Matches the one-request-per-connection model: Handle closes the socket after this
            // write.
            head.Append("Connection: close\r\n\r\n");
            var b = Encoding.ASCII.GetBytes(head.ToString());
            s.Write(b, 0, b.Length);
            if (r.Body.Length > 0) s.Write(r.Body, 0, r.Body.Length);
            s.Flush();
        }
    }
}
