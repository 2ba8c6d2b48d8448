using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Scheduler.Library.Tasks
{
#nullable enable

    /// <summary>
    ///     Holds skip conditions data about the execution of a task.
    /// </summary>
    /// <remarks>
    ///     Skip conditions use their own schema version instead of the <see cref="ITask" /> schema version.
    /// </remarks>
    public record JsonSkipConditions
    {
        /// <summary>
        ///     Gets the serialization version for skip conditions.
        /// </summary>
        [JsonPropertyName("version")]
        public int Version { get; init; } = Constants.LastSkipConditionsVersion.Value;

        /// <summary>
        ///     Gets the ordered list of <see cref="SkipCondition" />
        /// </summary>
        [JsonPropertyName("conditions")]
        public List<SkipCondition> Conditions { get; init; } = new();

        /// <summary>
        ///     Gets the default skip conditions
        /// </summary>
        public static JsonSkipConditions Default
            => new(SkipConditionsView.Default);

        /// <summary>
        ///     Initializes a new instance of the <see cref="JsonSkipConditions" /> class.
        /// </summary>
        [JsonConstructor]
        public JsonSkipConditions() { }

        /// <summary>
        ///     Initializes a new instance of the <see cref="JsonSkipConditions" /> class.
        /// </summary>
        /// <param name="view">The skip conditions.</param>
        public JsonSkipConditions(SkipConditionsView view) {
            // The version is always set to the latest skip conditions version, whatever the view
            // came from.
            Version         = Constants.LastSkipConditionsVersion.Value;
            // The conditions list is shared with the view, not copied; changing one changes both.
            Conditions      = view.Conditions;
        }
    }
}
