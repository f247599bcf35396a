using System;
namespace Nucleus.Bridge.Model;
/// <summary>A reference to a wire type: a primitive, a list, a map, or a contract type by name.</summary>
public sealed class TypeRef
{
    private TypeRef(TypeRefKind kind, string? name, TypeRef? item, bool nullable)
    {
        Kind = kind;
        Name = name;
        Item = item;
        Nullable = nullable;
    }

    public TypeRefKind Kind { get; }

    /// <summary>The contract type for <see cref="TypeRefKind.Named"/>; null otherwise.</summary>
    public string? Name { get; }

    /// <summary>The element type for an array, and the value type for a map; null otherwise.</summary>
    public TypeRef? Item { get; }

    public bool Nullable { get; }

    /// <summary>
    /// Name and Item stay null for primitive kinds.
    /// </summary>
    internal static TypeRef Primitive(TypeRefKind kind, bool nullable) => new(kind, null, null, nullable);

    internal static TypeRef ArrayOf(TypeRef item, bool nullable) => new(TypeRefKind.Array, null, item, nullable);

    internal static TypeRef MapOf(TypeRef value, bool nullable) => new(TypeRefKind.Map, null, value, nullable);

    internal static TypeRef Named(string name, bool nullable) => new(TypeRefKind.Named, name, null, nullable);

    /// <summary>
    /// Returns the same instance when it is already non-nullable; otherwise returns a copy with
    /// only the flag cleared.
    /// </summary>
    public TypeRef NonNullable() => Nullable ? new TypeRef(Kind, Name, Item, nullable: false) : this;

    public override string ToString()
    {
        var text = Kind switch
        {
            TypeRefKind.String => "string",
            TypeRefKind.Number => "number",
            TypeRefKind.Boolean => "boolean",
            TypeRefKind.DateTime => "date",
            TypeRefKind.Array => $"list<{Item}>",
            TypeRefKind.Map => $"map<{Item}>",
            _ => Name!
        };
        // The suffix applies at every level. For example, a nullable list of nullable strings
        // prints "list<string?>?".
        return Nullable ? text + "?" : text;
    }
}
