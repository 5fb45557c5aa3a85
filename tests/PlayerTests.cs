/*
 * Checks the local player's movement, camera, eating, falling, death and respawn in the entered
 * world. A Peer reads the packets the server relays and acts as another player. place clears
 * position, velocity and camera rotation so motion from earlier steps does not carry over. hold
 * sets an input axis for some seconds and always zeroes it afterwards, because axes persist
 * between tests. Mass checks allow four decimal places or 1e-4 because masses are float sums.
 */
using System;
using GooOnline;
using UnityEngine;
using Xunit;

namespace Tests {
	/// <summary>
	/// Jobs 6, 9, 10 and 11: moving, eating, falling, death and respawn.
	/// </summary>
	public class PlayerTests {
		static void place(Vector3 position) {
			Player.player.mtransform.position = position;
			Player.player.body.velocity = Vector3.zero;
			Player.player.cameraPivot.localRotation = Quaternion.identity;
		}

		static void hold(string axis, float value, float seconds) {
			try {
				Input.SetAxis(axis, value);
				World.Host.Wait(seconds);
			} finally {
				Input.SetAxis(axis, 0f);
			}
		}

		[Fact]
		public void AxesMoveThePlayerAndTheServerHearsOfIt() {
			World.EnterWorld();
			using (Peer peer = new Peer()) {
				int me = Client.client.GetID();
				place(new Vector3(0f, 0.05f, 0f));
				hold("Vertical", 1f, 1f);
				// One second of full forward input must carry the player more than 0.5 along +z
				// from the origin.
				Assert.True(Player.player.mtransform.position.z > 0.5f);
				peer.WaitFor(4, p => {
					ServerControlStatePacket.Deconstruct(p, out int pid, out float mx, out float my, out bool jump);
					return pid == me && my > 0.99f;
				});
				// The movement must also reach the peer in a type-3 packet with this client's id
				// at byte 25.
				peer.WaitFor(3, p => p[25] == me);
			}
		}

		[Fact]
		public void PlayerClimbsWallsAndJumpsFromTheSurface() {
			World.EnterWorld();
			// z 7.9 is the point against the wall that the other climb tests also use. Holding
			// forward for 1.5 s must lift the player above 1.4.
			place(new Vector3(0f, 1f, 7.9f));
			hold("Vertical", 1f, 1.5f);
			Assert.True(Player.player.mtransform.position.y > 1.4f, "no climb: " + Player.player.mtransform.position);
			place(new Vector3(0f, 0.05f, 0f));
			// The player rests on the floor for 0.2 s before Jump so the jump starts from the
			// surface.
			World.Host.Wait(0.2f);
			int mark = World.Mark();
			Input.SetAxis("Jump", 1f);
			try {
				Assert.True(World.RunUntil(() => Player.player.mtransform.position.y > 0.1f, 1f));
			} finally {
				Input.SetAxis("Jump", 0f);
			}
			Assert.Contains("sound: fxJump", World.Since(mark));
		}

		[Fact]
		public void CameraTurnsZoomsAndStopsAtWalls() {
			World.EnterWorld();
			Player p = Player.player;
			place(new Vector3(0f, 0.05f, 0f));
			World.Host.Frame();
			// The camera's resting local offset is 5 units behind the pivot.
			Assert.Equal(-5f, p.cameraTransform.localPosition.z, 3);
			hold("Look X", 10f, 0.1f);
			Assert.True(p.cameraPivot.localRotation.eulerAngles.y > 40f);
			// A huge zoom input over 0.1 s must bring zoom below 0.5.
			hold("Zoom", 1000f, 0.1f);
			Assert.True(p.zoom < 0.5f);
			// Near the wall at z -7.8 with full zoom, an unblocked -5 offset would put the camera
			// near z -12.8. The camera must instead stay in front of -8.
			place(new Vector3(0f, 0.05f, -7.8f));
			p.zoom = 1f;
			World.Host.Frame();
			Assert.True(p.cameraTransform.position.z > -8f, "camera behind the wall: " + p.cameraTransform.position);
		}

