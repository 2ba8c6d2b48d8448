/*
 * Queues callbacks and runs them one at a time, in subscription order, while IsInWhitelistState is
 * true. Successive runs are at least 0.5 seconds of scaled time apart. Subscribe adds an entry and
 * tries it at once, and Update counts the delay down and then retries every frame. SubscribeAsync
 * wraps this in a task that yields true when its callback runs, or false when cancellation removes
 * it first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using vim.AppOp;
using System.Threading.Tasks;
using System.Threading;
using aux;
using UnityEngine;

public abstract class WhitelistStateBase : MonoBehaviour
{
    public abstract bool IsInWhitelistState();

    public static WhitelistStateBase Instance => SingletonShared<WhitelistStateBase>.Instance;

    public async Task<bool> SubscribeAsync(CancellationToken cancellationToken, Func<bool> additionalStateCondition = null)
    {
        await AsyncUtil.GetAwaiter(AsyncUtil.SynchronizationContextUI);
        var waiter = new TaskCompletionSource<bool>();
        var token = Subscribe(() => waiter.TrySetResult(true), additionalStateCondition);
        using var registration = cancellationToken.Register(() =>
        {
            Unsubscribe(token);
            waiter.TrySetResult(false);
        }, true);

        return await waiter.Task;
    }

    public Token Subscribe(Action act, Func<bool> additionalStateCondition = null, Func<bool> unsubscribeCondition = null)
    {
        if (act == null) return null;

        var token = new Token();
        awaitingNotification.Add((token, act, additionalStateCondition, unsubscribeCondition));
        TryNotify();
        return token;
    }

    public bool Unsubscribe(Token token)
    {
        var index = awaitingNotification.FindIndex(tuple => tuple.Item1 == token);
        if (index >= 0)
        {
            awaitingNotification.RemoveAt(index);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Carries no data. Unsubscribe matches entries by reference to it.
    /// </summary>
    public class Token
    {
    }

    /// <summary>
    /// Starts at the full delay, so nothing is notified during the first half second of updates.
    /// </summary>
    float delayLeft = delayBetweenNotifications;
    const float delayBetweenNotifications = 0.5F;
    List<(Token, Action, Func<bool>, Func<bool>)> awaitingNotification = new();

    void Update()
    {
        if (delayLeft > 0)
        {
            delayLeft -= Time.deltaTime;
            return;
        }

        TryNotify();
    }

    void TryNotify()
    {
        if (awaitingNotification.Any())
        {
            // Only the head entry is examined. If its extra condition is false, every later entry
            // waits until that condition becomes true or the head's unsubscribe condition fires.
            var last = awaitingNotification[0];
            if (delayLeft <= 0 && IsInWhitelistState())
            {
                // An entry whose unsubscribe condition holds is dropped without being called, and
                // the new head is tried in the same call.
                if (last.Item4 != null && last.Item4())
                {
                    if (Unsubscribe(last.Item1))
                    {
                        TryNotify();
                    }
                }
                else if (last.Item3 == null || last.Item3())
                {
                    delayLeft = delayBetweenNotifications;
                    awaitingNotification.RemoveAt(0);
                    last.Item2?.Invoke();
                }
            }
        }
    }
}
