// A plain stand-in for the game server. The real server is not part of this repo and is not
// rebuilt; this one only exists so that the client can be run and tested against something.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GooOnline;

namespace ServerStandIn {
	/// <summary>
	/// Listens on 127.0.0.1 and speaks the client's protocol with the scripts' own packet classes.
	/// Every packet it sends is computed from what the clients send. One thread reads each client,
	/// and all world state is changed under one lock.
	/// </summary>
	public class Server {
		const int MAX_PLAYERS = 64, MAX_DROPS = 255, MAX_AIS = 8;
		const float START_MASS = 0.1f;

		class Peer {
			public int id;
			public TcpClient tcp;
			public NetworkStream stream;
			public readonly object sendLock = new object();
			public string name = "";
			public int r, g, b;
			public float mass;
			public bool handshaken, inWorld;
			// Players, drops and AIs already sent to this client while it was loading.
			public readonly HashSet<object> sent = new HashSet<object>();
		}

		class Drop { public int owner; public bool self; public float x, y, z, mass; }

		class Ai { public int owner; public float mass; }

		readonly object worldLock = new object();
		readonly Peer[] players = new Peer[MAX_PLAYERS];
		readonly Drop[] drops = new Drop[MAX_DROPS];
		readonly Ai[] ais = new Ai[MAX_AIS];
		readonly int version;
		int map;
		TcpListener listener;

		/// <summary>
		/// The port to listen on. After Start it holds the port actually bound, so 0 picks a free one.
		/// </summary>
		public int Port { get; private set; }

		/// <summary>
		/// Sets up a server that accepts clients of the given version and sends them to the given map.
		/// Nothing listens until Start is called.
		/// </summary>
		public Server(int port = 5904, int version = Client.VERSION, int map = 0) {
			Port = port;
			this.version = version;
			this.map = map;
		}

		/// <summary>
		/// Starts listening on 127.0.0.1 and returns once the listener is up. Clients are accepted on
		/// a background thread.
		/// </summary>
		public void Start() {
			listener = new TcpListener(IPAddress.Loopback, Port);
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			Console.WriteLine("listening on 127.0.0.1:" + Port + ", version " + version + ", map " + map);
			new Thread(acceptLoop) { IsBackground = true }.Start();
		}

		/// <summary>
		/// Stops listening and closes every client connection.
		/// </summary>
		public void Stop() {
			listener.Stop();
			lock(worldLock) {
				foreach(Peer p in players) {
					if(p != null) {
						p.tcp.Close();
					}
				}
			}
		}

		/// <summary>
		/// Moves everyone in the world to another map: the clients in the world are told, drops and
		/// AIs are cleared, and clients that connect later enter this map.
		/// </summary>
		public void NextMap(int map) {
			lock(worldLock) {
				this.map = map;
				Array.Clear(drops);
				Array.Clear(ais);
				foreach(Peer p in players) {
					if(p != null && p.inWorld) {
						// The client spawns again on the new map, at the start mass.
						p.mass = START_MASS;
					}
				}
				toWorld(ServerNextMapPacket.Construct(map), null);
			}
			Console.WriteLine("map " + map);
		}

		void acceptLoop() {
			while(true) {
				TcpClient tcp;
				try {
					tcp = listener.AcceptTcpClient();
				} catch(Exception) {
					return; // Stopped
				}

				Peer p = null;
				lock(worldLock) {
					int id = Array.IndexOf(players, null);
					if(id >= 0) {
						p = new Peer { id = id, tcp = tcp, stream = tcp.GetStream() };
						players[id] = p;
					}
				}
				if(p == null) {
					tcp.Close();
					continue;
				}

				tcp.NoDelay = true;
				Console.WriteLine("connection " + p.id + " from " + tcp.Client.RemoteEndPoint);
				new Thread(() => readLoop(p)) { IsBackground = true }.Start();
			}
		}

