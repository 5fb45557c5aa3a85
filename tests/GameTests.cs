/*
 * Runs the client against the test server, with Peer as a second client, to check what entering
 * the world, other players, chat, map changes, pausing and the sound and music toggles do to the
 * game and its menus. Most checks run the host with World.RunUntil until a packet's effect shows,
 * or read logged lines taken since World.Mark. The tests that change shared state, such as the
 * current map or the stored sound and music preferences, restore it in finally blocks. This leaves
 * later tests on the first map with both turned on.
 */
using System.Linq;
using GooOnline;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests {
	/// <summary>
	/// Jobs 3, 5, 7, 13, 14 and 15: entering, other players, chat, map change, pause and toggles.
	/// </summary>
	public class GameTests {
		/// <summary>
		/// Scans every drop slot and returns the first drop whose mass equals the given value
		/// exactly, or null if none matches. Callers pass the same float they sent.
		/// </summary>
		static GooDrop dropOfMass(float mass) {
			for (int i = 0; i < Game.MAX_NUMBER_OF_DROPS; i++) {
				GooDrop d = Game.game.GetGooDrop(i);
				if (d != null && d.mass == mass) {
					return d;
				}
			}
			return null;
		}

		[Fact]
		public void EnteringLoadsTheMapAndTheWorldThenSpawnsThePlayer() {
			World.AtMainMenu();
			using (Peer peer = new Peer()) {
				// The peer makes a drop and an AI before this client enters, so entering must load
				// world objects that already exist. The AI id is byte 1 of the peer's type-10
				// reply.
				peer.Send(ClientGooDropPacket.Construct(false, 1f, 0.1f, 1f, 0.125f));
				peer.Send(ClientStatePacket.Construct(Packet.CLIENT_STATE_NEWAI));
				int aid = peer.WaitFor(10, p => p[3] == peer.Id)[1];
				World.EnterWorld();
				// The user data relayed to the peer carries each colour channel scaled by 255 and
				// truncated to an int. Alpha is not among the fields.
				ServerUserDataPacket.Deconstruct(peer.WaitFor(2), out int id, out string name, out int cr, out int cg, out int cb, out float mass);
				Color c = Player.player.color;
				Assert.Equal((Client.client.GetID(), "Tester", (int)(c.r * 255f), (int)(c.g * 255f), (int)(c.b * 255f)), (id, name, cr, cg, cb));
				// Alpha is 0.7, and the mesh material's _MainColor must match the whole colour.
				Assert.Equal(0.7f, c.a);
				Assert.Equal(c, Player.player.meshObj.material.GetColor("_MainColor"));
				Assert.Equal(Game.MAPS[0].sceneId, SceneManager.LoadedScene);
				Assert.False(GameMenu.gameMenu.loadingScreen.activeSelf);
				Assert.True(GameMenu.gameMenu.inGameScreen.activeSelf);
				Assert.Equal("Peer", Game.game.GetOnlinePlayer(peer.Id).username);
				Assert.NotNull(dropOfMass(0.125f));
				Assert.False(Game.game.GetOnlineAI(aid).isAuthor);
				Vector3 pos = Player.player.mtransform.position;
				// The spawn must lie within 10.05 of some spawn point.
				Assert.Contains(Game.game.spawnPoints, s => Vector3.Distance(s.position, pos) <= 10.05f);
				Assert.True(Mathf.Abs(pos.x) + Mathf.Abs(pos.z) > 0.001f, "the player stayed where the scene put it");
			}
		}

		[Fact]
		public void OtherPlayersAppearMoveDieComeBackAndLeave() {
			World.EnterWorld();
			int mark = World.Mark();
			OnlinePlayer op;
			using (Peer peer = new Peer("Ann")) {
				Assert.True(World.RunUntil(() => Game.game.GetOnlinePlayer(peer.Id) != null));
				op = Game.game.GetOnlinePlayer(peer.Id);
				// Ann's colour 200, 100, 50 arrives as fractions of 255 with the same 0.7 alpha,
				// and her mass as 0.1.
				Assert.Equal(("Ann", new Color(200 / 255f, 100 / 255f, 50 / 255f, 0.7f), 0.1f), (op.username, op.color, op.mass));
				World.Host.Frame();
				// A frame is run so the join line is logged before it is searched for.
				Assert.Contains("<b>Ann</b> has entered.", World.Since(mark));
				Assert.Contains("2/64 online", GameMenu.gameMenu.serverInfoText.text);
				peer.Send(ClientBodyStatePacket.Construct(2f, 0.05f, 2f, 0f, 0f, 0f));
				Assert.True(World.RunUntil(() => Vector3.Distance(op.mtransform.position, new Vector3(2f, 0.05f, 2f)) < 0.01f));
				peer.Send(ClientControlStatePacket.Construct(1f, 0f, true));
				// Ann's movement and jump input is copied onto her OnlinePlayer, not this client's
				// own axes.
				Assert.True(World.RunUntil(() => op.moveDir.x == 1f && op.jumping));
				// Headed into the north wall, it climbs it while this machine's axes are idle.
				peer.Send(ClientBodyStatePacket.Construct(2f, 1f, 7.9f, 0f, 0f, 0f));
				peer.Send(ClientControlStatePacket.Construct(0f, 1f, false));
				Assert.True(World.RunUntil(() => op.mtransform.position.y > 1.4f, 2f), "no climb: " + op.mtransform.position);
				// A local kill deactivates Ann's object. Her respawn packet must reactivate it and
				// reset her mass to 0.1.
				op.Kill();
				Assert.True(World.RunUntil(() => !op.gameObject.activeSelf));
				peer.Send(ClientStatePacket.Construct(Packet.CLIENT_STATE_RESPAWN));
				Assert.True(World.RunUntil(() => op.gameObject.activeSelf && op.mass == 0.1f));
			}
			// Disposing the peer must unload Ann and bring the count back to this client alone.
			Assert.True(World.RunUntil(() => Game.game.GetOnlinePlayer(op.id) == null));
			Assert.Contains("1/64 online", GameMenu.gameMenu.serverInfoText.text);
		}

		[Fact]
		public void ChatIsSentEchoedAndReceived() {
			World.EnterWorld();
			using (Peer peer = new Peer("Ann")) {
				int me = Client.client.GetID();
				World.Host.Execute("type chatInput hello all");
				World.Host.Execute("click SendChatMessage");
				// The server echoes the message to the other clients as a type-6 packet with the
				// sender's id.
				peer.WaitFor(6, p => {
					ServerChatMessagePacket.Deconstruct(p, out int pid, out string msg);
					return pid == me && msg == "hello all";
				});
				// A frame is run so this client's own line is in the chat text before it is read.
				World.Host.Frame();
				Assert.Contains("<b>Tester</b>: hello all", GameMenu.gameMenu.chatText.text);
				peer.Send(ClientChatMessagePacket.Construct("hi Tester"));
				Assert.True(World.RunUntil(() => GameMenu.gameMenu.chatText.text.Contains("<b>Ann</b>: hi Tester")));
			}
		}

		[Fact]
		public void ChatKeepsMessagesOutOfBoundsAndTrimsTheLog() {
			World.EnterWorld();
			GameMenu menu = GameMenu.gameMenu;
			string before = menu.chatText.text;
			// An empty message and a 32-character one are both refused. The input keeps its text
			// and the log stays unchanged, while 31 characters is accepted and clears the input.
			foreach (string msg in new[] { "", new string('x', 32) }) {
				menu.chatInput.text = msg;
				menu.SendChatMessage();
				World.Host.Frame();
				Assert.Equal(msg, menu.chatInput.text);
				Assert.Equal(before, menu.chatText.text);
			}
			menu.chatInput.text = new string('y', 31);
			menu.SendChatMessage();
			Assert.Equal("", menu.chatInput.text);
			// Adds 59 lines on top of whatever is already logged. The log keeps only the last 45,
			// ending with m58, and sizes the text at 50 per line, so 45 × 50 = 2250.
			for (int i = 0; i < 59; i++) {
				menu.AddChatMessage("m" + i + "\n");
			}
			World.Host.Frame();
			string[] lines = menu.chatText.text.TrimEnd('\n').Split('\n');
			Assert.Equal(45, lines.Length);
			Assert.Equal("m58", lines.Last());
			Assert.Equal(45 * 50f, menu.chatText.rectTransform.sizeDelta.y);
		}

		[Fact]
		public void NextMapLoadsTheNewMapWithThePlayersAndTheColour() {
			World.EnterWorld();
			try {
				using (Peer peer = new Peer("Ann")) {
					Assert.True(World.RunUntil(() => Game.game.GetOnlinePlayer(peer.Id) != null));
					Color colour = Player.player.color;
					// Waits for the second map's scene, a new Game and the in-world state, then
					// runs 0.2 s more before checking players, colour and spawn.
					World.Server.NextMap(1);
					Assert.True(World.RunUntil(() => SceneManager.LoadedScene == Game.MAPS[1].sceneId && Game.game != null && World.ClientState == Client.STATE_INWORLD));
					World.Host.Wait(0.2f);
					Assert.Equal("Ann", Game.game.GetOnlinePlayer(peer.Id).username);
					Assert.Equal(colour, Player.player.color);
					Assert.Equal(colour, Player.player.meshObj.material.GetColor("_MainColor"));
					Assert.False(GameMenu.gameMenu.loadingScreen.activeSelf);
					Vector3 pos = Player.player.mtransform.position;
					Assert.True(Mathf.Abs(pos.x) + Mathf.Abs(pos.z) > 0.001f, "the player was not respawned");
				}
			} finally {
				// Returns the server to the first map so the tests that follow start where World
				// expects.
				World.Server.NextMap(0);
				World.RunUntil(() => SceneManager.LoadedScene == Game.MAPS[0].sceneId);
			}
		}

		[Fact]
		public void PauseStopsTheControlsAndResumeHidesTheMenu() {
			World.EnterWorld();
			using (Peer peer = new Peer()) {
				int me = Client.client.GetID();
				try {
					// The forward axis is held for half a second so the player is moving when
					// pause comes in. Both axes are zeroed in finally because Input axes carry
					// over into later tests.
					World.Host.Execute("axis Vertical 1");
					World.Host.Wait(0.5f);
					World.Host.Execute("axis Pause 1");
					World.Host.Frame();
				} finally {
					Input.SetAxis("Vertical", 0f);
					Input.SetAxis("Pause", 0f);
				}
				Assert.True(GameMenu.gameMenu.paused);
				Assert.True(GameMenu.gameMenu.mouseMenu.activeSelf);
				// After the pause, the server must relay a zero, no-jump control state for this
				// client, so pausing also stops the player for others.
				peer.WaitFor(4, p => {
					ServerControlStatePacket.Deconstruct(p, out int pid, out float mx, out float my, out bool jump);
					return pid == me && mx == 0f && my == 0f && !jump;
				});
				World.Host.Execute("click Resume");
				Assert.False(GameMenu.gameMenu.paused);
				Assert.False(GameMenu.gameMenu.mouseMenu.activeSelf);
				// Resume must lock the cursor again.
				Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
			}
		}

		[Fact]
		public void TogglesMarkMuteStopAndPlayAndAreRemembered() {
			World.EnterWorld();
			GameMenu menu = GameMenu.gameMenu;
			try {
				// With both turned off, the buttons read [X], the map track stops, and a death
				// plays no fxDie sound.
				menu.ToggleSound();
				menu.ToggleMusic();
				Assert.Equal("[X] SOUND", menu.soundBtnText.text);
				Assert.Equal("[X] MUSIC", menu.musicBtnText.text);
				Assert.False(menu.mapTrack.isPlaying);
				int mark = World.Mark();
				Player.player.LossMass(1f);
				World.Host.Wait(0.1f);
				Assert.True(menu.deathScreen.activeSelf);
				Assert.DoesNotContain("sound: fxDie", World.Since(mark));
				// Music is turned on and off again, so the preference stored before re-entering is
				// off.
				menu.ToggleMusic();
				Assert.True(menu.mapTrack.isPlaying);
				menu.ToggleMusic();
				// Re-entering builds a new GameMenu, which must read both settings back as off.
				World.EnterWorld();
				Assert.False(GameMenu.gameMenu.sound);
				Assert.False(GameMenu.gameMenu.music);
				Assert.Equal("[X] SOUND", GameMenu.gameMenu.soundBtnText.text);
				Assert.Equal("[X] MUSIC", GameMenu.gameMenu.musicBtnText.text);
				Assert.False(GameMenu.gameMenu.mapTrack.isPlaying);
				GameMenu.gameMenu.ToggleMusic();
				World.EnterWorld();
				Assert.True(GameMenu.gameMenu.mapTrack.isPlaying);
			} finally {
				// Stores both preferences as on so later tests are not muted.
				PlayerPrefs.SetInt("sound", 1);
				PlayerPrefs.SetInt("music", 1);
			}
		}
	}
}
