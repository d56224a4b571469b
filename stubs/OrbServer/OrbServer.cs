/*
 * Stand-in for the Orb server: pairs a game with a player's approval, exchanges the approval for a
 * session token and relays chat on the WebSocket at /game-chat, for Authorization and ChatClient.
 * State is kept in memory. The session lifetime is the setting SessionLifetime (one hour by default).
 */
using System;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace Orb.Server
{
    /// <summary>
    /// Pairing stores a challenge under a random code and the approve page marks it approved;
    /// exchange checks the verifier's SHA-256 against the challenge and, once approved, swaps the
    /// code for a session token only once; /game-chat accepts that token in hello before it answers
    /// join, message and ping.
    /// </summary>
    public static class OrbServer
    {
        private sealed class Pairing
        {
            public string Challenge, ChannelId, GameName;
            public volatile bool Approved;
        }

        private sealed record Session(string ChannelId, string GameName, long ExpiresAt);

        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        /// <summary>Builds the app; --urls and --SessionLifetime come from args.</summary>
        public static WebApplication Build(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var lifetime = app.Configuration.GetValue("SessionLifetime", TimeSpan.FromHours(1));
            var pairings = new ConcurrentDictionary<string, Pairing>();
            var sessions = new ConcurrentDictionary<string, Session>();
            // Every socket joined to a channel, with that channel.
            var joined = new ConcurrentDictionary<WebSocket, string>();
            var sending = new SemaphoreSlim(1, 1);

            app.Use(async (context, next) => {
                if (context.Request.Path.StartsWithSegments("/api/game-chat") &&
                    context.Request.Headers["X-Orb-CSRF"] != "1") {
                    await Error(403, "missing CSRF header").ExecuteAsync(context);
                    return;
                }
                await next(context);
            });
            app.UseWebSockets();

            app.MapPost("/api/game-chat/pair", async (HttpRequest request) => {
                var body = await Parse(request.Body);
                var pairing = new Pairing {
                    Challenge = Text(body, "challenge"),
                    ChannelId = Text(body, "channelId"),
                    GameName = Text(body, "gameName")
                };
                if (!Regex.IsMatch(pairing.Challenge ?? "", "^[A-Za-z0-9_-]{43}$") ||
                    string.IsNullOrEmpty(pairing.ChannelId) || string.IsNullOrEmpty(pairing.GameName)) {
                    return Error(400, "challenge, channelId and gameName are required");
                }
                var code = RandomText();
                pairings[code] = pairing;
                return Results.Json(new { code, verificationPath = "/game-chat/approve/" + code });
            });

            // The player's page; its Approve button posts back to it.
            app.MapMethods("/game-chat/approve/{code}", new[] { "GET", "POST" }, (HttpRequest request, string code) => {
                if (!pairings.TryGetValue(code, out var pairing)) {
                    return Error(404, "unknown code");
                }
                if (HttpMethods.IsPost(request.Method)) {
                    pairing.Approved = true;
                    return Results.Content("<!DOCTYPE html><title>Orb chat</title><p>Approved.</p>", "text/html");
                }
                return Results.Content(
                    "<!DOCTYPE html><title>Orb chat</title><p>" + WebUtility.HtmlEncode(pairing.GameName) +
                    " asks to chat in " + WebUtility.HtmlEncode(pairing.ChannelId) +
                    ".</p><form method=\"post\"><button>Approve</button></form>", "text/html");
            });

            app.MapPost("/api/game-chat/exchange", async (HttpRequest request) => {
                var body = await Parse(request.Body);
                var code = Text(body, "code");
                var verifier = Text(body, "verifier");
                if (code == null || !pairings.TryGetValue(code, out var pairing) || verifier == null ||
                    Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) !=
                    pairing.Challenge) {
                    return Error(400, "invalid code or verifier");
                }
                if (!pairing.Approved) {
                    return Results.Json(new { status = "pending" }, statusCode: 202);
                }
                if (!pairings.TryRemove(code, out _)) {
                    return Error(400, "invalid code or verifier");
                }
                var token = RandomText();
                var expiresAt = DateTimeOffset.UtcNow.Add(lifetime).ToUnixTimeMilliseconds();
                sessions[token] = new Session(pairing.ChannelId, pairing.GameName, expiresAt);
                return Results.Json(new { token, channelId = pairing.ChannelId, expiresAt });
            });

            app.Map("/game-chat", async context => {
                if (!context.WebSockets.IsWebSocketRequest) {
                    await Error(400, "WebSocket expected").ExecuteAsync(context);
                    return;
                }
                using var socket = await context.WebSockets.AcceptWebSocketAsync();
                Session session = null;
                try {
                    for (Stream frame; (frame = await Receive(socket)) != null;) {
                        var json = await Parse(frame);
                        var type = Text(json, "type");
                        if (session == null && type == "hello") {
                            if (!sessions.TryGetValue(Text(json, "token") ?? "", out session) ||
                                session.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) {
                                await Send(socket, new { type = "error", error = "invalid token" });
                                await socket.CloseAsync(
                                    WebSocketCloseStatus.PolicyViolation, "invalid token", CancellationToken.None);
                                return;
                            }
                            await Send(socket, new { type = "ready" });
                        } else if (session == null || type == null) {
                            await Send(socket, new { type = "error", error = "hello first, as JSON" });
                        } else if (type == "join" && Text(json, "channel") == session.ChannelId) {
                            joined[socket] = session.ChannelId;
                            await Send(socket, new { type = "joined", channel = session.ChannelId });
                        } else if (type == "message" && joined.TryGetValue(socket, out var channel)) {
                            var message = new {
                                type, id = Text(json, "id"), channel, from = session.GameName,
                                text = Text(json, "text")
                            };
                            foreach (var other in joined) {
                                if (other.Value == channel) {
                                    await Send(other.Key, message);
                                }
                            }
                        } else if (type == "ping") {
                            await Send(socket, new { type = "pong" });
                        } else {
                            await Send(socket, new { type = "error", error = "not allowed: " + type });
                        }
                    }
                } catch (WebSocketException) {
                } finally {
                    joined.TryRemove(socket, out _);
                }
            });
            return app;

            async Task Send(WebSocket socket, object frame)
            {
                await sending.WaitAsync();
                try {
                    if (socket.State == WebSocketState.Open) {
                        await socket.SendAsync(
                            JsonSerializer.SerializeToUtf8Bytes(frame), WebSocketMessageType.Text, true,
                            CancellationToken.None);
                    }
                } catch (Exception error) when (error is WebSocketException || error is ObjectDisposedException) {
                } finally {
                    sending.Release();
                }
            }
        }

        private static IResult Error(int status, string reason)
        {
            return Results.Json(new { error = reason }, statusCode: status);
        }

        private static string RandomText()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        }

        /// <summary>The JSON in a stream, or an empty document when it does not parse.</summary>
        private static async Task<JsonElement> Parse(Stream stream)
        {
            try {
                return (await JsonDocument.ParseAsync(stream)).RootElement;
            } catch (JsonException) {
                return default;
            }
        }

        /// <summary>A top-level string field, or null.</summary>
        private static string Text(JsonElement json, string key)
        {
            return json.ValueKind == JsonValueKind.Object && json.TryGetProperty(key, out var value) &&
                value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }

        /// <summary>The next whole text message, or null once the peer closes.</summary>
        private static async Task<Stream> Receive(WebSocket socket)
        {
            var buffer = new byte[8192];
            var message = new MemoryStream();
            WebSocketReceiveResult result;
            do {
                result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) {
                    return null;
                }
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            message.Position = 0;
            return message;
        }
    }
}
