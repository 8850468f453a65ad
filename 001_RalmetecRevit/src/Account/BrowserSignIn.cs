using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Ralmetec.Revit.Account
{
    /// Signing in with Google or Apple. The plugin runs a small server on
    /// this computer for one sign in, opens Cognito's own HTTPS sign in page
    /// in the browser with a challenge it made just for this sign in, and
    /// waits. The page sends the browser back here with a code for exactly
    /// that challenge, which is then redeemed at Cognito's token endpoint.
    internal static class BrowserSignIn
    {
        /// <summary>
        /// Runs one browser sign in with the given provider. Cancelling
        /// while it waits leaves nothing behind.
        /// </summary>
        public static async Task<Tokens> Run(string provider, CancellationToken cancel)
        {
            // The verifier stays in this process and goes only to the token endpoint; the browser
            // sees just its SHA-256 challenge. 48 random bytes become 64 base64url characters,
            // inside the 43 to 128 PKCE allows.
            string verifier = Base64Url(NetFramework.GetBytes(48));
            // The challenge is hashed from the verifier's ASCII text, not from its raw bytes,
            // because S256 is defined over that text.
            string challenge = Base64Url(NetFramework.HashData(Encoding.ASCII.GetBytes(verifier)));
            // State ties the returning request to this sign in; a request to the same port with
            // any other state is answered 400 and never ends the wait.
            string state = Base64Url(NetFramework.GetBytes(24));

            // The wait for the browser has its own limit.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                // Five minutes counts from here, so a browser that never opens or a person who
                // walks away ends with a timeout message, not an endless wait.
                timeout.CancelAfter(TimeSpan.FromMinutes(5));
                // Listening starts before the browser opens, so the return request always finds a
                // port already bound.
                var listeners = Listen(out int port);
                try
                {
                    // The redirect built here must be passed unchanged to Exchange, since the
                    // token endpoint matches it against the one in the authorize request.
                    string redirect = Config.Redirect(port);
                    string url = "https://" + Config.Domain + "/oauth2/authorize" +
                        "?response_type=code" +
                        "&client_id=" + Uri.EscapeDataString(Config.ClientId) +
                        "&redirect_uri=" + Uri.EscapeDataString(redirect) +
                        "&identity_provider=" + Uri.EscapeDataString(provider) +
                        "&scope=openid+email+profile" +
                        "&state=" + state +
                        "&code_challenge=" + challenge +
                        "&code_challenge_method=S256";

                    try
                    {
                        // UseShellExecute hands the URL to the default browser; without it Start
                        // would try to run the URL as a program.
                        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                    }
                    catch (Exception ex)
                    {
                        Log.Info("account: the browser did not open: " + Log.Private(ex));
                        throw new AccountException("Browser", "DalriBex couldn't open your browser. Sign in with your email and password instead.");
                    }

                    string code;
                    try
                    {
                        // Only the linked timeout token is passed here, so the catch below can
                        // tell the five-minute limit apart from the caller cancelling.
                        code = await NextCode(listeners, state, timeout.Token);
                    }
                    catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
                    {
                        // The filter lets a cancellation the caller asked for pass through
                        // unchanged; only the five-minute limit becomes this message.
                        throw new AccountException("Browser", "Signing in with your browser took too long. Try again.");
                    }

                    // The caller's token is used here, not the timeout, so the exchange is not cut
                    // short by time already spent waiting.
                    return await Cognito.Exchange(code, verifier, redirect, cancel);
                }
                finally
                {
                    // Listeners stop on every path, including failures, so the port is free for
                    // the next sign in.
                    foreach (var listener in listeners) listener.Stop();
                }
            }
        }

        /// <summary>
        /// Listens on the first free port of the configured ones, on IPv4
        /// and also IPv6 when the computer offers it, since localhost may
        /// lead the browser to either.
        /// </summary>
        private static List<TcpListener> Listen(out int port)
        {
            foreach (int candidate in Config.RedirectPorts)
            {
                // IPv4 decides whether a port is usable; IPv6 is only added on a port IPv4 already
                // holds, so both serve the same redirect.
                var v4 = new TcpListener(IPAddress.Loopback, candidate);
                try
                {
                    v4.Start();
                }
                catch (SocketException)
                {
                    // Something else on this computer has it; try the next one.
                    continue;
                }

                var listeners = new List<TcpListener> { v4 };
                var v6 = new TcpListener(IPAddress.IPv6Loopback, candidate);
                try
                {
                    v6.Start();
                    listeners.Add(v6);
                }
                catch (SocketException)
                {
                    // No IPv6 here; IPv4 is enough.
                }

                // The out value is set only on success; every other path throws.
                port = candidate;
                return listeners;
            }
            Log.Info("account: browser sign in has no free port (" +
                string.Join(", ", Config.RedirectPorts) + " are all in use)");
            throw new AccountException("Browser",
                "Another app is in the way of signing in with your browser, " +
                    "so sign in with your email and password.");
        }

        /// Offered when the sign in finished but no usable answer arrived.
        private static AccountException Unfinished() =>
            new AccountException("Browser", "The sign in in your browser didn't finish. Try again.");

        /// <summary>
        /// Waits for a request that carries this sign in's state, serving
        /// any number of other local requests while waiting. One bad request
        /// never stops the wait; only a good answer or a clear failure does.
        /// </summary>
        private static async Task<string> NextCode(
            List<TcpListener> listeners, string state, CancellationToken cancel)
        {
            // Continuations run asynchronously so TrySetResult inside Serve does not run the
            // awaiting sign in on the listener's thread.
            var arrived = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // A separate source lets the finally below stop the accept loops once a code arrives,
            // even though the caller's token is not cancelled.
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            var stopped = stop.Token;
            _ = Task
                .WhenAll(listeners.Select(listener => Task.Run(() => Accept(listener, state, arrived, stopped))))
                .ContinueWith(_ =>
                {
                    // Every listener stopped while the wait was still on.
                    if (!stopped.IsCancellationRequested)
                    {
                        // Reached when every accept loop broke on a listener error; without it the
                        // wait would hang until the five-minute limit.
                        arrived.TrySetException(Unfinished());
                    }
                }, TaskScheduler.Default);
            try
            {
                // TrySet is used throughout because the first of code, error or cancel wins and
                // later ones are ignored.
                using (cancel.Register(() => arrived.TrySetCanceled(cancel)))
                {
                    return await arrived.Task;
                }
            }
            finally
            {
                // Stops whatever is still listening and drops any connection
                // that is mid-request.
                stop.Cancel();
            }
        }

        private static async Task Accept(
            TcpListener listener, string state, TaskCompletionSource<string> arrived, CancellationToken stop)
        {
            // Each accepted connection is served without awaiting, so one slow or bad client never
            // blocks the next accept.
            while (!stop.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    // The first filter must come before the socket ones: once stop is cancelled,
                    // any exception here means shutdown, not a fault.
                    client = await NetFramework.AcceptTcpClientAsync(listener, stop);
                }
                catch (Exception) when (stop.IsCancellationRequested)
                {
                    break;
                }
                catch (SocketException ex)
                    when (ex.SocketErrorCode == SocketError.ConnectionAborted || ex.SocketErrorCode == SocketError.ConnectionReset)
                {
                    // A connection dropped before it was accepted; take the
                    // next one.
                    continue;
                }
                catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException)
                {
                    // The listener died, so this loop ends.
                    Log.Info("account: browser sign in stopped listening: " + Log.Private(ex));
                    break;
                }
                _ = Serve(client, state, arrived, stop);
            }
        }

        /// <summary>
        /// One connection. A request for anything but the return path gets a
        /// 404, one with the wrong state a 400, and the one with this sign
        /// in's state ends the wait.
        /// </summary>
        private static async Task Serve(
            TcpClient client, string state, TaskCompletionSource<string> arrived, CancellationToken stop)
        {
            using (client)
            using (var limit = CancellationTokenSource.CreateLinkedTokenSource(stop))
            {
                // A connection that stalls here must not hold the wait
                // open forever.
                limit.CancelAfter(TimeSpan.FromSeconds(10));
                try
                {
                    var stream = client.GetStream();
                    string? target = await RequestTarget(stream, limit.Token);
                    // Ordinal prefix match with "?" required, so a plain "/revit-signin" with no
                    // query and paths like "/revit-signin-x" get 404.
                    if (target == null || !target.StartsWith(Config.RedirectPath + "?", StringComparison.Ordinal))
                    {
                        await Respond(stream, "404 Not Found", null, limit.Token);
                        return;
                    }
                    // Substring keeps the leading "?", which ParseQueryString accepts; values come
                    // back URL-decoded.
                    NameValueCollection query = HttpUtility.ParseQueryString(target.Substring(target.IndexOf('?')));
                    // Comparing against the exact state rejects stray or replayed requests without
                    // ending the wait.
                    if (query["state"] != state)
                    {
                        await Respond(stream, "400 Bad Request", Page(false), limit.Token);
                        return;
                    }
                    string? code = query["code"];
                    try
                    {
                        // The page is sent before the result is set, because setting it lets
                        // NextCode cancel stop and could cut off this response.
                        await Respond(stream, "200 OK", Page(code != null), limit.Token);
                    }
                    catch (Exception ex) when (Dropped(ex))
                    {
                        // The browser already left.
                    }
                    // The code itself is never written to the log.
                    if (code != null) arrived.TrySetResult(code);
                    else
                    {
                        Log.Info("account: browser sign in returned " +
                            Log.Private(query["error"], 200) + ": " + Log.Private(query["error_description"], 200));
                        // A returned error with the right state ends the wait at once rather than
                        // letting it run to the timeout.
                        arrived.TrySetException(Unfinished());
                    }
                }
                catch (Exception ex) when (Dropped(ex))
                {
                    // A dropped connection is not worth reporting.
                }
                catch (Exception ex)
                {
                    Log.Info("account: browser sign in connection skipped: " + Log.Private(ex));
                }
            }
        }

        /// <summary>
        /// A connection that dies with an I/O or socket error, or runs out
        /// of time, is simply gone.
        /// </summary>
        private static bool Dropped(Exception ex) =>
            ex is IOException or SocketException or ObjectDisposedException or OperationCanceledException;

        /// <summary>
        /// Reads the request head and gives back the target of a GET, or
        /// null for anything else.
        /// </summary>
        private static async Task<string?> RequestTarget(NetworkStream stream, CancellationToken cancel)
        {
            // Caps how much of a request head is read.
            const int MaxHead = 16 * 1024;
            var head = new StringBuilder();
            var buffer = new byte[4096];
            // The loop stops at the blank line ending the head, at 16 KB, or when the client
            // closes. ToString on each pass is cheap at this size.
            while (head.Length < MaxHead && !head.ToString().Contains("\r\n\r\n"))
            {
                int read = await NetFramework.ReadAsync(stream, buffer, cancel);
                if (read == 0) break;
                // ASCII decoding suits the request line; any other bytes become "?" and only fail
                // the match later.
                head.Append(Encoding.ASCII.GetString(buffer, 0, read));
            }
            // A head cut off or empty still yields an element 0; anything not "METHOD target
            // version" gives null and a 404.
            string[] first = NetFramework.Split(head.ToString(), "\r\n", StringSplitOptions.None)[0].Split(' ');
            return first.Length == 3 && first[0] == "GET" ? first[1] : null;
        }

        private static async Task Respond(NetworkStream stream, string status, string? html, CancellationToken cancel)
        {
            // Content-Length is the UTF-8 byte count, not the character count, since the body may
            // contain non-ASCII.
            byte[] body = Encoding.UTF8.GetBytes(html ?? "");
            // no-store keeps the page out of cache and no-referrer keeps the query, which holds
            // the code, out of later requests.
            string head = $"HTTP/1.1 {status}\r\n" +
                "Content-Type: text/html; charset=utf-8\r\n" +
                $"Content-Length: {body.Length}\r\n" +
                "Cache-Control: no-store\r\n" +
                "Referrer-Policy: no-referrer\r\n" +
                "Connection: close\r\n\r\n";
            await NetFramework.WriteAsync(stream, Encoding.ASCII.GetBytes(head), cancel);
            await NetFramework.WriteAsync(stream, body, cancel);
            await stream.FlushAsync(cancel);
        }

        /// What the browser is left looking at once the plugin has what it
        /// needs. It says nothing about what failed.
        private static string Page(bool signedIn)
        {
            string title = signedIn ? "You're signed in" : "Sign in didn't finish";
            string message = signedIn
                ? "You're signed in to DalriBex for Revit. You can close this tab and go back to Revit."
                : "Go back to Revit and try signing in again.";
            // Title and message are fixed strings from above, so no query value ever reaches the
            // page.
            return "<!doctype html>" +
                "<html lang=\"en\"><head><meta charset=\"utf-8\">" +
                "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
                "<title>" + title + " | DalriBex for Revit</title>" +
                "<style>body{margin:0;min-height:100vh;display:flex;align-items:center;justify-content:center;background:#F4F4F5;font-family:'Segoe UI',system-ui,sans-serif;color:#1D1D20}.card{background:#fff;border:1px solid #E4E4E7;border-radius:16px;padding:36px 40px;max-width:420px;margin:16px;text-align:center}h1{font-size:22px;margin:24px 0 8px}p{margin:0;color:#71717A;font-size:15px;line-height:1.5}</style>" +
                "</head><body><div class=\"card\">" + Logo() +
                "<h1>" + title + "</h1><p>" + message + "</p></div></body></html>";
        }

        /// The logo, read from the vector embedded in this assembly, or
        /// nothing when it can't be read.
        private static string Logo()
        {
            try
            {
                using (Stream? source = typeof(BrowserSignIn).Assembly.GetManifestResourceStream("dalribex-logo.svg"))
                using (var buffer = new MemoryStream())
                {
                    // A missing resource leaves the page without a logo rather than failing the
                    // sign in.
                    if (source == null) return "";
                    source.CopyTo(buffer);
                    return "<img src=\"data:image/svg+xml;base64," +
                        Convert.ToBase64String(buffer.ToArray()) +
                        "\" alt=\"DalriBex\" width=\"166\" height=\"40\">";
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// base64url without padding, as PKCE and state require: 32 hash bytes give 43 characters.
        /// </summary>
        private static string Base64Url(byte[] bytes) =>
            Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
