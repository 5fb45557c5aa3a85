/*
 * Base for blobs that are drawn either by their own MeshRenderer or by PlayerEffectRenderer when
 * that renderer exists and supports image effects. Registering adds the instance to the renderer's
 * list and hides meshObj. Disabling removes it from the list.
 */
using UnityEngine;

namespace GooOnline
{
	public class SlimeRenderable : MonoBehaviour
	{
		public Transform mtransform;
		public MeshRenderer meshObj;
		
		[HideInInspector]
		public Vector3 velocity = Vector3.zero;
		[HideInInspector]
		public int meshQuality = 2;
		[HideInInspector]
		public bool slimeRendering = true;
		
		[HideInInspector]
		public Color color;
		/// <summary>
		/// Guards against adding twice, since both OnEnable and init register.
		/// </summary>
		private bool setup = false;
		
		void OnEnable()
		{
			if (!setup && PlayerEffectRenderer.playerEffectRenderer != null && PlayerEffectRenderer.playerEffectRenderer.supported) {
				setup = true;
				PlayerEffectRenderer.playerEffectRenderer.slimes.Add(this);
				meshObj.gameObject.SetActive(false);
			}
		}
		
		/// <summary>
		/// Clearing setup lets a later OnEnable register the blob again.
		/// </summary>
		void OnDisable()
		{
			if (PlayerEffectRenderer.playerEffectRenderer != null && PlayerEffectRenderer.playerEffectRenderer.supported) {
				setup = false;
				PlayerEffectRenderer.playerEffectRenderer.slimes.Remove(this);
			}
		}
		
		void Start()
		{
			init();
		}
		
		/// <summary>
		/// Repeats the OnEnable registration for blobs whose OnEnable ran while the renderer's
		/// static was still null. Overrides must call base.init.
		/// </summary>
		protected virtual void init()
		{
			if (!setup && PlayerEffectRenderer.playerEffectRenderer != null && PlayerEffectRenderer.playerEffectRenderer.supported) {
				setup = true;
				PlayerEffectRenderer.playerEffectRenderer.slimes.Add(this);
				meshObj.gameObject.SetActive(false);
			}
		}
	}
}
