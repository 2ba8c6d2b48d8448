/*
 * Declares a progress object shared between a worker and its observers: the worker sets or
 * increments a float value and message and checks for cancellation, while observers read progress
 * and request cancellation through listeners.
 */
namespace ralveto;

using System;
using System.Runtime.CompilerServices;

public interface ProgressAsyncInterface
{
	int GetOperation(out long complete, out long total);

	float Get();
	float Get(out string message);
	void AddCancelRequestListener(Action listener);
	void RemCancelRequestListener(Action listener);
	void CancelRequest();

	float Threshold { get; set; }
	bool TaskEnded { get; set; }

	void setOperation(int operation, long complete, long total);
	void set(float value,          string message);
	void set(float value);
	void inc(float inc_value,      string message);
	void inc(float inc_value);
	void forceUpdate();
	bool isCancelRequest();
	bool IsMainThreadUpdate();
}
