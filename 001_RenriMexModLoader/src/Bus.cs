using System;
using System.Collections.Generic;

namespace RenriMex.ModLoader;

/// <summary>
/// The mod event bus: named cold events, and the per-frame <see cref="GameTick"/> hot channel. Every handler is
/// tagged with its mod's id and runs through <see cref="ModFault.SafeInvoke{T}"/>, so a throwing mod is isolated and,
/// once disabled, gets no more events.
/// </summary>
public static class Bus
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, List<(string ModId, Action<BusEvent> Handler)>> Subscribers = new(StringComparer.Ordinal);

    /// <summary>The GameTick clock: published once per game frame.</summary>
    public static readonly TickChannel GameTick = new();

    public static void Subscribe(string eventName, string modId, Action<BusEvent> handler)
    {
        if (string.IsNullOrEmpty(eventName) || handler == null) return;
        lock (Gate)
        {
            if (!Subscribers.TryGetValue(eventName, out var list)) Subscribers[eventName] = list = new();
            list.Add((modId ?? "(unknown)", handler));
        }
    }

    public static int SubscriberCount(string eventName)
    {
        lock (Gate) return Subscribers.TryGetValue(eventName ?? "", out var list) ? list.Count : 0;
    }

    public static void Emit(string eventName, object data)
    {
        (string ModId, Action<BusEvent> Handler)[] targets;
        lock (Gate)
        {
            if (!Subscribers.TryGetValue(eventName ?? "", out var list) || list.Count == 0) return;
            targets = list.ToArray();
        }
        var ev = new BusEvent(eventName, data);
        foreach (var (modId, handler) in targets) ModFault.SafeInvoke(modId, handler, ev, "bus:" + eventName);
    }

    /// <summary>The hot channel: typed, allocation-light, one payload per frame.</summary>
    public sealed class TickChannel
    {
        private readonly object _gate = new();
        private (string Owner, Action<GameTickData> Handler)[] _handlers = Array.Empty<(string, Action<GameTickData>)>();

        public int SubscriberCount => _handlers.Length;

        public void Subscribe(string ownerId, Action<GameTickData> handler)
        {
            if (handler == null) return;
            lock (_gate) _handlers = [.. _handlers, (ownerId ?? "(unknown)", handler)];
        }

        /// <summary>Removes every subscription of <paramref name="handler"/> (matched by delegate equality).</summary>
        public void Unsubscribe(Action<GameTickData> handler)
        {
            lock (_gate) _handlers = Array.FindAll(_handlers, h => h.Handler != handler);
        }

        public void Publish(GameTickData tick)
        {
            foreach (var (owner, handler) in _handlers) ModFault.SafeInvoke(owner, handler, tick, "GameTick");
        }
    }
}

/// <summary>One GameTick: the game's mouse-mode object that drove the frame.</summary>
public sealed class GameTickData
{
    public object MouseMode { get; }
    public GameTickData(object mouseModeInstance) => MouseMode = mouseModeInstance;
}

// Payloads of the cold events the game emit points publish (GameEmitPoints).
public sealed record DestinationDiscoveredEvent(object DestinationDec, string Label, string Description);
public sealed record ExpeditionStartedEvent(object DestinationDec);
public sealed record PawnDiedEvent(object Agent, string KillerFaction);
public sealed record PawnDownedEvent(object Agent, string HitterFaction);
public sealed record DamageDealtEvent(object Owner, double Amount);
public sealed record AgentGroupSpawnedEvent(object Group, object Arg0, string Faction, int Count, string Arg3);
public sealed record CombatStateEvent(bool InCombat, int Hostiles);
