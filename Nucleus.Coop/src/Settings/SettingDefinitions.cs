using System;
using System.Collections.Generic;
using Nucleus.Bridge.Contracts;

namespace Nucleus.Coop.Services.Settings
{
    /// <summary>A section of the settings page.</summary>
    public sealed class SettingSectionDefinition
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        /// <summary>
        /// Unlike Id and Title, has no default and may be null.
        /// </summary>
        public string Description { get; set; }
    }

    /// <summary>
    /// A setting as the host works with it: its field (<see cref="Field"/>), the rule behind it
    /// (<see cref="Rule"/>), the section it is edited in, and how to read and write it.
    /// </summary>
    public sealed class SettingDefinition
    {
        public string Section { get; set; } = "";
        public SettingField Field { get; set; } = new SettingField();
        public SettingRule Rule { get; set; } = new SettingRule();
        /// <summary>
        /// An unwired definition reads as an empty string and ignores writes.
        /// </summary>
        public Func<string> Get { get; set; } = () => "";
        public Action<string> Set { get; set; } = _ => { };

        /// <summary>Choices computed when asked for, for fields whose options are not fixed.</summary>
        public Func<List<SettingChoice>> DynamicChoices { get; set; }

        /// <summary>
        /// What a save has to consider beyond the validation when it changes this setting; None when nothing.
        /// </summary>
        public SettingEffects Effects { get; set; }
    }
}
