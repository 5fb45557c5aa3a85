// A plain stand-in for the Unity engine, which is not part of this project: static axis-aligned
// boxes, spheres, rays and a sphere rigidbody falling under gravity, enough for the scripts.
using System;
using System.Collections.Generic;

namespace UnityEngine {
	public struct RaycastHit {
		public Vector3 point;
		public Vector3 normal;
		public float distance;
		public Collider collider;
	}

	public struct ContactPoint {
		public Vector3 point;
		public Vector3 normal;
	}

	public class Collision {
		public GameObject gameObject;
		public Collider collider;
		public Vector3 relativeVelocity;
		public ContactPoint[] contacts;
	}

	public abstract class Collider : Component {
		/// <summary>
		/// Where a ray from outside first meets the collider; a ray from inside meets nothing.
		/// </summary>
		internal abstract bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit);

		/// <summary>
		/// The distance from p to the surface, negative inside.
		/// </summary>
		internal abstract float SignedDistance(Vector3 p);

		internal bool Live(int layerMask) => gameObject.activeInHierarchy && !gameObject.isPrefab && ((1 << gameObject.layer) & layerMask) != 0;
	}

	/// <summary>
	/// An axis-aligned box: its center and size scaled by the transform, rotation left aside.
	/// </summary>
	public class BoxCollider : Collider {
		public Vector3 center = Vector3.zero;
		public Vector3 size = Vector3.one;

		internal Vector3 Center => transform.TransformPoint(center);

		internal Vector3 HalfSize {
			get {
				Vector3 s = Vector3.Scale(size, transform.lossyScale) * 0.5f;
				return new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
			}
		}

		internal Vector3 ClosestPoint(Vector3 p) {
			Vector3 c = Center, h = HalfSize;
			return new Vector3(Mathf.Clamp(p.x, c.x - h.x, c.x + h.x), Mathf.Clamp(p.y, c.y - h.y, c.y + h.y), Mathf.Clamp(p.z, c.z - h.z, c.z + h.z));
		}

		internal override float SignedDistance(Vector3 p) {
			Vector3 d = p - Center, h = HalfSize;
			Vector3 q = new Vector3(Math.Abs(d.x) - h.x, Math.Abs(d.y) - h.y, Math.Abs(d.z) - h.z);
			Vector3 outside = new Vector3(Mathf.Max(q.x, 0f), Mathf.Max(q.y, 0f), Mathf.Max(q.z, 0f));
			return outside.magnitude + Mathf.Min(Mathf.Max(q.x, Mathf.Max(q.y, q.z)), 0f);
		}

		internal override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit) {
			hit = new RaycastHit();
			Vector3 c = Center, h = HalfSize;
			float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
			Vector3 normal = Vector3.zero;
			for (int axis = 0; axis < 3; axis++) {
				float o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z;
				float d = axis == 0 ? direction.x : axis == 1 ? direction.y : direction.z;
				float lo = (axis == 0 ? c.x - h.x : axis == 1 ? c.y - h.y : c.z - h.z);
				float hi = (axis == 0 ? c.x + h.x : axis == 1 ? c.y + h.y : c.z + h.z);
				if (Math.Abs(d) < 1e-9f) {
					if (o < lo || o > hi) {
						return false;
					}
					continue;
				}
				float t1 = (lo - o) / d, t2 = (hi - o) / d;
				if (t1 > t2) {
					float t = t1; t1 = t2; t2 = t;
				}
				if (t1 > tMin) {
					tMin = t1;
					normal = new Vector3(axis == 0 ? -Math.Sign(d) : 0, axis == 1 ? -Math.Sign(d) : 0, axis == 2 ? -Math.Sign(d) : 0);
				}
				tMax = Math.Min(tMax, t2);
			}
			if (tMin < 0f || tMin > tMax || tMin > maxDistance) {
				return false;
			}
			hit = new RaycastHit { point = origin + direction * tMin, normal = normal, distance = tMin, collider = this };
			return true;
		}
	}

	/// <summary>
	/// A sphere whose radius is scaled by the transform's largest scale.
	/// </summary>
	public class SphereCollider : Collider {
		public Vector3 center = Vector3.zero;
		public float radius = 0.5f;

		internal Vector3 Center => transform.TransformPoint(center);

		internal float Radius {
			get {
				Vector3 s = transform.lossyScale;
				return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
			}
		}

		internal override float SignedDistance(Vector3 p) => (p - Center).magnitude - Radius;

		internal override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit) {
			hit = new RaycastHit();
			Vector3 c = Center, oc = origin - c;
			float r = Radius, b = Vector3.Dot(oc, direction), cc = oc.sqrMagnitude - r * r;
			float disc = b * b - cc;
			if (cc < 0f || disc < 0f) {
				return false;
			}
			float t = -b - (float)Math.Sqrt(disc);
			if (t < 0f || t > maxDistance) {
				return false;
			}
			Vector3 p = origin + direction * t;
			hit = new RaycastHit { point = p, normal = (p - c).normalized, distance = t, collider = this };
			return true;
		}
	}

	/// <summary>
	/// A sphere body (its SphereCollider) moved by its velocity and gravity each fixed step, pushed
	/// out of the boxes it enters.
	/// </summary>
	public class Rigidbody : Component {
		public Vector3 velocity = Vector3.zero;
		[NonSerialized]
		HashSet<Collider> touching = new HashSet<Collider>();

		internal void Step(float dt, List<BoxCollider> boxes) {
			// Gravity acts on every body here, with no mass, drag, useGravity or isKinematic,
			// unlike Unity's Rigidbody, where these can change or stop it.
			velocity.y -= Physics.gravity * dt;
			Vector3 pos = transform.position + velocity * dt;
			SphereCollider sphere = GetComponent<SphereCollider>();
			if (sphere == null) {
				transform.position = pos;
				return;
			}
			float r = sphere.Radius;
			List<Collision> collisions = new List<Collision>();
			// Only boxes push the sphere, so two sphere bodies pass through each other, unlike
			// Unity, where sphere colliders also collide with each other.
			foreach (BoxCollider box in boxes) {
				if (box.gameObject == gameObject) {
					continue;
				}
				Vector3 q = box.ClosestPoint(pos), diff = pos - q, n;
				float d = diff.magnitude, push;
				if (d >= r + 0.001f) {
					continue;
				}
				if (d > 1e-6f) {
					n = diff / d;
					push = r - d;
				} else {
					// The center went inside: leave by the nearest face.
					Vector3 off = pos - box.Center, h = box.HalfSize;
					float[] gaps = { h.x - Math.Abs(off.x), h.y - Math.Abs(off.y), h.z - Math.Abs(off.z) };
					int axis = gaps[0] < gaps[1] ? (gaps[0] < gaps[2] ? 0 : 2) : (gaps[1] < gaps[2] ? 1 : 2);
					float sign = (axis == 0 ? off.x : axis == 1 ? off.y : off.z) >= 0f ? 1f : -1f;
					n = new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
					push = gaps[axis] + r;
					q = pos + n * gaps[axis];
				}
				if (push > 0f) {
					pos += n * push;
				}
				Vector3 relative = velocity;
				float into = Vector3.Dot(velocity, n);
				if (into < 0f) {
					// Only the speed into the face is removed, with no bounce or friction, unlike
					// Unity, which applies the colliders' physic materials.
					velocity -= n * into;
				}
				collisions.Add(new Collision { gameObject = box.gameObject, collider = box, relativeVelocity = relative, contacts = new[] { new ContactPoint { point = q, normal = n } } });
			}
			transform.position = pos;
			HashSet<Collider> now = new HashSet<Collider>();
			foreach (Collision c in collisions) {
				now.Add(c.collider);
				string message = touching.Contains(c.collider) ? "OnCollisionStay" : "OnCollisionEnter";
				foreach (Component script in gameObject.components.ToArray()) {
					// Disabled scripts get no collision message here, while Unity also sends
					// collision messages to disabled MonoBehaviours.
					if (script is MonoBehaviour b && b.on) {
						Lifecycle.Send(b, message, c);
					}
				}
			}
			// Boxes no longer touched are dropped from the set without any OnCollisionExit, which
			// Unity sends when a contact ends.
			touching = now;
		}
	}

	public static class Physics {
		/// <summary>
		/// A fixed downward strength, unlike Unity's Physics.gravity, which is a settable Vector3.
		/// </summary>
		public const float gravity = 9.81f;

		static List<Collider> colliders(int layerMask) {
			List<Collider> list = new List<Collider>();
			foreach (GameObject go in Lifecycle.Objects()) {
				foreach (Component c in go.components) {
					if (c is Collider col && col.Live(layerMask)) {
						list.Add(col);
					}
				}
			}
			return list;
		}

		/// <summary>
		/// The nearest hit within maxDistance on an active collider whose layer is in the mask.
		/// </summary>
		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) {
			hitInfo = new RaycastHit();
			Vector3 dir = direction.normalized;
			bool found = false;
			foreach (Collider c in colliders(layerMask)) {
				if (c.Raycast(origin, dir, maxDistance, out RaycastHit hit) && (!found || hit.distance < hitInfo.distance)) {
					hitInfo = hit;
					found = true;
				}
			}
			return found;
		}

		/// <summary>
		/// The colliders the sphere touches, nearest surface first.
		/// </summary>
		public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) {
			List<(float, Collider)> hits = new List<(float, Collider)>();
			foreach (Collider c in colliders(layerMask)) {
				float d = c.SignedDistance(position);
				if (d <= radius) {
					hits.Add((d, c));
				}
			}
			hits.Sort((a, b) => a.Item1.CompareTo(b.Item1));
			return hits.ConvertAll(h => h.Item2).ToArray();
		}

		/// <summary>
		/// One fixed step of every live rigidbody against the static boxes.
		/// </summary>
		internal static void Step(float dt) {
			List<BoxCollider> boxes = new List<BoxCollider>();
			foreach (Collider c in colliders(~0)) {
				if (c is BoxCollider box) {
					boxes.Add(box);
				}
			}
			foreach (GameObject go in Lifecycle.Objects()) {
				Rigidbody body = go.GetComponent<Rigidbody>();
				if (body != null && go.activeInHierarchy && !go.isPrefab) {
					body.Step(dt, boxes);
				}
			}
		}
	}
}
