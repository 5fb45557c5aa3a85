// A plain stand-in for the Unity engine, which is not part of this project: objects, game objects,
// components, scripts and transforms, with the engine's lifetime rules that the scripts rely on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine {
	[AttributeUsage(AttributeTargets.Field)]
	public class HideInInspector : Attribute {
	}

	/// <summary>
	/// Base of every engine object. A destroyed object compares equal to null, as in the engine.
	/// </summary>
	public class Object {
		string objectName = "";
		internal bool destroyed;

		public virtual string name {
			get => objectName;
			set => objectName = value;
		}

		public static bool operator ==(Object a, Object b) {
			bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
			return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b) => !(a == b);

		public override bool Equals(object other) => other is Object o ? this == o : (other == null && destroyed);

		public override int GetHashCode() => base.GetHashCode();

		public static T Instantiate<T>(T original) where T : Object => (T)(Object)Lifecycle.Clone((GameObject)(Object)original, null, Quaternion.identity);

		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)(Object)Lifecycle.Clone((GameObject)(Object)original, position, rotation);

		/// <summary>
		/// Destroys the object at the end of the frame.
		/// </summary>
		public static void Destroy(Object obj) {
			Lifecycle.DestroyLater(obj);
		}

		public static void DestroyImmediate(Object obj) {
			Lifecycle.DestroyNow(obj);
		}

		/// <summary>
		/// For the host: the live components of type T on scene objects, prefabs left out.
		/// </summary>
		public static List<T> FindObjectsOfType<T>() where T : Component {
			List<T> found = new List<T>();
			foreach (GameObject go in Lifecycle.Objects()) {
				if (!go.isPrefab) {
					foreach (Component c in go.components) {
						if (c is T t) {
							found.Add(t);
						}
					}
				}
			}
			return found;
		}
	}

	public sealed class GameObject : Object {
		public int layer;
		bool active = true;
		bool prefab;
		internal readonly List<Component> components = new List<Component>();
		Transform mtransform;

		public GameObject(string name) : this(name, new Type[0]) {
		}

		/// <summary>
		/// A RectTransform among the types takes the place of the plain Transform.
		/// </summary>
		public GameObject(string name, params Type[] componentTypes) {
			this.name = name;
			mtransform = Array.IndexOf(componentTypes, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
			mtransform.gameObject = this;
			components.Add(mtransform);
			Lifecycle.Register(this);
			foreach (Type t in componentTypes) {
				if (t != typeof(RectTransform)) {
					AddComponent(t);
				}
			}
		}

		public Transform transform => mtransform;
		public bool activeSelf => active;
		public bool activeInHierarchy => active && !destroyed && (mtransform.parent == null || mtransform.parent.gameObject.activeInHierarchy);

		/// <summary>
		/// True for a prefab kept out of the scene, and for everything under one.
		/// </summary>
		public bool isPrefab => prefab || (mtransform.parent != null && mtransform.parent.gameObject.isPrefab);

		/// <summary>
		/// For the host: keeps this object out of the scene. It gets no messages; its clones do.
		/// </summary>
		public void MarkAsPrefab() {
			prefab = true;
			Lifecycle.Refresh(this);
		}

		public void SetActive(bool value) {
			active = value;
			Lifecycle.Refresh(this);
		}

		public T GetComponent<T>() {
			foreach (Component c in components) {
				if (c is T t) {
					return t;
				}
			}
			return default(T);
		}

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

		public Component AddComponent(Type type) {
			Component c = (Component)Activator.CreateInstance(type, true);
			c.gameObject = this;
			components.Add(c);
			Lifecycle.Refresh(this);
			return c;
		}

		internal void SetPrefabCopy(GameObject original) {
			layer = original.layer;
			active = original.active;
		}
	}

	public class Component : Object {
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;

		public override string name {
			get => gameObject.name;
			set => gameObject.name = value;
		}

		public T GetComponent<T>() => gameObject.GetComponent<T>();
	}

	public class Coroutine {
		internal IEnumerator routine;
		internal MonoBehaviour owner;
		internal float resumeTime;
		internal int lastFrame;
	}

	public class WaitForSeconds {
		internal readonly float seconds;

		public WaitForSeconds(float seconds) {
			this.seconds = seconds;
		}
	}

	/// <summary>
	/// Base of the scripts. The engine finds their messages (Awake, Start, Update, ...) by name.
	/// </summary>
	public class MonoBehaviour : Component {
		internal bool awoken, on, started;

		/// <summary>
		/// Runs the routine to its first yield now, then once a frame after Update while its
		/// object stays active; WaitForSeconds holds it for that much game time.
		/// </summary>
		public Coroutine StartCoroutine(IEnumerator routine) {
			Coroutine c = new Coroutine { routine = routine, owner = this };
			Lifecycle.coroutines.Add(c);
			Lifecycle.Step(c);
			return c;
		}
	}

	public class Transform : Component, IEnumerable {
		public Vector3 localPosition = Vector3.zero;
		public Quaternion localRotation = Quaternion.identity;
		public Vector3 localScale = Vector3.one;
		Transform parentTransform;
		internal readonly List<Transform> children = new List<Transform>();

		public Transform parent => parentTransform;

		public IEnumerator GetEnumerator() => children.GetEnumerator();

		/// <summary>
		/// Puts this transform under another (or at the root for null), keeping its local values.
		/// </summary>
		public void SetParent(Transform p) {
			parentTransform?.children.Remove(this);
			parentTransform = p;
			p?.children.Add(this);
			Lifecycle.Refresh(gameObject);
		}

		public Matrix4x4 localToWorldMatrix {
			get {
				Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
				return parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
			}
		}

		public Vector3 position {
			get => parentTransform == null ? localPosition : parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPosition);
			set => localPosition = parentTransform == null ? value : parentTransform.localToWorldMatrix.inverse.MultiplyPoint3x4(value);
		}

		public Quaternion rotation {
			get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
			set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
		}

		public Vector3 eulerAngles {
			get => rotation.eulerAngles;
			set => rotation = Quaternion.Euler(value);
		}

		public Vector3 forward => rotation * Vector3.forward;
		public Vector3 right => rotation * Vector3.right;

		/// <summary>
		/// The scale along each axis through the parents, rotations left aside.
		/// </summary>
		public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

		public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
	}

	public class RectTransform : Transform {
		public Vector2 sizeDelta;
	}

	/// <summary>
	/// The engine's bookkeeping: live objects, script messages, coroutines and destruction.
	/// </summary>
	internal static class Lifecycle {
		static readonly List<GameObject> objects = new List<GameObject>();
		internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
		static readonly List<Object> toDestroy = new List<Object>();
		static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
		internal static bool loading;
		internal static int frame;

		internal static void Register(GameObject go) {
			objects.Add(go);
		}

		internal static List<GameObject> Objects() => new List<GameObject>(objects);

		/// <summary>
		/// The live scripts on scene objects, in the order they were added.
		/// </summary>
		internal static List<MonoBehaviour> Behaviours() {
			List<MonoBehaviour> list = new List<MonoBehaviour>();
			foreach (GameObject go in objects) {
				foreach (Component c in go.components) {
					if (c is MonoBehaviour b && b.on) {
						list.Add(b);
					}
				}
			}
			return list;
		}

		/// <summary>
		/// Finds a message on the script's class or its bases, the most derived first, private
		/// ones included.
		/// </summary>
		static MethodInfo find(Type type, string message, int arguments) {
			if (methods.TryGetValue((type, message), out MethodInfo m)) {
				return m;
			}
			for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType) {
				foreach (MethodInfo candidate in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
					if (candidate.Name == message && candidate.GetParameters().Length == arguments) {
						m = candidate;
						break;
					}
				}
			}
			methods[(type, message)] = m;
			return m;
		}

		internal static bool Has(MonoBehaviour b, string message, int arguments) => find(b.GetType(), message, arguments) != null;

		/// <summary>
		/// Sends a message; an exception in a script is printed and the frame goes on, as in the
		/// engine.
		/// </summary>
		internal static void Send(MonoBehaviour b, string message, params object[] args) {
			MethodInfo m = find(b.GetType(), message, args.Length);
			if (m == null) {
				return;
			}
			try {
				m.Invoke(b, args);
			} catch (TargetInvocationException e) {
				Console.Error.WriteLine(e.InnerException);
			}
		}

		/// <summary>
		/// Brings the scripts under go in line with whether they are live: Awake once and OnEnable
		/// when they become active, OnDisable when they stop, their coroutines ended.
		/// </summary>
		internal static void Refresh(GameObject go) {
			bool live = !loading && go.activeInHierarchy && !go.isPrefab;
			foreach (Component c in go.components.ToArray()) {
				if (c is MonoBehaviour b && !b.destroyed && b.on != live) {
					b.on = live;
					if (live) {
						if (!b.awoken) {
							b.awoken = true;
							Send(b, "Awake");
						}
						Send(b, "OnEnable");
					} else {
						coroutines.RemoveAll(co => co.owner == b);
						Send(b, "OnDisable");
					}
				}
			}
			foreach (Transform child in go.transform.children.ToArray()) {
				Refresh(child.gameObject);
			}
		}

		internal static void Step(Coroutine c) {
			c.lastFrame = frame;
			bool more;
			try {
				more = c.routine.MoveNext();
			} catch (Exception e) {
				// As in the engine, an exception is printed and ends the coroutine.
				Console.Error.WriteLine(e);
				more = false;
			}
			if (!more) {
				coroutines.Remove(c);
				return;
			}
			c.resumeTime = c.routine.Current is WaitForSeconds w ? Time.time + w.seconds : Time.time;
		}

		internal static void StepCoroutines() {
			foreach (Coroutine c in coroutines.ToArray()) {
				if (c.owner.on && c.lastFrame != frame && Time.time >= c.resumeTime) {
					Step(c);
				}
			}
		}

		internal static GameObject Clone(GameObject original, Vector3? position, Quaternion rotation) {
			Dictionary<Object, Object> map = new Dictionary<Object, Object>();
			GameObject root = cloneTree(original, map);
			root.name = original.name + "(Clone)";
			foreach (KeyValuePair<Object, Object> pair in map) {
				if (pair.Key is Component c && !(c is Transform)) {
					copyFields(c, (Component)pair.Value, map);
				}
			}
			if (position.HasValue) {
				root.transform.localPosition = position.Value;
				root.transform.localRotation = rotation;
			}
			Refresh(root);
			return root;
		}

		static GameObject cloneTree(GameObject original, Dictionary<Object, Object> map) {
			GameObject go = new GameObject(original.name, original.transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
			go.SetPrefabCopy(original);
			map[original] = go;
			map[original.transform] = go.transform;
			Transform from = original.transform, to = go.transform;
			to.localPosition = from.localPosition;
			to.localRotation = from.localRotation;
			to.localScale = from.localScale;
			if (from is RectTransform rect) {
				((RectTransform)to).sizeDelta = rect.sizeDelta;
			}
			foreach (Component c in original.components) {
				if (!(c is Transform)) {
					Component copy = (Component)Activator.CreateInstance(c.GetType(), true);
					copy.gameObject = go;
					go.components.Add(copy);
					map[c] = copy;
				}
			}
			foreach (Transform child in from.children) {
				GameObject childCopy = cloneTree(child.gameObject, map);
				setParentQuietly(childCopy.transform, to);
			}
			return go;
		}

		/// <summary>
		/// Moves a transform without sending messages, for clones and destroyed objects.
		/// </summary>
		static void setParentQuietly(Transform child, Transform parent) {
			bool wasLoading = loading;
			loading = true;
			child.SetParent(parent);
			loading = wasLoading;
		}

		/// <summary>
		/// Copies what the engine would serialize: an engine component's fields, a script's public
		/// ones; references into the original's hierarchy point at the clone's own parts.
		/// </summary>
		static void copyFields(Component from, Component to, Dictionary<Object, Object> map) {
			Assembly engine = typeof(Object).Assembly;
			for (Type t = from.GetType(); t != typeof(Component) && t != typeof(MonoBehaviour); t = t.BaseType) {
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
					bool serialized = (t.Assembly == engine || f.IsPublic) && !f.IsInitOnly && (f.Attributes & FieldAttributes.NotSerialized) == 0;
					if (serialized) {
						f.SetValue(to, remap(f.GetValue(from), map));
					}
				}
			}
		}

		static object remap(object value, Dictionary<Object, Object> map) {
			if (value is Object o) {
				return map.TryGetValue(o, out Object copy) ? copy : o;
			}
			if (value is Array array) {
				Array copy = (Array)array.Clone();
				for (int i = 0; i < copy.Length; i++) {
					copy.SetValue(remap(array.GetValue(i), map), i);
				}
				return copy;
			}
			if (value is IList list && value.GetType().IsGenericType) {
				IList copy = (IList)Activator.CreateInstance(value.GetType());
				foreach (object item in list) {
					copy.Add(remap(item, map));
				}
				return copy;
			}
			return value;
		}

		internal static void DestroyLater(Object obj) {
			lock (toDestroy) {
				toDestroy.Add(obj);
			}
		}

		internal static void DestroyPending() {
			Object[] pending;
			lock (toDestroy) {
				pending = toDestroy.ToArray();
				toDestroy.Clear();
			}
			foreach (Object o in pending) {
				DestroyNow(o);
			}
		}

		internal static void DestroyNow(Object obj) {
			if (obj is null || obj.destroyed) {
				return;
			}
			if (obj is GameObject go) {
				foreach (Transform child in go.transform.children.ToArray()) {
					DestroyNow(child.gameObject);
				}
				go.SetActive(false);
				foreach (Component c in go.components) {
					c.destroyed = true;
				}
				setParentQuietly(go.transform, null);
				objects.Remove(go);
			} else if (obj is Component c) {
				if (c is MonoBehaviour b && b.on) {
					b.on = false;
					coroutines.RemoveAll(co => co.owner == b);
					Send(b, "OnDisable");
				}
				c.gameObject.components.Remove(c);
			}
			obj.destroyed = true;
		}

		/// <summary>
		/// Destroys every object, as loading another scene does.
		/// </summary>
		internal static void DestroyAll() {
			foreach (GameObject go in objects.ToArray()) {
				if (go.transform.parent == null) {
					DestroyNow(go);
				}
			}
		}
	}
}
