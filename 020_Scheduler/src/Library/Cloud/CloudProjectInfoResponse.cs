/*
 * Pairs a result info with the project info returned alongside it.
 */
using amazon.lib;

namespace Scheduler.Library.Cloud;

public record CloudProjectInfoResponse(ResultInfo Result, ClouderProjectInfo ProjectInfo);