		void readLoop(Peer p) {
			send(p, ServerStatePacket.Construct(Packet.SERVER_STATE_HANDSHAKE));
			try {
				byte[] packet;
				while((packet = readPacket(p.stream)) != null) {
					lock(worldLock) {
						if(!handle(p, packet)) {
							break;
						}
					}
				}
			} catch(Exception) {
				// A failed read, a closed socket or a malformed packet all end the connection.
			}
			leave(p);
		}

		/// <summary>
		/// Reads one whole client packet, id byte included. Returns null at the end of the stream or
		/// for an unknown packet id.
		/// </summary>
		static byte[] readPacket(Stream s) {
			int id = s.ReadByte();
			if(id < 0 || id >= Packet.CLIENT_PACKETS.Length) {
				return null;
			}

			byte[] b;
			if(Packet.CLIENT_PACKETS[id].DynamicSize) {
				// Byte 1 is the total length, including the two header bytes.
				int length = s.ReadByte();
				if(length < 2) {
					return null;
				}
				b = new byte[length];
				b[1] = (byte)length;
				s.ReadExactly(b, 2, length - 2);
			} else {
				b = new byte[Packet.CLIENT_PACKETS[id].Size];
				s.ReadExactly(b, 1, b.Length - 1);
			}
			b[0] = (byte)id;
			return b;
		}

		/// <summary>
		/// Handles one packet under the world lock. Returns false when the connection must close.
		/// </summary>
		bool handle(Peer p, byte[] b) {
			if(b[0] == 0) {
				return handshake(p, b);
			}
			if(!p.handshaken) {
				return true;
			}
			if(b[0] == 1) {
				ClientStatePacket.Deconstruct(b, out int state);
				clientState(p, state);
				return true;
			}
			if(!p.inWorld) {
				return true;
			}

			switch(b[0]) {
				case 2: {
					ClientBodyStatePacket.Deconstruct(b, out float px, out float py, out float pz, out float vx, out float vy, out float vz);
					toWorld(ServerUserBodyStatePacket.Construct(p.id, px, py, pz, vx, vy, vz), p);
					break;
				}
				case 3: {
					ClientControlStatePacket.Deconstruct(b, out float mx, out float my, out bool jump);
					toWorld(ServerControlStatePacket.Construct(p.id, mx, my, jump), p);
					break;
				}
				case 4: {
					ClientChatMessagePacket.Deconstruct(b, out string msg);
					toWorld(ServerChatMessagePacket.Construct(p.id, msg), p);
					break;
				}
				case 5:
					gooDrop(p, b);
					break;
				case 6: {
					ClientConsumeGooPacket.Deconstruct(b, out int gid, out int pid, out int aid);
					p.mass += takeMass(gid, pid, aid);
					toWorld(ServerConsumeGooPacket.Construct(p.id, gid, pid, aid), p);
					send(p, ServerPlayerMassSyncPacket.Construct(p.mass));
					break;
				}
				case 7:
					aiState(p, b);
					break;
				case 8: {
					ClientAIConsumePacket.Deconstruct(b, out int said, out int gid, out int pid, out int aid);
					Ai a = ownAi(p, said);
					if(a != null) {
						a.mass += takeMass(gid, pid, aid);
						toWorld(ServerAIConsumeGooPacket.Construct(said, gid, pid, aid), p);
					}
					break;
				}
				case 9: {
					ClientAIFallPacket.Deconstruct(b, out int aid, out float loss);
					Ai a = ownAi(p, aid);
					if(a != null) {
						a.mass = Math.Max(a.mass - loss, START_MASS);
						toWorld(ServerAISyncMassPacket.Construct(aid, a.mass), p);
					}
					break;
				}
			}
			return true;
		}

