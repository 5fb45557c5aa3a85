using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

namespace GooOnline {
	public struct RegionServer {
		public string name, address;
		public int port;

		public RegionServer(string n, string a, int p) {
			name = n;
			address = a;
			port = p;
		}
	}

	public class Client {
		public static Client client = new Client();
		public static readonly RegionServer[] REGIONS = new RegionServer[] {
			new RegionServer("North America 0", "203.0.113.10", 5904),
			new RegionServer("Test", "192.168.0.105", 5904)
		};
		public const int STATE_MENUIDLE = 0,
				STATE_MENUCONNECTING = 1,
				STATE_MENULOADING = 2,
				STATE_INWORLD = 3,
				STATE_SWITCHINGMAP = 4,

				VERSION = 5;
		
		// Don't mess with this
		int state = STATE_MENUIDLE;
		int id; // Our ID that the server set for us
		/// <summary>
		/// Counts from the packet-id byte onward. It is reset to 0 after a whole packet has been
		/// handed to its handler, and on each connect.
		/// </summary>
		int nPacketReceived; // How many bytes of a single server packet we've received
		Socket socket;
		string username;
		Color color;

		// Packet we're currently downloading and the size of it
		int cpacket = -1, cpacketSize = -1;

		readonly ManualResetEvent connectEvent = new ManualResetEvent(false);
		/// <summary>
		/// Fixed receive buffer. Any packet, including a dynamic one whose size byte is larger than
		/// 128, ends the connection.
		/// </summary>
		readonly byte[] recvBytes = new byte[128]; // Most packets are 128 bytes or less


		/// <summary>
		/// rid indexes REGIONS and is not range-checked. Blocks the caller for up to 20 seconds
		/// waiting for onConnect.
		/// </summary>
		public bool Connect(int rid, string name, Color col) { // Name, Color
			if(state != STATE_MENUIDLE) {
				return false;
			}

			username = name;
			color = col;
			// Own colour is forced to 0.7 alpha, the same alpha used for other players.
			color.a = 0.7f;

			RegionServer r = REGIONS[rid];

			GameMenu.REGION_NAME = r.name;

			// The last session's socket is released here rather than in Disconnect, where the
			// scripts of the closing map may still send on it until the main menu loads.
			socket?.Close();
			socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

			// Connect and wait for the result
			connectEvent.Reset();
			// SERVER_ADDRESS, when set, takes the place of the region's address.
			string address = Environment.GetEnvironmentVariable("SERVER_ADDRESS") ?? r.address;
			socket.BeginConnect(new IPEndPoint(IPAddress.Parse(address), r.port), onConnect, socket);
			connectEvent.WaitOne(20*1000);

			// onConnect sets STATE_MENUCONNECTING only when EndConnect succeeds. A timeout or
			// failure leaves the state at STATE_MENUIDLE, and closing the socket cancels a connect
			// still pending, so that it cannot succeed later.
			if(state != STATE_MENUCONNECTING) { // Connecting changes state, only need to return on fail
				socket.Close();
				return false;
			}

			// A packet cut off by the last disconnect is not carried into this connection.
			cpacket = -1;
			cpacketSize = -1;
			nPacketReceived = 0;

			// Every packet read starts with 2 bytes: the packet id plus either the size byte or
			// the first payload byte.
			socket.BeginReceive(recvBytes, 0, 2, SocketFlags.None, onReceive, socket);

			return true;
		}

		public void MapAndGameLoaded() {
			// Now that the game is loaded we can apply the color
			Player.player.color = color;
			Player.player.UpdateColor();

			GameMenu.gameMenu.HideLoadingScreen();
			// Reports to the server that map and game are loaded. Must run after the colour is
			// applied.
			Send(ClientStatePacket.Construct(Packet.CLIENT_STATE_READYDATATRANSFER));
		}

