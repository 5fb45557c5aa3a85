// A plain stand-in for the Unity engine, which is not part of this project: cameras, pixel buffers,
// materials, meshes and sounds. Nothing is rasterized; draws are recorded for the host to show.
using System;
using System.Collections.Generic;

namespace UnityEngine {
	public static class SystemInfo {
		public static bool supportsImageEffects => true;
	}

	public static class Screen {
		public static int width = 160;
		public static int height = 90;
	}

	public enum TextureFormat {
		ARGB32
	}

	public class Mesh : Object {
	}

	/// <summary>
	/// Keeps the values set on it by name.
	/// </summary>
	public class Material : Object {
		readonly Dictionary<string, object> values = new Dictionary<string, object>();

		public Material() {
		}

		public Material(Material source) {
			name = source.name;
			values = new Dictionary<string, object>(source.values);
		}

		public void SetColor(string name, Color value) => values[name] = value;
		public void SetTexture(string name, Object value) => values[name] = value;
		public void SetMatrix(string name, Matrix4x4 value) => values[name] = value;
		public void SetVector(string name, Vector4 value) => values[name] = value;

		public Color GetColor(string name) => values.TryGetValue(name, out object v) && v is Color c ? c : new Color(0f, 0f, 0f, 0f);

		/// <summary>
		/// Makes this the material that the next DrawMeshNow draws with.
		/// </summary>
		public bool SetPass(int pass) {
			Graphics.passMaterial = this;
			return true;
		}
	}

	public class MeshRenderer : Component {
		public Material sharedMaterial;
		[NonSerialized]
		bool ownMaterial;

		/// <summary>
		/// The renderer's own copy of its material, made on first use as the engine does.
		/// </summary>
		public Material material {
			get {
				if (!ownMaterial && sharedMaterial != null) {
					sharedMaterial = new Material(sharedMaterial);
					ownMaterial = true;
				}
				return sharedMaterial;
			}
			set {
				sharedMaterial = value;
				ownMaterial = true;
			}
		}
	}

	public class Canvas : Component {
	}

	public class RenderTexture : Object {
		public readonly int width, height;
		internal readonly Color32[] pixels;

		/// <summary>
		/// The target that ReadPixels reads and draws go to.
		/// </summary>
		public static RenderTexture active;

		public RenderTexture(int width, int height, int depth) {
			this.width = width;
			this.height = height;
			pixels = new Color32[width * height];
		}

		/// <summary>
		/// For the host: fills every pixel with the colour.
		/// </summary>
		public void Fill(Color color) {
			Array.Fill(pixels, (Color32)color);
		}
	}

	public class Texture2D : Object {
		public readonly int width, height;
		readonly Color32[] pixels;

		public Texture2D(int width, int height, TextureFormat format, bool mipChain) {
			this.width = width;
			this.height = height;
			pixels = new Color32[width * height];
		}

		/// <summary>
		/// Copies the source rectangle of the active render texture to (destX, destY).
		/// </summary>
		public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) {
			RenderTexture rt = RenderTexture.active;
			for (int y = 0; y < (int)source.height && destY + y < height; y++) {
				for (int x = 0; x < (int)source.width && destX + x < width; x++) {
					int sx = (int)source.x + x, sy = (int)source.y + y;
					if (sx >= 0 && sy >= 0 && sx < rt.width && sy < rt.height) {
						pixels[(destY + y) * width + destX + x] = rt.pixels[sy * rt.width + sx];
					}
				}
			}
		}

		public Color32[] GetPixels32() => (Color32[])pixels.Clone();
	}

	public static class Graphics {
		internal static Material passMaterial;

		/// <summary>
		/// For the host: one DrawMeshNow of the last frame.
		/// </summary>
		public struct Draw {
			public Mesh mesh;
			public Matrix4x4 matrix;
			public Color color;
		}

		/// <summary>
		/// For the host: what DrawMeshNow drew in the last frame.
		/// </summary>
		public static List<Draw> Drawn { get; private set; } = new List<Draw>();

		static List<Draw> drawing = new List<Draw>();

		public static void Blit(RenderTexture source, RenderTexture dest) {
			Array.Copy(source.pixels, dest.pixels, Math.Min(source.pixels.Length, dest.pixels.Length));
		}

		public static void SetRenderTarget(RenderTexture rt) {
			RenderTexture.active = rt;
		}

		public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix, int materialIndex) {
			drawing.Add(new Draw { mesh = mesh, matrix = matrix, color = passMaterial != null ? passMaterial.GetColor("_MainColor") : Color.white });
		}

		internal static void EndFrame() {
			Drawn = drawing;
			drawing = new List<Draw>();
		}
	}

	public class Camera : Component {
		public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 1f);
		[NonSerialized]
		RenderTexture frame, effect;

		public static Camera[] allCameras => FindObjectsOfType<Camera>().FindAll(c => c.gameObject.activeInHierarchy).ToArray();
		public static int allCamerasCount => allCameras.Length;

		/// <summary>
		/// Renders every active camera: its frame is cleared to the background colour, then each
		/// active script on it with OnRenderImage gets (source, destination) in turn.
		/// </summary>
		internal static void RenderAll() {
			foreach (Camera cam in allCameras) {
				cam.frame = cam.frame ?? new RenderTexture(Screen.width, Screen.height, 0);
				cam.effect = cam.effect ?? new RenderTexture(Screen.width, Screen.height, 0);
				cam.frame.Fill(cam.backgroundColor);
				RenderTexture source = cam.frame, dest = cam.effect;
				foreach (Component c in cam.gameObject.components.ToArray()) {
					if (c is MonoBehaviour b && b.on && Lifecycle.Has(b, "OnRenderImage", 2)) {
						RenderTexture.active = source;
						Lifecycle.Send(b, "OnRenderImage", source, dest);
						RenderTexture t = source;
						source = dest;
						dest = t;
					}
				}
			}
			RenderTexture.active = null;
			Graphics.EndFrame();
		}
	}

	public class AudioSource : Component {
		public bool isPlaying { get; private set; }

		/// <summary>
		/// For the host: told of each Play.
		/// </summary>
		public static event Action<AudioSource> Played;

		public void Play() {
			isPlaying = true;
			Played?.Invoke(this);
		}

		public void Stop() {
			isPlaying = false;
		}
	}
}
