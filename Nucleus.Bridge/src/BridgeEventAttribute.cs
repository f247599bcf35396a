using System;

namespace Nucleus.Bridge
{
    /// <summary>
    /// Marks a type in the contract assembly as the payload of an event a service raises.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class BridgeEventAttribute : Attribute
    {
        public BridgeEventAttribute(string name)
        {
            Name = name;
        }

        /// <summary><c>service.name</c>: the event's name on the wire.</summary>
        public string Name { get; }

        /// <summary>
        /// Defaults to an empty array rather than null, so readers can enumerate it without a null
        /// check.
        /// </summary>
        public string[] Invalidates { get; set; } = Array.Empty<string>();
    }
}
