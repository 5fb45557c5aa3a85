/*
 * Each frame, turns this object's forward axis along the line from the first camera found at Start
 * to the object, tilted toward biasDir by bias; with no camera at Start it never rotates.
 */
using UnityEngine;

namespace GooOnline {
	public class Billboard : MonoBehaviour {

		public Vector3 biasDir = Vector3.up;
		public float bias;

		Transform mtransform, ctransform;	
		bool gotCamera;

		void Start() {
			mtransform = transform;

			if(Camera.allCamerasCount == 0) {
				gotCamera = false;
				return;
			}
			
			ctransform = Camera.allCameras[0].transform;
			gotCamera = true;
		}

		void Update() {
			if(!gotCamera) {
				return;
			}

			Vector3 dir = (mtransform.position - ctransform.position);

			if(bias > 0f) {
				dir = (dir.normalized + biasDir*bias).normalized;
			}

			// Skips a zero direction, as when the object sits on the camera.
			if(dir.sqrMagnitude > 0f) {
				mtransform.rotation = Quaternion.LookRotation(dir);
			}
		}
	}
}