		public void MapLoaded() {
			// Each map has a new player, so the colour is applied again
			Player.player.color = color;
			Player.player.UpdateColor();

			// Add player and enter world
			GameMenu.gameMenu.HideLoadingScreen();
			state = STATE_INWORLD;
			Player.player.Spawn();
		}

		public bool ChangingMap() {
			return state == STATE_SWITCHINGMAP;
		}

		public void Send(byte[] b) {
			socket.BeginSend(b, 0, b.Length, SocketFlags.None, onSend, socket);
		}

		/// <summary>
		/// Receive state machine. Byte 0 is the packet id. For dynamic packets byte 1 is the total
		/// length including those two bytes. Reads continue until cpacketSize bytes have arrived.
		/// </summary>
		void onReceive(IAsyncResult ir) {
			// A late callback of a socket that a new connection has replaced leaves it alone.
			if(ir.AsyncState != socket) {
				return;
			}

			int bytesReceived;

			try {
				bytesReceived = socket.EndReceive(ir);
			} catch(Exception) {
				Disconnect(true);
				return;
			}

			// BytesReceived bounds check
			if(bytesReceived < 1 || bytesReceived > 128) {
				Disconnect(true);
				return;	
			}

			// Add to the amount of bytes received
			nPacketReceived += bytesReceived;

			// Fewer than 3 bytes means the header is still being parsed. cpacket == -1 marks the
			// first read of a new packet.
			if(nPacketReceived < 3) {
				if(cpacket == -1) { // First time reading
					cpacket = recvBytes[0];

					if(cpacket < 0 || cpacket >= Packet.SERVER_PACKETS.Length) {
						// Invalid packet
						Disconnect(true);
						return;
					}

					if(Packet.SERVER_PACKETS[cpacket].DynamicSize) {
						cpacketSize = -1;
					} else {
						cpacketSize = Packet.SERVER_PACKETS[cpacket].Size;
					}
				}

				if(cpacketSize == -1) {
					// We're reading a dynamically-sized packet
					if(nPacketReceived == 2) {
						cpacketSize = recvBytes[1]; // We have the size of the packet now

						if(cpacketSize > recvBytes.Length) {
							// Packet doesn't fit in the receive buffer
							Disconnect(true);
							return;
						}
					} else {
						// Read the size of the packet
						socket.BeginReceive(recvBytes, 1, 1, SocketFlags.None, onReceive, socket);
						return;
					}
				}
			}

			// A fixed size under 3 skips this and copies what was read. For example, a fixed size
			// of 2 copies both header bytes.
			if(nPacketReceived < cpacketSize) {
				// We still need to get the rest of the packet, so read more data and return
				socket.BeginReceive(recvBytes, nPacketReceived, cpacketSize-nPacketReceived, SocketFlags.None, onReceive, socket);
				return;
			}

			// We've received a full packet, get it
			byte[] fpacket = new byte[cpacketSize];
			Array.Copy(recvBytes, fpacket, cpacketSize);
			int fid = cpacket; // Kept for the switch below, as cpacket is reset first
			cpacket = -1;
			cpacketSize = -1;
			nPacketReceived = 0;

			// Do what we need to do with that packet
			switch(fid) {
				case 0:
					statePacket(fpacket);
					break;
				case 1:
					entranceDataPacket(fpacket);
					break;
				case 2:
					loadUserDataPacket(fpacket);
					break;
				case 3:
					loadBodyStatePacket(fpacket);
					break;
				case 4:
					loadControlStatePacket(fpacket);
					break;
				case 5:
					loadUserStatePacket(fpacket);
					break;
				case 6:
					chatMessagePacket(fpacket);
					break;
				case 7:
					gooDropPacket(fpacket);
					break;
				case 8:
					consumeGooPacket(fpacket);
					break;
				case 9:
					syncMassPacket(fpacket);
					break;
				case 10:
					aiStatePacket(fpacket);
					break;
				case 11:
					aiFullStatePacket(fpacket);
					break;
				case 12:
					aiConsumeGooPacket(fpacket);
					break;
				case 13:
					aiMassSyncPacket(fpacket);
					break;
				case 14:
					nextMapPacket(fpacket);
					break;
			}

			// Read a new packet only now, so that packets are handled one at a time and in order
			socket.BeginReceive(recvBytes, 0, 2, SocketFlags.None, onReceive, socket);
		}