		[Fact]
		public void NearestPlayersNameShowsWithinOneUnit() {
			World.EnterWorld();
			using (Peer peer = new Peer("Ann")) {
				place(new Vector3(0f, 0.05f, 0f));
				Assert.True(World.RunUntil(() => Game.game.GetOnlinePlayer(peer.Id) != null));
				// At 0.5 units Ann's name must show. Moving her to 5 units must clear it, and each
				// check is given 4 s.
				peer.Send(ClientBodyStatePacket.Construct(0.5f, 0.05f, 0f, 0f, 0f, 0f));
				Assert.True(World.RunUntil(() => GameMenu.gameMenu.nearPlayerText.text == "Ann", 4f));
				peer.Send(ClientBodyStatePacket.Construct(5f, 0.05f, 0f, 0f, 0f, 0f));
				Assert.True(World.RunUntil(() => GameMenu.gameMenu.nearPlayerText.text == "", 4f));
			}
		}

		[Fact]
		public void PlayerEatsADropGainingMassAndScore() {
			World.EnterWorld();
			using (Peer peer = new Peer()) {
				int me = Client.client.GetID();
				int mark = World.Mark();
				place(new Vector3(0f, 0.05f, 0f));
				peer.Send(ClientGooDropPacket.Construct(false, 0f, 0.05f, 0f, 0.05f));
				// Type 8 with byte 1 set to 1 and this client's id in byte 3 reports the meal. The
				// mass becomes 0.1 + 0.05 = 0.15 and the score rises by 5.
				peer.WaitFor(8, b => b[3] == me && b[1] == 1);
				Assert.Equal(0.15f, Player.player.mass, 4);
				Assert.Equal(5, Player.player.score);
				Assert.Contains("sound: fxConsume", World.Since(mark));
			}
		}

		[Fact]
		public void PlayerSkipsItsOwnDropsAndPlayersNotSmaller() {
			World.EnterWorld();
			using (Peer peer = new Peer()) {
				place(new Vector3(0f, 0.05f, 0f));
				// A drop loaded with the self flag must still exist after 0.3 s on top of the
				// player.
				Game.game.LoadOnlineGooDrop(200, 0f, 0.05f, 0f, 0.05f, true);
				World.Host.Wait(0.3f);
				Assert.NotNull(Game.game.GetGooDrop(200));
				// With the peer at the same 0.1 mass and the same spot, nothing is eaten, so the
				// mass, the score and the peer all stay.
				peer.Send(ClientBodyStatePacket.Construct(0f, 0.05f, 0f, 0f, 0f, 0f));
				World.Host.Wait(0.3f);
				Assert.Equal((0.1f, 0), (Player.player.mass, Player.player.score));
				Assert.NotNull(Game.game.GetOnlinePlayer(peer.Id));
				// At 0.3 the player outweighs the peer. The type-8 report with byte 1 set to 0 and
				// the peer's id in byte 2 shows the peer was eaten, and the score rises to 10.
				Player.player.mass = 0.3f;
				peer.Send(ClientBodyStatePacket.Construct(0f, 0.05f, 0f, 0f, 0f, 0f));
				peer.WaitFor(8, b => b[1] == 0 && b[2] == peer.Id);
				Assert.Equal(10, Player.player.score);
				// A heavier blob overlapping first stops neither the drop beside it nor the camera.
				Game.game.LoadOnlinePlayer(60, "Big", Color.white, 1f);
				World.Host.Frame();
				Vector3 at = Player.player.mtransform.position;
				Game.game.GetOnlinePlayer(60).mtransform.position = at;
				peer.Send(ClientGooDropPacket.Construct(false, at.x, at.y, at.z, 0.05f));
				peer.WaitFor(8, b => b[1] == 1 && b[3] == Client.client.GetID());
				hold("Look X", 10f, 0.1f);
				Assert.True(Player.player.cameraPivot.localRotation.eulerAngles.y > 40f);
			}
		}

