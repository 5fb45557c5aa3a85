// Plays the engine's part, which is not part of this project: loads scene 0, runs frames of 0.02 s
// paced to real time, takes one typed command a line and prints the screen as it changes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using GooOnline;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Example {
	/// <summary>
	/// Runs the frames and the typed commands: type, pick, click, axis, wait and look.
	/// </summary>
	public class Host {
		public const float FRAME = 0.02f;

		readonly TextWriter output;
		readonly Dictionary<Component, string> shown = new Dictionary<Component, string>();
		readonly Stopwatch clock = Stopwatch.StartNew();
		double nextFrame;
		int loadedScene = -1;

		public Host(TextWriter output) {
			this.output = output;
			AudioSource.Played += s => write("sound: " + s.name);
		}

		void write(string line) {
			lock (output) {
				output.WriteLine(line);
			}
		}

		/// <summary>
		/// Registers the scenes and asks for scene 0; the server address defaults to this machine.
		/// </summary>
		public void Start() {
			if (Environment.GetEnvironmentVariable("SERVER_ADDRESS") == null) {
				Environment.SetEnvironmentVariable("SERVER_ADDRESS", "127.0.0.1");
			}
			Scenes.Register();
			SceneManager.LoadScene(0);
		}

		/// <summary>
		/// One frame, paced so that frames keep to real time, then what changed on the screen.
		/// </summary>
		public void Frame() {
			double now = clock.Elapsed.TotalSeconds;
			if (nextFrame > now) {
				Thread.Sleep(TimeSpan.FromSeconds(nextFrame - now));
			}
			nextFrame = Math.Max(nextFrame, now) + FRAME;
			EngineLoop.RunFrame(FRAME);
			showChanges();
		}

		public void Wait(float seconds) {
			for (float t = 0f; t < seconds && !Application.QuitRequested; t += FRAME) {
				Frame();
			}
		}

		void showChanges() {
			if (SceneManager.LoadedScene != loadedScene) {
				loadedScene = SceneManager.LoadedScene;
				shown.Clear();
				write("scene " + loadedScene + " loaded");
			}
			foreach (Text t in UnityEngine.Object.FindObjectsOfType<Text>()) {
				show(t, t.text.TrimEnd('\n'));
			}
			foreach (Dropdown d in UnityEngine.Object.FindObjectsOfType<Dropdown>()) {
				show(d, string.Join(", ", d.options.Select((o, i) => i + " " + o.text)));
			}
		}

		/// <summary>
		/// Prints what a text or dropdown shows as NAME: what it shows, when it appears or changes.
		/// </summary>
		void show(Component c, string text) {
			if (!c.gameObject.activeInHierarchy) {
				shown.Remove(c);
			} else if (!shown.TryGetValue(c, out string last) || last != text) {
				shown[c] = text;
				write(c.name + ": " + text);
			}
		}

		static T named<T>(string name) where T : Component => UnityEngine.Object.FindObjectsOfType<T>().Find(c => c.name == name);

		/// <summary>
		/// Carries out one typed command.
		/// </summary>
		public void Execute(string line) {
			string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
			if (words.Length == 0) {
				return;
			}
			string arg = words.Length > 1 ? words[1] : "", rest = words.Length > 2 ? words[2] : "";
			switch (words[0]) {
				case "type":
					InputField field = named<InputField>(arg);
					if (field == null) {
						write("no field " + arg);
					} else {
						field.text = rest;
					}
					break;
				case "pick":
					UnityEngine.Object.FindObjectsOfType<Dropdown>().ForEach(d => d.value = int.Parse(arg));
					break;
				case "click":
					click(arg);
					break;
				case "axis":
					// The axis name may hold a space ("Look X"): the value is the last word.
					string axis = (arg + " " + rest).TrimEnd();
					int cut = axis.LastIndexOf(' ');
					Input.SetAxis(axis.Substring(0, cut), float.Parse(axis.Substring(cut + 1), CultureInfo.InvariantCulture));
					break;
				case "wait":
					Wait(float.Parse(arg, CultureInfo.InvariantCulture));
					break;
				case "look":
					look();
					break;
				default:
					write("commands: type FIELD TEXT, pick N, click METHOD, axis NAME VALUE, wait SECONDS, look");
					break;
			}
			showChanges();
		}

		/// <summary>
		/// What a button of the open menu calls.
		/// </summary>
		void click(string method) {
			MonoBehaviour menu = MainMenu.mainMenu != null ? MainMenu.mainMenu : (MonoBehaviour)GameMenu.gameMenu;
			MethodInfo m = menu == null ? null : menu.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.Instance, Type.EmptyTypes);
			if (m == null) {
				write("no button " + method);
				return;
			}
			m.Invoke(menu, null);
		}

		void look() {
			foreach (Graphics.Draw d in Graphics.Drawn) {
				Vector3 p = d.matrix.MultiplyPoint3x4(Vector3.zero);
				write("slime at " + p + " scale " + d.matrix.MultiplyVector(Vector3.right).magnitude.ToString("F2") + " colour " + d.color + " mesh " + d.mesh.name);
			}
			if (Player.player != null) {
				write("player at " + Player.player.mtransform.position + " mass " + Player.player.mass.ToString("F2"));
			}
		}

		/// <summary>
		/// Runs frames and reads standard input until Application.Quit or the end of the input.
		/// </summary>
		public static void Main(string[] args) {
			Host host = new Host(Console.Out);
			ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
			bool ended = false;
			Thread reader = new Thread(() => {
				string l;
				while ((l = Console.ReadLine()) != null) {
					lines.Enqueue(l);
				}
				ended = true;
			}) { IsBackground = true };
			reader.Start();
			host.Start();
			host.Frame();
			while (!Application.QuitRequested) {
				bool allRead = ended;
				if (lines.TryDequeue(out string line)) {
					host.Execute(line);
				} else if (allRead) {
					break;
				}
				host.Frame();
			}
			Environment.Exit(0);
		}
	}
}
