/*
 * Checks goo drops and AIs over a real server connection, with a Peer acting as a second client,
 * and checks Game's bookkeeping and sensing offline. The networked tests wait for server packets
 * by type number and byte predicates, then run the host until the game shows the packet's effect.
 * The offline tests call Game's load, unload and direction methods directly and run
 * World.Host.Frame before reading the results. AttractionFinder is checked by stepping its Search
 * enumerator by hand between moves of a probe transform.
 */
using System;
using System.Collections;
using Example;
using GooOnline;
using UnityEngine;
using Xunit;

namespace Tests {
	/// <summary>
	/// Jobs 8 and 12, goo drops and AIs, and the Game rules they rest on.
	/// </summary>
	public class DropAndAiTests {
		/// <summary>
		/// The AI this client authors, once the spawner's request has loaded it.
		/// </summary>
		static OnlineAI ownedAI() {
			OnlineAI ours = null;
			// RunUntil repeats the whole scan until it finds an AI or fails. The loop condition
			// stops each scan at the first loaded AI whose isAuthor is set, so ours is never
			// overwritten once it is found.
			Assert.True(World.RunUntil(() => {
				for (int i = 0; i < Game.MAX_NUMBER_OF_AIS && ours == null; i++) {
					OnlineAI a = Game.game.GetOnlineAI(i);
					ours = a != null && a.isAuthor ? a : null;
				}
				return ours != null;
			}));
			return ours;
		}

		[Fact]
		public void SpawnerRequestsDropsAndServerDropsAppearAndVanish() {
			World.EnterWorld();
			using (Peer peer = new Peer()) {
				int me = Client.client.GetID();
				// The test does nothing to prompt this request, so it allows up to 45 seconds for
				// a type-7 packet with this client's id in byte 18 and zero in byte 17.
				byte[] request = peer.WaitFor(7, b => b[18] == me && b[17] == 0, 45f);
				ServerGooDropPacket.Deconstruct(request, out int pid, out bool self, out int gid, out float x, out float y, out float z, out float mass);
				Assert.InRange(mass, 0.05f, 0.2f);
				// The reported position must lie within 0.03 of something on the terrain layer.
				Assert.NotEmpty(Physics.OverlapSphere(new Vector3(x, y, z), 0.03f, 1 << Scenes.TERRAIN_LAYER));
				// The peer asks for a 0.5 drop. The server's type-7 packet naming the peer in byte
				// 18 gives the new drop's id in byte 19.
				peer.Send(ClientGooDropPacket.Construct(false, 2f, 0.5f, 2f, 0.5f));
				int big = peer.WaitFor(7, b => b[18] == peer.Id)[19];
				Assert.True(World.RunUntil(() => Game.game.GetGooDrop(big) != null));
				GooDrop drop = Game.game.GetGooDrop(big);
				// A drop of mass 0.5 must appear at uniform scale 0.5 with mesh quality 1.
				Assert.Equal((Vector3.one * 0.5f, 1), (drop.mtransform.localScale, drop.meshQuality));
				// Only the drop id is set. The -1 values leave the player and AI fields empty.
				peer.Send(ClientConsumeGooPacket.Construct(big, -1, -1));
				Assert.True(World.RunUntil(() => Game.game.GetGooDrop(big) == null));
			}
		}

