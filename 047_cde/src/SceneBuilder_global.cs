/*
 * Converts between TreeModelResult and ResultInfo codes and keeps a static memory budget. The
 * budget is a fraction from 0 to 1, mapped linearly between a minimum and a maximum byte count
 * that AllowedMemoryConsumptionInit derives from graphics memory. Changing the fraction sets
 * performanceQualityChanged.
 */
using amazon.lib;
using System;
using UnityEngine;

public sealed partial class SceneBuilder
{
    internal ISceneProps scenePropsImpl => treeModelSceneImpl;

    #region Memory strategies

    public static TreeModelResult TreeModelResultFrom(Exception e) => ResultInfo2TreeModelResult(RevisionControl.ProcessAsyncExceptionInfo(e));

    /// <summary>
    /// Only OK, UserCancel and UnknownTestType map to specific results; every other value becomes a
    /// plain UnexpectedError.
    /// </summary>
    public static ResultInfo TreeModelResult2ResultInfo(TreeModelResult t)
    {
        switch (t)
        {
            case TreeModelResult.OK:
                return ResultInfo.Ok;
            case TreeModelResult.UserCancel:
                return new ResultInfo(Result.UserCancel);
            case TreeModelResult.UnknownTestType:
                return new ResultInfo(Result.UnexpectedError, "UnknownTestType")
                {
                    info = ""
                };
            default:
                return new ResultInfo(Result.UnexpectedError);
        }
    }

    /// <summary>
    /// This reverse mapping loses detail: any result other than Ok and UserCancel becomes
    /// UnexpectedError.
    /// </summary>
    public static TreeModelResult ResultInfo2TreeModelResult(ResultInfo r)
    {
        TreeModelResult res;
        switch (r.res)
        {
            case Result.Ok:
                res = TreeModelResult.OK;
                break;
            case Result.UserCancel:
                res = TreeModelResult.UserCancel;
                break;
            default:
                res = TreeModelResult.UnexpectedError;
                break;
        }

        return res;
    }

    #region Memory strategy
    public static float AllowedMemoryConsumption
    {
        get => allowedMemoryConsumption;

        set
        {
            // The comparison uses the value as passed, while the stored value is clamped, so 1.5
            // is stored as 1.
            if (allowedMemoryConsumption != value)
            {
                allowedMemoryConsumption = Mathf.Clamp01(value);
                performanceQualityChanged = true;
            }
        }
    }

    public static float AllowedMemoryConsumptionDefault()
    {
        AllowedMemoryConsumptionInit();
        return allowedMemoryConsumptionDefault;
    }

    public static string MemoryConsumptionInfo()
    {
        // A negative fraction yields an empty string; otherwise the value is shown with two
        // decimals, so 0.5 gives 0.50.
        if(allowedMemoryConsumption >= 0f)
            return string.Format("{0:0.00}", AllowedMemoryConsumption);
        else
            return "";
    }

    private static long AllowedMemoryConsumptionMem()
    {
        // Interpolates linearly between the two limits: with a minimum of 1 GiB, a maximum of 4
        // GiB and a fraction of 0.5, the budget is 2.5 GiB.
        return allowedMemoryConsumptionMin + (long)((double)(allowedMemoryConsumptionMax - allowedMemoryConsumptionMin) * allowedMemoryConsumption);
    }

    static void AllowedMemoryConsumptionInit()
    {
        if (TestHelpers.UnitTestDetector.IsInUnitTest)
        {
            allowedMemoryConsumptionDefault = 1.0f;
            return;
        }

        // The sizing runs only while the default is still negative.
        if (allowedMemoryConsumptionDefault < 0f)
        {
            // graphicsMemorySize is in megabytes. The memory figure is raised to at least 1 GiB,
            // and the maximum is two thirds of it, so 6144 MB gives 4 GiB. The minimum is capped
            // at the maximum, so with 1 GiB both come to about 683 MiB.
            long mem = SystemInfo.graphicsMemorySize * 1024L * 1024L;
            if (mem < 1024L * 1024L * 1024L) mem = 1024L * 1024L * 1024L;
            allowedMemoryConsumptionMax = (mem * 2) / 3;
            allowedMemoryConsumptionMin = 1024L * 1024L * 1024L;
            if (allowedMemoryConsumptionMin > allowedMemoryConsumptionMax) allowedMemoryConsumptionMin = allowedMemoryConsumptionMax;
            allowedMemoryConsumptionDefault = 1.0f;
        }
    }

    private static void initCycleBufMem()
    {
        // The first call sizes the cycle buffer at 100 MiB plus an eighth, 112.5 MiB in total;
        // later calls only reset it.
        if (strategy_cyclebuf_inited)
            CycleBuf.Reset();
        else
        {
            strategy_max_mem_buf = 100 * 1024 * 1024;
            CycleBuf.Init(strategy_max_mem_buf + strategy_max_mem_buf / 8);
            strategy_cyclebuf_inited = true;
        }
    }

    private static long strategyGetPhysicalMemory()
    {
        return 0;
    }

    private static long strategyGetMemAvailable()
    {
        return 0;
    }

    public void strategyOnLowMemoryWarning()
    {
        strategy.OnLowMemoryWarning(this);
    }
    #endregion

    #endregion

    public void OnApplicationPause(bool paused)
    {

    }

    /// <summary>
    /// Routes the pre-pause hook through the same handler as a regular pause.
    /// </summary>
    public void OnAndroidBeforePause()
    {
        OnApplicationPause(true);
    }
}
