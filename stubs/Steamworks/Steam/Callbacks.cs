// Stand-in for Steamworks.NET's callback registration (not Valve's or Steamworks.NET's code):
// Callback<T>.Create registers a handler; posted callbacks run on the main thread from
// SteamAPI.RunCallbacks / the link's pump.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public sealed class Callback<T> : IDisposable
    {
        public delegate void DispatchDelegate(T param);

        private static readonly List<Callback<T>> Live = new List<Callback<T>>();
        private DispatchDelegate _func;

        private Callback(DispatchDelegate func)
        {
            _func = func;
        }

        public static Callback<T> Create(DispatchDelegate func)
        {
            var cb = new Callback<T>(func);
            lock (Live) Live.Add(cb);
            return cb;
        }

        public void Unregister()
        {
            lock (Live) Live.Remove(this);
        }

        public void Dispose()
        {
            Unregister();
            _func = null;
        }

        /// <summary>Queues the callback for every registered handler.</summary>
        internal static void Post(T value)
        {
            CallbackDispatcher.Enqueue(() =>
            {
                List<Callback<T>> copy;
                lock (Live) copy = new List<Callback<T>>(Live);
                foreach (var cb in copy)
                {
                    try { cb._func?.Invoke(value); }
                    catch (Exception e) { UnityEngine.Debug.LogError("[steam] callback " + typeof(T).Name + " failed: " + e.Message); }
                }
            });
        }
    }

    internal static class CallbackDispatcher
    {
        private static readonly Queue<Action> Queued = new Queue<Action>();

        public static void Enqueue(Action a)
        {
            lock (Queued) Queued.Enqueue(a);
        }

        public static void RunQueued()
        {
            while (true)
            {
                Action a;
                lock (Queued)
                {
                    if (Queued.Count == 0) return;
                    a = Queued.Dequeue();
                }
                a();
            }
        }
    }
}
