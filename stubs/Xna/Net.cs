// Stand-in for Microsoft.Xna.Framework.Net (the XNA network session library), which MonoGame does
// not have; System Link and LIVE cannot be had here. A Local session stays in this process. A
// SystemLink or PlayerMatch host listens on loopback TCP; Find and Join connect there, and the host
// relays every packet, ready flag, join, leave and the start of the game to the other machines.
// Settings (environment variables):
//   ASTEROIDS_NET_ADDRESS  the address a host listens on and Find looks at (default 127.0.0.1)
//   ASTEROIDS_NET_PORT     its TCP port (default 31410)
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    public enum NetworkSessionType
    {
        Local,
        SystemLink,
        PlayerMatch,
    }

    /// <summary>
    /// NetworkSessionState has no Ended member here, unlike XNA's enum; a session that ends keeps
    /// its last state and only raises SessionEnded on its next Update.
    /// </summary>
    public enum NetworkSessionState
    {
        Creating,
        Lobby,
        Playing,
    }

    /// <summary>Every packet here travels reliably and in order, whichever option is asked.</summary>
    public enum SendDataOptions
    {
        None,
        Reliable,
        InOrder,
    }

    public class GamerJoinedEventArgs : EventArgs
    {
        public GamerJoinedEventArgs(NetworkGamer gamer)
        {
            Gamer = gamer;
        }

        public NetworkGamer Gamer { get; private set; }
    }

    public class NetworkSessionEndedEventArgs : EventArgs
    {
    }

    public class InviteAcceptedEventArgs : EventArgs
    {
        public SignedInGamer Gamer { get; internal set; }
        public bool IsCurrentSession { get; internal set; }
    }

    public class PacketWriter : BinaryWriter
    {
        public PacketWriter()
            : base(new MemoryStream())
        {
        }

        public int Length
        {
            get { return (int)BaseStream.Length; }
        }

        public void Write(Vector3 value)
        {
            Write(value.X);
            Write(value.Y);
            Write(value.Z);
        }

        public void Write(Quaternion value)
        {
            Write(value.X);
            Write(value.Y);
            Write(value.Z);
            Write(value.W);
        }

        /// <summary>Returns what was written and empties the writer, as a send does.</summary>
        internal byte[] TakeData()
        {
            MemoryStream stream = (MemoryStream)BaseStream;
            byte[] data = stream.ToArray();
            stream.SetLength(0);
            return data;
        }
    }

    public class PacketReader : BinaryReader
    {
        public PacketReader()
            : base(new MemoryStream())
        {
        }

        public int Length
        {
            get { return (int)BaseStream.Length; }
        }

        public int Position
        {
            get { return (int)BaseStream.Position; }
            set { BaseStream.Position = value; }
        }

        public Vector3 ReadVector3()
        {
            return new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        }

        public Quaternion ReadQuaternion()
        {
            return new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        }

        internal void SetData(byte[] data)
        {
            MemoryStream stream = (MemoryStream)BaseStream;
            stream.SetLength(0);
            stream.Write(data, 0, data.Length);
            stream.Position = 0;
        }
    }

    public class GamerCollection<T> : ReadOnlyCollection<T> where T : Gamer
    {
        internal GamerCollection(List<T> list)
            : base(list)
        {
        }
    }

    public class NetworkGamer : Gamer
    {
        bool isReady;

        internal NetworkGamer(NetworkSession session, byte id, string gamertag, bool isHost)
        {
            Session = session;
            Id = id;
            Gamertag = gamertag;
            IsHost = isHost;
        }

        internal NetworkSession Session { get; private set; }
        public byte Id { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsLocal { get { return this is LocalNetworkGamer; } }

        public bool IsReady
        {
            get { return isReady; }
            set
            {
                if (!IsLocal)
                    throw new InvalidOperationException("Only a local gamer's ready state can be set.");
                isReady = value;
                Session.SendReady(this);
            }
        }

        internal void SetReady(bool ready)
        {
            isReady = ready;
        }

        /// <summary>On the host, the machine that this remote gamer plays on.</summary>
        internal Connection Connection { get; set; }
    }

    public class LocalNetworkGamer : NetworkGamer
    {
        readonly Queue<KeyValuePair<NetworkGamer, byte[]>> inbox = new Queue<KeyValuePair<NetworkGamer, byte[]>>();

        internal LocalNetworkGamer(NetworkSession session, byte id, string gamertag, bool isHost)
            : base(session, id, gamertag, isHost)
        {
        }

        public bool IsDataAvailable
        {
            get { return inbox.Count > 0; }
        }

        /// <summary>Sends to every gamer in the session, this machine's gamers included.</summary>
        public void SendData(PacketWriter data, SendDataOptions options)
        {
            Session.Send(this, data.TakeData(), null);
        }

        public void SendData(PacketWriter data, SendDataOptions options, NetworkGamer recipient)
        {
            Session.Send(this, data.TakeData(), recipient);
        }

        public int ReceiveData(PacketReader data, out NetworkGamer sender)
        {
            KeyValuePair<NetworkGamer, byte[]> packet = inbox.Dequeue();
            sender = packet.Key;
            data.SetData(packet.Value);
            return packet.Value.Length;
        }

        internal void Deliver(NetworkGamer sender, byte[] data)
        {
            inbox.Enqueue(new KeyValuePair<NetworkGamer, byte[]>(sender, data));
        }
    }

    public class AvailableNetworkSession
    {
        internal IPEndPoint EndPoint;
        internal NetworkSessionType SessionType;
    }

    public class AvailableNetworkSessionCollection : ReadOnlyCollection<AvailableNetworkSession>, IDisposable
    {
        internal AvailableNetworkSessionCollection(IList<AvailableNetworkSession> sessions)
            : base(sessions)
        {
        }

        public void Dispose()
        {
        }
    }

    /// <summary>One TCP link between a host and a client, carrying length-prefixed frames.</summary>
    internal class Connection
    {
        internal const byte FindRequest = 1, FindReply = 2, Join = 3, Welcome = 4, GamerJoined = 5, GamerLeft = 6,
            Ready = 7, State = 8, Data = 9, End = 10, Closed = 255;

        readonly TcpClient client;
        readonly BinaryReader reader;
        readonly object writeLock = new object();

        internal Connection(TcpClient client)
        {
            this.client = client;
            client.NoDelay = true;
            reader = new BinaryReader(client.GetStream());
        }

        internal static Connection Open(IPEndPoint endPoint)
        {
            TcpClient client = new TcpClient();
            client.Connect(endPoint);
            return new Connection(client);
        }

        internal void Send(byte kind, Action<BinaryWriter> body)
        {
            MemoryStream frame = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(frame))
            {
                writer.Write(0);
                writer.Write(kind);
                if (body != null)
                    body(writer);
                writer.Flush();
                byte[] bytes = frame.ToArray();
                BitConverter.GetBytes(bytes.Length - 4).CopyTo(bytes, 0);
                try
                {
                    lock (writeLock)
                        client.GetStream().Write(bytes, 0, bytes.Length);
                }
                catch (Exception)
                {
                    // A broken link is reported by its reader as Closed.
                }
            }
        }

        /// <summary>Reads one frame: its kind, and a reader over the rest.</summary>
        internal byte Receive(out BinaryReader body)
        {
            byte[] frame = reader.ReadBytes(reader.ReadInt32());
            if (frame.Length == 0)
                throw new EndOfStreamException();
            body = new BinaryReader(new MemoryStream(frame, 1, frame.Length - 1));
            return frame[0];
        }

        /// <summary>Reads frames on a background thread into the queue, ending with Closed.</summary>
        internal void StartReading(ConcurrentQueue<Message> queue)
        {
            Thread thread = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        BinaryReader body;
                        byte kind = Receive(out body);
                        queue.Enqueue(new Message(this, kind, body));
                    }
                }
                catch (Exception)
                {
                    queue.Enqueue(new Message(this, Closed, null));
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        internal void Close()
        {
            client.Close();
        }
    }

    internal class Message
    {
        internal readonly Connection From;
        internal readonly byte Kind;
        internal readonly BinaryReader Body;

        internal Message(Connection from, byte kind, BinaryReader body)
        {
            From = from;
            Kind = kind;
            Body = body;
        }
    }

    public class NetworkSession : IDisposable
    {
        const byte Everyone = 255;

        readonly object sync = new object();
        readonly List<NetworkGamer> allGamers = new List<NetworkGamer>();
        readonly List<LocalNetworkGamer> localGamers = new List<LocalNetworkGamer>();
        readonly List<NetworkGamer> remoteGamers = new List<NetworkGamer>();
        readonly List<NetworkGamer> joinedSinceUpdate = new List<NetworkGamer>();
        readonly List<NetworkGamer> pendingJoiners = new List<NetworkGamer>();
        readonly ConcurrentQueue<Message> incoming = new ConcurrentQueue<Message>();
        readonly NetworkSessionType sessionType;
        TcpListener listener;
        readonly List<Connection> clients = new List<Connection>();
        Connection server;
        int nextId = 1;
        int maxGamers;
        bool ended;

        /// <summary>
        /// InviteAccepted is declared but never raised in this stub, whereas XNA raises it when a
        /// gamer accepts a game invite.
        /// </summary>
        public static event EventHandler<InviteAcceptedEventArgs> InviteAccepted;

        public event EventHandler<GamerJoinedEventArgs> GamerJoined;
        public event EventHandler<NetworkSessionEndedEventArgs> SessionEnded;

        NetworkSession(NetworkSessionType sessionType, int maxGamers, bool isHost)
        {
            this.sessionType = sessionType;
            this.maxGamers = maxGamers;
            IsHost = isHost;
            SessionState = NetworkSessionState.Lobby;
            AllGamers = new GamerCollection<NetworkGamer>(allGamers);
            LocalGamers = new GamerCollection<LocalNetworkGamer>(localGamers);
            RemoteGamers = new GamerCollection<NetworkGamer>(remoteGamers);
        }

        public GamerCollection<NetworkGamer> AllGamers { get; private set; }
        public GamerCollection<LocalNetworkGamer> LocalGamers { get; private set; }
        public GamerCollection<NetworkGamer> RemoteGamers { get; private set; }
        public NetworkGamer Host { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsDisposed { get; private set; }
        public NetworkSessionState SessionState { get; private set; }

        /// <summary>Only the host may change it: elsewhere it throws InvalidOperationException.</summary>
        public int MaxGamers
        {
            get { return maxGamers; }
            set
            {
                if (!IsHost)
                    throw new InvalidOperationException("Only the host can set MaxGamers.");
                maxGamers = value;
            }
        }

        public bool IsEveryoneReady
        {
            get { return allGamers.Count > 0 && allGamers.All(g => g.IsReady); }
        }

        static IPEndPoint HostEndPoint()
        {
            string address = Environment.GetEnvironmentVariable("ASTEROIDS_NET_ADDRESS");
            string port = Environment.GetEnvironmentVariable("ASTEROIDS_NET_PORT");
            return new IPEndPoint(IPAddress.Parse(string.IsNullOrEmpty(address) ? "127.0.0.1" : address),
                string.IsNullOrEmpty(port) ? 31410 : int.Parse(port));
        }

        static SignedInGamer LocalSignedInGamer()
        {
            if (Gamer.SignedInGamers.Count == 0)
                throw new InvalidOperationException("A signed-in gamer is required.");
            return Gamer.SignedInGamers[0];
        }

        /// <summary>
        /// Hosts a session with this machine's signed-in gamer. A SystemLink or PlayerMatch host
        /// listens for other machines; a taken port throws.
        /// </summary>
        public static NetworkSession Create(NetworkSessionType sessionType, int maxLocalGamers, int maxGamers)
        {
            // Only the first signed-in gamer joins and maxLocalGamers is ignored, unlike XNA,
            // where that argument caps how many of this machine's gamers the session holds.
            SignedInGamer gamer = LocalSignedInGamer();
            NetworkSession session = new NetworkSession(sessionType, maxGamers, true);
            if (sessionType != NetworkSessionType.Local)
            {
                session.listener = new TcpListener(HostEndPoint());
                session.listener.Start();
                session.StartAccepting();
            }
            LocalNetworkGamer host = new LocalNetworkGamer(session, 0, gamer.Gamertag, true);
            session.Host = host;
            session.Add(host);
            return session;
        }

        /// <summary>Lists the session hosted at the configured address, if it is of this type.</summary>
        public static AvailableNetworkSessionCollection Find(NetworkSessionType sessionType, int maxLocalGamers, object searchProperties)
        {
            // maxLocalGamers and searchProperties are ignored, and at most one session, at the one
            // configured address, can be found, whereas XNA's Find filters the sessions by the
            // search properties.
            List<AvailableNetworkSession> found = new List<AvailableNetworkSession>();
            IPEndPoint endPoint = HostEndPoint();
            try
            {
                Connection connection = Connection.Open(endPoint);
                try
                {
                    connection.Send(Connection.FindRequest, w => w.Write((byte)sessionType));
                    BinaryReader reply;
                    connection.Receive(out reply);
                    if (reply.ReadBoolean())
                        found.Add(new AvailableNetworkSession { EndPoint = endPoint, SessionType = sessionType });
                }
                finally
                {
                    connection.Close();
                }
            }
            catch (SocketException)
            {
                // Nobody hosts here.
            }
            return new AvailableNetworkSessionCollection(found);
        }

        /// <summary>Joins with this machine's signed-in gamer; the host assigns its Id.</summary>
        public static NetworkSession Join(AvailableNetworkSession availableSession)
        {
            SignedInGamer gamer = LocalSignedInGamer();
            Connection connection = Connection.Open(availableSession.EndPoint);
            connection.Send(Connection.Join, w => w.Write(gamer.Gamertag));
            BinaryReader welcome;
            if (connection.Receive(out welcome) != Connection.Welcome)
            {
                connection.Close();
                throw new InvalidOperationException("The session is full.");
            }

            NetworkSession session = new NetworkSession(availableSession.SessionType, 0, false);
            session.server = connection;
            byte myId = welcome.ReadByte();
            session.SessionState = (NetworkSessionState)welcome.ReadByte();
            session.maxGamers = welcome.ReadInt32();
            for (int count = welcome.ReadInt32(); count > 0; count--)
            {
                byte id = welcome.ReadByte();
                string gamertag = welcome.ReadString();
                bool isHost = welcome.ReadBoolean();
                NetworkGamer member = id == myId
                    ? new LocalNetworkGamer(session, id, gamertag, isHost)
                    : new NetworkGamer(session, id, gamertag, isHost);
                member.SetReady(welcome.ReadBoolean());
                session.Add(member);
            }
            session.joinedSinceUpdate.Clear();
            connection.StartReading(session.incoming);
            return session;
        }

        public static NetworkSession JoinInvited(int maxLocalGamers)
        {
            // Always throws in this stub, whereas XNA's JoinInvited joins the session whose invite
            // was accepted.
            throw new InvalidOperationException("No invite has been accepted.");
        }

        public void AddLocalGamer(SignedInGamer gamer)
        {
            // Always throws in this stub, whereas XNA's AddLocalGamer adds another signed-in gamer
            // of this machine to the session.
            throw new InvalidOperationException("This machine's gamer is already in the session.");
        }

        public NetworkGamer FindGamerById(byte gamerId)
        {
            return allGamers.FirstOrDefault(g => g.Id == gamerId);
        }

        public void StartGame()
        {
            // This stub lets any machine call StartGame and does not check the current state; in
            // XNA only the host starts the game. On a client it changes only the local state,
            // because a client has no entries in clients to broadcast to.
            SessionState = NetworkSessionState.Playing;
            Broadcast(Connection.State, w => w.Write((byte)SessionState), null);
        }

        /// <summary>Delivers what other machines sent and raises GamerJoined and SessionEnded.</summary>
        public void Update()
        {
            // A change of session state ends this update's deliveries: what the host sent after
            // starting the game is read once the game has seen the new state.
            Message message;
            while (!IsDisposed && incoming.TryDequeue(out message))
            {
                if (IsHost)
                    HostReceive(message);
                else
                    ClientReceive(message);
                if (message.Kind == Connection.State)
                    break;
            }

            // Only GamerJoined and SessionEnded are raised here. A gamer who leaves is dropped
            // without the GamerLeft event that XNA raises, and GameStarted and HostChanged are
            // never raised.
            NetworkGamer[] joined = joinedSinceUpdate.ToArray();
            joinedSinceUpdate.Clear();
            foreach (NetworkGamer gamer in joined)
            {
                if (GamerJoined != null)
                    GamerJoined(this, new GamerJoinedEventArgs(gamer));
            }

            if (ended)
            {
                ended = false;
                if (SessionEnded != null)
                    SessionEnded(this, new NetworkSessionEndedEventArgs());
            }
        }

        public void Dispose()
        {
            if (IsDisposed)
                return;
            IsDisposed = true;
            if (listener != null)
            {
                Broadcast(Connection.End, null, null);
                listener.Stop();
            }
            lock (sync)
            {
                foreach (Connection client in clients)
                    client.Close();
                clients.Clear();
            }
            if (server != null)
                server.Close();
        }

        void Add(NetworkGamer gamer)
        {
            lock (sync)
            {
                allGamers.Add(gamer);
                if (gamer.IsLocal)
                    localGamers.Add((LocalNetworkGamer)gamer);
                else
                    remoteGamers.Add(gamer);
                if (gamer.IsHost)
                    Host = gamer;
            }
            joinedSinceUpdate.Add(gamer);
        }

        void Remove(NetworkGamer gamer)
        {
            lock (sync)
            {
                allGamers.Remove(gamer);
                remoteGamers.Remove(gamer);
            }
        }

        internal void Send(LocalNetworkGamer sender, byte[] data, NetworkGamer recipient)
        {
            if (recipient == null)
            {
                foreach (LocalNetworkGamer gamer in localGamers)
                    gamer.Deliver(sender, data);
                if (IsHost)
                    Broadcast(Connection.Data, w => WriteData(w, sender.Id, data), null);
                else if (server != null)
                    server.Send(Connection.Data, w => WriteData(w, Everyone, data));
            }
            else if (recipient.IsLocal)
            {
                ((LocalNetworkGamer)recipient).Deliver(sender, data);
            }
            else if (IsHost)
            {
                recipient.Connection.Send(Connection.Data, w => WriteData(w, sender.Id, data));
            }
            else
            {
                server.Send(Connection.Data, w => WriteData(w, recipient.Id, data));
            }
        }

        internal void SendReady(NetworkGamer gamer)
        {
            if (IsHost)
                Broadcast(Connection.Ready, w => { w.Write(gamer.Id); w.Write(gamer.IsReady); }, null);
            else if (server != null)
                server.Send(Connection.Ready, w => { w.Write(gamer.Id); w.Write(gamer.IsReady); });
        }

        /// <summary>A gamer as Welcome and GamerJoined carry it: Id, Gamertag, IsHost, IsReady.</summary>
        static void WriteGamer(BinaryWriter writer, NetworkGamer gamer)
        {
            writer.Write(gamer.Id);
            writer.Write(gamer.Gamertag);
            writer.Write(gamer.IsHost);
            writer.Write(gamer.IsReady);
        }

        static void WriteData(BinaryWriter writer, byte gamerId, byte[] data)
        {
            writer.Write(gamerId);
            writer.Write(data.Length);
            writer.Write(data);
        }

        void Broadcast(byte kind, Action<BinaryWriter> body, Connection except)
        {
            lock (sync)
            {
                foreach (Connection client in clients)
                {
                    if (client != except)
                        client.Send(kind, body);
                }
            }
        }

        void StartAccepting()
        {
            Thread thread = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        Connection connection = new Connection(listener.AcceptTcpClient());
                        Thread reader = new Thread(() => Greet(connection));
                        reader.IsBackground = true;
                        reader.Start();
                    }
                }
                catch (Exception)
                {
                    // The listener was stopped.
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Answers a machine's first frame on its own thread: a search gets this session's
        /// description; a join gets an Id and the gamers, and the joiner's frames are read from then on.
        /// </summary>
        void Greet(Connection connection)
        {
            try
            {
                BinaryReader body;
                byte kind = connection.Receive(out body);
                if (kind == Connection.FindRequest)
                {
                    bool open = (NetworkSessionType)body.ReadByte() == sessionType && allGamers.Count < MaxGamers;
                    connection.Send(Connection.FindReply, w => w.Write(open));
                    connection.Close();
                    return;
                }
                if (kind != Connection.Join)
                {
                    connection.Close();
                    return;
                }
                string gamertag = body.ReadString();
                lock (sync)
                {
                    if (IsDisposed || allGamers.Count >= MaxGamers || nextId >= Everyone)
                    {
                        connection.Send(Connection.End, null);
                        connection.Close();
                        return;
                    }
                    NetworkGamer joiner = new NetworkGamer(this, (byte)nextId++, gamertag, false);
                    joiner.Connection = connection;
                    List<NetworkGamer> members = new List<NetworkGamer>(allGamers);
                    members.Add(joiner);
                    connection.Send(Connection.Welcome, w =>
                    {
                        w.Write(joiner.Id);
                        w.Write((byte)SessionState);
                        w.Write(MaxGamers);
                        w.Write(members.Count);
                        foreach (NetworkGamer member in members)
                            WriteGamer(w, member);
                    });
                    clients.Add(connection);
                    pendingJoiners.Add(joiner);
                    incoming.Enqueue(new Message(connection, Connection.Join, null));
                }
                connection.StartReading(incoming);
            }
            catch (Exception)
            {
                connection.Close();
            }
        }

        NetworkGamer RemoteGamerOn(Connection connection)
        {
            return remoteGamers.FirstOrDefault(g => g.Connection == connection);
        }

        void HostReceive(Message message)
        {
            NetworkGamer from = RemoteGamerOn(message.From);
            switch (message.Kind)
            {
                case Connection.Join:
                    {
                        NetworkGamer joiner;
                        lock (sync)
                        {
                            joiner = pendingJoiners.First(g => g.Connection == message.From);
                            pendingJoiners.Remove(joiner);
                        }
                        Add(joiner);
                        Broadcast(Connection.GamerJoined, w => WriteGamer(w, joiner), joiner.Connection);
                        break;
                    }
                case Connection.Ready:
                    if (from != null)
                    {
                        message.Body.ReadByte();
                        from.SetReady(message.Body.ReadBoolean());
                        Broadcast(Connection.Ready, w => { w.Write(from.Id); w.Write(from.IsReady); }, from.Connection);
                    }
                    break;
                case Connection.Data:
                    if (from != null)
                    {
                        byte recipientId = message.Body.ReadByte();
                        byte[] data = message.Body.ReadBytes(message.Body.ReadInt32());
                        if (recipientId == Everyone)
                        {
                            foreach (LocalNetworkGamer gamer in localGamers)
                                gamer.Deliver(from, data);
                            Broadcast(Connection.Data, w => WriteData(w, from.Id, data), from.Connection);
                        }
                        else
                        {
                            NetworkGamer recipient = FindGamerById(recipientId);
                            if (recipient is LocalNetworkGamer)
                                ((LocalNetworkGamer)recipient).Deliver(from, data);
                            else if (recipient != null)
                                recipient.Connection.Send(Connection.Data, w => WriteData(w, from.Id, data));
                        }
                    }
                    break;
                case Connection.Closed:
                    lock (sync)
                        clients.Remove(message.From);
                    if (from != null)
                    {
                        Remove(from);
                        Broadcast(Connection.GamerLeft, w => w.Write(from.Id), null);
                    }
                    break;
            }
        }

        void ClientReceive(Message message)
        {
            BinaryReader body = message.Body;
            switch (message.Kind)
            {
                case Connection.GamerJoined:
                    {
                        NetworkGamer gamer = new NetworkGamer(this, body.ReadByte(), body.ReadString(), body.ReadBoolean());
                        gamer.SetReady(body.ReadBoolean());
                        Add(gamer);
                        break;
                    }
                case Connection.GamerLeft:
                    {
                        NetworkGamer gamer = FindGamerById(body.ReadByte());
                        if (gamer != null)
                            Remove(gamer);
                        break;
                    }
                case Connection.Ready:
                    {
                        NetworkGamer gamer = FindGamerById(body.ReadByte());
                        bool ready = body.ReadBoolean();
                        if (gamer != null)
                            gamer.SetReady(ready);
                        break;
                    }
                case Connection.State:
                    SessionState = (NetworkSessionState)body.ReadByte();
                    break;
                case Connection.Data:
                    {
                        NetworkGamer sender = FindGamerById(body.ReadByte());
                        byte[] data = body.ReadBytes(body.ReadInt32());
                        if (sender != null)
                        {
                            foreach (LocalNetworkGamer gamer in localGamers)
                                gamer.Deliver(sender, data);
                        }
                        break;
                    }
                case Connection.End:
                case Connection.Closed:
                    ended = true;
                    break;
            }
        }
    }
}
