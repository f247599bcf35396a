/*
 * Maps reflected CLR types, each paired with its nullability node, onto wire type references, and
 * gathers every enum and contract object type it meets so they can be built later. A caller maps
 * members with Map. Each newly seen enum or object type is recorded in a discovered set and a
 * pending queue. The caller then calls BuildTypes, which drains that queue. Building an object
 * maps its properties, which can enqueue further types, so the loop runs until the reachable type
 * graph is built. Problems are appended to the caller's error list rather than thrown. Unsupported
 * shapes still yield a string reference, so one run reports every error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Serialization;
namespace Nucleus.Bridge.Model;
/// <summary>
/// Turns CLR types into wire types. Object types are collected as the traversal runs and emitted
/// afterwards; a shape with no wire form is reported as an error rather than turned into something
/// that deserializes into the wrong thing.
/// </summary>
internal sealed class TypeMapper
{
    /// <summary>
    /// All numeric CLR types collapse to the single wire number kind. A nullable int reaches Map as
    /// int, because the nullability node for Nullable&lt;T&gt; carries the underlying type and a
    /// Nullable state.
    /// </summary>
    private static readonly HashSet<Type> NumberTypes =
    [
        typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
        typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal)
    ];

    /// <summary>
    /// Open generic definitions that become wire lists. They are matched against
    /// GetGenericTypeDefinition, so List&lt;string&gt; matches through List&lt;&gt;. IsObjectType
    /// also uses this set to keep these types out of object discovery.
    /// </summary>
    private static readonly HashSet<Type> ListDefinitions =
    [
        typeof(List<>), typeof(IList<>), typeof(ICollection<>), typeof(IEnumerable<>),
        typeof(IReadOnlyList<>), typeof(IReadOnlyCollection<>), typeof(HashSet<>), typeof(ISet<>)
    ];

    /// <summary>
    /// Dictionary definitions that become wire maps; Map accepts only those with string keys.
    /// </summary>
    private static readonly HashSet<Type> MapDefinitions =
    [
        typeof(Dictionary<,>), typeof(IDictionary<,>), typeof(IReadOnlyDictionary<,>)
    ];

    /// <summary>
    /// The list belongs to the caller; the mapper only appends to it and never clears it.
    /// </summary>
    private readonly List<string> _errors;
    /// <summary>
    /// Each type is enqueued at most once, however often it is referenced. This also stops
    /// self-referencing types from looping. _pending holds discovered types that are not built yet.
    /// </summary>
    private readonly HashSet<Type> _discovered = [];
    private readonly Queue<Type> _pending = new();

    public TypeMapper(List<string> errors)
    {
        _errors = errors;
    }

    /// <summary>Whether the type is a contract object type rather than something built in or owned by a library.</summary>
    public static bool IsObjectType(Type type) =>
        (type.IsClass ||
         (type.IsValueType && !type.IsPrimitive && !type.IsEnum)) &&
        type != typeof(string) &&
        Nullable.GetUnderlyingType(type) is null &&
        !type.IsArray &&
        !(type.IsGenericType && (ListDefinitions.Contains(type.GetGenericTypeDefinition()) ||
                                 MapDefinitions.Contains(type.GetGenericTypeDefinition()))) &&
        !IsFrameworkType(type);

    /// <summary><paramref name="node"/> is the nullability of the type, not of its children.</summary>
    public TypeRef Map(NullabilityNode node, string location)
    {
        var type = node.Type;
        // Only an explicit Nullable state makes the reference nullable, so an Unknown state is
        // reported and then mapped as non-nullable.
        var nullable = node.State == NullState.Nullable;
        // Mapping continues after this error, so one member can produce both this message and a
        // shape error.
        if (node.State == NullState.Unknown)
        {
            Error(location, $"the nullability of {Describe(type)} is unknown: compile the contract with <Nullable>enable</Nullable>");
        }

        // Guid travels as a string.
        if (type == typeof(string) || type == typeof(Guid))
        {
            return TypeRef.Primitive(TypeRefKind.String, nullable);
        }
        if (type == typeof(bool))
        {
            return TypeRef.Primitive(TypeRefKind.Boolean, nullable);
        }
        if (NumberTypes.Contains(type))
        {
            return TypeRef.Primitive(TypeRefKind.Number, nullable);
        }
        if (type == typeof(DateTime) || type == typeof(DateTimeOffset))
        {
            return TypeRef.Primitive(TypeRefKind.DateTime, nullable);
        }
        // Checked before the general array branch, which would otherwise turn byte[] into a list
        // of numbers.
        if (type == typeof(byte[]))
        {
            return Unsupported(location, type, "byte[] is sent as base64; use a string or a list of numbers explicitly");
        }
        if (type.IsArray)
        {
            // Only single-dimension arrays are accepted; int[,] is rejected. Children[0] is the
            // element node produced by the nullability walk.
            return type.GetArrayRank() == 1
                ? TypeRef.ArrayOf(Map(node.Children[0], location), nullable)
                : Unsupported(location, type, "use a jagged array or a list of lists");
        }
        if (type.IsGenericType)
        {
            var definition = type.GetGenericTypeDefinition();
            if (ListDefinitions.Contains(definition))
            {
                // The element keeps its own nullability from the child node, separate from the
                // list's. For example, a nullable List<string?> maps to list<string?>?.
                return TypeRef.ArrayOf(Map(node.Children[0], location), nullable);
            }
            if (MapDefinitions.Contains(definition))
            {
                // Only the key's type is checked; its nullability is ignored. The value node at
                // index 1 is what gets mapped, so Dictionary<string, int> becomes map<number>.
                return node.Children[0].Type == typeof(string)
                    ? TypeRef.MapOf(Map(node.Children[1], location), nullable)
                    : Unsupported(location, type, "dictionary keys must be strings");
            }
            // This runs before the object check, so a generic class such as Box<T> is rejected
            // here instead of being discovered.
            return Unsupported(location, type, "generic types other than lists and dictionaries are not supported; declare a concrete class");
        }
        // Enums take the same discovery path as objects; BuildTypes later turns them into string
        // enums.
        if (type.IsEnum)
        {
            return Discover(type, nullable, location);
        }
        if (IsObjectType(type))
        {
            return Discover(type, nullable, location);
        }
        // Reached by object and by framework value types. For example, TimeSpan is a non-primitive
        // struct, but its System namespace makes IsObjectType false.
        return Unsupported(location, type, null);
    }

    public IReadOnlyList<TypeModel> BuildTypes()
    {
        var built = new List<TypeModel>();
        // The queue can grow while it is drained, because BuildObject calls Map on each property.
        while (_pending.Count > 0)
        {
            var type = _pending.Dequeue();
            built.Add(type.IsEnum ? BuildEnum(type) : BuildObject(type));
        }

        // References carry only the short type name, so two CLR types with the same Name in
        // different namespaces would be indistinguishable on the wire.
        foreach (var clash in built.GroupBy(t => t.Name).Where(g => g.Count() > 1))
        {
            _errors.Add($"Two contract types are named {clash.Key}: {string.Join(", ", clash.Select(t => t.ClrType.FullName))}. Type names must be unique.");
        }

        // Ordinal sorting makes the output independent of discovery order.
        return built.OrderBy(t => t.Name, StringComparer.Ordinal).ToList();
    }

    private TypeRef Discover(Type type, bool nullable, string location)
    {
        // This check comes before the discovered set, so abstract types are never enqueued, and
        // each reference to one reports again.
        if (type.IsAbstract || type.IsInterface)
        {
            return Unsupported(location, type, "abstract classes and interfaces cannot be deserialized; use a concrete class");
        }
        if (_discovered.Add(type))
        {
            _pending.Enqueue(type);
        }
        // Nullability belongs to this use site, not to the type, so the same type can be
        // referenced as nullable in one place and not in another.
        return TypeRef.Named(type.Name, nullable);
    }

    private ObjectTypeModel BuildObject(Type type)
    {
        var properties = new List<(PropertyModel model, int depth, int token)>();
        // The bridge's contract resolver supplies property names and ignore rules. A type it does
        // not treat as an object gets an error and an empty model.
        if (BridgeJson.ContractResolver.ResolveContract(type) is not JsonObjectContract contract)
        {
            _errors.Add($"{type.Name}: not serialized as a JSON object.");
            return new ObjectTypeModel(type.Name, type, []);
        }
        // The error is recorded, but the properties are still mapped so their problems surface in
        // the same run.
        if (contract.Converter is not null)
        {
            _errors.Add($"{type.Name}: custom JSON converters are not supported in the contract.");
        }

        // Only properties the serializer would write are kept: readable and not ignored.
        foreach (var property in contract.Properties.Where(p => !p.Ignored && p.Readable))
        {
            var member = FindMember(property);
            var location = $"{type.Name}.{property.UnderlyingName}";
            if (member is null || property.Converter is not null)
            {
                _errors.Add($"{location}: only plain properties and fields are supported (no custom JSON converters).");
                continue;
            }

            var state = member is PropertyInfo info ? Nullability.Of(info) : Nullability.Of((FieldInfo)member);
            var model = new PropertyModel(property.PropertyName!, Map(state, location), member);
            // Inheritance depth and metadata token are kept so the order can be fixed below.
            properties.Add((model, Depth(member.DeclaringType!), member.MetadataToken));
        }

        // Base-class members come first, because they have the smaller depth. Within one class,
        // members follow metadata-token order. For example, Base.A comes before Derived.B.
        return new ObjectTypeModel(type.Name, type,
            [.. properties.OrderBy(p => p.depth).ThenBy(p => p.token).Select(p => p.model)]);
    }

    private EnumTypeModel BuildEnum(Type type)
    {
        if (type.IsDefined(typeof(FlagsAttribute), inherit: false))
        {
            _errors.Add($"{type.Name}: [Flags] enums are not supported; use a list of enum values.");
        }
        // An enum's public static fields are its members, taken in metadata-token order.
        var members = type.GetFields(BindingFlags.Public | BindingFlags.Static)
            .OrderBy(f => f.MetadataToken)
            .Select(field =>
            {
                // The attribute is matched by full name, so no reference to the serialization
                // assembly is needed.
                if (field.CustomAttributes.Any(a => a.AttributeType.FullName == "System.Runtime.Serialization.EnumMemberAttribute"))
                {
                    _errors.Add($"{type.Name}.{field.Name}: [EnumMember] is not supported; the wire value is the camelCase member name.");
                }
                // The wire value is the field name run through the bridge naming strategy. Passing
                // false means no explicit name was given, so the strategy always applies.
                return new EnumMemberModel(BridgeJson.Naming.GetPropertyName(field.Name, false), field);
            })
            .ToList();
        return new EnumTypeModel(type.Name, type, members);
    }

    /// <summary>Resolves the reflection member the serializer would use, including renamed base properties and backing fields.</summary>
    private static MemberInfo? FindMember(JsonProperty property)
    {
        // The property's DeclaringType is used, so an inherited member is looked up on the class
        // that declares it. DeclaredOnly with NonPublic also finds private fields and non-public
        // properties there.
        var type = property.DeclaringType!;
        var name = property.UnderlyingName!;
        var flags = BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        // A property is tried first, then a field. Null when neither exists under the underlying
        // name.
        return (MemberInfo?)type.GetProperty(name, flags) ?? type.GetField(name, flags);
    }

    private static int Depth(Type type)
    {
        var depth = 0;
        // Counts the ancestors of the type. A class deriving straight from object has depth 1.
        for (var ancestor = type.BaseType; ancestor is not null; ancestor = ancestor.BaseType)
        {
            depth++;
        }
        return depth;
    }

    /// <summary>
    /// The trailing dot in the prefix checks keeps a namespace such as SystemTools from being
    /// treated as framework.
    /// </summary>
    private static bool IsFrameworkType(Type type) =>
        type == typeof(object) ||
        type.Namespace == "System" ||
        type.Namespace?.StartsWith("System.", StringComparison.Ordinal) == true ||
        type.Namespace?.StartsWith("Newtonsoft.", StringComparison.Ordinal) == true;

    private TypeRef Unsupported(string location, Type type, string? hint)
    {
        Error(location, $"{Describe(type)} is not supported" + (hint is null ? "." : $": {hint}."));
        // Returns a non-nullable string so callers always get a usable reference and keep
        // collecting errors.
        return TypeRef.Primitive(TypeRefKind.String, false);
    }

    private void Error(string location, string message) =>
        _errors.Add($"{location}: {message}");

    private static string Describe(Type type)
    {
        if (!type.IsGenericType)
        {
            return type.Name;
        }
        var arguments = string.Join(", ", type.GetGenericArguments().Select(Describe));
        // Strips the arity suffix and recurses into the arguments. For example, Dictionary<string,
        // List<int>> renders as Dictionary<String, List<Int32>>.
        return $"{type.Name[..type.Name.IndexOf('`')]}<{arguments}>";
    }
}
