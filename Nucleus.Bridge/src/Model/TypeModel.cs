/*
 * Model records for the named wire types that the mapper builds: object types with their ordered
 * properties, and string enums with their members. Constructors are internal or private protected,
 * so instances are created inside this assembly. The Doc properties are the settable part;
 * documentation loading fills them in after the model is built.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
namespace Nucleus.Bridge.Model;
/// <summary>A named wire type: either an object shape or a string enum.</summary>
public abstract class TypeModel
{
    /// <summary>
    /// private protected allows subclasses only within this assembly.
    /// </summary>
    private protected TypeModel(string name, Type clrType)
    {
        Name = name;
        ClrType = clrType;
    }

    /// <summary>
    /// The CLR short name, which is also the wire name used by named references and the
    /// duplicate-name check.
    /// </summary>
    public string Name { get; }

    public Type ClrType { get; }

    public string? Doc { get; internal set; }
}

public sealed class ObjectTypeModel : TypeModel
{
    internal ObjectTypeModel(string name, Type clrType, IReadOnlyList<PropertyModel> properties)
        : base(name, clrType)
    {
        Properties = properties;
    }

    public IReadOnlyList<PropertyModel> Properties { get; }
}

public sealed class PropertyModel
{
    internal PropertyModel(string name, TypeRef type, MemberInfo member)
    {
        Name = name;
        Type = type;
        Member = member;
    }

    /// <summary>
    /// The serializer's property name, which can differ from Member.Name.
    /// </summary>
    public string Name { get; }

    public TypeRef Type { get; }

    /// <summary>The property or field on the contract, for declaration attributes.</summary>
    public MemberInfo Member { get; }

    /// <summary>
    /// Null when the documentation file has no summary or remarks for this member.
    /// </summary>
    public string? Doc { get; internal set; }
}

public sealed class EnumTypeModel : TypeModel
{
    internal EnumTypeModel(string name, Type clrType, IReadOnlyList<EnumMemberModel> members)
        : base(name, clrType)
    {
        Members = members;
    }

    public IReadOnlyList<EnumMemberModel> Members { get; }
}

public sealed class EnumMemberModel
{
    internal EnumMemberModel(string value, FieldInfo field)
    {
        Value = value;
        Field = field;
    }

    /// <summary>
    /// The field name after the bridge naming strategy; this is what travels on the wire.
    /// </summary>
    public string Value { get; }

    /// <summary>The member on the contract, for declaration attributes.</summary>
    public FieldInfo Field { get; }

    public string? Doc { get; internal set; }
}