		void statePacket(byte[] pdata) {
			int state;
			ServerStatePacket.Deconstruct(pdata, out state);

			switch(state) {
				case Packet.SERVER_STATE_HANDSHAKE: // Server initiates connection
					this.state = STATE_MENULOADING;
					// Colour goes out as integers 0 to 255. For example, r = 0.5 sends 127.
					Send(ClientHandshakePacket.Construct(username, (int)(color.r*255f), (int)(color.g*255f), (int)(color.b*255f), VERSION));
					break;
				case Packet.SERVER_STATE_DONEDATATRANSFER: // Call to start playing in the world, aka no portal
					this.state = STATE_INWORLD;
					Player.player.Spawn();
					break;
			}
		}

		void entranceDataPacket(byte[] pdata) {
			int map;
			// Also stores our own server-assigned id, which later packets compare against.
			ServerEntranceDataPacket.Deconstruct(pdata, out map, out id);

			Game.LoadMap(map);
		}

		void loadUserDataPacket(byte[] pdata) {
			int id, cr, cg, cb;
			string username;
			float mass;
			ServerUserDataPacket.Deconstruct(pdata, out id, out username, out cr, out cg, out cb, out mass);

			Game.game.LoadOnlinePlayer(id, username, new Color(cr/255f, cg/255f, cb/255f, 0.7f), mass);

			// Acknowledges each loaded user only during the initial load.
			if(state == STATE_MENULOADING) { // Don't want to send this packet if we're jus starting up the game
				Send(ClientStatePacket.Construct(Packet.CLIENT_STATE_READYDATATRANSFER));	
			}

			GameMenu.gameMenu.AddChatMessage("<b>"+username+"</b> has entered.\n");
		}

		void loadBodyStatePacket(byte[] pdata) {
			int id;
			float x, y, z, vx, vy, vz;
			ServerUserBodyStatePacket.Deconstruct(pdata, out id, out x, out y, out z, out vx, out vy, out vz);

			OnlinePlayer p = Game.game.GetOnlinePlayer(id);

			if(p == null) {
				return;
			}

			p.netPos = new Vector3(x, y, z);
			p.netVelocity = new Vector3(vx, vy, vz);
			p.newNetBodyState = true;
		}

		void loadControlStatePacket(byte[] pdata) {
			int id;
			float mx, my;
			bool jump;
			ServerControlStatePacket.Deconstruct(pdata, out id, out mx, out my, out jump);

			OnlinePlayer p = Game.game.GetOnlinePlayer(id);

			if(p == null) {
				return;
			}

			p.moveDir = new Vector2(mx, my);
			p.jumping = jump;
		}

		void loadUserStatePacket(byte[] pdata) {
			int id, state;
			ServerPlayerStatePacket.Deconstruct(pdata, out id, out state);

			if(state == Packet.PLAYER_STATE_DISCONNECTED) { // Player left
				// Game.game is null between maps, so the departing player is removed from the
				// staged list instead.
				if(Game.game == null) { // If we're currently switching maps remove the player from staging
					Game.RemoveOnlinePlayerEntryMidChange(id);
					return;
				}
				Game.game.UnloadOnlinePlayer(id);
			} else if(state == Packet.PLAYER_STATE_RESPAWN) { // Player respawned
				Game.game.RespawnOnlinePlayer(id);
			}
		}

		void chatMessagePacket(byte[] pdata) {
			int id; 
			string msg;
			ServerChatMessagePacket.Deconstruct(pdata, out id, out msg);

			OnlinePlayer p = Game.game.GetOnlinePlayer(id);

			if(p == null) {
				return;
			}

			GameMenu.gameMenu.AddChatMessage(p.username, msg);
		}

