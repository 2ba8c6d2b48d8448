/*
 * Immutable result of polling task definition events, with an optional synchronization time.
 */
namespace Scheduler.Library.Cloud;

using System;
using System.Collections.Generic;
using amazon.lib;
using Scheduler.Proto;

public record TaskDefinitionEventsResponse(ResultInfo Result, List<TaskDefinitionEventArgs> Events, DateTime? SynchronizationTime = null);
