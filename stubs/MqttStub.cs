// Stand-in for the MQTTnet 3 managed client that Program.cs was written against (not served here):
// just the types and members Program.cs calls, under its names, handing the MQTT work to MQTTnet 5.
extern alias MQTTnet5;

using System;
using System.Buffers;
using System.Collections.Generic;
using System.Threading.Tasks;
using MQTTnet.Client.Connecting;
using MQTTnet.Client.Disconnecting;
using MQTTnet.Client.Options;
using MQTTnet.Client.Receiving;
using MQTTnet.Extensions.ManagedClient;

namespace MQTTnet
{
    public class MqttFactory
    {
        public ManagedMqttClient CreateManagedMqttClient() => new ManagedMqttClient();
    }

    public class MqttApplicationMessage
    {
        public byte[] Payload { get; set; }
    }

    public class MqttApplicationMessageReceivedEventArgs
    {
        public MqttApplicationMessage ApplicationMessage { get; set; }
    }
}

namespace MQTTnet.Client.Options
{
    public class MqttClientOptions
    {
        internal MQTTnet5::MQTTnet.MqttClientOptions Options;
    }

    public class MqttClientOptionsBuilder
    {
        readonly MQTTnet5::MQTTnet.MqttClientOptionsBuilder builder = new MQTTnet5::MQTTnet.MqttClientOptionsBuilder();

        public MqttClientOptionsBuilder WithClientId(string clientId) { builder.WithClientId(clientId); return this; }

        public MqttClientOptionsBuilder WithTcpServer(string host, int port) { builder.WithTcpServer(host, port); return this; }

        public MqttClientOptions Build() => new MqttClientOptions { Options = builder.Build() };
    }
}

namespace MQTTnet.Client.Connecting
{
    public class MqttClientConnectedEventArgs { }

    public delegate void MqttClientConnectedHandlerDelegate(MqttClientConnectedEventArgs e);
}

namespace MQTTnet.Client.Disconnecting
{
    public class MqttClientDisconnectedEventArgs { }

    public delegate void MqttClientDisconnectedHandlerDelegate(MqttClientDisconnectedEventArgs e);
}

namespace MQTTnet.Client.Receiving
{
    public delegate void MqttApplicationMessageReceivedHandlerDelegate(MqttApplicationMessageReceivedEventArgs e);
}

namespace MQTTnet.Extensions.ManagedClient
{
    public class ManagedProcessFailedEventArgs { }

    public delegate void ConnectingFailedHandlerDelegate(ManagedProcessFailedEventArgs e);

    public class ManagedMqttClientOptions
    {
        /// <summary>
        /// Stays TimeSpan.Zero unless WithAutoReconnectDelay is called, so failed connects retry
        /// with no pause; MQTTnet 3's managed options default to five seconds.
        /// </summary>
        internal TimeSpan AutoReconnectDelay;
        internal MqttClientOptions ClientOptions;
    }

    public class ManagedMqttClientOptionsBuilder
    {
        readonly ManagedMqttClientOptions options = new ManagedMqttClientOptions();

        public ManagedMqttClientOptionsBuilder WithAutoReconnectDelay(TimeSpan delay) { options.AutoReconnectDelay = delay; return this; }

        public ManagedMqttClientOptionsBuilder WithClientOptions(MqttClientOptions clientOptions) { options.ClientOptions = clientOptions; return this; }

        /// <summary>
        /// Returns the options without checking them, unlike MQTTnet 3, whose builder throws when
        /// no client options were set.
        /// </summary>
        public ManagedMqttClientOptions Build() => options;
    }

    public class ManagedMqttClient
    {
        readonly MQTTnet5::MQTTnet.IMqttClient client = new MQTTnet5::MQTTnet.MqttClientFactory().CreateMqttClient();
        readonly HashSet<string> topics = new HashSet<string>();

        public MqttClientConnectedHandlerDelegate ConnectedHandler { get; set; }
        public ConnectingFailedHandlerDelegate ConnectingFailedHandler { get; set; }
        public MqttClientDisconnectedHandlerDelegate DisconnectedHandler { get; set; }
        public MqttApplicationMessageReceivedHandlerDelegate ApplicationMessageReceivedHandler { get; set; }

        // Connects in the background and keeps the connection up, as the managed client does.
        public Task StartAsync(ManagedMqttClientOptions options)
        {
            // Unlike MQTTnet 3's managed client, whose StartAsync throws when the client is
            // already started, this stub accepts a second call, which adds another message handler
            // and starts another connection loop.
            client.ApplicationMessageReceivedAsync += e =>
            {
                var args = new MqttApplicationMessageReceivedEventArgs { ApplicationMessage = new MqttApplicationMessage { Payload = e.ApplicationMessage.Payload.ToArray() } };
                lock (client)
                {
                    try { ApplicationMessageReceivedHandler?.Invoke(args); }
                    catch (Exception ex) { Console.Error.WriteLine("Message handler failed: " + ex); }
                }
                return Task.CompletedTask;
            };
            Task.Run(() => MaintainConnectionAsync(options));
            return Task.CompletedTask;
        }

        async Task MaintainConnectionAsync(ManagedMqttClientOptions options)
        {
            while (true)
            {
                try
                {
                    await client.ConnectAsync(options.ClientOptions.Options);
                    List<string> kept;
                    lock (topics) kept = new List<string>(topics);
                    foreach (var topic in kept) await MQTTnet5::MQTTnet.MqttClientExtensions.SubscribeAsync(client, topic);
                }
                catch (Exception)
                {
                    ConnectingFailedHandler?.Invoke(new ManagedProcessFailedEventArgs());
                    await Task.Delay(options.AutoReconnectDelay);
                    continue;
                }
                ConnectedHandler?.Invoke(new MqttClientConnectedEventArgs());
                while (client.IsConnected) await Task.Delay(100);
                DisconnectedHandler?.Invoke(new MqttClientDisconnectedEventArgs());
            }
        }

        // Keeps the topic; subscribes it now when connected, and again after each reconnect.
        public Task SubscribeAsync(string topic)
        {
            lock (topics)
            {
                if (!topics.Add(topic) || !client.IsConnected) return Task.CompletedTask;
            }
            return MQTTnet5::MQTTnet.MqttClientExtensions.SubscribeAsync(client, topic);
        }
    }
}
