/*
 * One test a job of the library, called as a game calls it, then the rules and error paths the
 * jobs rest on. Each test starts the server stand-in in-process on a free loopback port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Orb.Server;
using Xunit;

namespace Orb.Chat.Tests
{
    /// <summary>
    /// Each test builds its own server with OrbServer.Build and keeps it in the field so
    /// DisposeAsync can stop it. Authorize plays both the game, which begins and waits, and the
    /// player, who approves. Game wraps a ChatClient, queues the events it raises and lets a test
    /// wait for one by name; Joined gives a client that has already reached joined.
    /// </summary>
    public sealed class ChatTests : IAsyncDisposable
    {
        private WebApplication server;

        /// <summary>A ChatClient with the events it raised, as a game holds it.</summary>
        private sealed class Game : IDisposable
        {
            public readonly ChatClient Client = new ChatClient();
            /// <summary>
            /// DisconnectedClientConnectsAgain reads the last entry right after one Update, so that
            /// test relies on Update raising events on the calling thread.
            /// </summary>
            public readonly Queue<(string Name, string Json)> Events = new Queue<(string, string)>();

            public Game()
            {
                Client.Event += (name, json) => Events.Enqueue((name, json));
            }

            /// <summary>Calls Update until the named event comes, passing over others.</summary>
            public async Task<JsonElement> Until(string name)
            {
                // 200 rounds of 50 ms give about ten seconds before TimeoutException. Events
                // before the match are dropped for good, so a test must wait for events in the
                // order they arrive, as ready and then joined.
                for (var tries = 0; tries < 200; tries++) {
                    Client.Update();
                    while (Events.Count > 0) {
                        var raised = Events.Dequeue();
                        if (raised.Name == name) {
                            // Events queued after the match stay for the next call.
                            return JsonDocument.Parse(raised.Json).RootElement;
                        }
                    }
                    await Task.Delay(50);
                }
                throw new TimeoutException("No " + name + " event.");
            }

            public void Dispose()
            {
                Client.Dispose();
            }
        }

        private async Task<string> Start(string sessionLifetime = "01:00:00")
        {
            // Port 0 lets the system choose a free port, and SessionLifetime is read as a
            // TimeSpan, so "00:00:03" is three seconds.
            server = OrbServer.Build(
                new[] { "--urls", "http://127.0.0.1:0", "--SessionLifetime", sessionLifetime });
            await server.StartAsync();
            // Urls shows the chosen port only after StartAsync, and Single throws unless exactly
            // one address is bound.
            return server.Urls.Single();
        }

        public async ValueTask DisposeAsync()
        {
            // Stays null in a test that never calls Start.
            if (server != null) {
                await server.DisposeAsync();
            }
        }

        /// <summary>Begins a pairing, approves it as the player and waits for the session.</summary>
        private static async Task<GameSession> Authorize(string origin)
        {
            using (var authorization = new Authorization(origin))
            using (var player = new HttpClient()) {
                // Posting to the returned URL with no body does what the page's Approve button
                // does, so WaitAsync can then return the session for "lobby".
                var url = await authorization.BeginAsync("lobby", "Test Game");
                (await player.PostAsync(url, null)).EnsureSuccessStatusCode();
                return await authorization.WaitAsync();
            }
        }

        private async Task<Game> Joined(string origin)
        {
            var game = new Game();
            await game.Client.ConnectAsync(origin, await Authorize(origin));
            // The ready event that comes first is dropped here.
            await game.Until("joined");
            return game;
        }

        [Fact]
        public async Task BeginReturnsUrlOnOriginOncePerPairing()
        {
            var origin = await Start();
            using (var authorization = new Authorization(origin)) {
                var url = await authorization.BeginAsync("lobby", "Test Game");
                // Only scheme, host and port are compared, so the path is free.
                Assert.Equal(new Uri(origin).GetLeftPart(UriPartial.Authority), url.GetLeftPart(UriPartial.Authority));
                // A second BeginAsync on the same Authorization must throw.
                await Assert.ThrowsAsync<InvalidOperationException>(
                    () => authorization.BeginAsync("lobby", "Test Game"));
            }
        }

        [Fact]
        public async Task WaitReturnsApprovedSession()
        {
            var session = await Authorize(await Start());
            Assert.Equal("lobby", session.ChannelId);
            Assert.False(string.IsNullOrEmpty(session.Token));
            // ExpiresAt is in Unix milliseconds.
            Assert.True(session.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }

        [Fact]
        public async Task ConnectReachesReadyThenJoinsAuthorizedChannel()
        {
            var origin = await Start();
            using (var game = new Game()) {
                await game.Client.ConnectAsync(origin, await Authorize(origin));
                await game.Until("ready");
                Assert.Equal("lobby", (await game.Until("joined")).GetProperty("channel").GetString());
            }
        }

        [Fact]
        public async Task SentMessageReachesEveryClientOnChannel()
        {
            var origin = await Start();
            using (var sender = await Joined(origin))
            using (var receiver = await Joined(origin)) {
                // The server relays a message to every socket on the channel, the sender's
                // included, so both clients should see the id that Send returned.
                var id = sender.Client.Send("hello");
                foreach (var game in new[] { sender, receiver }) {
                    var message = await game.Until("message");
                    Assert.Equal(id, message.GetProperty("id").GetString());
                    Assert.Equal("hello", message.GetProperty("text").GetString());
                }
            }
        }

        [Fact]
        public async Task DisconnectedClientConnectsAgain()
        {
            var origin = await Start();
            var session = await Authorize(origin);
            using (var game = new Game()) {
                await game.Client.ConnectAsync(origin, session);
                await game.Until("joined");
                // After Disconnect, one Update must raise disconnected as the newest event.
                game.Client.Disconnect();
                game.Client.Update();
                Assert.Equal("disconnected", game.Events.Last().Name);
                // Reuses the same session, which is still valid, on the same client.
                await game.Client.ConnectAsync(origin, session);
                await game.Until("ready");
            }
        }

        [Fact]
        public async Task OriginNeitherHttpsNorLoopbackHttpIsRefused()
        {
            // Plain http to a host that is not loopback is refused at once by the constructor, and
            // through the returned task by ConnectAsync.
            Assert.Throws<ArgumentException>(() => new Authorization("http://orb.example/"));
            using (var client = new ChatClient()) {
                // ThrowsAsync wants exactly ArgumentException, not a subtype such as
                // ArgumentNullException, so the origin must be refused before the null session is
                // checked.
                await Assert.ThrowsAsync<ArgumentException>(() => client.ConnectAsync("http://orb.example/", null));
            }
        }

        [Fact]
        public async Task AuthorizationRefusalsReachCaller()
        {
            var origin = await Start();
            using (var authorization = new Authorization(origin)) {
                // WaitAsync before BeginAsync must throw.
                await Assert.ThrowsAsync<InvalidOperationException>(() => authorization.WaitAsync());
                // The server answers an empty channelId with 400 and a reason naming channelId;
                // this checks that the reason reaches the exception message.
                var refused = await Assert.ThrowsAsync<InvalidOperationException>(
                    () => authorization.BeginAsync("", "Test Game"));
                Assert.Contains("channelId", refused.Message);
            }
        }

        [Fact]
        public async Task SendBeforeJoinOrWithoutTextThrowsAndRaisesError()
        {
            var origin = await Start();
            using (var idle = new Game())
            using (var joined = await Joined(origin)) {
                // The idle client never connected and the joined one sends empty text; each must
                // both throw and raise an error event.
                foreach (var (game, text) in new[] { (idle, "hello"), (joined, "") }) {
                    Assert.Throws<InvalidOperationException>(() => game.Client.Send(text));
                    await game.Until("error");
                }
            }
        }

        [Fact]
        public async Task ExpiredSessionDisconnects()
        {
            // Three seconds is well under the roughly ten seconds Until polls, so disconnected
            // must arrive within that time.
            using (var game = await Joined(await Start("00:00:03"))) {
                await game.Until("disconnected");
            }
        }
    }
}
