using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Mono.Zeroconf.Providers.Bonjour;
using SymeZa.SlipstreamRemote;
using Xunit;

namespace SymeZa.Tests {

    // The remote-control protocol (013) over loopback: an SSRServer answering as the sender's
    // SSRController does, and SSRClients that find it through the Zeroconf stand-in, as the
    // receiver's do. Each case has a registration folder of its own (the tests run one at a time).
    public class SlipstreamTests {

        /// <summary>
        /// The wait for each service or message, in milliseconds.
        /// </summary>
        const int Timeout = 10000;

        static void RunCase(Action<SSRServer> body) {
            // Saved so the finally can restore it, including null.
            var previous = Environment.GetEnvironmentVariable("SYMEZA_ZEROCONF_DIR");
            // Set before the server starts, so its registration lands in this case's folder.
            Environment.SetEnvironmentVariable("SYMEZA_ZEROCONF_DIR", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
            try {
                // A unique name, so the server can't be confused with an earlier registration.
                using(var server = new SSRServer("SSR test " + Guid.NewGuid().ToString("N"))) {
                    server.ListenAddress = IPAddress.Loopback;
                    server.StartServer();
                    body(server);
                }
            } finally {
                Environment.SetEnvironmentVariable("SYMEZA_ZEROCONF_DIR", previous);
            }
        }

        [Fact]
        public void ClientFindsServerNegotiatesAndExchangesARequestAndItsReply() {
            RunCase(Exchange);
        }

        [Fact]
        public void SubscribedClientGetsNotificationAndUnsubscribedOneDoesNot() {
            RunCase(Notify);
        }

        [Fact]
        public void RequestAnsweredWithAnErrorArrivesAsErrorReplyWithItsCode() {
            RunCase(Error);
        }

        [Fact]
        public void PasswordAuthenticationSucceedsWithRightPasswordAndFailsWithWrongOne() {
            RunCase(Password);
        }

        // Browses for the server as the receiver does, connects, and collects what arrives.
        static SSRConnection Connect(SSRServer server, out BlockingCollection<SSRMessage> received) {
            var found = new BlockingCollection<BrowseService>();
            var client = new SSRClient("client");
            // Every source added is queued, and the first one is taken.
            client.SSRSourceAdded += (sender, e) => found.Add((BrowseService)e.Service);
            client.BrowseForServices();
            Assert.True(found.TryTake(out var service, Timeout), "no service found");
            var connection = client.ConnectToService(service);
            Assert.NotNull(connection);
            // The handler is attached after connecting. The server only sends in answer to the
            // client or when the test tells it to, so nothing arrives before it.
            var messages = received = new BlockingCollection<SSRMessage>();
            connection.MessageReceived += (sender, e) => messages.Add(e.Message);
            return connection;
        }

        static SSRMessage Next(BlockingCollection<SSRMessage> received) {
            Assert.True(received.TryTake(out var message, Timeout), "no message arrived");
            return message;
        }

        // Answers getSpeaker as SSRController does: the speaker, or error 400 in the typed reply.
        static void AnswerGetSpeaker(SSRServer server, List<string> machineNames) {
            server.MessageReceived += (sender, e) => {
                // This cast assumes the case sends nothing but getSpeaker requests.
                var request = (SSRGetSpeakerMessage)e.Message;
                // The server side's local name is recorded to be checked against the client's
                // RemoteMachineName.
                machineNames.Add(sender.LocalMachineName);
                // The client sees ReplyID as MessageID, so it must equal the request's ID.
                var reply = new SSRGetSpeakerReplyMessage { ReplyID = request.RequestID };
                if(request.LongIdentifier == "AA@Kitchen") {
                    reply.Speaker = new SSRSpeakerDictionary { LongIdentifier = request.LongIdentifier, Name = "Kitchen", Volume = 0.5f };
                } else {
                    // An error code in the typed reply makes it arrive as an SSRErrorReplyMessage,
                    // not as a getSpeaker reply.
                    reply.ErrorCode = 400;
                    reply.ErrorExplanation = "No speaker found with the specified identifier.";
                }
                sender.SendMessage(reply);
            };
        }

        static void Exchange(SSRServer server) {
            var machineNames = new List<string>();
            AnswerGetSpeaker(server, machineNames);
            var connection = Connect(server, out var received);
            // Negotiation settles on protocol version 1.5.
            Assert.Equal(1, connection.ProtocolVersion.MajorVersion);
            Assert.Equal(5, connection.ProtocolVersion.MinorVersion);
            // The client ID the client reports is the server's instance ID, parsed as a Guid.
            Assert.Equal(new Guid(server.SSRInstanceID), connection.SSRClientID);

            connection.SendMessage(new SSRGetSpeakerMessage { RequestID = "7", LongIdentifier = "AA@Kitchen" });
            var reply = Assert.IsType<SSRGetSpeakerReplyMessage>(Next(received));
            Assert.Equal("7", reply.MessageID);
            Assert.Equal("Kitchen", reply.Speaker.Name);
            Assert.Equal(0.5f, reply.Speaker.Volume);
            Assert.Equal(connection.RemoteMachineName, machineNames[0]);
        }

        static void Error(SSRServer server) {
            AnswerGetSpeaker(server, new List<string>());
            var connection = Connect(server, out var received);
            connection.SendMessage(new SSRGetSpeakerMessage { RequestID = "3", LongIdentifier = "BB@Nowhere" });
            var reply = Assert.IsType<SSRErrorReplyMessage>(Next(received));
            Assert.Equal("3", reply.MessageID);
            Assert.Equal(400, reply.ErrorCode);
        }

        static void Notify(SSRServer server) {
            // Subscribes as SSRController does; the reply has no speakers, so its list is left out.
            server.MessageReceived += (sender, e) => {
                var subscribe = (SSRSubscribeMessage)e.Message;
                foreach(var notification in subscribe.Notifications) {
                    server.AddSubscriberForMessage(sender, notification);
                }
                // The requested notifications are echoed back. The speaker list stays unset.
                sender.SendMessage(new SSRSubscribeReplyMessage { ReplyID = subscribe.RequestID, Notifications = subscribe.Notifications, CanConnect = true, CanRemoteControl = true });
            };
            var subscribed = Connect(server, out var first);
            var other = Connect(server, out var second);
            // Both use RequestID "1", since request IDs only need to differ within one connection.
            subscribed.SendMessage(new SSRSubscribeMessage { RequestID = "1", Notifications = new List<string> { "speakerVolumeChanged" } });
            other.SendMessage(new SSRSubscribeMessage { RequestID = "1", Notifications = new List<string> { "speakerListChanged" } });
            var reply = Assert.IsType<SSRSubscribeReplyMessage>(Next(first));
            // The left-out list reads back as empty, not null.
            Assert.Empty(reply.Speakers);
            Assert.Equal(new[] { "speakerVolumeChanged" }, reply.Notifications);
            Assert.IsType<SSRSubscribeReplyMessage>(Next(second));

            // Only the connection subscribed to speakerVolumeChanged should receive this.
            server.SendMessageToSubscribedConnections(new SSRSpeakerVolumeChangedMessage { LongIdentifier = "AA@Kitchen", Volume = 0.25f });
            var changed = Assert.IsType<SSRSpeakerVolumeChangedMessage>(Next(first));
            Assert.Equal("AA@Kitchen", changed.LongIdentifier);
            Assert.Equal(0.25f, changed.Volume);
            // Sent to all after the notification: the other client would have had that first.
            server.SendMessageToAllConnections(new SSRSourceMetadataChangedMessage());
            Assert.IsType<SSRSourceMetadataChangedMessage>(Next(second));
        }

        static void Password(SSRServer server) {
            // Answers as SSRController does, with the sender's SSR password "secret".
            server.MessageReceived += (sender, e) => {
                if(e.Message is SSRAuthenticationNonceMessage nonce) {
                    // A fresh nonce is made on the connection for each request.
                    sender.SendMessage(new SSRAuthenticationNonceReplyMessage { ReplyID = nonce.RequestID, Nonce = sender.GenerateAuthenticationNonce() });
                } else {
                    var authenticate = (SSRAuthenticateMessage)e.Message;
                    // The server checks the hex the client sent against "secret" and this
                    // connection's nonce.
                    sender.SendMessage(new SSRAuthenticateReplyMessage { ReplyID = authenticate.RequestID, PasswordSuccess = sender.AuthenticateWithPassword("secret", authenticate.Password) });
                }
            };
            var connection = Connect(server, out var received);
            Func<string, bool?> authenticateWith = password => {
                // A distinct request ID for each attempt, so each reply can be told apart.
                connection.SendMessage(new SSRAuthenticationNonceMessage { RequestID = password + "-nonce" });
                var key = Assert.IsType<SSRAuthenticationNonceReplyMessage>(Next(received)).Nonce;
                // The password's HMAC-SHA1 keyed with the nonce, in uppercase hex.
                var hash = new HMACSHA1(Encoding.UTF8.GetBytes(key)).ComputeHash(Encoding.UTF8.GetBytes(password));
                // BitConverter writes pairs like "AB-CD". With the dashes removed, a 20-byte SHA1
                // becomes 40 hex characters.
                connection.SendMessage(new SSRAuthenticateMessage { RequestID = password, Password = BitConverter.ToString(hash).Replace("-", "") });
                return Assert.IsType<SSRAuthenticateReplyMessage>(Next(received)).PasswordSuccess;
            };
            Assert.True(authenticateWith("secret"));
            // A wrong password is refused on the same connection even after a right one. Each
            // attempt gets its own nonce.
            Assert.False(authenticateWith("wrong"));
        }
    }
}
