/*
 * Process-wide publish/subscribe hub keyed by event type. Register wraps each typed handler as an
 * object handler, records which object it belongs to, and removes it when that object raises
 * Disposed. Publish finds the handlers for exactly the static type T, skips those belonging to the
 * publisher, and calls the rest in registration order. So a handler for DatabaseRowEvent does not
 * receive an event published as GridCreatedEvent. One lock on Subscribers guards both maps.
 */
using System;
using System.Collections.Generic;

namespace MyInventory.UI.Infrastructure
{
    public class EventPublisher
    {
        private static readonly IDictionary<Type, List<Action<object>>> Subscribers =
            new Dictionary<Type, List<Action<object>>>();
        private static readonly IDictionary<Action<object>, object> Targets = new Dictionary<Action<object>, object>();

        public static void Publish<T>(T eventToPublish, object publishedBy)
        {
            List<Action<object>> eventSubscribers;

            lock (Subscribers)
            {
                if (!Subscribers.TryGetValue(typeof(T), out eventSubscribers))
                    return;
                // FindAll copies the list under the lock, so handlers run outside the lock and can
                // register or unregister without changing the list being iterated. The publisher
                // is matched by reference.
                eventSubscribers = eventSubscribers.FindAll(subscriber => Targets[subscriber] != publishedBy);
            }

            foreach (var subscriber in eventSubscribers)
            {
                subscriber(eventToPublish);
            }
        }

        public static void Register<T>(Action<T> action)
        {
            // Handlers on static methods have no Target and are rejected here, as is any target
            // that does not implement ISubscriber.
            if (!(action.Target is ISubscriber))
                throw new ArgumentException("must be implement ISubscriber", "action");

            lock (Subscribers)
            {
                List<Action<object>> actions;
                if (!Subscribers.TryGetValue(typeof(T), out actions))
                    Subscribers[typeof(T)] = actions = new List<Action<object>>();
                // The stored key is this wrapper, not the caller's delegate, so only the Disposed
                // hook that captures it can remove the entry.
                Action<object> objectAction = o => action((T) o);

                ((ISubscriber)action.Target).Disposed += () => Unregister<T>(objectAction);

                actions.Add(objectAction);
                Targets[objectAction] = action.Target;
            }
        }

        public static void Unregister<T>(Action<object> action)
        {
            lock (Subscribers)
            {
                List<Action<object>> actions;
                if (!Subscribers.TryGetValue(typeof(T), out actions))
                    return;

                actions.Remove(action);
                Targets.Remove(action);
            }
        }
    }
}
