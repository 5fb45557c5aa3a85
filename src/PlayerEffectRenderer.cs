/*
 * Draws registered slimes as a screen-space image effect. The frame is copied to the destination
 * first. Then each slime with slimeRendering set is drawn over it with the mesh for its
 * meshQuality, with the frame as _MainTex and that slime's colour, transform and velocity.
 */
using UnityEngine;
using System.Collections.Generic;

namespace GooOnline
{
	public class PlayerEffectRenderer : MonoBehaviour
	{
		public static PlayerEffectRenderer playerEffectRenderer;
		
		public Mesh[] playerEffectMeshes;
		public Material playerEffectMat;
		public Material shadowEffectMat;
		/// <summary>
		/// When false, slimes do not register here and keep their own meshObj visible.
		/// </summary>
		public bool supported;
		
		public List<SlimeRenderable> slimes = new List<SlimeRenderable>();
		
		void Awake()
		{
			playerEffectRenderer = this;
			supported = SystemInfo.supportsImageEffects;
		}
		
		void OnRenderImage(RenderTexture src, RenderTexture dst)
		{
			int i = slimes.Count;
			
			if (i == 0) {
				Graphics.Blit(src, dst);
				return;
			}
			
			// render once to ensure that render image order matches
			// calling this method and clears dst
			Graphics.Blit(src, dst);
			
			Graphics.SetRenderTarget(dst);
			
			playerEffectMat.SetTexture("_MainTex", src);
			
			// Walks the list backwards. Entries with slimeRendering off are skipped but stay
			// registered.
			while (i-- > 0) {
				SlimeRenderable sr = slimes[i];
				if (!sr.slimeRendering)
					continue;
				
				playerEffectMat.SetColor("_MainColor", sr.color);
				playerEffectMat.SetMatrix("_Object2World", sr.mtransform.localToWorldMatrix);
				playerEffectMat.SetVector("_Velocity", sr.velocity);
				
				playerEffectMat.SetPass(0);
				// The mesh is indexed by the slime's meshQuality, so playerEffectMeshes needs an
				// entry for every quality value in use.
				Graphics.DrawMeshNow(playerEffectMeshes[sr.meshQuality], sr.mtransform.localToWorldMatrix, 0);
			}
		}
	}
}
