using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Example;
using GooOnline;
using ServerStandIn;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// One client a process: the tests share the statics, the scenes and the server's port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {
	/// <summary>
	/// The example's scenes on the engine stand-in, with the server stand-in on 127.0.0.1:5904.
	/// </summary>
	static class World {
		public static readonly StringWriter Screen = new StringWriter();
		public static readonly Host Host = new Host(Screen);
		public static Server Server;

		static World() {
			Environment.SetEnvironmentVariable("SERVER_ADDRESS", "127.0.0.1");
			PlayerPrefs.FilePath = Path.Combine(Path.GetTempPath(), "prefs-" + Guid.NewGuid() + ".txt");
			StartServer(Client.VERSION);
			Host.Start();
			Host.Frame();
		}

		public static void StartServer(int version) {
			Server = new Server(5904, version);
			Server.Start();
		}

		public static void RestartServer(int version) {
			Server.Stop();
			Thread.Sleep(100);
			StartServer(version);
		}

		public static bool RunUntil(Func<bool> done, float seconds = 5f) {
			for (float t = 0f; t < seconds; t += Host.FRAME) {
				if (done()) {
					return true;
				}
				Host.Frame();
			}
			return done();
		}

		public static int ClientState => (int)typeof(Client).GetField("state", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Client.client);

		/// <summary>
		/// Back at the main menu with the client idle.
		/// </summary>
		public static void AtMainMenu() {
			if (ClientState != Client.STATE_MENUIDLE) {
				Client.client.Disconnect(false);
				// A new server: the drops and AIs that a test leaves are not in the next one's world.
				RestartServer(Client.VERSION);
			} else if (SceneManager.LoadedScene != 0) {
				SceneManager.LoadScene(0);
			}
			Assert.True(RunUntil(() => SceneManager.LoadedScene == 0 && MainMenu.mainMenu != null));
			// The old connection's last callbacks come in before the next connect.
			Host.Wait(0.1f);
		}

		/// <summary>
		/// From the main menu into the world under this name, as a user enters.
		/// </summary>
		public static void EnterWorld(string name = "Tester") {
			AtMainMenu();
			Host.Execute("type nameInput " + name);
			Host.Execute("click Play");
			Assert.True(RunUntil(() => ClientState == Client.STATE_INWORLD && Game.game != null));
			Host.Wait(0.1f);
		}

		/// <summary>
		/// The first map loaded with no connection: only what a test adds is in it.
		/// </summary>
		public static void Offline() {
			AtMainMenu();
			Client.client = new Client();
			SceneManager.LoadScene(Game.MAPS[0].sceneId);
			Host.Wait(0.1f);
		}

		/// <summary>
		/// One whole packet, framed by its kind's Size or, for a dynamic one, its length byte.
		/// </summary>
		public static byte[] ReadPacket(Stream s, Packet[] kinds) {
			int id = s.ReadByte();
			if (id < 0) {
				throw new EndOfStreamException();
			}
			Packet kind = kinds[id];
			int size = kind.DynamicSize ? s.ReadByte() : kind.Size, have = kind.DynamicSize ? 2 : 1;
			byte[] p = new byte[size];
			p[0] = (byte)id;
			if (kind.DynamicSize) {
				p[1] = (byte)size;
			}
			s.ReadExactly(p, have, size - have);
			return p;
		}

		/// <summary>
		/// What the screen printed since the mark.
		/// </summary>
		public static string Since(int mark) {
			lock (Screen) {
				return Screen.ToString().Substring(mark);
			}
		}

		public static int Mark() {
			lock (Screen) {
				return Screen.ToString().Length;
			}
		}
	}

	/// <summary>
	/// A second player: a plain socket speaking the protocol through the project's packet classes.
	/// </summary>
	sealed class Peer : IDisposable {
		readonly TcpClient tcp = new TcpClient();
		readonly NetworkStream stream;
		readonly List<byte[]> received = new List<byte[]>();
		public readonly int Id;

		public Peer(string name = "Peer") {
			tcp.Connect("127.0.0.1", 5904);
			stream = tcp.GetStream();
			read();
			Send(ClientHandshakePacket.Construct(name, 200, 100, 50, Client.VERSION));
			ServerEntranceDataPacket.Deconstruct(read(), out int map, out Id);
			Send(ClientStatePacket.Construct(0));
			for (byte[] p = read(); p[0] != 0; p = read()) {
				Send(ClientStatePacket.Construct(p[0] == 2 ? 0 : p[0] == 7 ? 1 : 2));
			}
			new Thread(() => {
				try {
					while (true) {
						byte[] p = read();
						lock (received) {
							received.Add(p);
						}
					}
				} catch (Exception) {
				}
			}) { IsBackground = true }.Start();
		}

		byte[] read() => World.ReadPacket(stream, Packet.SERVER_PACKETS);

		public void Send(byte[] packet) {
			stream.Write(packet, 0, packet.Length);
		}

		/// <summary>
		/// Runs frames until a packet of that id (a copy, as Deconstruct reverses floats in place)
		/// matches, and removes it.
		/// </summary>
		public byte[] WaitFor(int id, Func<byte[], bool> match = null, float seconds = 5f) {
			byte[] found = null;
			World.RunUntil(() => {
				lock (received) {
					foreach (byte[] p in received) {
						if (p[0] == id && (match == null || match((byte[])p.Clone()))) {
							found = p;
							received.Remove(p);
							return true;
						}
					}
				}
				return false;
			}, seconds);
			Assert.True(found != null, "no packet " + id);
			return found;
		}

		public void Dispose() {
			tcp.Close();
			World.Host.Wait(0.2f);
		}
	}
}
