using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Nucleus.Bridge.Contracts;
using Nucleus.Coop.Services.Startup;
using Nucleus.Gaming.Coop;
using Nucleus.Gaming.Localization;
using Newtonsoft.Json.Linq;

namespace Nucleus.Coop.Services.Setup;

// The persisted value is not reliably the option's own type. These functions map stored
// values onto an option's choices.
internal static class OptionsCodec
{
    public static OptionKind KindOf(GameOption option)
    {
        // An enum Value outranks List. A non-empty List is a fixed choice set; an empty one is
        // free text.
        if (option.Value is Enum)
        {
            return OptionKind.Choice;
        }
        if (option.List != null)
        {
            return option.List.Count > 0 ? OptionKind.Choice : OptionKind.FreeList;
        }
        return OptionKind.Text;
    }

    public static IList Choices(GameOption option)
    {
        if (option.Value is Enum @enum)
        {
            return Enum.GetValues(@enum.GetType());
        }
        return option.List ?? new object[0];
    }

    public static string Label(object item)
    {
        if (item is IDictionary<string, object> dictionary)
        {
            // A dictionary without a Name, or with a null one, labels as empty.
            return dictionary.TryGetValue("Name", out object name) ? name?.ToString() ?? "" : "";
        }
        return Convert.ToString(item, CultureInfo.CurrentCulture) ?? "";
    }

    // The optional text a step item holds under the given key.
    public static string DictionaryText(object item, string key)
    {
        if (item is IDictionary<string, object> dictionary && dictionary.TryGetValue(key, out object value) && value != null)
        {
            string text = value.ToString();
            return text.Length > 0 ? text : null;
        }
        return null;
    }

    // Which choice a stored value selects, or null when it matches none — the caller then
    // falls back to the Default value rather than pushing an unreal value into the game.
    public static int? Resolve(GameOption option, object stored)
    {
        if (stored == null)
        {
            return null;
        }

        IList choices = Choices(option);
        if (choices.Count == 0)
        {
            return null;
        }

        // The passes run from strictest to loosest, and the first hit wins. This one catches the
        // same instance, such as an item handed back unchanged.
        for (int index = 0; index < choices.Count; index++)
        {
            if (choices[index] == stored)
            {
                return index;
            }
        }

        // Boxed values fail the reference test, so a boxed 3 still matches a choice of 3 here.
        for (int index = 0; index < choices.Count; index++)
        {
            if (object.Equals(choices[index], stored))
            {
                return index;
            }
        }

        // The enum is Nucleus's own, so its name identifies the item in any saved shape.
        switch (option.Value)
        {
            case Enum @enum:
                // For an enum option, a non-empty string decides here, by name or not at all. It
                // never reaches the text or number passes; other stored types fall through.
                if (stored is string name && name.Length > 0)
                {
                    try
                    {
                        // Case-insensitive, because a Nucleus name and the XML value need not
                        // match in case; Enum.Parse throws rather than returning null.
                        object parsed = Enum.Parse(@enum.GetType(), name, ignoreCase: true);
                        // Enum.Parse also accepts numeric text, which can give a value outside the
                        // choices. This loop then finds nothing.
                        for (int index = 0; index < choices.Count; index++)
                        {
                            if (object.Equals(choices[index], parsed))
                            {
                                return index;
                            }
                        }
                    }
                    catch (ArgumentException)
                    {
                    }
                    return null;
                }
                break;
            default:
                break;
        }

        // A step option's item names itself, whichever way it came to be stored.
        string wanted = NameOf(stored);
        if (wanted != null)
        {
            for (int index = 0; index < choices.Count; index++)
            {
                // Only dictionary items match by name; plain items are compared as text below.
                if (choices[index] is IDictionary<string, object> && Label(choices[index]) == wanted)
                {
                    return index;
                }
            }
        }

        string text = Convert.ToString(stored, CultureInfo.CurrentCulture) ?? "";
        for (int index = 0; index < choices.Count; index++)
        {
            if (choices[index] is not IDictionary<string, object> && Convert.ToString(choices[index], CultureInfo.CurrentCulture) == text)
            {
                return index;
            }
        }

        // The current culture is tried before invariant, so "2.5" still parses under a
        // comma-decimal culture. "2.0" matches choice 2 here where the text pass missed.
        if (TryNumber(text, out double number))
        {
            for (int index = 0; index < choices.Count; index++)
            {
                if (IsNumber(choices[index])
                    && Convert.ToDouble(choices[index], CultureInfo.InvariantCulture) == number)
                {
                    return index;
                }
            }
        }

        return null;
    }

