// Stand-in for the game's singleton bases (not the game's code): MonoSingleton<T>,
// NetworkSingleton<T> and ScriptableSingleton<T>, each with a static I (and Instance) set in Awake.
using System;
using UnityEngine;

/// <summary>A scene behaviour with one live instance, reachable through I.</summary>
public abstract class MonoSingleton<T> : MonoBehaviour where T : MonoBehaviour
{
    private static T _instance;

    /// <summary>The live instance, or null when none is in the scene.</summary>
    public static T I
    {
        get
        {
            // A destroyed instance reads as null.
            return _instance == null ? null : _instance;
        }
    }

    public static T Instance => I;

    public static bool HasInstance => _instance != null;

    protected virtual void Awake()
    {
        if (_instance != null && !ReferenceEquals(_instance, this))
        {
            Destroy(gameObject);
            return;
        }
        _instance = this as T;
    }

    protected virtual void OnDestroy()
    {
        if (ReferenceEquals(_instance, this)) _instance = null;
    }
}

/// <summary>
/// A networked behaviour with one live instance. Reading I outside a session (no instance)
/// throws, as the game's does.
/// </summary>
public abstract class NetworkSingleton<T> : PurrNet.NetworkBehaviour where T : PurrNet.NetworkBehaviour
{
    private static T _instance;

    public static T I
    {
        get
        {
            if (_instance == null) throw new InvalidOperationException(typeof(T).Name + " is not in the scene (no session).");
            return _instance;
        }
    }

    public static T Instance => I;

    public static bool HasInstance => _instance != null;

    protected virtual void Awake()
    {
        if (_instance != null && !ReferenceEquals(_instance, this))
        {
            Destroy(gameObject);
            return;
        }
        _instance = this as T;
    }

    protected virtual void OnDestroy()
    {
        if (ReferenceEquals(_instance, this)) _instance = null;
    }
}

/// <summary>A settings asset with one instance, made on first use.</summary>
public abstract class ScriptableSingleton<T> : ScriptableObject where T : ScriptableObject
{
    private static T _instance;

    public static T I
    {
        get
        {
            if (_instance == null) _instance = ScriptableObject.CreateInstance<T>();
            return _instance;
        }
    }

    public static T Instance => I;
}
