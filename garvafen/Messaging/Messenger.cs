/*
 * The project's own messenger: recipients register a handler for one message type, and Send hands
 * a message to every handler registered for exactly that type, synchronously on the sending
 * thread, so a sender may free what the message points at as soon as Send returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MVVMLight.Messaging
{
    public class Messenger
    {
        /// <summary>
        /// The one messenger that views and view models share.
        /// </summary>
        public static Messenger Default { get; } = new Messenger();

        private readonly List<Tuple<object, Type, Delegate>> _recipients = new List<Tuple<object, Type, Delegate>>();

        public void Register<TMessage>(object recipient, Action<TMessage> action)
        {
            lock (_recipients)
            {
                _recipients.Add(Tuple.Create(recipient, typeof(TMessage), (Delegate)action));
            }
        }

        public void Send<TMessage>(TMessage message)
        {
            List<Action<TMessage>> actions;
            // Handlers run outside the lock, so a handler may register or unregister.
            lock (_recipients)
            {
                actions = _recipients.Where(r => r.Item2 == typeof(TMessage)).Select(r => (Action<TMessage>)r.Item3).ToList();
            }
            foreach (Action<TMessage> action in actions)
            {
                action(message);
            }
        }

        /// <summary>
        /// Removes every handler that the recipient registered.
        /// </summary>
        public void Unregister(object recipient)
        {
            lock (_recipients)
            {
                _recipients.RemoveAll(r => ReferenceEquals(r.Item1, recipient));
            }
        }
    }
}
