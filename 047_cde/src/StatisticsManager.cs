/*
 * Sends collected statistics on a timer, when the app pauses, and at quit. On Start it returns
 * early for a consolidated binary. Otherwise it hooks the quit event, collects hardware info, and
 * runs a coroutine that starts a stats session once an uploader app exists. The coroutine field
 * allows only one session or send coroutine at a time. Sends go through CanSendStatistic. A send
 * coroutine serializes the entries, waits for the send process, and clears the store only on
 * success. At quit, unless a coroutine is running or the quit is silent, OnQuittingApplication is
 * raised first. The final batch is then sent with a wait of up to five seconds.
 */
using System;
using aux;
using @async;
using amazon.lib;
using amazon.lib.v2;
using vim;
using UnityEngine;
using DorviLin;
using Result = amazon.lib.Result;
using System.Collections;
using static ralveto.Utils;
using Debug = UnityEngine.Debug;


// Collects data via Statistics class
// Sends data every amount of time, when the app is paused or when it quits.

internal sealed class StatisticsManager : MonoBehaviour
{
    public event Action OnQuittingApplication; // called before the last sending
    
    private bool paused;

    [SerializeField] private bool autoSend = false;

    //in seconds
    [SerializeField]
    private float autoSendInterval = 120;
    /// <summary>
    /// Countdown in seconds until the next auto-send. It is reset only when a send coroutine
    /// finishes, so while sending is blocked it stays below zero and the send is retried every
    /// frame.
    /// </summary>
    private float currentTime;
    
    /// <summary>
    /// Holds the running session or send coroutine. While it is non-null, new sends and the
    /// quit-time send are skipped.
    /// </summary>
    Coroutine coroutine;

    private void Start()
    {
        if(config.StartupSettings.IsBinaryConsolidated)
        {
            return;
        }

        EventsShared.OnQuit += OnAppQuit;
        GetHardwareInfo = () =>
        {
            // The delegate waits synchronously for the task's result. It is called once here,
            // straight away.
            var info = Statistics.CollectSystemInfo().Result;
            Debug.Log("CollectSystemInfo done " + System.DateTime.Now.TimeOfDay.ToString());
            return info;
        };
        GetHardwareInfo();
        currentTime = autoSendInterval;
        // The finish action clears the field when the session coroutine ends, which allows the
        // first send.
        IEnumerator coroutine = StartSession(() => this.coroutine = null);
        this.coroutine = StartCoroutine(coroutine);
    }

    IEnumerator StartSession(Action finishAction)
    {
        yield return null;
        using(new ActionDisposer(finishAction))
        {
            // Checks once a second until an uploader app exists, then starts the stats session.
            while(ViewerMasterShared.Instance?.CurrentUploaderApp == null)
            {
                yield return new WaitForSeconds(1);
            }

            Result result = RevisionControl.StatsSessionStart();
            UnityEngine.Debug.LogFormat("session was stated: {0}", result);
        }
    }

    private void Update()
    {
        AutoSend();
    }

    private void OnApplicationPause(bool _paused)
    {
        // Only a change of state is handled. Going into pause sends, while resuming just records
        // the new state.
        if(paused == _paused)
        {
            return;
        }

        Debug.LogWarningFormat("OnApplicationPause: {0} => {1}", paused, _paused);
        this.paused = _paused;
        if(!paused)
        {
            return;
        }

        this.CheckAndSendStatistic();
    }

    private void CheckAndSendStatistic()
    {
        if(!CanSendStatistic || Statistics.IsStatisticsEmpty)
        {
            return;
        }

        // When SendStatistic ends inside StartCoroutine, for example on an empty serialization,
        // the finish action has already cleared the field. In that case the finished handle is not
        // stored.
        bool finished = false;
        IEnumerator coroutine = SendStatistic(() =>
        {
            this.currentTime = this.autoSendInterval;
            this.coroutine = null;
            finished = true;
        });
        Coroutine started = StartCoroutine(coroutine);
        if(!finished)
        {
            this.coroutine = started;
        }
    }

    /// <summary>
    /// Requires that no coroutine is running, that the platform allows sending, and that the
    /// application is not active.
    /// </summary>
    bool CanSendStatistic =>
    (
        coroutine == null
        && SingletonShared<IPlatformSpecific>.Instance.CanSendStatistic()
        && !SingletonShared<IUserActivityMonitor>.Instance.IsApplicationActive // avoid freezes
    );
    
    /// <summary>
    /// Does not check CanSendStatistic. Only a running coroutine or a silent quit prevents the
    /// final send.
    /// </summary>
    public void OnAppQuit(bool silentQuit)
    {
        if(coroutine != null)
        {
            return;
        }

        if(silentQuit)
        {
            return;
        }

        OnQuittingApplication?.Invoke();
        var serializedStatistics = Statistics.SerializeStatistic();
        
        Debug.Log("Collected statistic: " + serializedStatistics);
        if(string.IsNullOrEmpty(serializedStatistics))
        {
            return;
        }

        SendStatisticActionProcess process = new SendStatisticActionProcess(serializedStatistics);
        const int maxWaitInMS = 5 * 1000;
        // Runs the send with a limit of 5000 ms, instead of the frame-by-frame wait used by
        // SendStatistic.
        process.Action(maxWaitInMS);
    }
    
    private bool AutoSend()
    {
        if(!autoSend)
        {
            return false;
        }

        currentTime -= Time.deltaTime;

        // Checks every frame once the countdown drops below zero, until a send finishes and resets
        // it.
        if(currentTime < 0)
        {
            CheckAndSendStatistic();
        }

        return true;
    }

    private IEnumerator SendStatistic(Action finishAction)
    {
        // The finish action runs on every exit path, including the yield break below and the
        // normal end.
        using(new ActionDisposer(finishAction))
        {
            string serializedStatistics = Statistics.SerializeStatistic();
            UnityEngine.Debug.LogFormat("Collected statistic:{0}", serializedStatistics);
            if(string.IsNullOrEmpty(serializedStatistics))
            {
                yield break;
            }

            SendStatisticActionProcess process = new SendStatisticActionProcess(serializedStatistics);
            process.Activate();

            // Checks completion at the end of each frame.
            while(!process.IsCompleted)
            {
                yield return new WaitForEndOfFrame();
            }

            var result = process.Result.res;

            // Entries are cleared only on OK. After a failure they stay, and the next send
            // includes them together with newer ones.
            if(result == Result.OK)
            {
                Debug.Log("ProjectStatistic : Sending completed successfully");
                Statistics.ClearStatistic();
            }
            else
            {
                var msg = "During sending statistic error happend: {0}";
                UnityEngine.Debug.LogErrorFormat(msg, result);
            }
        }
    }
}
