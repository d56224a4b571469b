/*
 * Gets a player-approved chat session and then runs a live WebSocket connection for it, with the
 * protocol logic handled by a native core. Authorization posts a SHA-256 challenge of a random
 * verifier and returns a verification URL for the player. It then polls an exchange endpoint until
 * approval yields a GameSession. ChatClient opens a socket with that session, and a background
 * reader pushes connection, frame, error and close records onto a concurrent queue. Update, called
 * repeatedly by the host, drains that queue into the native core and turns the core's events into
 * sends, joins, disconnects or the public Event. A generation counter, bumped on every connect and
 * disconnect, marks records from an older socket as stale.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Orb.Chat
{
    /// <summary>Authorization for a game-chat WebSocket session.</summary>
    public sealed class GameSession
    {
        /// <summary>Session token.</summary>
        public string Token { get; internal set; }
        /// <summary>Authorized channel identifier.</summary>
        public string ChannelId { get; internal set; }
        /// <summary>Expiration timestamp in Unix milliseconds.</summary>
        public long ExpiresAt { get; internal set; }
    }

    /// <summary>Acquires player authorization for a game-chat connection.</summary>
    public sealed class Authorization : IDisposable
    {
        /// <summary>
        /// Server origin, checked in the constructor to hold only a scheme and authority, so
        /// relative API and verification paths resolve against it.
        /// </summary>
        private readonly Uri origin;
        private readonly HttpClient http;
        /// <summary>
        /// Set by BeginAsync and cleared after a successful WaitAsync or by Dispose; while it is
        /// non-null, a second BeginAsync is refused.
        /// </summary>
        private string verifier;
        /// <summary>
        /// Pairing code returned by the server; WaitAsync refuses to run while it is null.
        /// </summary>
        private string code;

        /// <summary>Initializes authorization for an HTTPS or loopback HTTP origin.</summary>
        public Authorization(string baseUrl)
        {
            origin = new Uri(baseUrl);
            if (origin.UserInfo != "" || origin.Query != "" || origin.Fragment != "" ||
                origin.AbsolutePath != "/" ||
                (origin.Scheme != "https" && (origin.Scheme != "http" || !origin.IsLoopback))) {
                throw new ArgumentException("Use an HTTPS Orb origin; HTTP is allowed only on loopback.");
            }
            // Redirects are not followed, so a 3xx reply reaches Post as a non-success status and
            // is thrown as an error.
            http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            http.Timeout = TimeSpan.FromSeconds(15);
            // Sent with every request this client makes.
            http.DefaultRequestHeaders.Add("X-Orb-CSRF", "1");
        }

        /// <summary>
        /// Standard Base64 turned URL-safe without padding; 32 input bytes give 43 characters.
        /// </summary>
        private static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Returns the status with the body for every 2xx reply, so callers can tell 202 Accepted
        /// from 200. Any other status throws with the body's "error" field, and Native.Field throws
        /// its own error if that field can't be extracted.
        /// </summary>
        private async Task<(HttpStatusCode, string)> Post(
            string path, string body, CancellationToken cancellation)
        {
            using (var content = new StringContent(body, Encoding.UTF8, "application/json")) {
                using (var response = await http.PostAsync(
                           new Uri(origin, "/api/game-chat/" + path), content, cancellation)
                           .ConfigureAwait(false)) {
                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode) {
                        throw new InvalidOperationException(Native.Field(text, "error"));
                    }
                    return (response.StatusCode, text);
                }
            }
        }

        /// <summary>Creates a PKCE challenge and verification URL for player authorization.</summary>
        public async Task<Uri> BeginAsync(
            string channelId, string gameName, CancellationToken cancellation = default)
        {
            // One pairing per instance while a pairing is pending.
            if (verifier != null) {
                throw new InvalidOperationException(
                    "Authorization already started; create a new Authorization to restart.");
            }
            var random = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) {
                rng.GetBytes(random);
            }
            // 32 random bytes become a 43-character verifier that is kept for the exchange step.
            verifier = Base64Url(random);
            string challenge;
            using (var sha = SHA256.Create()) {
                // The challenge is base64url(SHA-256(verifier)), also 43 characters. Only the
                // challenge is sent now; the verifier follows in WaitAsync.
                challenge = Base64Url(
                    sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
            }
            // The native core builds the JSON body, and Take copies and frees the returned native
            // string.
            var started = await Post(
                "pair", Native.Take(Native.orb_pair_body(challenge, channelId, gameName)), cancellation)
                .ConfigureAwait(false);
            code = Native.Field(started.Item2, "code");
            // A verificationPath that is an absolute URL would replace the origin here, so the
            // next check compares scheme, host and port and throws if they differ.
            var uri = new Uri(origin, Native.Field(started.Item2, "verificationPath"));
            if (uri.GetLeftPart(UriPartial.Authority) !=
                origin.GetLeftPart(UriPartial.Authority)) {
                throw new InvalidOperationException("Authorization origin changed.");
            }
            return uri;
        }

        /// <summary>Polls until the player approves or the timeout expires.</summary>
        public async Task<GameSession> WaitAsync(CancellationToken cancellation = default)
        {
            // BeginAsync must have completed first.
            if (code == null) {
                throw new InvalidOperationException("Begin authorization first.");
            }
            // The linked source ends the wait on the caller's token or after five minutes,
            // whichever comes first, surfacing as a cancellation exception.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
                timeout.CancelAfter(TimeSpan.FromMinutes(5));
                (HttpStatusCode, string) exchanged;
                // Each attempt waits three seconds first, so the first exchange happens three
                // seconds after the call and at most about 100 attempts fit in five minutes.
                do {
                    await Task.Delay(3000, timeout.Token).ConfigureAwait(false);
                    exchanged = await Post(
                        "exchange", Native.Take(Native.orb_exchange_body(code, verifier)),
                        timeout.Token).ConfigureAwait(false);
                } while (exchanged.Item1 == HttpStatusCode.Accepted);
                var session = new GameSession {
                    Token = Native.Field(exchanged.Item2, "token"),
                    ChannelId = Native.Field(exchanged.Item2, "channelId"),
                    ExpiresAt = long.Parse(
                        Native.Field(exchanged.Item2, "expiresAt"), System.Globalization.CultureInfo.InvariantCulture)
                };
                // Clearing both makes a second WaitAsync fail and lets BeginAsync run again on
                // this instance.
                verifier = null;
                code = null;
                return session;
            }
        }

        /// <summary>Releases HTTP resources and clears pending authorization state.</summary>
        public void Dispose()
        {
            // Later calls to BeginAsync or WaitAsync fail on the disposed HttpClient.
            http.Dispose();
            verifier = null;
            code = null;
        }
    }

    /// <summary>Connects to Orb and communicates through a native client core.</summary>
    public sealed class ChatClient : IDisposable
    {
        /// <summary>
        /// Native handle created in the constructor and released only by Dispose; it survives
        /// Disconnect so the client can reconnect.
        /// </summary>
        private IntPtr core;
        private ClientWebSocket socket;
        private CancellationTokenSource lifetime;
        private GameSession session;
        /// <summary>
        /// Hands work from socket tasks to Update; each record carries the generation that produced
        /// it.
        /// </summary>
        private readonly ConcurrentQueue<(int Generation, string Kind, string Value)> wire =
            new ConcurrentQueue<(int, string, string)>();
        /// <summary>
        /// Incremented by ConnectAsync and Disconnect; tasks compare the id they captured against
        /// it and drop their output when it differs.
        /// </summary>
        private int generation;
        private bool disposed;
        /// <summary>
        /// Frame text waiting in the queue, counted at two bytes per UTF-16 character. The reader
        /// adds to it, and Update and Disconnect subtract as frames leave the queue.
        /// </summary>
        private long queuedBytes;
        /// <summary>
        /// Monotonic milliseconds passed as "now" to every time-aware native call.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Single permit, so only one SendAsync runs on the socket at a time.
        /// </summary>
        private readonly SemaphoreSlim sender = new SemaphoreSlim(1, 1);

        /// <summary>Raised from Update with the native event name and raw JSON payload.</summary>
        public event Action<string, string> Event;

        /// <summary>Creates the native client core.</summary>
        public ChatClient()
        {
            // No callback is registered; events are fetched by polling in Update.
            core = Native.orb_create(IntPtr.Zero, IntPtr.Zero);
            if (core == IntPtr.Zero) {
                throw new InvalidOperationException("Could not create Orb core.");
            }
        }

        /// <summary>Opens a validated secure WebSocket and performs the native handshake.</summary>
        public async Task ConnectAsync(string baseUrl, GameSession authorization)
        {
            // socket stays set until Disconnect, so reconnecting needs Disconnect first, and a
            // disposed client cannot connect.
            if (disposed || socket != null) {
                throw new InvalidOperationException("Disconnect before connecting again.");
            }
            var original = new Uri(baseUrl);
            if (original.Scheme != "https" &&
                (original.Scheme != "http" || !original.IsLoopback)) {
                throw new ArgumentException("Use a secure Orb origin.");
            }
            if (original.UserInfo != "" || original.Query != "" || original.Fragment != "" ||
                original.AbsolutePath != "/") {
                throw new ArgumentException("Use an Orb origin without path or credentials.");
            }
            // A null or already expired session is refused before any network work.
            if (authorization == null || authorization.ExpiresAt <=
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) {
                throw new ArgumentException("Player authorization expired.");
            }
            var current = new ClientWebSocket();
            // Socket and session are stored before the connect awaits, so a Disconnect during
            // connect can abort this socket.
            socket = current;
            session = authorization;
            lifetime = new CancellationTokenSource();
            // If Disconnect runs while the connect is pending, generation moves past id and the
            // checks below drop all output.
            int id = ++generation;
            var ws = new UriBuilder(original) {
                Scheme = original.Scheme == "https" ? "wss" : "ws",
                Path = "/game-chat"
            }.Uri;
            try {
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token)) {
                    // The connect fails after ten seconds or when Disconnect cancels lifetime.
                    timeout.CancelAfter(10000);
                    await current.ConnectAsync(ws, timeout.Token).ConfigureAwait(false);
                }
                if (id != generation) {
                    return;
                }
                // Tells Update to start the native handshake with the session token.
                wire.Enqueue((id, "connected", null));
                // Not awaited; the reader runs until the socket closes, fails or lifetime is
                // cancelled.
                ReadAsync(current, id, lifetime.Token);
            } catch {
                // A current-generation failure queues "closed", so the next Update calls
                // Disconnect and clears socket for a retry; the exception is still rethrown to the
                // caller.
                if (id == generation) {
                    wire.Enqueue((id, "closed", null));
                }
                throw;
            }
        }

        /// <summary>
        /// Reassembles each text message from chunks, enforces size limits and queues whole frames.
        /// It always ends by queuing "closed" while its generation is current.
        /// </summary>
        private async Task ReadAsync(ClientWebSocket current, int id, CancellationToken token)
        {
            try {
                var buffer = new byte[8192];
                while (current.State == WebSocketState.Open) {
                    using (var message = new MemoryStream()) {
                        WebSocketReceiveResult result;
                        do {
                            result = await current.ReceiveAsync(
                                new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
                            // A close frame ends reading; the finally block still queues "closed".
                            if (result.MessageType == WebSocketMessageType.Close) {
                                return;
                            }
                            // Binary messages fail, and so do messages over 1 MiB: 128 full
                            // 8192-byte chunks reach exactly 1048576 and pass, while one more byte
                            // fails.
                            if (result.MessageType != WebSocketMessageType.Text ||
                                message.Length + result.Count > 1048576) {
                                throw new InvalidDataException("Invalid Orb frame.");
                            }
                            message.Write(buffer, 0, result.Count);
                        } while (!result.EndOfMessage);
                        // Drops a message completed after Disconnect.
                        if (id != generation) {
                            return;
                        }
                        var frame = Encoding.UTF8.GetString(message.ToArray());
                        // The charge is reserved before queuing and undone on overflow. Four 1 MiB
                        // ASCII messages count 2 MiB each and reach exactly 8 MiB, which passes; a
                        // fifth exceeds the limit and ends the transport.
                        if (Interlocked.Add(ref queuedBytes, frame.Length * 2L) > 8L * 1024 * 1024) {
                            Interlocked.Add(ref queuedBytes, -frame.Length * 2L);
                            throw new InvalidDataException("Orb event queue exceeded its limit.");
                        }
                        wire.Enqueue((id, "frame", frame));
                    }
                }
            } catch (Exception error) {
                // Failures caused by Disconnect's cancellation are not reported, and neither are
                // failures from stale generations.
                if (id == generation && !token.IsCancellationRequested) {
                    wire.Enqueue((id, "transport-error", error.Message));
                }
            } finally {
                if (id == generation) {
                    wire.Enqueue((id, "closed", null));
                }
            }
        }

        /// <summary>
        /// Captures the socket, generation and token at call time, so a send issued before
        /// Disconnect fails instead of reaching a newer socket. Errors are never thrown; they
        /// become "transport-error" and "closed" records that Update acts on.
        /// </summary>
        private async Task SendWireAsync(string json)
        {
            var current = socket;
            var id = generation;
            var token = lifetime?.Token ?? CancellationToken.None;
            try {
                // Cancellation here comes only from Disconnect, which has already bumped
                // generation, so the catch queues nothing.
                await sender.WaitAsync(token).ConfigureAwait(false);
                try {
                    // Rechecked after taking the semaphore, because a Disconnect may have happened
                    // while waiting.
                    if (current == null || id != generation || current.State != WebSocketState.Open) {
                        throw new InvalidOperationException("Connection closed.");
                    }
                    var bytes = Encoding.UTF8.GetBytes(json);
                    await current.SendAsync(
                        new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, token)
                        .ConfigureAwait(false);
                } finally {
                    sender.Release();
                }
            } catch (Exception error) {
                if (id == generation) {
                    wire.Enqueue((id, "transport-error", error.Message));
                    wire.Enqueue((id, "closed", null));
                }
            }
        }

        /// <summary>Processes native events.</summary>
        public void Update()
        {
            if (disposed) {
                return;
            }
            for (var work = 0; work < 256 && wire.TryDequeue(out var item); work++) {
                if (item.Kind == "frame") {
                    // Bytes are released before the generation check so stale frames are uncounted
                    // too.
                    Interlocked.Add(ref queuedBytes, -item.Value.Length * 2L);
                }
                if (item.Generation != generation) {
                    continue;
                }
                if (item.Kind == "connected") {
                    Native.orb_connected(core, session.Token, clock.ElapsedMilliseconds);
                } else if (item.Kind == "frame") {
                    Native.orb_receive(core, item.Value, clock.ElapsedMilliseconds);
                } else if (item.Kind == "closed") {
                    // Disconnect empties the queue and bumps generation, so nothing else from this
                    // socket is processed.
                    Disconnect();
                } else {
                    Event?.Invoke("transport-error", item.Value);
                }
                // An event handler or Disconnect path may have disposed the client, and core is
                // then gone.
                if (disposed) {
                    return;
                }
            }
            // An expired session disconnects even while the socket is healthy.
            if (session != null &&
                session.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) {
                Disconnect();
            }
            // Lets the core act on elapsed time before its events are read.
            Native.orb_tick(core, clock.ElapsedMilliseconds);
            for (var work = 0; work < 256 &&
                 Native.orb_poll_event(core, out var nameHandle, out var jsonHandle) != 0; work++) {
                // Take frees both native strings and throws if either pointer is null.
                var name = Native.Take(nameHandle);
                var json = Native.Take(jsonHandle);
                if (name == "send") {
                    // Fire-and-forget; any failure comes back through the queue on a later Update.
                    _ = SendWireAsync(json);
                } else if (name == "ready") {
                    // After the handshake, the core joins the channel this session was authorized
                    // for.
                    Native.orb_join(core, session.ChannelId, clock.ElapsedMilliseconds);
                    Event?.Invoke(name, json);
                } else if (name == "close") {
                    Disconnect();
                } else {
                    Event?.Invoke(name, json);
                }
                if (disposed) {
                    return;
                }
            }
        }

        /// <summary>Queues a message in the native core and returns its identifier.</summary>
        public string Send(string text)
        {
            if (disposed) {
                throw new ObjectDisposedException(nameof(ChatClient));
            }
            var id = Guid.NewGuid().ToString();
            if (Native.orb_send(core, text, id, clock.ElapsedMilliseconds) == 0) {
                throw new InvalidOperationException(
                    "Message not sent; inspect the Orb error event.");
            }
            return id;
        }

        /// <summary>Closes the transport without destroying the reusable client.</summary>
        public void Disconnect()
        {
            if (disposed) {
                return;
            }
            generation++;
            lifetime?.Cancel();
            lifetime?.Dispose();
            lifetime = null;
            socket?.Abort();
            socket?.Dispose();
            socket = null;
            session = null;
            while (wire.TryDequeue(out var item)) {
                if (item.Kind == "frame") {
                    Interlocked.Add(ref queuedBytes, -item.Value.Length * 2L);
                }
            }
            Native.orb_disconnected(core);
        }

        /// <summary>Disconnects and destroys the native core.</summary>
        public void Dispose()
        {
            if (disposed) {
                return;
            }
            Disconnect();
            disposed = true;
            Native.orb_destroy(core);
            core = IntPtr.Zero;
        }
    }

    /// <summary>
    /// P/Invoke bindings to the orb_chat library using cdecl and UTF-8 strings; every string
    /// pointer the library returns is released through Take.
    /// </summary>
    internal static class Native
    {
        private const string Library = "orb_chat";

        [DllImport(
            Library,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr orb_create(IntPtr callback, IntPtr context);
        [DllImport(
            Library,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern int orb_poll_event(
            IntPtr client, out IntPtr name, out IntPtr json);
        [DllImport(
            Library,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern void orb_destroy(IntPtr client);
        [DllImport(
            Library,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern int orb_connected(
            IntPtr client, [MarshalAs(UnmanagedType.LPUTF8Str)] string token, long now);
        [DllImport(
            Library,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern int orb_receive(
            IntPtr client, [MarshalAs(UnmanagedType.LPUTF8Str)] string json, long now);
        [DllImport(
            Library,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern int orb_send(
            IntPtr client, [MarshalAs(UnmanagedType.LPUTF8Str)] string text,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string id, long now);
        [DllImport(
            Library,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern int orb_join(
            IntPtr client, [MarshalAs(UnmanagedType.LPUTF8Str)] string channel, long now);
        [DllImport(
            Library,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern void orb_tick(IntPtr client, long now);
        [DllImport(
            Library,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern void orb_disconnected(IntPtr client);
        [DllImport(
            Library,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr orb_pair_body(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string challenge,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string channel,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string name);
        [DllImport(
            Library,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr orb_exchange_body(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string code,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string verifier);
        [DllImport(
            Library,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr orb_json_string(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string json,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string key);
        [DllImport(
            Library,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern void orb_string_free(IntPtr value);

        /// <summary>
        /// Copies the UTF-8 text and then frees the native buffer even if the copy throws; a null
        /// pointer throws instead of returning null.
        /// </summary>
        internal static string Take(IntPtr value)
        {
            if (value == IntPtr.Zero) {
                throw new InvalidOperationException("Invalid Orb response.");
            }
            try {
                return Marshal.PtrToStringUTF8(value);
            } finally {
                orb_string_free(value);
            }
        }

        /// <summary>
        /// Extracts the string value of key from a JSON text through the native core; it throws
        /// when the core returns no value.
        /// </summary>
        internal static string Field(string json, string key)
        {
            return Take(orb_json_string(json, key));
        }
    }
}