		bool handshake(Peer p, byte[] b) {
			if(p.handshaken) {
				return true;
			}
			ClientHandshakePacket.Deconstruct(b, out string name, out int r, out int g, out int bl, out int vs);
			if(vs != version) {
				Console.WriteLine("version " + vs + " refused from " + p.id + " (expected " + version + ")");
				return false;
			}

			p.name = name;
			p.r = r;
			p.g = g;
			p.b = bl;
			p.handshaken = true;
			send(p, ServerEntranceDataPacket.Construct(map, p.id));
			Console.WriteLine("handshake " + p.id + " " + name);
			return true;
		}

		void clientState(Peer p, int state) {
			switch(state) {
				case Packet.CLIENT_STATE_READYDATATRANSFER:
				case Packet.CLIENT_STATE_READYDATATRANSFER2:
				case Packet.CLIENT_STATE_READYDATATRANSFER3:
					if(!p.inWorld) {
						sendNextLoadItem(p);
					}
					break;
				case Packet.CLIENT_STATE_RESPAWN:
					if(p.inWorld) {
						p.mass = START_MASS;
						toWorld(ServerPlayerStatePacket.Construct(p.id, Packet.PLAYER_STATE_RESPAWN), p);
					}
					break;
				case Packet.CLIENT_STATE_NEWAI:
					// A client asks as its map starts, while still loading: the new AI reaches it
					// through the loading sequence.
					newAi(p);
					break;
			}
		}

		/// <summary>
		/// Answers one loading acknowledgement: the next player, then drop, then AI this client has
		/// not been sent, and once there is none left, puts the client in the world.
		/// </summary>
		void sendNextLoadItem(Peer p) {
			foreach(Peer o in players) {
				if(o != null && o.inWorld && p.sent.Add(o)) {
					send(p, userData(o));
					return;
				}
			}
			for(int i = 0; i < MAX_DROPS; i++) {
				Drop d = drops[i];
				if(d != null && p.sent.Add(d)) {
					send(p, ServerGooDropPacket.Construct(d.owner, d.self, i, d.x, d.y, d.z, d.mass));
					return;
				}
			}
			for(int i = 0; i < MAX_AIS; i++) {
				Ai a = ais[i];
				if(a != null && p.sent.Add(a)) {
					send(p, ServerAIStatePacket.Construct(i, Packet.AI_STATE_NEW, a.owner));
					return;
				}
			}

			p.sent.Clear();
			p.inWorld = true;
			p.mass = START_MASS;
			send(p, ServerStatePacket.Construct(Packet.SERVER_STATE_DONEDATATRANSFER));
			toWorld(userData(p), p);
			Console.WriteLine("entered " + p.id + " " + p.name);
		}

		void gooDrop(Peer p, byte[] b) {
			ClientGooDropPacket.Deconstruct(b, out bool self, out float x, out float y, out float z, out float mass);
			int gid = Array.IndexOf(drops, null);
			if(gid < 0) {
				return;
			}

			drops[gid] = new Drop { owner = p.id, self = self, x = x, y = y, z = z, mass = mass };
			byte[] packet = ServerGooDropPacket.Construct(p.id, self, gid, x, y, z, mass);
			if(self) {
				// The sender has already taken the shed mass off itself.
				p.mass -= mass;
				toWorld(packet, p);
			} else {
				toWorld(packet, null);
			}
		}

		void newAi(Peer p) {
			int aid = Array.IndexOf(ais, null);
			if(aid < 0) {
				return;
			}
			ais[aid] = new Ai { owner = p.id, mass = START_MASS };
			toWorld(ServerAIStatePacket.Construct(aid, Packet.AI_STATE_NEW, p.id), null);
		}

		/// <summary>
		/// The AI's mind: it moves in the xz plane toward smaller mass and away from bigger mass, and
		/// jumps when standing on something while its target is above it.
		/// </summary>
		void aiState(Peer p, byte[] b) {
			ClientAIStatePacket.Deconstruct(b, out int aid, out float px, out float py, out float pz,
				out float ax, out float ay, out float az, out float sx, out float sy, out float sz, out float ny);
			if(ownAi(p, aid) == null) {
				return;
			}

			float mx = ax - sx, mz = az - sz;
			float length = MathF.Sqrt(mx * mx + mz * mz);
			if(length > 0f) {
				mx /= length;
				mz /= length;
			}
			float jump = ny > 0f && ay > 0.5f ? 1f : 0f;
			// The client reads the fields as (px, py, pz, move x, jump, move z).
			toWorld(ServerAIFullStatePacket.Construct(aid, px, py, pz, mx, jump, mz), null);
		}

