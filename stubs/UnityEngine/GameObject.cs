// Stand-in for UnityEngine.GameObject, Component, Behaviour and MonoBehaviour: hierarchy,
// activation, AddComponent/GetComponent(s) and the messages (Awake, OnEnable, Start, OnDisable,
// OnDestroy) sent by name as Unity does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfField = true, keepOnLoad, assetRoot;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { ActivateTree(); }
        public GameObject(string name, params Type[] types) : this(name)
        {
            foreach (Type t in types) AddComponent(t);
        }
        internal GameObject(string name, bool asset)
        {
            this.name = name;
            assetRoot = asset;
            transform = new Transform();
            transform.Attach(this);
            All.Add(this);
        }

        // A prefab in the game's assets: outside the scene, it gets no messages.
        internal static GameObject Asset(string name) => new GameObject(name, true);
        internal bool isAsset => transform.root.gameObject.assetRoot;

        public GameObject gameObject => this;
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy =>
            !destroyed && activeSelfField && !isAsset && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfField == value) return;
            bool was = activeInHierarchy;
            if (!value && was) DeactivateTree();
            activeSelfField = value;
            if (value && activeInHierarchy) ActivateTree();
        }

        // Awake and OnEnable for every component that is now active in the hierarchy.
        internal void ActivateTree()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in components.ToArray()) c.Activate();
            foreach (Transform child in transform.children.ToArray())
                if (child && child.gameObject.activeSelfField) child.gameObject.ActivateTree();
        }

        private void DeactivateTree()
        {
            foreach (Transform child in transform.children.ToArray())
                if (child && child.gameObject.activeSelfField) child.gameObject.DeactivateTree();
            foreach (Component c in components.ToArray()) c.Deactivate();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule) go.AddComponent<CapsuleCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            if (activeInHierarchy) c.Activate();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => c && c is T).Cast<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            // The root is tested with activeSelf alone, so in this stub an object under an
            // inactive parent is still searched when includeInactive is false, while Unity's
            // GetComponentsInChildren also skips a root that is inactive in the hierarchy.
            if (!go || (!includeInactive && !go.activeSelfField)) return;
            foreach (Component c in go.components) if (c && c is T t) found.Add(t);
            foreach (Transform child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy && !isAsset) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null && !(c is Object o && !o)) return c;
            }
            return default;
        }

        /// <summary>
        /// Any string is compared directly here, so a tag that was never defined simply gives false
        /// in this stub, while Unity reports an error for a tag that is not defined.
        /// </summary>
        public bool CompareTag(string other) => tag == other;

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (activeInHierarchy) DeactivateTree();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToArray()) c.Teardown();
            transform.AttachTo(null);
            destroyed = true;
            All.Remove(this);
        }
    }

    public partial class Component : Object
    {
        private GameObject owner;
        internal bool awoken;
        internal bool activated;

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner ? owner.name : base.name; set { if (owner) owner.name = value; else base.name = value; } }
        public string tag { get => owner.tag; set => owner.tag = value; }

        internal void Attach(GameObject go)
        {
            owner = go;
            go.components.Add(this);
        }

        internal virtual bool EnabledSelf => true;

        // The object became active in the hierarchy (or the component was added to an active one).
        internal void Activate()
        {
            if (destroyed || activated) return;
            if (!awoken)
            {
                awoken = true;
                OnAwake();
                Messages.Send(this, "Awake");
                if (destroyed || !gameObject.activeInHierarchy) return;
            }
            if (!EnabledSelf) return;
            activated = true;
            OnEnabled();
            Messages.Send(this, "OnEnable");
        }
        internal void Deactivate()
        {
            if (!activated) return;
            activated = false;
            Messages.Send(this, "OnDisable");
            OnDisabled();
        }
        internal virtual void OnAwake() { }
        internal virtual void OnEnabled() { }
        internal virtual void OnDisabled() { }

        internal void Teardown()
        {
            if (destroyed) return;
            Deactivate();
            if (awoken) Messages.Send(this, "OnDestroy");
            destroyed = true;
            OnTornDown();
            owner?.components.Remove(this);
        }
        internal virtual void OnTornDown() { }

        internal override void DestroyNow()
        {
            // Destroying a Transform in this stub destroys its whole GameObject, unlike Unity,
            // which refuses to destroy a Transform and logs an error.
            if (this is Transform) { owner?.DestroyNow(); return; }
            Teardown();
        }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);
        public bool CompareTag(string other) => owner.CompareTag(other);
    }

    public partial class Behaviour : Component
    {
        internal bool enabledField = true;
        internal override bool EnabledSelf => enabledField;
        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value) return;
                enabledField = value;
                if (gameObject == null || !gameObject.activeInHierarchy) return;
                if (value) Activate(); else Deactivate();
            }
        }
        public bool isActiveAndEnabled => enabledField && gameObject && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal readonly List<Coroutine> routines = new List<Coroutine>();

        internal override void OnEnabled() { EngineLoop.Register(this); }
        internal override void OnDisabled()
        {
            EngineLoop.Unregister(this);
            if (!gameObject.activeInHierarchy || destroyed) StopAllCoroutines();
        }
        internal override void OnTornDown() { StopAllCoroutines(); EngineLoop.Unregister(this); }

        /// <summary>
        /// The stub starts the routine whatever the object's state, while Unity refuses to start a
        /// coroutine on an inactive GameObject and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            routines.Add(co);
            co.Step();
            return co;
        }
        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.done = true;
            routines.Remove(routine);
        }
        public void StopAllCoroutines()
        {
            foreach (Coroutine c in routines) c.done = true;
            routines.Clear();
        }
    }
}
