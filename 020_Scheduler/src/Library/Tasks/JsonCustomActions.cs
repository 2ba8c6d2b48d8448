using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Scheduler.Library.Tasks
{
#nullable enable
    using Scheduler.Proto;

    /// <summary>
    ///     Holds custom actions data about the execution of a task.
    /// </summary>
    /// <remarks>
    ///     Custom actions use their own schema version instead of the <see cref="ITask" /> schema version.
    /// </remarks>
    public record JsonCustomActions
    {
        /// <summary>
        ///     Gets the JSON schema reference.
        /// </summary>
        [JsonPropertyName("$schema"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string? Schema { get; init; }

        /// <summary>
        ///     Gets the serialization version for custom actions.
        /// </summary>
        [JsonPropertyName("version")]
        public int Version { get; init; } = Constants.LastCustomActionsVersion.Value;

        /// <summary>
        ///     Gets a value indicating whether custom actions are enabled.
        /// </summary>
        [JsonPropertyName("enabled")]
        public bool Enabled { get; init; }

        /// <summary>
        ///     Gets the ordered list of actions
        /// </summary>
        [JsonPropertyName("actions")]
        public List<TaskAction> Actions { get; init; } = new();

        /// <summary>
        ///     Gets the default custom actions
        /// </summary>
        public static JsonCustomActions Default
            => new(CustomActionsView.Default);

        /// <summary>
        ///     Initializes a new instance of the <see cref="JsonCustomActions" /> class.
        /// </summary>
        public JsonCustomActions() { }

        /// <summary>
        ///     Initializes a new instance of the <see cref="JsonCustomActions" /> class.
        /// </summary>
        public JsonCustomActions(CustomActionsView customActions) {
            // The version is always reset to the latest one, so a view converted here is always
            // written with the current custom actions schema.
            Version     = Constants.LastCustomActionsVersion.Value;
            Enabled     = customActions.Enabled;
            // The list is assigned, not copied, so this record and the view share the same action
            // list.
            Actions     = customActions.Actions;
        }
    }
}