		[Fact]
		public void PlayersAndAIsEatenElsewhereFeedTheEaterAndAnEatenPlayerDies() {
			World.EnterWorld();
			using (Peer peer = new Peer()) {
				peer.Send(ClientStatePacket.Construct(Packet.CLIENT_STATE_NEWAI));
				int aid = peer.WaitFor(10, p => p[3] == peer.Id)[1];
				Assert.True(World.RunUntil(() => Game.game.GetOnlineAI(aid) != null && Game.game.GetOnlinePlayer(peer.Id) != null));
				// The AI's first Update applies its spawn mass.
				World.Host.Frame();
				OnlinePlayer eater = Game.game.GetOnlinePlayer(peer.Id);
				OnlineAI ai = Game.game.GetOnlineAI(aid);
				// The AI is set to 0.05 before the peer eats it, so the peer goes from 0.1 to
				// 0.15.
				ai.mass = 0.05f;
				peer.Send(ClientConsumeGooPacket.Construct(-1, -1, aid));
				Assert.True(World.RunUntil(() => Math.Abs(eater.mass - 0.15f) < 1e-4f));
				int mark = World.Mark();
				// The peer then eats this client. The mass must fall to 0, the death screen must
				// show and fxDie must play.
				peer.Send(ClientConsumeGooPacket.Construct(-1, Client.client.GetID(), -1));
				Assert.True(World.RunUntil(() => GameMenu.gameMenu.deathScreen.activeSelf));
				Assert.Equal(0f, Player.player.mass);
				Assert.Contains("sound: fxDie", World.Since(mark));
			}
		}

		[Fact]
		public void HardLandingShedsMassAsADrop() {
			World.EnterWorld();
			using (Peer peer = new Peer()) {
				int me = Client.client.GetID();
				// From just under the ceiling the landing is fast enough for a 0.1 mass to shed.
				place(new Vector3(0f, 4.8f, 0f));
				byte[] drop = peer.WaitFor(7, b => b[18] == me && b[17] == 1);
				ServerGooDropPacket.Deconstruct(drop, out int pid, out bool self, out int gid, out float x, out float y, out float z, out float mass);
				// The shed drop's mass must fall between 0.04 and 0.1, and the player must have
				// lost exactly that amount.
				Assert.InRange(mass, 0.04f, 0.1f);
				Assert.Equal(0.1f - mass, Player.player.mass, 4);
			}
		}

		[Fact]
		public void DeathShowsTheScoreAndRespawnRestarts() {
			World.EnterWorld();
			using (Peer peer = new Peer()) {
				int me = Client.client.GetID();
				Player.player.AddScore(42);
				// The score of 42 must appear in the death text after this loss kills the player.
				Player.player.LossMass(0.05f);
				Assert.True(World.RunUntil(() => GameMenu.gameMenu.deathScreen.activeSelf));
				Assert.Equal("<i>DEAD</i>\n<b>FINAL SCORE</b>: 42", GameMenu.gameMenu.deathScreenText.text);
				World.Host.Execute("click Respawn");
				peer.WaitFor(5, p => p[1] == me && p[2] == Packet.PLAYER_STATE_RESPAWN);
				// Respawn resets the mass to 0.1 and the score and its label to 0, and hides the
				// death screen.
				Assert.Equal((0.1f, 0, "score: 0"), (Player.player.mass, Player.player.score, GameMenu.gameMenu.scoreText.text));
				Assert.False(GameMenu.gameMenu.deathScreen.activeSelf);
				World.Host.Frame();
				place(new Vector3(0f, 0.05f, 0f));
				// The 0.5 is set locally only. The expected 0.15 is the server's 0.1 plus the 0.05
				// drop, so the client must adopt the mass the server sends back.
				Player.player.mass = 0.5f;
				peer.Send(ClientGooDropPacket.Construct(false, 0f, 0.05f, 0f, 0.05f));
				Assert.True(World.RunUntil(() => Math.Abs(Player.player.mass - 0.15f) < 1e-4f), "the server's mass was not synced");
			}
		}
	}
}
