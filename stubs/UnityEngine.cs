// Stand-in for the Unity engine: objects, components, child objects, Awake and OnDestroy.
using System.Reflection;

namespace UnityEngine;

public class Object
{
    public string name;

    /// <summary>
    /// Destroy calls OnDestroy at once and removes nothing, unlike Unity, which destroys the object
    /// later in the frame.
    /// </summary>
    public static void Destroy(Object obj) => Send(obj, "OnDestroy");

    internal static void Send(Object obj, string message) =>
        obj.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(obj, null);
}

public class MonoBehaviour : Object { }

public class GameObject : Object
{
    readonly List<MonoBehaviour> components = new();
    readonly List<GameObject> children = new();

    public GameObject(string name, GameObject parent = null)
    {
        this.name = name;
        parent?.children.Add(this);
    }

    public T AddComponent<T>() where T : MonoBehaviour, new()
    {
        var component = new T();
        components.Add(component);
        Send(component, "Awake");
        return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive) =>
        components.OfType<T>().Concat(children.SelectMany(c => c.GetComponentsInChildren<T>(includeInactive))).ToArray();
}
