/*
 * Replacement for the RiptideNetworking library's Client and Server (v1 API) over UDP. Tick hands
 * each message to the static method marked [MessageHandler(id)]: (Message) on a client, (ushort
 * fromClientId, Message) on a server. Each side beats every second; five silent seconds end it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace RiptideNetworking
{
    public class ClientDisconnectedEventArgs : EventArgs
    {
        public ushort Id { get; }

        public ClientDisconnectedEventArgs(ushort id) { Id = id; }
    }

    public abstract class Peer
    {
        protected const long HeartbeatMs = 1000, TimeoutMs = 5000;
        protected Socket socket;
        protected long lastBeat;
        readonly Dictionary<ushort, MethodInfo> handlers;
        readonly byte[] buffer = new byte[ushort.MaxValue];

        protected Peer(params Type[] handlerParameters)
        {
            handlers = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == "RiptideNetworking"))
                .SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(m => m.GetCustomAttribute<MessageHandlerAttribute>() != null && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(handlerParameters))
                .ToDictionary(m => m.GetCustomAttribute<MessageHandlerAttribute>().MessageId);
        }

        internal void Receive(Action<Kind, Message, EndPoint> handle)
        {
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            while (socket != null && (socket.Poll(0, SelectMode.SelectRead) || socket.Poll(0, SelectMode.SelectError)))
            {
                int length = socket.ReceiveFrom(buffer, ref from);
                if (length > 0) handle((Kind)buffer[0], new Message(buffer[1..length]), from);
            }
        }

        internal void Handle(Message message, params object[] before)
        {
            // An id with no handler is dropped silently here, while Riptide logs a warning for it.
            if (handlers.TryGetValue(message.GetUShort(), out var handler)) handler.Invoke(null, before.Append(message).ToArray());
        }

        protected void Close()
        {
            socket?.Close();
            socket = null;
        }
    }

    public class Client : Peer
    {
        public ushort Id { get; private set; }
        public event EventHandler Connected, ConnectionFailed, Disconnected;
        public event EventHandler<ClientDisconnectedEventArgs> ClientDisconnected;
        bool isConnected;
        long lastHeard;

        public Client() : base(typeof(Message)) { }

        public void Connect(string hostAddress)
        {
            Close();
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Connect(IPEndPoint.Parse(hostAddress));
            isConnected = false;
            lastHeard = Environment.TickCount64;
            Send(Message.Create(Kind.Connect));
        }

        public void Send(Message message)
        {
            try { socket?.Send(message.ToArray()); }
            catch (SocketException) { Lost(); }
        }

        public void Tick()
        {
            try
            {
                Receive((kind, message, from) =>
                {
                    lastHeard = Environment.TickCount64;
                    if (kind == Kind.Welcome)
                    {
                        Id = message.GetUShort();
                        isConnected = true;
                        Connected?.Invoke(this, EventArgs.Empty);
                    }
                    else if (kind == Kind.Data) Handle(message);
                    else if (kind == Kind.ClientLeft) ClientDisconnected?.Invoke(this, new ClientDisconnectedEventArgs(message.GetUShort()));
                    else if (kind == Kind.Disconnect) Lost();
                });
            }
            catch (SocketException) { Lost(); }
            if (socket == null) return;
            long now = Environment.TickCount64;
            if (now - lastHeard > TimeoutMs) Lost();
            else if (isConnected && now - lastBeat > HeartbeatMs)
            {
                lastBeat = now;
                Send(Message.Create(Kind.Heartbeat));
            }
        }

        public void Disconnect()
        {
            Send(Message.Create(Kind.Disconnect));
            Close();
        }

        // Refused or unanswered while connecting fails the connection; afterwards it ends it.
        void Lost()
        {
            Close();
            (isConnected ? Disconnected : ConnectionFailed)?.Invoke(this, EventArgs.Empty);
            isConnected = false;
        }
    }

    public class Server : Peer
    {
        public event EventHandler<ClientDisconnectedEventArgs> ClientDisconnected;
        readonly Dictionary<ushort, (EndPoint endPoint, long lastHeard)> clients = new Dictionary<ushort, (EndPoint, long)>();
        ushort nextId = 1;

        public Server() : base(typeof(ushort), typeof(Message)) { }

        /// <summary>
        /// Takes no client limit; Riptide's Server.Start also takes a maximum client count and
        /// refuses connections beyond it.
        /// </summary>
        public void Start(ushort port)
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
        }

        public void Tick()
        {
            long now = Environment.TickCount64;
            Receive((kind, message, from) =>
            {
                ushort id = clients.FirstOrDefault(c => c.Value.endPoint.Equals(from)).Key;
                if (kind == Kind.Connect && id == 0)
                {
                    // Ids only grow here and are never reused; Riptide hands out free ids from a
                    // pool and gives a departed client's id to a later one.
                    id = nextId++;
                    SendTo(Message.Create(Kind.Welcome).AddUShort(id), from);
                }
                if (id == 0) return;
                clients[id] = (from, now);
                if (kind == Kind.Data) Handle(message, id);
                else if (kind == Kind.Disconnect) Remove(id);
            });
            foreach (var client in clients.Where(c => now - c.Value.lastHeard > TimeoutMs).ToArray()) Remove(client.Key);
            if (now - lastBeat > HeartbeatMs)
            {
                lastBeat = now;
                SendToAll(Message.Create(Kind.Heartbeat));
            }
        }

        public void Send(Message message, ushort toClientId)
        {
            if (clients.TryGetValue(toClientId, out var client)) SendTo(message, client.endPoint);
        }

        public void SendToAll(Message message)
        {
            foreach (var client in clients.Values) SendTo(message, client.endPoint);
        }

        public void Stop()
        {
            SendToAll(Message.Create(Kind.Disconnect));
            clients.Clear();
            Close();
        }

        void SendTo(Message message, EndPoint to) => socket.SendTo(message.ToArray(), to);

        void Remove(ushort id)
        {
            clients.Remove(id);
            SendToAll(Message.Create(Kind.ClientLeft).AddUShort(id));
            ClientDisconnected?.Invoke(this, new ClientDisconnectedEventArgs(id));
        }
    }
}
