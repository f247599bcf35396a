/*
 * Loads a compiler-generated XML documentation file and attaches rendered text to the contract
 * model. Load indexes each member element by its id with any parameter list removed. Apply first
 * builds a table that maps each model symbol's documentation id to its wire name. It then renders
 * the matching summary and remarks for every service, method, type, property, enum member and
 * event. The result is plain text with backtick code marks, markdown links and list bullets. Cref
 * references resolve through the symbol table, so the text names wire symbols rather than CLR
 * ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
namespace Nucleus.Bridge.Model;
/// <summary>
/// The contract's documentation comments, rendered as text and attached to the services, methods,
/// types, members and events of the model.
/// </summary>
public sealed class XmlDocs
{
    /// <summary>
    /// Collapses whitespace runs, including newlines from XML indentation, into single spaces. Line
    /// breaks come back only from para, br and item.
    /// </summary>
    private static readonly Regex Whitespace = new(@"\s+");
    /// <summary>
    /// Three or more newlines become one blank line. Two adjacent para elements, for example,
    /// produce four newlines in a row.
    /// </summary>
    private static readonly Regex ExtraBlankLines = new(@"\n{3,}");
    private readonly Dictionary<string, XElement> _members;

    private XmlDocs(Dictionary<string, XElement> members)
    {
        _members = members;
    }

    public static XmlDocs Load(string path)
    {
        var members = new Dictionary<string, XElement>(StringComparer.Ordinal);
        foreach (var member in XDocument.Load(path).Descendants("member"))
        {
            var name = (string?)member.Attribute("name");
            if (name is not null)
            {
                // With parameters removed, overloads share one key and the last one in the file
                // wins. Methods are then found by name alone.
                members[StripParameters(name)] = member;
            }
        }
        return new XmlDocs(members);
    }

    internal void Apply(ContractModel model)
    {
        var symbols = Symbols(model);
        foreach (var service in model.Services)
        {
            // Find closes over the symbol table built above, so each rendered cref can resolve to
            // a wire name.
            service.Doc = Find("T:" + DocName(service.Interface));
            foreach (var method in service.Methods)
            {
                method.Doc = Find("M:" + DocName(service.Interface) + "." + method.Method.Name);
            }
        }
        foreach (var type in model.Types)
        {
            type.Doc = Find("T:" + DocName(type.ClrType));
            switch (type)
            {
                case ObjectTypeModel obj:
                    foreach (var property in obj.Properties)
                    {
                        // MemberId uses the member's declaring type, so an inherited property
                        // finds the documentation written on the base class.
                        property.Doc = Find(MemberId(property));
                    }
                    break;
                case EnumTypeModel e:
                    foreach (var member in e.Members)
                    {
                        member.Doc = Find("F:" + DocName(type.ClrType) + "." + member.Field.Name);
                    }
                    break;
            }
        }
        foreach (var evt in model.Events)
        {
            // An event is documented on its payload type.
            evt.Doc = Find("T:" + DocName(evt.PayloadType));
        }

        string? Find(string id) => _members.TryGetValue(id, out var member) ? RenderMember(member, symbols) : null;
    }

    /// <summary>Every contract symbol keyed by its documentation id, for resolving cref references.</summary>
    private static Dictionary<string, string> Symbols(ContractModel model)
    {
        var symbols = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var service in model.Services)
        {
            symbols["T:" + DocName(service.Interface)] = service.Name;
            foreach (var method in service.Methods)
            {
                // A method cref renders as the method's wire name.
                symbols["M:" + DocName(service.Interface) + "." + method.Method.Name] = method.WireName;
            }
        }
        foreach (var type in model.Types)
        {
            symbols["T:" + DocName(type.ClrType)] = type.Name;
            switch (type)
            {
                case ObjectTypeModel obj:
                    foreach (var property in obj.Properties)
                    {
                        // Keyed by the declaring member but named after the containing type. If
                        // two model types inherit the same property, the later one overwrites the
                        // entry.
                        symbols[MemberId(property)] = type.Name + "." + property.Name;
                    }
                    break;
                case EnumTypeModel e:
                    foreach (var member in e.Members)
                    {
                        // An enum member cref renders as its quoted wire value.
                        symbols["F:" + DocName(type.ClrType) + "." + member.Field.Name] = "\"" + member.Value + "\"";
                    }
                    break;
            }
        }
        return symbols;
    }

    private static string? RenderMember(XElement member, Dictionary<string, string> symbols)
    {
        // Only summary and remarks are rendered, in that order. Empty parts are dropped, and the
        // result is null when none remain.
        var parts = new[] { member.Element("summary"), member.Element("remarks") }
            .Where(e => e is not null)
            .Select(e =>
            {
                var text = new StringBuilder();
                AppendNodes(e!, text, symbols);
                return Normalize(text.ToString());
            })
            .Where(text => text.Length > 0)
            .ToList();
        return parts.Count == 0 ? null : string.Join("\n\n", parts);
    }

    private static void AppendNodes(XElement parent, StringBuilder text, Dictionary<string, string> symbols)
    {
        foreach (var node in parent.Nodes())
        {
            switch (node)
            {
                case XText t:
                    text.Append(Whitespace.Replace(t.Value, " "));
                    break;
                case XElement e:
                    AppendElement(e, text, symbols);
                    break;
            }
        }
    }

    private static void AppendElement(XElement element, StringBuilder text, Dictionary<string, string> symbols)
    {
        switch (element.Name.LocalName)
        {
            case "see":
                var cref = (string?)element.Attribute("cref");
                var href = (string?)element.Attribute("href");
                var inner = Whitespace.Replace(element.Value, " ").Trim();
                if (cref is not null)
                {
                    // Text written inside the see element takes precedence over resolving the
                    // cref.
                    text.Append('`').Append(inner.Length > 0 ? inner : Resolve(cref, symbols)).Append('`');
                }
                else if (href is not null)
                {
                    // A titled href becomes a markdown link; an empty one prints the bare address.
                    text.Append(inner.Length > 0 ? $"[{inner}]({href})" : href);
                }
                else
                {
                    // For example, <see langword="null"/> renders as `null`.
                    text.Append('`').Append((string?)element.Attribute("langword")).Append('`');
                }
                break;
            case "c":
                // The content is trimmed but not whitespace-collapsed.
                text.Append('`').Append(element.Value.Trim()).Append('`');
                break;
            case "paramref":
            case "typeparamref":
                text.Append('`').Append((string?)element.Attribute("name")).Append('`');
                break;
            case "para":
                // Surrounded by newlines; Normalize later trims the lines and collapses the
                // surplus blank lines.
                text.Append("\n\n");
                AppendNodes(element, text, symbols);
                text.Append("\n\n");
                break;
            case "br":
                text.Append('\n');
                break;
            case "item":
                // Each item starts a new bullet line. The enclosing list element falls through to
                // the default case and contributes only its children.
                text.Append("\n- ");
                AppendNodes(element, text, symbols);
                break;
            // Cross references are dropped from the rendered text.
            case "seealso":
                break;
            default:
                // Unknown elements keep their text content.
                AppendNodes(element, text, symbols);
                break;
        }
    }

    private static string Resolve(string cref, Dictionary<string, string> symbols)
    {
        var id = StripParameters(cref);
        // An unknown id keeps only the last dotted segment after the prefix. For example,
        // M:A.B.Run(System.String) renders as Run.
        return symbols.TryGetValue(id, out var name) ? name : id[(id.IndexOf(':') + 1)..].Split('.').Last();
    }

    private static string Normalize(string text)
    {
        // Trimming each line removes the spaces left on either side of inserted newlines.
        var lines = text.Split('\n').Select(line => line.Trim());
        return ExtraBlankLines.Replace(string.Join("\n", lines), "\n\n").Trim();
    }

    private static string MemberId(PropertyModel property) =>
        (property.Member is System.Reflection.FieldInfo ? "F:" : "P:") + DocName(property.Member.DeclaringType!) + "." + property.Member.Name;

    /// <summary>
    /// Nested types use '+' in FullName but '.' in documentation ids, so Outer+Inner becomes
    /// Outer.Inner.
    /// </summary>
    private static string DocName(Type type) => type.FullName!.Replace('+', '.');

    private static string StripParameters(string id)
    {
        var i = id.IndexOf('(');
        // For example, M:A.B.Run(System.Int32) becomes M:A.B.Run.
        return i < 0 ? id : id[..i];
    }
}
