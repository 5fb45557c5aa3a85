// Plays the engine's part, which is not part of this project: the scenes that the engine would load
// from scene files, built in code on the engine stand-in. Art is a blank placeholder.
using System;
using GooOnline;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Example {
	/// <summary>
	/// Build index 0 is the main menu; 1 to 3 are the maps of Game.MAPS. Each object is named
	/// after the script field that holds it.
	/// </summary>
	public static class Scenes {
		/// <summary>
		/// Masks are built from these by shifting, so terrain alone gives 1 &lt;&lt; 8 = 256, drops
		/// alone 1 &lt;&lt; 10 = 1024, and drops plus the player 1024 | 512 = 1536.
		/// </summary>
		public const int TERRAIN_LAYER = 8, PLAYER_LAYER = 9, GOO_LAYER = 10;

		/// <summary>
		/// Build index 0 builds the main menu, and each map's sceneId builds an arena whose
		/// half-width grows with mapId: mapId 1 gives 8 + 2 = 10 metres. The size is a fresh local
		/// on each pass, so every lambda keeps its own map's size.
		/// </summary>
		public static void Register() {
			SceneManager.RegisterScene(0, buildMainMenu);
			foreach (MapDefine map in Game.MAPS) {
				int size = 8 + 2 * map.mapId;
				SceneManager.RegisterScene(map.sceneId, () => buildMap(size));
			}
		}

		/// <summary>
		/// A null parent leaves the object at the root, and SceneManager.LoadPending refreshes root
		/// objects once the build returns.
		/// </summary>
		static GameObject make(string name, Transform parent, params Type[] types) {
			GameObject go = new GameObject(name, types);
			if (parent != null) {
				go.transform.SetParent(parent);
			}
			return go;
		}

		/// <summary>
		/// UI pieces get a RectTransform before their component is added.
		/// </summary>
		static T ui<T>(string name, Transform parent) where T : Component => make(name, parent, typeof(RectTransform)).AddComponent<T>();

		static Text text(string name, Transform parent, string value) {
			Text t = ui<Text>(name, parent);
			t.text = value;
			return t;
		}

		/// <summary>
		/// These fields are filled during the load, before the next RunFrame sends Start, so the
		/// script sees them already set. The object names match what the host's type and pick
		/// commands look for.
		/// </summary>
		static void buildMainMenu() {
			GameObject canvas = make("MainMenu", null, typeof(RectTransform));
			canvas.AddComponent<Canvas>();
			MainMenu menu = canvas.AddComponent<MainMenu>();
			menu.region = ui<Dropdown>("region", canvas.transform);
			menu.nameInput = ui<InputField>("nameInput", canvas.transform);
			menu.status = text("status", canvas.transform, "");
		}

		/// <summary>
		/// Terrain pieces have a collider but no rigidbody, and sit on TERRAIN_LAYER so every
		/// attractionLayerMask set below finds them.
		/// </summary>
		static void box(string name, Vector3 position, Vector3 size) {
			GameObject go = make(name, null);
			go.layer = TERRAIN_LAYER;
			go.transform.localPosition = position;
			go.AddComponent<BoxCollider>().size = size;
		}

		static MeshRenderer mesh(string name, Transform parent) {
			MeshRenderer r = make(name, parent).AddComponent<MeshRenderer>();
			r.sharedMaterial = new Material { name = name };
			return r;
		}

		static AudioSource sound(string name, Transform parent) => make(name, parent).AddComponent<AudioSource>();

		/// <summary>
		/// A body on a layer with a sphere, a rigidbody where it moves, and the script.
		/// </summary>
		static T blob<T>(string name, int layer, bool moves) where T : SlimeRenderable {
			GameObject go = make(name, null);
			go.layer = layer;
			go.AddComponent<SphereCollider>();
			// Only moving bodies get a Rigidbody; drops are built with moves false and stay put.
			if (moves) {
				go.AddComponent<Rigidbody>();
			}
			T s = go.AddComponent<T>();
			// The host's look command reads the player's position through this field.
			s.mtransform = go.transform;
			s.meshObj = mesh("meshObj", go.transform);
			return s;
		}

		/// <summary>
		/// A plain arena: a floor, four walls around it, size metres from the centre, and a ceiling
		/// resting on the walls, so that nothing climbs out.
		/// </summary>
		static void buildMap(int size) {
			// With size 10, the floor is 22 by 22 with its top at y 0. The north and south walls
			// stand at z ±10.5 and span y -1 to 5. The east and west walls are 20 long and fit
			// between them. The ceiling spans y 5 to 6 and rests on the wall tops.
			box("floor", new Vector3(0f, -0.5f, 0f), new Vector3(2f * size + 2f, 1f, 2f * size + 2f));
			box("wallNorth", new Vector3(0f, 2f, size + 0.5f), new Vector3(2f * size + 2f, 6f, 1f));
			box("wallSouth", new Vector3(0f, 2f, -size - 0.5f), new Vector3(2f * size + 2f, 6f, 1f));
			box("wallEast", new Vector3(size + 0.5f, 2f, 0f), new Vector3(1f, 6f, 2f * size));
			box("wallWest", new Vector3(-size - 0.5f, 2f, 0f), new Vector3(1f, 6f, 2f * size));
			box("ceiling", new Vector3(0f, 5.5f, 0f), new Vector3(2f * size + 2f, 1f, 2f * size + 2f));

			// The player's scripts run before the game's, so a drop it eats is unloaded that frame.
			buildPlayer();
			Game game = make("Game", null).AddComponent<Game>();
			game.spawnPoints = new Transform[4];
			// The four points are (3, 2, 3), (-3, 2, 3), (3, 2, -3) and (-3, 2, -3), one per
			// quadrant. They stay inside the arena for any size above 3.
			for (int i = 0; i < 4; i++) {
				game.spawnPoints[i] = make("spawnPoint" + i, null).transform;
				game.spawnPoints[i].localPosition = new Vector3(i % 2 == 0 ? 3f : -3f, 2f, i < 2 ? 3f : -3f);
			}

			OnlinePlayer op = blob<OnlinePlayer>("onlinePlayerPrefab", GOO_LAYER, true);
			op.body = op.GetComponent<Rigidbody>();
			op.shadowMeshObj = mesh("shadowMeshObj", op.transform);
			// Online bodies are drawn toward terrain only; unlike the AI they get no goo mask
			// here.
			op.attractionLayerMask = 1 << TERRAIN_LAYER;
			op.fxJump = sound("fxJump", op.transform);
			op.fxDie = sound("fxDie", op.transform);
			make("namePlate", op.transform).AddComponent<Billboard>();
			op.gameObject.MarkAsPrefab();
			game.onlinePlayerPrefab = op.gameObject;

			GooDrop drop = blob<GooDrop>("gooDropPrefab", GOO_LAYER, false);
			drop.gameObject.MarkAsPrefab();
			game.gooDropPrefab = drop.gameObject;

			OnlineAI ai = blob<OnlineAI>("aiPrefab", GOO_LAYER, true);
			ai.body = ai.GetComponent<Rigidbody>();
			ai.shadowMeshObj = mesh("shadowMeshObj", ai.transform);
			ai.attractionLayerMask = 1 << TERRAIN_LAYER;
			// Its own overlap hits itself too, which it passes over.
			ai.gooLayerMask = (1 << GOO_LAYER) | (1 << PLAYER_LAYER);
			ai.fxJump = sound("fxJump", ai.transform);
			ai.fxConsume = sound("fxConsume", ai.transform);
			ai.fxDie = sound("fxDie", ai.transform);
			ai.gameObject.MarkAsPrefab();
			game.aiPrefab = ai.gameObject;

			buildGameMenu();
		}

		static void buildGameMenu() {
			GameObject canvas = make("GameMenu", null, typeof(RectTransform));
			canvas.AddComponent<Canvas>();
			GameMenu menu = canvas.AddComponent<GameMenu>();
			menu.mouseMenu = make("mouseMenu", canvas.transform, typeof(RectTransform));
			// The box texts start unticked. The host prints a text only while it is active in the
			// hierarchy, so loadingText and deathScreenText appear only when their screens are
			// shown.
			menu.musicBtnText = text("musicBtnText", menu.mouseMenu.transform, "[ ] MUSIC");
			menu.soundBtnText = text("soundBtnText", menu.mouseMenu.transform, "[ ] SOUND");
			menu.inGameScreen = make("inGameScreen", canvas.transform, typeof(RectTransform));
			menu.chatText = text("chatText", menu.inGameScreen.transform, "");
			menu.chatInput = ui<InputField>("chatInput", menu.inGameScreen.transform);
			menu.scoreText = text("scoreText", menu.inGameScreen.transform, "");
			menu.nearPlayerText = text("nearPlayerText", menu.inGameScreen.transform, "");
			menu.serverInfoText = text("serverInfoText", menu.inGameScreen.transform, "");
			menu.loadingScreen = make("loadingScreen", canvas.transform, typeof(RectTransform));
			text("loadingText", menu.loadingScreen.transform, "Loading...");
			menu.deathScreen = make("deathScreen", canvas.transform, typeof(RectTransform));
			menu.deathScreenText = text("deathScreenText", menu.deathScreen.transform, "");
			menu.mapTrack = sound("mapTrack", canvas.transform);
		}

		static void buildPlayer() {
			Player player = blob<Player>("Player", PLAYER_LAYER, true);
			// It starts one metre above the floor's top face, at the arena centre between the
			// spawn points.
			player.transform.localPosition = new Vector3(0f, 1f, 0f);
			player.body = player.GetComponent<Rigidbody>();
			player.shadowMeshObj = mesh("shadowMeshObj", player.transform);
			player.attractionLayerMask = 1 << TERRAIN_LAYER;
			player.gooLayerMask = 1 << GOO_LAYER;
			player.fxJump = sound("fxJump", player.transform);
			player.fxConsume = sound("fxConsume", player.transform);
			player.fxDie = sound("fxDie", player.transform);
			// The camera hangs from a pivot under the player, and the effect renderer sits on the
			// camera, because RunFrame renders through the cameras each frame.
			player.cameraPivot = make("cameraPivot", player.transform).transform;
			GameObject cam = make("cameraTransform", player.cameraPivot);
			player.cameraTransform = cam.transform;
			cam.AddComponent<Camera>();
			PlayerEffectRenderer effects = cam.AddComponent<PlayerEffectRenderer>();
			effects.playerEffectMeshes = new[] { new Mesh { name = "low" }, new Mesh { name = "medium" }, new Mesh { name = "high" } };
			effects.playerEffectMat = new Material { name = "playerEffect" };
			effects.shadowEffectMat = new Material { name = "shadowEffect" };
			cam.AddComponent<VelviRix.Lighting.LightAdaption>();
		}
	}
}
