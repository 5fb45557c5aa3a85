// A plain stand-in for the Unity engine, which is not part of this project: the frame loop a host
// runs, time, input axes, the cursor, scene loading, quitting, saved preferences and the log.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.SceneManagement;

namespace UnityEngine {
	public static class Time {
		public static float time { get; internal set; }
		public static float deltaTime { get; internal set; }
		public static float fixedDeltaTime = 0.02f;
	}

	/// <summary>
	/// Axes hold what the host set for them, 0 otherwise.
	/// </summary>
	public static class Input {
		static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

		public static float GetAxis(string axisName) {
			lock (axes) {
				return axes.TryGetValue(axisName, out float v) ? v : 0f;
			}
		}

		/// <summary>
		/// For the host: holds the axis at this value until changed.
		/// </summary>
		public static void SetAxis(string axisName, float value) {
			lock (axes) {
				axes[axisName] = value;
			}
		}
	}

	public enum CursorLockMode {
		None,
		Locked
	}

	public static class Cursor {
		public static bool visible = true;
		public static CursorLockMode lockState = CursorLockMode.None;
	}

	public static class Application {
		/// <summary>
		/// For the host: set once Quit was called.
		/// </summary>
		public static bool QuitRequested { get; set; }

		public static void Quit() {
			QuitRequested = true;
		}
	}

	public static class Debug {
		public static void Log(object message) {
			Console.WriteLine(message);
		}
	}

	/// <summary>
	/// Integer preferences kept in a file, so that they last to the next run.
	/// </summary>
	public static class PlayerPrefs {
		static Dictionary<string, int> values;
		static string loadedFrom;

		/// <summary>
		/// For the host: the file the preferences are kept in.
		/// </summary>
		public static string FilePath { get; set; } = Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.txt");

		static Dictionary<string, int> load() {
			if (values == null || loadedFrom != FilePath) {
				values = new Dictionary<string, int>();
				loadedFrom = FilePath;
				if (File.Exists(FilePath)) {
					foreach (string line in File.ReadAllLines(FilePath)) {
						int eq = line.LastIndexOf('=');
						if (eq > 0 && int.TryParse(line.Substring(eq + 1), out int v)) {
							values[line.Substring(0, eq)] = v;
						}
					}
				}
			}
			return values;
		}

		public static bool HasKey(string key) => load().ContainsKey(key);

		public static int GetInt(string key) => load().TryGetValue(key, out int v) ? v : 0;

		public static void SetInt(string key, int value) {
			load()[key] = value;
			List<string> lines = new List<string>();
			foreach (KeyValuePair<string, int> pair in values) {
				lines.Add(pair.Key + "=" + pair.Value);
			}
			File.WriteAllLines(FilePath, lines);
		}
	}

	/// <summary>
	/// For the host: runs the engine's frames.
	/// </summary>
	public static class EngineLoop {
		static float fixedTimeLeft;

		/// <summary>
		/// One frame: fixed steps for the game time that passed, Start where due, Update on every
		/// active script, coroutines, OnRenderImage on the cameras, the end-of-frame destroys, then
		/// a scene load that was asked for.
		/// </summary>
		public static void RunFrame(float deltaTime) {
			Lifecycle.frame++;
			Time.time += deltaTime;
			foreach (MonoBehaviour b in Lifecycle.Behaviours()) {
				if (b.on && !b.started) {
					b.started = true;
					Lifecycle.Send(b, "Start");
				}
			}
			fixedTimeLeft += deltaTime;
			Time.deltaTime = Time.fixedDeltaTime;
			while (fixedTimeLeft >= Time.fixedDeltaTime - 1e-5f) {
				fixedTimeLeft -= Time.fixedDeltaTime;
				sendAll("FixedUpdate");
				Physics.Step(Time.fixedDeltaTime);
			}
			Time.deltaTime = deltaTime;
			sendAll("Update");
			Lifecycle.StepCoroutines();
			Camera.RenderAll();
			Lifecycle.DestroyPending();
			SceneManager.LoadPending();
		}

		static void sendAll(string message) {
			foreach (MonoBehaviour b in Lifecycle.Behaviours()) {
				if (b.on && b.started) {
					Lifecycle.Send(b, message);
				}
			}
		}
	}
}

namespace UnityEngine.SceneManagement {
	public static class SceneManager {
		static readonly Dictionary<int, Action> scenes = new Dictionary<int, Action>();
		static int pending = -1;

		/// <summary>
		/// For the host: the build index of the scene last loaded, -1 before any.
		/// </summary>
		public static int LoadedScene { get; private set; } = -1;

		/// <summary>
		/// For the host: the code that builds the scene with this build index.
		/// </summary>
		public static void RegisterScene(int buildIndex, Action build) {
			scenes[buildIndex] = build;
		}

		/// <summary>
		/// Loads the scene at the end of this frame: the old scene's objects are destroyed and the
		/// new one built.
		/// </summary>
		public static void LoadScene(int sceneBuildIndex) {
			pending = sceneBuildIndex;
		}

		internal static void LoadPending() {
			int index = pending;
			pending = -1;
			if (index < 0) {
				return;
			}
			Lifecycle.DestroyAll();
			Lifecycle.loading = true;
			try {
				scenes[index]();
			} finally {
				Lifecycle.loading = false;
			}
			LoadedScene = index;
			foreach (GameObject go in Lifecycle.Objects()) {
				if (go.transform.parent == null) {
					Lifecycle.Refresh(go);
				}
			}
		}
	}
}
