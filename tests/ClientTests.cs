/*
 * Stops the real server and stands in for it with a raw TcpListener on loopback port 5904, so the
 * test can write server packets one byte at a time with 5 ms pauses and read the client's replies
 * itself. It takes the client through the handshake, entrance data, one dynamic user-data packet
 * and the done-data-transfer state, checking that each had its effect. It then writes a chat
 * packet with a 126-character message in one go and expects a return to the main menu with the
 * communication-error status. The finally block restarts the normal server before World.EnterWorld
 * runs.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GooOnline;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests {
	/// <summary>
	/// Job 19: the client reads fixed and dynamic packets however the bytes arrive.
	/// </summary>
	public class ClientTests {
		/// <summary>
		/// Fails the test if the host never sees data on the socket, then reads exactly one client
		/// packet framed by the Packet.CLIENT_PACKETS table.
		/// </summary>
		static byte[] readClientPacket(NetworkStream s) {
			Assert.True(World.RunUntil(() => s.DataAvailable));
			return World.ReadPacket(s, Packet.CLIENT_PACKETS);
		}

		[Fact]
		public void ClientFramesPacketsByteByByteAndDropsOversizedOnes() {
			World.AtMainMenu();
			World.Server.Stop();
			TcpListener listener = new TcpListener(IPAddress.Loopback, 5904);
			listener.Start();
			try {
				World.Host.Execute("type nameInput Slow");
				World.Host.Execute("click Play");
				using (TcpClient server = listener.AcceptTcpClient()) {
					NetworkStream s = server.GetStream();
					void trickle(byte[] packet) {
						foreach (byte b in packet) {
							s.WriteByte(b);
							Thread.Sleep(5);
						}
					}
					trickle(ServerStatePacket.Construct(Packet.SERVER_STATE_HANDSHAKE));
					ClientHandshakePacket.Deconstruct(readClientPacket(s), out string name, out int cr, out int cg, out int cb, out int version);
					Assert.Equal(("Slow", Client.VERSION), (name, version));
					trickle(ServerEntranceDataPacket.Construct(0, 3));
					Assert.True(World.RunUntil(() => SceneManager.LoadedScene == Game.MAPS[0].sceneId && Game.game != null));
					for (byte[] p = readClientPacket(s); p[0] != 1 || p[1] != 0; p = readClientPacket(s)) {
					}
					trickle(ServerUserDataPacket.Construct(5, "Dyn", 1, 2, 3, 0.5f));
					Assert.True(World.RunUntil(() => Game.game.GetOnlinePlayer(5) != null && Game.game.GetOnlinePlayer(5).username == "Dyn"));
					trickle(ServerStatePacket.Construct(Packet.SERVER_STATE_DONEDATATRANSFER));
					Assert.True(World.RunUntil(() => World.ClientState == Client.STATE_INWORLD));
					byte[] oversized = ServerChatMessagePacket.Construct(5, new string('x', 126));
					s.Write(oversized, 0, oversized.Length);
					Assert.True(World.RunUntil(() => SceneManager.LoadedScene == 0 && MainMenu.mainMenu != null && MainMenu.mainMenu.status.text == "Disconnected due to error communicating with server."), World.Screen.ToString() + World.ClientState);
				}
			} finally {
				listener.Stop();
				World.StartServer(Client.VERSION);
			}
			World.EnterWorld();
		}
	}
}