		void gooDropPacket(byte[] pdata) {
			bool fromEntity;
			int eid, did;
			float x, y, z, mass;
			ServerGooDropPacket.Deconstruct(pdata, out eid, out fromEntity, out did, out x, out y, out z, out mass);

			// The last argument marks drops made by our own player.
			Game.game.LoadOnlineGooDrop(did, x, y, z, mass, fromEntity && eid == id);

			if(state == STATE_MENULOADING) {
				// During the initial load a drop is only acknowledged; no mass is subtracted.
				client.Send(ClientStatePacket.Construct(Packet.CLIENT_STATE_READYDATATRANSFER2));
				return;
			}

			if(fromEntity) {
				if(eid == id) {
					Player.player.LossMass(mass);
				} else {
					OnlinePlayer e = Game.game.GetOnlinePlayer(eid);

					if(e == null) {
						return;
					}

					e.LossMass(mass);
				}
			}
		}

		/// <summary>
		/// oep != -1 means a player was eaten (oep). Otherwise dep != -1 means goo drop dep was
		/// eaten. Otherwise AI aeid was eaten. The eater eid gains that mass.
		/// </summary>
		void consumeGooPacket(byte[] pdata) {
			int eid, dep, oep, aeid;
			ServerConsumeGooPacket.Deconstruct(pdata, out eid, out dep, out oep, out aeid);
	
			Debug.Log(eid+","+dep+","+oep+","+aeid);

			// Find the entity first
			OnlinePlayer e = Game.game.GetOnlinePlayer(eid);
			float mass = 0f;

			if(oep != -1) {
				// Was a player
				if(oep == id) {
					// We were consumed
					mass = Player.player.mass;
					Player.player.mass = 0f;
					// hasMass flags that mass was set from the network.
					Player.player.hasMass = true;
				} else {
					// Online player was consumed
					OnlinePlayer o = Game.game.GetOnlinePlayer(oep);

					if(o == null) {
						return;
					}

					mass = o.mass;
					o.mass = 0f;
					o.hasMass = true;

					if(e != null) { // Have to check if mouths remain open
						GameMenu.gameMenu.AddChatMessage("<b>"+e.username+"</b> consumed <b>"+o.username+"</b>!\n");
					}
				}
			} else if(dep != -1) {
				// GooDrop
				GooDrop g = Game.game.GetGooDrop(dep);

				if(g == null) {
					return;
				}

				Game.game.UnloadOnlineGooDrop(dep);
				mass = g.mass;
			} else {
				// AI
				OnlineAI a = Game.game.GetOnlineAI(aeid);

				if(a == null) {
					return;
				}

				mass = a.mass;
				a.Kill();
			}

			if(e == null) {
				return;
			}

			// LossMass with a negative amount adds the consumed mass to the eater.
			e.LossMass(-mass);
		}

		void syncMassPacket(byte[] pdata) {
			float mass;
			ServerPlayerMassSyncPacket.Deconstruct(pdata, out mass);
			Player.player.mass = mass;
			Player.player.hasMass = true;
		}

		void aiStatePacket(byte[] pdata) {
			int eid, st, owner;
			ServerAIStatePacket.Deconstruct(pdata, out eid, out st, out owner);

			if(st == Packet.AI_STATE_NEW) {
				// owner == id marks an AI tied to the local player.
				Game.game.LoadOnlineAI(eid, owner == id);
				if(state == STATE_MENULOADING) {
					// Acknowledges each AI during the initial load.
					client.Send(ClientStatePacket.Construct(Packet.CLIENT_STATE_READYDATATRANSFER3));
				}
			} else if(st == Packet.AI_STATE_DELETE) {
				Game.game.UnloadOnlineAI(eid);
			}
		}

