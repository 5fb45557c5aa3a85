using System.Collections;
using UnityEngine;

namespace GooOnline {
	/// <summary>
	/// Coroutine that alternates random probes with checks of the stored closest point, one raycast
	/// per delay seconds. Results stay valid only while hasClosest is true.
	/// </summary>
	public class AttractionFinder {

		// Local
		public Transform ttransform;

		// Uniques
		public LayerMask searchLayerMask;
		public float delay = 0.25f;
		public float sourceRadius = 0.5f;
		public float searchRadius = 1f;

		// Results
		public bool hasClosest;
		public Vector3 closest;
		public Vector3 normal;
		public float distance;

		float currentDistance;

		// Search cycle stuff
		bool validation;

		public IEnumerator Search() {
			while(true) {
				Vector3 orig = ttransform.position;
				Vector3 dir;

				// If we have a closest and we're not waiting we'll validate it
				// Otherwise it's a normal search
				if(!validation) {
					dir = Random.rotationUniform*Vector3.forward;
				} else {
					// Validation pass: aim straight at the stored point. If it has moved out of the
					// probe's reach (searchRadius plus 2.5*sourceRadius from the position), the
					// stored result is dropped and this pass falls back to a random probe.
					dir = closest-orig;
					currentDistance = dir.magnitude;

					if(currentDistance > searchRadius + sourceRadius*2.5f) {
						dir = Random.rotationUniform*Vector3.forward;
						// Start again
						hasClosest = false;
						validation = false;
					} else {
						dir.Normalize();
					}
				}

				// Origin is a little further from the position
				orig += dir*sourceRadius*0.5f;

				RaycastHit rhit;

				// The ray starts half a sourceRadius out, so it reaches searchRadius plus
				// 2*sourceRadius. Distance stores the hit length minus 2*sourceRadius; a 1.5 hit
				// with radius 0.5 gives 0.5.
				if(Physics.Raycast(orig, dir, out rhit, searchRadius + sourceRadius*2f, searchLayerMask)) {
					if(hasClosest) {
						// Both lengths run from the ray's origin: the hit's and the stored point's.
						if(rhit.distance < (closest-orig).magnitude) {
							distance = rhit.distance-sourceRadius*2f;
							closest = rhit.point;
							normal = rhit.normal;
						}
					} else {
						closest = rhit.point;
						distance = rhit.distance-sourceRadius*2f;
						normal = rhit.normal;
					}

					hasClosest = true;
				} else if(hasClosest && validation) {
					// If we validated and nothing closer
					hasClosest = false;
					validation = false;
				}

				// When there is a closest we revalidate over time
				if(hasClosest) {
					// Flip between probe and validation each tick, so a stored point is rechecked
					// every other pass.
					validation = !validation;
				}

				yield return new WaitForSeconds(delay);
			}
		}
	
		/// <summary>
		/// Overrides the search result from outside. The next pass is a random probe, not a
		/// validation.
		/// </summary>
		public void UpdateClosest(Vector3 p, Vector3 n, float d) {
			closest = p;
			normal = n;
			distance = d;
			hasClosest = true;
			validation = false;
		}
	}
}
