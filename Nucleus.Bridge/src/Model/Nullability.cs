using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace Nucleus.Bridge.Model;
/// <summary>
/// Reads C# nullability metadata the way the NullabilityInfo API does, without relying on every
/// reflection context exposing it. Compile the contract projects with Nullable enabled or the
/// metadata is absent and every type is reported as unknown.
/// </summary>
internal static class Nullability
{
    private const string NullableAttribute = "System.Runtime.CompilerServices.NullableAttribute";
    private const string NullableContextAttribute = "System.Runtime.CompilerServices.NullableContextAttribute";

    public static NullabilityNode Of(PropertyInfo property) =>
        Read(property.PropertyType, property.GetCustomAttributesData(), property);

    public static NullabilityNode Of(FieldInfo field) =>
        Read(field.FieldType, field.GetCustomAttributesData(), field);

    public static NullabilityNode Of(ParameterInfo parameter) =>
        Read(parameter.ParameterType, parameter.GetCustomAttributesData(), parameter.Member);

    private static NullabilityNode Read(Type type, IEnumerable<CustomAttributeData> attributes, MemberInfo scope)
    {
        // With no NullableAttribute on the member, every reference position uses the nearest
        // context byte; if no context is found the byte is 0, which reads as Unknown.
        var flags = FindFlags(attributes) ?? new Flags(FindContext(scope));
        var index = 0;
        return Walk(type, flags, ref index);
    }

    /// <summary>Reads a member's states in preorder. A nullable value type consumes no flag, a reference type or generic value type consumes one.</summary>
    private static NullabilityNode Walk(Type type, Flags flags, ref int index)
    {
        // A ref, out or in parameter consumes no flag: it reads as the type it refers to.
        if (type.IsByRef)
        {
            var referred = Walk(type.GetElementType()!, flags, ref index);
            return new NullabilityNode(type, referred.State, referred.Children);
        }

        // For T? the node records the underlying type marked Nullable, so mappers see int rather
        // than Nullable<int> and check State for nullability.
        var underlying = Nullable.GetUnderlyingType(type);
        if (underlying is not null)
        {
            var inner = Walk(underlying, flags, ref index);
            return new NullabilityNode(underlying, NullState.Nullable, inner.Children);
        }

        var state = type.IsValueType ? NullState.NotNull : flags.StateAt(index);
        // A generic value type such as a tuple has a flag slot of its own, though it is never null.
        if (!type.IsValueType || type.IsGenericType)
        {
            index++;
        }
        // Children follow in preorder after the parent. For example, List<string?> with flags [1,
        // 2] gives a not-null list (index 0) of nullable strings (index 1).
        var childTypes = type.IsArray ? [type.GetElementType()!] : type.GetGenericArguments();
        var children = new NullabilityNode[childTypes.Length];
        for (var i = 0; i < childTypes.Length; i++)
        {
            children[i] = Walk(childTypes[i], flags, ref index);
        }
        return new NullabilityNode(type, state, children);
    }

    private static Flags? FindFlags(IEnumerable<CustomAttributeData> attributes)
    {
        var attribute = attributes.FirstOrDefault(a => a.AttributeType.FullName == NullableAttribute);
        if (attribute is null)
        {
            return null;
        }
        // The attribute has a single-byte form and a byte-array form; CustomAttributeData exposes
        // the array as a collection of typed arguments.
        var value = attribute.ConstructorArguments[0].Value;
        return value is IReadOnlyCollection<CustomAttributeTypedArgument> many
            ? new Flags(many.Select(b => (byte)b.Value!).ToArray())
            : new Flags((byte)value!);
    }

    /// <summary>Walks outwards to the nearest enclosing nullable context. Files compiled without the setting declare none.</summary>
    private static byte FindContext(MemberInfo? member)
    {
        while (member is not null)
        {
            var context = member.GetCustomAttributesData()
                .FirstOrDefault(a => a.AttributeType.FullName == NullableContextAttribute);
            if (context is not null)
            {
                return (byte)context.ConstructorArguments[0].Value!;
            }
            // Climbs from the member to its declaring type, then to any enclosing types.
            member = member.DeclaringType;
        }
        return 0;
    }

    private sealed class Flags
    {
        private readonly byte[]? _bytes;
        private readonly byte _all;

        public Flags(byte all) => _all = all;

        public Flags(byte[] bytes) => _bytes = bytes;

        public NullState StateAt(int index)
        {
            // Indexes past the end of the array read as 0 (Unknown) rather than throwing.
            var value = _bytes is not null
                ? (index < _bytes.Length ? _bytes[index] : (byte)0)
                : _all;
            // 0 is oblivious, meaning compiled without nullable annotations.
            return value switch
            {
                1 => NullState.NotNull,
                2 => NullState.Nullable,
                _ => NullState.Unknown
            };
        }
    }
}
