/*
 * Tracks screen brightness by sampling a random 4x4 block of the rendered frame about every 0.02 s
 * and folding it into a running average. Update requests a sample, OnRenderImage reads the pixels,
 * and the next Update blends them in. needSample and hasSample hand the work between the two
 * calls.
 */
using UnityEngine;

namespace VelviRix.Lighting
{
	public class LightAdaption : MonoBehaviour
	{
		/// <summary>
		/// The value brightness resets to on every enable.
		/// </summary>
		public Vector3 medianBrightness = Vector3.one * 0.5f;
		
		private Vector3 brightness;
		private Texture2D sampleTexture;
		private float lastSampleTime;
		private bool needSample, hasSample;

		private void OnEnable()
		{
			sampleTexture = new Texture2D(4, 4, TextureFormat.ARGB32, false);
			lastSampleTime = Time.time;
			needSample = hasSample = false;
			brightness = medianBrightness;
		}

		private void OnDisable()
		{
			DestroyImmediate(sampleTexture);
		}

		private void Update()
		{
			if (!GooOnline.PlayerEffectRenderer.playerEffectRenderer.supported)
				return;
			
			if (needSample) {
				// if needsample and hassample simultaenously the texture was uploaded successfully
				if (hasSample) {
					// Weighted average with the old value counted 8192 times and each of the 16
					// pixels once. Example: old 0.5 and all pixels 1.0 give (4096 + 16) / 8208 ≈
					// 0.501.
					brightness *= 8192f;
					Color32[] pixels = sampleTexture.GetPixels32();
					int i = pixels.Length;
					Color32 c;
					Vector3 v;
					while (i-- > 0) {
						c = pixels[i];
						v = new Vector3(c.r / 255f,
										c.g / 255f,
										c.b / 255f);
						brightness += v;
					}
					
					brightness /= (8192f + 16f);
					needSample = false;
					hasSample = false;
				}
			} else {
				// lastSampleTime moves forward by exactly 0.02, so time overshot in one frame
				// carries into the next interval.
				float off = Time.time - lastSampleTime - 0.02f;
				if (off > 0f) {
					needSample = true;
					lastSampleTime = Time.time - off;
				}
			}
		}

		private void OnRenderImage(RenderTexture source, RenderTexture destination)
		{
			if (needSample && !hasSample) {
				float resScale = 1f;
				// The range is kept 4 px short of the right and top edges so the 4x4 block fits on
				// screen.
				Rect random = new Rect(Random.Range(0f, Screen.width * resScale - 4f), Random.Range(0f, Screen.height * resScale - 4f), 4f, 4f);
				sampleTexture.ReadPixels(random, 0, 0, false);
				hasSample = true;
			}
			
			Graphics.Blit(source, destination);
		}
	}
}
