/*
 * Drives the main menu either by typing and clicking through World.Host.Execute or by calling
 * MainMenu methods directly. It then checks the status text, the scene that is loaded, the client
 * state or the quit flag. Tests that change the server's version or the SERVER_ADDRESS environment
 * variable restore them in finally blocks, so later tests connect to a normal server.
 */
using System.Linq;
using System.Threading;
using GooOnline;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests {
	/// <summary>
	/// Jobs 1, 2, 4, 16 and 17: the main menu, connecting, refused connections, quit and exit.
	/// </summary>
	public class MenuTests {
		[Fact]
		public void MainMenuListsRegionsAndShowsTheDisconnectMessageOnce() {
			World.AtMainMenu();
			// The message set on Game is shown by the next main menu load. The second load shows
			// an empty status, so it is shown once.
			Game.gameToMenuMessage = "Bye";
			SceneManager.LoadScene(0);
			World.Host.Wait(0.1f);
			Assert.Equal(Client.REGIONS.Select(r => r.name), MainMenu.mainMenu.region.options.Select(o => o.text));
			Assert.Equal("Bye", MainMenu.mainMenu.status.text);
			SceneManager.LoadScene(0);
			World.Host.Wait(0.1f);
			Assert.Equal("", MainMenu.mainMenu.status.text);
		}

		[Fact]
		public void PlayConnectsWithAName() {
			World.AtMainMenu();
			int mark = World.Mark();
			World.Host.Execute("type nameInput Bob");
			World.Host.Execute("click Play");
			Assert.Contains("status: Connecting...", World.Since(mark));
			Assert.True(World.RunUntil(() => SceneManager.LoadedScene == Game.MAPS[0].sceneId));
		}

		[Fact]
		public void PlayRefusesNamesOutOfBoundsAndReportsAnUnreachableServer() {
			World.AtMainMenu();
			// An empty name and a 13-character one get the same refusal, and Play stops there.
			foreach (string name in new[] { "", "ThirteenChars" }) {
				MainMenu.mainMenu.nameInput.text = name;
				MainMenu.mainMenu.Play();
				Assert.Equal("<color=red>Name must be between 1-12 characters long.</color>", MainMenu.mainMenu.status.text);
			}
			try {
				System.Environment.SetEnvironmentVariable("SERVER_ADDRESS", "127.0.0.2");
				MainMenu.mainMenu.nameInput.text = "TwelveChars!";
				MainMenu.mainMenu.Play();
			} finally {
				System.Environment.SetEnvironmentVariable("SERVER_ADDRESS", "127.0.0.1");
			}
			Assert.Equal("<color=red>Error connecting to server.</color>", MainMenu.mainMenu.status.text);
		}

		[Fact]
		public void RefusedVersionAndBrokenConnectionReturnToTheMainMenuWithAMessage() {
			try {
				// A server expecting VERSION + 1 refuses this client's handshake, and the client
				// returns to the menu with a status starting "Incorrect client version".
				World.RestartServer(Client.VERSION + 1);
				World.AtMainMenu();
				World.Host.Execute("type nameInput Old");
				World.Host.Execute("click Play");
				Assert.True(World.RunUntil(() => MainMenu.mainMenu != null && MainMenu.mainMenu.status.text.StartsWith("Incorrect client version")));
				World.RestartServer(Client.VERSION);
				World.EnterWorld();
				World.Server.Stop();
				// With the server stopped, the client must reach STATE_MENUIDLE within 2000 ms.
				Assert.True(SpinWait.SpinUntil(() => World.ClientState == Client.STATE_MENUIDLE, 2000));
				// A send on the closed connection fails late, before the menu has shown the message.
				Client.client.Send(ClientStatePacket.Construct(Packet.CLIENT_STATE_NOTIMEOUT));
				// Waits 200 ms so the send's failure arrives before the menu scene is checked.
				Thread.Sleep(200);
				Assert.True(World.RunUntil(() => SceneManager.LoadedScene == 0 && MainMenu.mainMenu != null));
				// A frame is run so the menu has set its status before it is read.
				World.Host.Frame();
				Assert.Equal("Disconnected due to error communicating with server.", MainMenu.mainMenu.status.text);
			} finally {
				World.StartServer(Client.VERSION);
			}
		}

		[Fact]
		public void QuitDisconnectsBackToTheMainMenu() {
			World.EnterWorld();
			using (Peer peer = new Peer()) {
				int me = Client.client.GetID();
				World.Host.Execute("click Quit");
				peer.WaitFor(5, p => p[1] == me && p[2] == Packet.PLAYER_STATE_DISCONNECTED);
				Assert.True(World.RunUntil(() => SceneManager.LoadedScene == 0 && MainMenu.mainMenu != null));
			}
		}

		[Fact]
		public void ExitQuitsTheApplication() {
			World.AtMainMenu();
			World.Host.Execute("click Exit");
			Assert.True(Application.QuitRequested);
			Application.QuitRequested = false;
		}
	}
}
