/*
 * Countdown message box view contract. SetData supplies the message, countdown title, starting
 * seconds and view parameters, and Repaint redraws with the remaining seconds. Two button events
 * and a tick event report back, and Hotkeys lists the view's triggers.
 */
using System.Collections.Generic;
using System;
using @async;

using input2;

internal interface IMessageBoxWithCountdownPopupView
{
    bool IsVisible { get; set; }

    void SetData(string message, string countDownTitle, float countDownTimeInSeconds, InterruptionViewParams viewParams);

    void Repaint(float countDownTimeInSeconds);

    IEnumerable<TriggerData> Hotkeys { get; }

    void Reset();

    event Action OnButton1Clicked;
    event Action OnButton2Clicked;
    event Action OnTick;
}
