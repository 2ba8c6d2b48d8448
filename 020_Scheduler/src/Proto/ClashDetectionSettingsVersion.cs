/*
 * Settings versions start at 1, so a default zero matches no member.
 */
namespace Scheduler.Proto;

public enum ClashDetectionSettingsVersion
{
    InitialCdSettings = 1,
    AllSettingsInPublic = 2,
}
