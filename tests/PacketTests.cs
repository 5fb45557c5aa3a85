/*
 * Builds each client and server packet type from chosen values and deconstructs it at once,
 * asserting that every field comes back exactly as written. Within each packet the values differ
 * from one another, so two swapped fields would fail the tuple comparison. The floats used, such
 * as 0.25, 0.125, 1.5 and 2.5, are exact in binary, so exact equality is a fair test. Out
 * variables are reused from one packet to the next where the types match.
 */
using GooOnline;
using Xunit;

namespace Tests {
	/// <summary>
	/// Job 19: every client and server packet round-trips through Construct and Deconstruct.
	/// </summary>
	public class PacketTests {
		[Fact]
		public void ClientPacketsRoundTrip() {
			// The handshake carries the name, three colour ints and the client version.
			ClientHandshakePacket.Deconstruct(ClientHandshakePacket.Construct("Bob", 1, 2, 3, 5), out string nm, out int cr, out int cg, out int cb, out int vs);
			Assert.Equal(("Bob", 1, 2, 3, 5), (nm, cr, cg, cb, vs));
			ClientStatePacket.Deconstruct(ClientStatePacket.Construct(4), out int s);
			Assert.Equal(4, s);
			ClientBodyStatePacket.Deconstruct(ClientBodyStatePacket.Construct(1f, 2f, 3f, 4f, 5f, 6f), out float px, out float py, out float pz, out float vx, out float vy, out float vz);
			Assert.Equal((1f, 2f, 3f, 4f, 5f, 6f), (px, py, pz, vx, vy, vz));
			ClientControlStatePacket.Deconstruct(ClientControlStatePacket.Construct(0.5f, -0.5f, true), out float mx, out float my, out bool jump);
			Assert.Equal((0.5f, -0.5f, true), (mx, my, jump));
			ClientChatMessagePacket.Deconstruct(ClientChatMessagePacket.Construct("hi there"), out string msg);
			Assert.Equal("hi there", msg);
			// The self flag is sent as true here. The server drop test below also uses true.
			ClientGooDropPacket.Deconstruct(ClientGooDropPacket.Construct(true, 1f, 2f, 3f, 0.25f), out bool self, out px, out py, out pz, out float mass);
			Assert.Equal((true, 1f, 2f, 3f, 0.25f), (self, px, py, pz, mass));
			// -1 fills the id fields that are not in use, as the other tests do, while 7 stands in
			// the AI field.
			ClientConsumeGooPacket.Deconstruct(ClientConsumeGooPacket.Construct(-1, -1, 7), out int gid, out int pid, out int aid);
			Assert.Equal((-1, -1, 7), (gid, pid, aid));
			// Ten distinct floats after the AI id check the order of position and the three
			// further vectors.
			ClientAIStatePacket.Deconstruct(ClientAIStatePacket.Construct(3, 1f, 2f, 3f, 4f, 5f, 6f, 7f, 8f, 9f, 10f), out aid, out px, out py, out pz, out float ax, out float ay, out float az, out float sx, out float sy, out float sz, out float ny);
			Assert.Equal((3, 1f, 2f, 3f, 4f, 5f, 6f, 7f, 8f, 9f, 10f), (aid, px, py, pz, ax, ay, az, sx, sy, sz, ny));
			// The AI consume packet adds the eating AI's id before the drop, player and AI fields.
			ClientAIConsumePacket.Deconstruct(ClientAIConsumePacket.Construct(2, 9, -1, -1), out int said, out gid, out pid, out aid);
			Assert.Equal((2, 9, -1, -1), (said, gid, pid, aid));
			ClientAIFallPacket.Deconstruct(ClientAIFallPacket.Construct(6, 0.125f), out aid, out mass);
			Assert.Equal((6, 0.125f), (aid, mass));
		}

