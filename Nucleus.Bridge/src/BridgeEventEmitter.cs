using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Nucleus.Bridge.Model;

namespace Nucleus.Bridge
{
    /// <summary>
    /// The typed side of the event stream: the host's notifications of one contract, encoded once
    /// and handed to its transport, on the transport's thread when there is one.
    /// </summary>
    internal sealed class BridgeEventEmitter : IBridgeEvents
    {
        private readonly Dictionary<Type, EventModel> _events;
        private readonly SynchronizationContext _context;
        private readonly Action<string> _send;
        private readonly Action<BridgeLogLevel, string> _log;

        /// <param name="contract">The contract whose events are entered.</param>
        /// <param name="context">The transport's thread; <c>null</c> to send on the calling thread.</param>
        /// <param name="send">Where encoded notifications are sent, on <paramref name="context"/>.</param>
        /// <param name="log">Diagnostics; the emitter never sends logs.</param>
        public BridgeEventEmitter(ContractModel contract, SynchronizationContext context,
            Action<string> send, Action<BridgeLogLevel, string> log)
        {
            // ToDictionary throws if two events share a payload type, so each payload type maps to
            // exactly one wire name.
            _events = contract.Events.ToDictionary(e => e.PayloadType);
            _context = context;
            _send = send;
            _log = log;
        }

        public void Emit<TEvent>(TEvent payload) where TEvent : class
        {
            if (payload == null)
                throw new ArgumentNullException(nameof(payload));
            // The lookup uses the runtime type, so a subclass of a registered payload is refused
            // even when TEvent is the registered type.
            if (!_events.TryGetValue(payload.GetType(), out EventModel model))
                throw new ArgumentException(payload.GetType().Name + " is not an event of the contract: mark it [BridgeEvent(\"service.name\")].", nameof(payload));

            // Encoding happens on the caller's thread, before posting, so a serialization failure
            // throws to the emitter's caller.
            string line = JsonRpcWriter.Notification(model.Name, payload);
            _log(BridgeLogLevel.Debug, "event " + model.Name);
            if (_context == null)
                _send(line);
            else
                _context.Post(state =>
                {
                    _send((string)state);
                }, line);
        }
    }
}