		void aiFullStatePacket(byte[] pdata) {
			int aid;
			float px, py, pz, mx, jp, my;
			ServerAIFullStatePacket.Deconstruct(pdata, out aid, out px, out py, out pz, out mx, out jp, out my);
		
			OnlineAI a = Game.game.GetOnlineAI(aid);

			if(a == null) {
				return;
			}

			// The jump flag arrives as a float; anything above zero counts as jumping.
			a.jumping = jp > 0f;
			a.moveDir = new Vector2(mx, my);
			a.netPos = new Vector3(px, py, pz);
			a.newNetBodyState = true;
		}

		void aiConsumeGooPacket(byte[] pdata) {
			int eid, dep, oep, aeid;
			ServerAIConsumeGooPacket.Deconstruct(pdata, out eid, out dep, out oep, out aeid);

			// Find the entity first
			OnlineAI e = Game.game.GetOnlineAI(eid);
			float mass = 0f;

			if(oep != -1) {
				// Was a player
				if(oep == id) {
					// We were consumed
					mass = Player.player.mass;
					Player.player.mass = 0f;
					Player.player.hasMass = true;
				} else {
					// Online player was consumed
					OnlinePlayer o = Game.game.GetOnlinePlayer(oep);

					if(o == null) {
						return;
					}

					mass = o.mass;
					o.mass = 0f;
					o.hasMass = true;
				}
			} else if(dep != -1) {
				// GooDrop
				GooDrop g = Game.game.GetGooDrop(dep);

				if(g == null) {
					return;
				}

				Game.game.UnloadOnlineGooDrop(dep);
				mass = g.mass;
			} else {
				// AI
				OnlineAI a = Game.game.GetOnlineAI(aeid);

				if(a == null) {
					return;
				}

				mass = a.mass;
				a.Kill();
			}

			if(e == null) {
				return;
			}

			e.LossMass(-mass);
		}

		void aiMassSyncPacket(byte[] pdata) {
			int eid;
			float mass;
			ServerAISyncMassPacket.Deconstruct(pdata, out eid, out mass);
			OnlineAI e = Game.game.GetOnlineAI(eid);

			if(e == null) {
				return;
			}

			e.mass = mass;
			e.hasMass = true;
		}

		void nextMapPacket(byte[] pdata) {
			int mapId;
			ServerNextMapPacket.Deconstruct(pdata, out mapId);

			// Set before storing players so that ChangingMap() reports the switch. mapId indexes
			// Game.MAPS unchecked.
			state = STATE_SWITCHINGMAP;

			Game.game.StorePlayersForNextMap();

			GameMenu.gameMenu.switchMap = Game.MAPS[mapId].sceneId;
		}

		void onSend(IAsyncResult ir) {
			if(ir.AsyncState != socket) {
				return;
			}
			try {
				socket.EndSend(ir);
			} catch(Exception) {
				Disconnect(true);
			}
		}

		void onConnect(IAsyncResult ir) {
			if(ir.AsyncState != socket) {
				return;
			}
			try {
				socket.EndConnect(ir);
				state = STATE_MENUCONNECTING;
			} catch(Exception) {
				// Just set the connectEvent to false and return
			}

			connectEvent.Set();
		}

		public void Disconnect(bool abrupt) {
			// The previous state is kept so the message reflects where the connection failed.
			int previousState = state;
			// A late error from a connection already closed changes nothing, so its message stays.
			if(abrupt && previousState == STATE_MENUIDLE) {
				return;
			}
			state = STATE_MENUIDLE;

			try {
				socket.Disconnect(false);
			} catch(Exception) {}

			string closeMessage = null;
			if(abrupt && previousState != STATE_MENUIDLE) {
				// An abrupt drop while still loading, right after the handshake, is reported as a
				// version mismatch.
				if(previousState == STATE_MENULOADING) { // STATE_MENULOADING is when the server initiates, "smallest" st can be
					closeMessage = "Incorrect client version, please download the latest version of Goo Online.";
				} else {
					closeMessage = "Disconnected due to error communicating with server.";
				}
			}

			Game.GoMainMenu(closeMessage);
		}

		public string GetUsername() {
			return username;
		}

		public int GetID() {
			return id;
		}
	}
}
