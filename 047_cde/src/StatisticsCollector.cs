/*
 * Measures how long the user stays in walk mode. Turning fly mode off starts the walk timer.
 * Turning it on, or the application quitting, stops the timer and records its duration as a
 * statistic. The ruler timer is stopped and recorded at quit too, but only if it is running.
 */
using aux;
using UnityEngine;

public class StatisticsCollector : MonoBehaviour
{
    /// <summary>
    /// Start is ignored while the timer is running, and stop is ignored while it is idle. Repeated
    /// events therefore neither reset the start time nor record twice.
    /// </summary>
    private class MyTimer
    {
        private readonly vim.StatActionType actionType;
        private bool started;
        private System.DateTime startTime;
        
        public MyTimer(vim.StatActionType actionType)
        {
            this.actionType = actionType;
        }

        public void StartIfNotRunning()
        {
            if(!started)
            {
                this.started = true;
                this.startTime = System.DateTime.UtcNow;
            }
        }

        public bool IsRunning()
        {
            return started;
        }

        public void StopAndSendStatistic()
        {
            if(started)
            {
                this.started = false;
                // Elapsed seconds as a string, for example "90.5" for a minute and a half.
                var duration = (System.DateTime.UtcNow - startTime).TotalSeconds.ToString();
                var dictionary = new System.Collections.Generic.Dictionary<string, string>()
                {
                    { "duration", duration }
                };
                Statistics.AddStat(actionType, dictionary);
            }
        }
    }
    
    private readonly MyTimer rulerTimer = new MyTimer(vim.StatActionType.WHOLE_TIME_SPENT_ON_RULER);
    private readonly MyTimer walkTimer = new MyTimer(vim.StatActionType.WHOLE_TIME_SPENT_ON_WALK_MODE);
    private void Awake()
    {
        // StatisticsManager raises this just before it serializes the final batch, so the
        // durations recorded at quit are included in it.
        Singleton<StatisticsManager>.Instance.OnQuittingApplication += OnQuittingApplicationHandler;
        var prop = RuntimePropertiesShared.Instance;
        prop.flyAndCollisions.FlyModeChanged += HandleFlyModeChanged;
    }
    
    private void OnQuittingApplicationHandler()
    {
        walkTimer.StopAndSendStatistic();
        rulerTimer.StopAndSendStatistic();
    }

    private void HandleFlyModeChanged(bool fly)
    {
        if(fly)
        {
            walkTimer.StopAndSendStatistic();
        }
        else
        {
            walkTimer.StartIfNotRunning();
        }
    }
}