    // The name a stored value carries, whether it is held as a dictionary or as JSON object text.
    private static string NameOf(object stored)
    {
        switch (stored)
        {
            case IDictionary<string, object> dictionary:
                return dictionary.TryGetValue("Name", out object name) ? name?.ToString() : null;
            // Only text that opens with a brace after leading space is parsed; malformed or
            // non-object JSON yields null.
            case string text when text.TrimStart().StartsWith("{"):
                try
                {
                    return (string)JObject.Parse(text)["Name"];
                }
                catch (Exception)
                {
                    return null;
                }
            default:
                return null;
        }
    }

    private static bool IsNumber(object value) =>
        value is double || value is float || value is int || value is long || value is decimal || value is short || value is byte;

    private static bool TryNumber(string text, out double number) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out number)
        || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number);

    public static object DefaultValue(GameOption option)
    {
        return KindOf(option) switch
        {
            OptionKind.Choice => option.Value is Enum ? option.Value : option.List[0],
            OptionKind.FreeList => option.Value ?? "",
            _ => option.Value ?? ""
        };
    }

    // The value to show. A choice resolves to its item, a free list becomes a string, and
    // an unresolvable choice or a missing text falls back to the declared default.
    public static object Normalize(GameOption option, object stored, out bool matched)
    {
        matched = false;
        // A step option resolves only to one of its own items, and to an empty value otherwise.
        if (option.Hidden)
        {
            // A step option never falls back to its default; an unmatched value becomes "".
            int? position = ResolveStepItem(option, stored);
            matched = position != null;
            return position == null ? "" : option.List[position.Value];
        }

        switch (KindOf(option))
        {
            case OptionKind.Choice:
                int? index = Resolve(option, stored);
                matched = index != null;
                // matched is false exactly when the default was substituted.
                return index == null ? DefaultValue(option) : Choices(option)[index.Value];
            case OptionKind.FreeList:
                // A free list keeps any stored value as text, unchecked.
                matched = stored != null;
                return stored?.ToString() ?? "";
            default:
                matched = stored != null;
                return stored ?? DefaultValue(option);
        }
    }

    // The position a stored value selects among a step option's items. A value that resolves
    // to anything other than a step item selects none.
    public static int? ResolveStepItem(GameOption option, object stored)
    {
        if (option.List == null || stored == null || stored is string text && text.Length == 0)
        {
            return null;
        }
        int? position = Resolve(option, stored);
        return position != null && option.List[position.Value] is IDictionary<string, object> ? position : null;
    }

    // Normalises every option's value in place and returns the keys of the step options
    // whose stored value resolved to one of their items.
    public static HashSet<string> Merge(IList<GameOption> options, IDictionary<string, object> values)
    {
        HashSet<string> resolvedSteps = new();
        foreach (GameOption option in options)
        {
            // A missing key reads as null and is written back normalised, so every option's key
            // exists afterwards. Keys of no option are left alone.
            values.TryGetValue(option.Key, out object stored);
            object value = Normalize(option, stored, out bool matched);
            values[option.Key] = value;
            if (option.Hidden && matched)
            {
                resolvedSteps.Add(option.Key);
            }
        }
        return resolvedSteps;
    }
}