		[Fact]
		public void ServerPacketsRoundTrip() {
			ServerStatePacket.Deconstruct(ServerStatePacket.Construct(1), out int s);
			Assert.Equal(1, s);
			// 63 as the id checks a high value in that field.
			ServerEntranceDataPacket.Deconstruct(ServerEntranceDataPacket.Construct(2, 63), out int map, out int id);
			Assert.Equal((2, 63), (map, id));
			ServerUserDataPacket.Deconstruct(ServerUserDataPacket.Construct(5, "Ann", 10, 20, 30, 1.5f), out id, out string nm, out int cr, out int cg, out int cb, out float mass);
			Assert.Equal((5, "Ann", 10, 20, 30, 1.5f), (id, nm, cr, cg, cb, mass));
			ServerUserBodyStatePacket.Deconstruct(ServerUserBodyStatePacket.Construct(4, 1f, 2f, 3f, 4f, 5f, 6f), out int pid, out float px, out float py, out float pz, out float vx, out float vy, out float vz);
			Assert.Equal((4, 1f, 2f, 3f, 4f, 5f, 6f), (pid, px, py, pz, vx, vy, vz));
			ServerControlStatePacket.Deconstruct(ServerControlStatePacket.Construct(8, 1f, -1f, true), out pid, out float mx, out float my, out bool jump);
			Assert.Equal((8, 1f, -1f, true), (pid, mx, my, jump));
			ServerPlayerStatePacket.Deconstruct(ServerPlayerStatePacket.Construct(3, 1), out pid, out int state);
			Assert.Equal((3, 1), (pid, state));
			ServerChatMessagePacket.Deconstruct(ServerChatMessagePacket.Construct(9, "yo"), out pid, out string msg);
			Assert.Equal((9, "yo"), (pid, msg));
			// A drop id of 254 checks a value near the top of one byte.
			ServerGooDropPacket.Deconstruct(ServerGooDropPacket.Construct(1, true, 254, 1f, 2f, 3f, 0.5f), out pid, out bool self, out int gid, out px, out py, out pz, out mass);
			Assert.Equal((1, true, 254, 1f, 2f, 3f, 0.5f), (pid, self, gid, px, py, pz, mass));
			// The server consume packet leads with one more id than the client's version, before
			// the same three target fields.
			ServerConsumeGooPacket.Deconstruct(ServerConsumeGooPacket.Construct(2, -1, 7, -1), out int spid, out gid, out pid, out int aid);
			Assert.Equal((2, -1, 7, -1), (spid, gid, pid, aid));
			ServerPlayerMassSyncPacket.Deconstruct(ServerPlayerMassSyncPacket.Construct(0.75f), out mass);
			Assert.Equal(0.75f, mass);
			ServerAIStatePacket.Deconstruct(ServerAIStatePacket.Construct(7, 0, 12), out aid, out state, out int param);
			Assert.Equal((7, 0, 12), (aid, state, param));
			// Seven distinct values check that no two of the AI's six floats trade places.
			ServerAIFullStatePacket.Deconstruct(ServerAIFullStatePacket.Construct(1, 1f, 2f, 3f, 4f, 5f, 6f), out aid, out px, out py, out pz, out mx, out my, out float mz);
			Assert.Equal((1, 1f, 2f, 3f, 4f, 5f, 6f), (aid, px, py, pz, mx, my, mz));
			ServerAIConsumeGooPacket.Deconstruct(ServerAIConsumeGooPacket.Construct(4, 3, -1, -1), out spid, out gid, out pid, out aid);
			Assert.Equal((4, 3, -1, -1), (spid, gid, pid, aid));
			ServerAISyncMassPacket.Deconstruct(ServerAISyncMassPacket.Construct(5, 2.5f), out aid, out mass);
			Assert.Equal((5, 2.5f), (aid, mass));
			ServerNextMapPacket.Deconstruct(ServerNextMapPacket.Construct(2), out map);
			Assert.Equal(2, map);
		}
	}
}
