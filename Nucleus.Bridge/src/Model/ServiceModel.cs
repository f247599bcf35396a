using System;
using System.Collections.Generic;
namespace Nucleus.Bridge.Model;
/// <summary>A service in the contract: an interface whose methods the launcher can call and the handlers can hear from.</summary>
public sealed class ServiceModel
{
    internal ServiceModel(string name, Type @interface, IReadOnlyList<MethodModel> methods)
    {
        Name = name;
        Interface = @interface;
        Methods = methods;
    }

    public string Name { get; }

    public Type Interface { get; }

    public IReadOnlyList<MethodModel> Methods { get; }

    /// <summary>
    /// Set by XmlDocs.Apply; stays null when the interface has no summary or remarks.
    /// </summary>
    public string? Doc { get; internal set; }
}