		[Fact]
		public void AIsLoadReportMoveEatSyncAndLeave() {
			World.EnterWorld();
			int aid;
			using (Peer peer = new Peer()) {
				OnlineAI ours = ownedAI();
				// Waits until our own AI's id appears at byte 25 of a type-11 packet before the
				// peer asks for an AI of its own.
				peer.WaitFor(11, b => b[25] == ours.id);
				peer.Send(ClientStatePacket.Construct(Packet.CLIENT_STATE_NEWAI));
				// The AI_STATE_NEW announcement addressed to the peer carries the new AI's id in
				// byte 1.
				aid = peer.WaitFor(10, b => b[2] == Packet.AI_STATE_NEW && b[3] == peer.Id)[1];
				Assert.True(World.RunUntil(() => Game.game.GetOnlineAI(aid) != null));
				OnlineAI theirs = Game.game.GetOnlineAI(aid);
				// An AI made at another client's request loads here without authorship, so this
				// client only mirrors its state.
				Assert.False(theirs.isAuthor);
				peer.Send(ClientAIStatePacket.Construct(aid, 1f, 0.05f, 1f, 0f, 0f, 0f, 0f, 0f, 0f, 1f));
				Assert.True(World.RunUntil(() => Vector3.Distance(theirs.mtransform.position, new Vector3(1f, 0.05f, 1f)) < 0.01f));
				// Headed into the north wall, it climbs it while this machine's axes are idle.
				peer.Send(ClientAIStatePacket.Construct(aid, 1f, 1f, 7.9f, 0f, 0f, 1f, 0f, 0f, 0f, 0f));
				Assert.True(World.RunUntil(() => theirs.mtransform.position.y > 1.4f, 2f), "no climb: " + theirs.mtransform.position);
				peer.Send(ClientGooDropPacket.Construct(false, -2f, 0.5f, -2f, 0.05f));
				int gid = peer.WaitFor(7, b => b[18] == peer.Id)[19];
				Assert.True(World.RunUntil(() => Game.game.GetGooDrop(gid) != null));
				peer.Send(ClientAIConsumePacket.Construct(aid, gid, -1, -1));
				// Eating the 0.05 drop must take the peer's AI from 0.1 to 0.15, and the 0.02 fall
				// packet below must leave 0.13. The checks allow 1e-4 for float error.
				Assert.True(World.RunUntil(() => Game.game.GetGooDrop(gid) == null && Math.Abs(theirs.mass - 0.15f) < 1e-4f));
				peer.Send(ClientAIFallPacket.Construct(aid, 0.02f));
				Assert.True(World.RunUntil(() => Math.Abs(theirs.mass - 0.13f) < 1e-4f));
			}
			// Disposing the peer disconnects it, and the AI it created must then be unloaded here.
			Assert.True(World.RunUntil(() => Game.game.GetOnlineAI(aid) == null));
		}

		[Fact]
		public void OwnedAIEatsDropsAndTheSmallerPlayer() {
			World.EnterWorld();
			using (Peer peer = new Peer()) {
				OnlineAI ai = ownedAI();
				// On the floor, as a player spawned high on a wall would put the point in the ceiling.
				Player.player.mtransform.position = new Vector3(0f, 0.05f, 0f);
				Vector3 p = Player.player.mtransform.position + Vector3.up;
				// The drop is loaded a unit above the player, not as a self drop, and a frame runs
				// before the AI is moved onto it.
				Game.game.LoadOnlineGooDrop(201, p.x, p.y, p.z, 0.05f, false);
				World.Host.Frame();
				ai.mtransform.position = p;
				// Type 12 with byte 1 set to 1 reports that the AI ate drop 201. Byte 3 names the
				// eating AI.
				peer.WaitFor(12, b => b[1] == 1 && b[2] == 201 && b[3] == ai.id);
				// At 0.5 the AI outweighs the player. Placing it on the player must produce a
				// report with byte 1 set to 0 and this client's id in byte 2, followed by the
				// death screen.
				ai.mass = 0.5f;
				ai.mtransform.position = Player.player.mtransform.position;
				peer.WaitFor(12, b => b[1] == 0 && b[2] == Client.client.GetID() && b[3] == ai.id);
				Assert.True(World.RunUntil(() => GameMenu.gameMenu.deathScreen.activeSelf));
				// A drop bigger than the AI overlaps it deeper than its own collider, and is eaten.
				Vector3 at = ai.mtransform.position;
				Game.game.LoadOnlineGooDrop(202, at.x, at.y, at.z, 1f, false);
				peer.WaitFor(12, b => b[1] == 1 && b[2] == 202 && b[3] == ai.id);
			}
		}