		/// <summary>
		/// Takes the mass of an eaten drop, player or AI (the one that is not -1) and returns it. A
		/// drop is removed, a player is left at 0 and an AI comes back at the start mass, as the
		/// clients respawn an AI at once.
		/// </summary>
		float takeMass(int gid, int pid, int aid) {
			float mass = 0f;
			if(pid != -1) {
				Peer o = pid < MAX_PLAYERS ? players[pid] : null;
				if(o != null) {
					mass = o.mass;
					o.mass = 0f;
				}
			} else if(gid != -1) {
				Drop d = gid < MAX_DROPS ? drops[gid] : null;
				if(d != null) {
					mass = d.mass;
					drops[gid] = null;
				}
			} else {
				Ai a = aid < MAX_AIS ? ais[aid] : null;
				if(a != null) {
					mass = a.mass;
					a.mass = START_MASS;
				}
			}
			return mass;
		}

		/// <summary>
		/// The AI with this id if the given client owns it, else null.
		/// </summary>
		Ai ownAi(Peer p, int aid) {
			Ai a = aid < MAX_AIS ? ais[aid] : null;
			return a != null && a.owner == p.id ? a : null;
		}

		void leave(Peer p) {
			lock(worldLock) {
				if(players[p.id] == p) {
					players[p.id] = null;
					if(p.inWorld) {
						toWorld(ServerPlayerStatePacket.Construct(p.id, Packet.PLAYER_STATE_DISCONNECTED), null);
					}
					for(int i = 0; i < MAX_AIS; i++) {
						if(ais[i] != null && ais[i].owner == p.id) {
							ais[i] = null;
							toWorld(ServerAIStatePacket.Construct(i, Packet.AI_STATE_DELETE, 0), null);
						}
					}
				}
			}
			p.tcp.Close();
			Console.WriteLine("left " + p.id + " " + p.name);
		}

		static byte[] userData(Peer p) {
			return ServerUserDataPacket.Construct(p.id, p.name, p.r, p.g, p.b, p.mass);
		}

		/// <summary>
		/// Sends to every client in the world except one (or none, when except is null).
		/// </summary>
		void toWorld(byte[] packet, Peer except) {
			foreach(Peer p in players) {
				if(p != null && p.inWorld && p != except) {
					send(p, packet);
				}
			}
		}

		/// <summary>
		/// Writes a whole packet. A failed write closes the connection, and its read thread then
		/// lets the client leave.
		/// </summary>
		static void send(Peer p, byte[] packet) {
			lock(p.sendLock) {
				try {
					p.stream.Write(packet, 0, packet.Length);
				} catch(Exception) {
					p.tcp.Close();
				}
			}
		}
	}

	/// <summary>
	/// Runs the stand-in server from the command line.
	/// </summary>
	static class Program {
		/// <summary>
		/// Arguments: the port (default 5904) and the expected client version (default
		/// Client.VERSION). A typed line "map N" moves everyone to map N. At the end of input the
		/// server keeps running until the process is killed.
		/// </summary>
		static void Main(string[] args) {
			int port = args.Length > 0 ? int.Parse(args[0]) : 5904;
			int version = args.Length > 1 ? int.Parse(args[1]) : Client.VERSION;
			Server server = new Server(port, version);
			server.Start();

			string line;
			while((line = Console.ReadLine()) != null) {
				string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				if(words.Length == 2 && words[0] == "map" && int.TryParse(words[1], out int n) && n >= 0 && n < Game.MAPS.Length) {
					server.NextMap(n);
				}
			}
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
