// Stand-in for the game engine's reading of handler scripts: each script runs in the Jint
// JavaScript interpreter with one global object, Game, and what the script assigns to Game's
// properties fills a GenericGameInfo (names matched in any case; nested objects and lists as
// the members are typed; Hook, ProtoInput, Hub, Options and CustomSteps start empty). For example:
//   Game.GUID = "my-game"; Game.GameName = "My Game"; Game.ExecutableName = "game.exe";
//   Game.MaxPlayers = 4; Game.Hook.XInputEnabled = true; Game.Hub.Handler = { Id: "abc", Version: 3 };
//   Game.Options = [{ Key: "mode", Name: "Mode", List: ["Easy", "Hard"], Value: "Easy" }];
//   Game.CustomSteps = [{ Title: "Map", Option: { Key: "map", List: [{ Name: "Dock" }] } }];
// Nothing else of the engine's script API exists: the script only declares its game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Jint;
using Nucleus.Gaming.Coop;

namespace Nucleus.Gaming
{
    internal static class HandlerScripts
    {
        /// <summary>Reads one script file into its record: valid with its definition, or not
        /// valid with the error.</summary>
        public static HandlerInfo Read(string path)
        {
            var record = new HandlerInfo { FileName = Path.GetFileName(path) };
            try
            {
                record.Source = File.ReadAllText(path);
                var engine = new Engine();
                // The members that hold objects start as empty ones, so a script can set their parts.
                engine.Execute("var Game = { Hook: {}, ProtoInput: {}, Hub: { Handler: {}, Maintainer: {} }, Options: [], CustomSteps: [] };");
                engine.Execute(record.Source, record.FileName);
                var game = new GenericGameInfo();
                if (engine.GetValue("Game").ToObject() is IDictionary<string, object> values)
                {
                    Fill(game, values);
                }

                game.JsFileName = record.FileName;
                // A step's option is shown by its step, not among the options.
                foreach (var step in game.CustomSteps.Where(s => s.Option != null))
                {
                    step.Option.Hidden = true;
                }

                record.GUID = game.GUID;
                record.GameName = game.GameName;
                record.Error = HandlerInfo.Describe(game);
                record.ErrorDetails = record.Error;
                record.IsValid = record.Error == null;
                record.GenericGameInfo = record.IsValid ? game : null;
            }
            catch (Exception ex)
            {
                record.Error = ex.Message;
                record.ErrorDetails = ex is Jint.Runtime.JavaScriptException js
                    ? record.FileName + ", line " + js.Location.Start.Line + ": " + ex.Message
                    : record.FileName + ": " + ex.Message;
            }

            return record;
        }

        /// <summary>Sets the target's properties named by the keys, in any case; other keys are left.</summary>
        private static void Fill(object target, IDictionary<string, object> values)
        {
            foreach (var pair in values)
            {
                PropertyInfo property = target.GetType().GetProperty(pair.Key,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property != null && property.CanWrite)
                {
                    property.SetValue(target, Convert(pair.Value, property.PropertyType, property.GetValue(target)));
                }
            }
        }

        /// <summary>A script value as the member's type: numbers, texts and flags converted, arrays
        /// as arrays or lists, objects filled into the member's object; untyped members keep the
        /// script's value (numbers as double, arrays as object[], objects as dictionaries).</summary>
        private static object Convert(object value, Type type, object current)
        {
            if (value == null || type == typeof(object) || type == typeof(IList))
            {
                return value;
            }

            if (type == typeof(string))
            {
                return System.Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            Type element = type.IsArray ? type.GetElementType()
                : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : null;
            if (element != null)
            {
                object[] items = value as object[] ?? new[] { value };
                IList list = type.IsArray ? Array.CreateInstance(element, items.Length) : (IList)Activator.CreateInstance(type);
                for (int i = 0; i < items.Length; i++)
                {
                    object item = Convert(items[i], element, null);
                    if (type.IsArray)
                    {
                        list[i] = item;
                    }
                    else
                    {
                        list.Add(item);
                    }
                }

                return list;
            }

            if (value is IDictionary<string, object> values)
            {
                object target = current ?? Activator.CreateInstance(type);
                Fill(target, values);
                return target;
            }

            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