		[Fact]
		public void GameIgnoresIdsOutOfBounds() {
			World.Offline();
			Game game = Game.game;
			// Index 0 is the first valid slot, and each MAX_NUMBER_OF_ constant is one past the
			// last slot, so every second load must be ignored without throwing.
			game.LoadOnlineAI(0, false);
			game.LoadOnlineAI(Game.MAX_NUMBER_OF_AIS, false);
			game.LoadOnlineGooDrop(0, 0f, 1f, 0f, 0.1f, false);
			game.LoadOnlineGooDrop(Game.MAX_NUMBER_OF_DROPS, 0f, 1f, 0f, 0.1f, false);
			game.LoadOnlinePlayer(0, "Ann", Color.white, 0.1f);
			game.LoadOnlinePlayer(Game.MAX_NUMBER_OF_CLIENTS, "Bob", Color.white, 0.1f);
			World.Host.Frame();
			Assert.NotNull(game.GetOnlineAI(0));
			Assert.NotNull(game.GetGooDrop(0));
			// The count is 2 with only Ann loaded in range and drops to 1 once she is unloaded, so
			// the out-of-range Bob was never counted.
			Assert.Equal(2, game.GetNumberOfOnlinePlayers());
			game.UnloadOnlinePlayer(0);
			// Unloads at -1 and at the upper bound must likewise change nothing.
			game.UnloadOnlinePlayer(-1);
			game.UnloadOnlineAI(0);
			game.UnloadOnlineAI(Game.MAX_NUMBER_OF_AIS);
			World.Host.Frame();
			Assert.Null(game.GetOnlinePlayer(0));
			Assert.Null(game.GetOnlineAI(0));
			Assert.Equal(1, game.GetNumberOfOnlinePlayers());
		}

		[Fact]
		public void AISensesTheNearestPreyAndThreat() {
			World.Offline();
			Game game = Game.game;
			game.LoadOnlineAI(0, false);
			game.LoadOnlineAI(1, false);
			game.LoadOnlinePlayer(0, "near", Color.white, 0.2f);
			game.LoadOnlinePlayer(1, "far", Color.white, 0.2f);
			game.LoadOnlinePlayer(2, "big", Color.white, 1f);
			World.Host.Frame();
			OnlineAI ai = game.GetOnlineAI(0), bigAi = game.GetOnlineAI(1);
			ai.mass = 0.5f;
			bigAi.mass = 0.6f;
			ai.mtransform.position = new Vector3(0f, 1f, 0f);
			Player.player.mtransform.position = new Vector3(4f, 1f, 0f);
			game.GetOnlinePlayer(0).mtransform.position = new Vector3(1f, 1f, 0f);
			game.GetOnlinePlayer(1).mtransform.position = new Vector3(0f, 1f, 3f);
			game.GetOnlinePlayer(2).mtransform.position = new Vector3(0f, 1f, -2f);
			bigAi.mtransform.position = new Vector3(-3f, 1f, 0f);
			// Trace: the AI of mass 0.5 sits at (0,1,0). The nearest smaller body is "near" (0.2)
			// one unit along +x, so the result is a unit vector. The nearest bigger one is "big"
			// (1.0) two units along -z, ahead of bigAi (0.6) three units along -x. Once "big"
			// shrinks to 0.1, bigAi is the nearest threat.
			Assert.Equal(Vector3.right, game.GetDirectionToMassSmallerThan(ai));
			Assert.Equal(new Vector3(0f, 0f, -1f), game.GetDirectionToMassBiggerThan(ai));
			game.GetOnlinePlayer(2).mass = 0.1f;
			Assert.Equal(new Vector3(-1f, 0f, 0f), game.GetDirectionToMassBiggerThan(ai));
		}

		[Fact]
		public void AttractionFinderKeepsAPointInReachAndDropsOneOutOfReach() {
			World.Offline();
			GameObject probe = new GameObject("probe");
			probe.transform.localPosition = new Vector3(0f, 0.5f, 0f);
			AttractionFinder finder = new AttractionFinder { ttransform = probe.transform, searchLayerMask = 1 << Scenes.TERRAIN_LAYER, sourceRadius = 0.05f };
			// Seeds a candidate with Vector3.zero and Vector3.up. The checks below show whether it
			// is still kept as the probe moves.
			finder.UpdateClosest(Vector3.zero, Vector3.up, 0f);
			IEnumerator search = finder.Search();
			// The coroutine is driven by hand, with two steps before each read of hasClosest and
			// no frames in between.
			search.MoveNext();
			search.MoveNext();
			Assert.True(finder.hasClosest);
			probe.transform.localPosition = new Vector3(0f, 5f, 0f);
			search.MoveNext();
			search.MoveNext();
			Assert.False(finder.hasClosest);
			// A floor under a 0.2 blob's centre is beyond searchRadius but in the probe's reach.
			probe.transform.localPosition = new Vector3(0f, 0.1f, 0f);
			finder.searchRadius = 0.05f;
			finder.sourceRadius = 0.1f;
			finder.UpdateClosest(Vector3.zero, Vector3.up, 0f);
			search.MoveNext();
			search.MoveNext();
			Assert.True(finder.hasClosest);
		}
	}
}
