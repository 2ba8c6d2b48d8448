/*
 * Immutable result of polling task run events, with an optional synchronization time.
 */
namespace Scheduler.Library.Cloud;

using System;
using System.Collections.Generic;
using amazon.lib;
using Scheduler.Proto;

public record TaskRunEventsResponse(ResultInfo Result, List<TaskRunEventArgs> Events, DateTime? SynchronizationTime = null);
