/*
 * Runs work on the main thread in slices: each update call advances the current Worker once, then
 * takes queued workers in order until one's start returns true, polls works waiting to finish
 * cancelling, and finally runs pending actions, due timeouts and every ticker. BeginWork puts a
 * Work behind a Worker in a first-in, first-out queue. The Worker calls the Work's start, update,
 * cancel and end, and logs any exception they throw. Actions, timeouts and tickers are guarded by
 * locks, while the worker queue, current and the wait-cancel list have none. All three action
 * batches share the exec list, which is cleared after each batch.
 */
using System;
using System.Collections.Generic;
using amazon.lib;


namespace vim
{
    /// <summary>
    /// Класс, работающий в текущем потоке, предоставляющий интерфейс для выполнения асинхронных операций
    ///
    /// Текущий поток - главный (в котором изменяется интерфейс)
    /// Поэтому работы выполняются посменно (например, для вычисления объема можно вычислить 1%)
    /// </summary>
    public static class WorkersQueue
    {
        /// <summary>
        /// Действия с сообщениями, таймаутами, выполнение следующей задачи
        /// </summary>
        public static void update()
        {
            //обработка текущей задачи
            if (current != null)
            {
                // The second check covers a Work that cancels its own worker during update: Cancel
                // has then already ended it and set current to null, so end must not run twice.
                if (!current.update() && current != null)
                {
                    // Ready is set and current cleared before end runs, so a worker queued from
                    // end or OnEnded is picked up by the loop below in the same update.
                    current.state = Worker.State.Ready;
                    Worker ant = current;
                    current = null;
                    ant.end();
                }
            }

            //Если задачи нет, начать выполнять из очереди
            while (current == null && queue.Count > 0)
            {
                Worker task = queue.First.Value;
                queue.RemoveFirst();

                // A Work whose start returns false or throws is ended at once without becoming
                // current, and the loop moves on to the next one.
                if (task.start())
                {
                    task.state = Worker.State.Busy;
                    current = task;
                }
                else
                {
                    task.state = Worker.State.Ready;
                    task.end();
                }
            }


            //Обработка окончания работ, помеченных как ожидающих отмены
            int cvlwc = listWaitCanceled.Count;
            // endWaitCancel returning true keeps the work for the next update; false or an
            // exception drops it, and the index and count step back to match the removal.
            for (int i = 0; i < cvlwc; i++)
            {
                Work work = listWaitCanceled[i];
                if (!endWaitCancel(work))
                {
                    listWaitCanceled.RemoveAt(i);
                    i--;
                    cvlwc--;
                }
            }

            //копирование сообщений
            lock (answers)
            {
                // Pending actions are moved under the lock and run outside it, so other threads
                // wait only for the copy; actions added while this batch runs wait for the next
                // update.
                exec.AddRange(answers);
                answers.Clear();
            }

            //сообщения
            if (exec.Count > 0)
            {
                // Each action runs even if an earlier one threw; every exception is logged, but
                // only the last is passed to the exception listeners.
                Exception last_exception = null;
                int i = 0;
                while (i < exec.Count)
                {
                    try
                    {
                        exec[i]();
                    }
                    catch (Exception ex)
                    {
                        last_exception = ex;
                        Log.Write(ex.ToString());
                    }
                    i++;
                }
                exec.Clear();
                if (last_exception != null)
                {
                    if(exception_listeners!=null)
                    {
                        try
                        {
                            // An exception from a listener is swallowed here.
                            exception_listeners(last_exception);
                        }
                        catch { }
                    }
                }
            }

            //Копирование таймаутов, время выполнений которых истекло
            lock (timeouts)
            {
                for (int i = 0; i < timeouts.Count; i++)
                {
                    // Due times are compared with DateTime.Now, the clock AddTimeout uses; both
                    // parallel lists lose the same index and i steps back to keep them aligned.
                    if (timeouts_time[i] <= DateTime.Now)
                    {
                        exec.Add(timeouts[i]);
                        timeouts.RemoveAt(i);
                        timeouts_time.RemoveAt(i);
                        i--;
                    }
                }
            }
            //таймауты
            if (exec.Count > 0)
            {
                Exception last_exception = null;
                int i = 0;
                while (i < exec.Count)
                {
                    try
                    {
                        exec[i]();
                    }
                    catch (Exception ex)
                    {
                        last_exception = ex;
                        Log.Write(ex.ToString());
                    }
                    i++;
                }
                exec.Clear();
                if (last_exception != null)
                {
                    if (exception_listeners != null)
                    {
                        try
                        {
                            exception_listeners(last_exception);
                        }
                        catch { }
                    }
                }
            }

            //тикеры
            lock (tickers)
            {
                // Tickers are copied but not removed, so each one runs on every update until
                // RemTicker.
                exec.AddRange(tickers);
            }
            if (exec.Count > 0)
            {
                Exception last_exception = null;
                int i = 0;
                while (i < exec.Count)
                {
                    try
                    {
                        exec[i]();
                    }
                    catch (Exception ex)
                    {
                        last_exception = ex;
                        Log.Write(ex.ToString());
                    }
                    i++;
                }
                exec.Clear();
                if (last_exception != null)
                {
                    if (exception_listeners != null)
                    {
                        try
                        {
                            exception_listeners(last_exception);
                        }
                        catch { }
                    }
                }
            }
        }


        /// <summary>
        /// The running worker, or null; update keeps at most one worker current.
        /// </summary>
        static Worker current = null;
        /// <summary>
        /// Workers waiting to start, in BeginWork order.
        /// </summary>
        static LinkedList<Worker> queue = new LinkedList<Worker>();

        /// <summary>
        /// Works kept after cancellation until their endWaitCancel returns false.
        /// </summary>
        static List<Work> listWaitCanceled = new List<Work>();
        static List<Action> answers = new List<Action>();
        /// <summary>
        /// timeouts and timeouts_time are parallel lists, where the due time of timeouts[i] is
        /// timeouts_time[i]; both change only under lock(timeouts).
        /// </summary>
        static List<Action> timeouts = new List<Action>();
        static List<DateTime> timeouts_time = new List<DateTime>();

        /// <summary>
        /// Scratch list used only by update, reused for each batch and cleared after it.
        /// </summary>
        static List<Action> exec = new List<Action>();

        /// <summary>
        /// Слушатели исключений, перехваченных при выполнении операций
        /// </summary>
        static Action<Exception> exception_listeners = null;
        /// <summary>
        /// Обработчики тиков, каждый запуск интерфейса
        /// </summary>
        static List<Action> tickers = new List<Action>();
        

        //*** КЛАССЫ ***

        /// <summary>
        /// Пустой класс работы, который можно расширить
        /// </summary>
        public abstract class Work
        {
            /// <summary>
            /// Вернуть true если предполагается обработка update
            /// </summary>
            public virtual bool start()
            {
                // The default start returns false, so a Work that does not override it is ended at
                // once with no update calls.
                return false;
            }

            /// <summary>
            /// Вернуть true если предполагается следущий вызов update
            /// [out] progress прогресс выполнения от 0 до 1
            /// </summary>
            public virtual bool update(out float progress)
            {
                progress = 1;
                return false;
            }

            /// <summary>
            /// Работа отменена, до запуска end
            /// </summary>
            public virtual void cancel()
            {
            }

            /// <summary>
            /// Окончание работы.
            /// </summary>
            public virtual void end(bool canceled) { }

            /// <summary>
            /// Вернуть true, если по окончанию работы метод снова вызывается
            /// Для ожидания окончания асинхронных операций
            /// </summary>
            public virtual bool endWaitCancel()
            {
                // Returning false by default means a work added with AddWaitCancel is dropped on
                // the first update.
                return false;
            }
        }

        /// <summary>
        /// Объект работника
        /// </summary>
        public class Worker
        {
            /// <summary>
            /// In this class a Worker goes from None to Queue, then to Busy or straight to Ready,
            /// and to Canceled from Queue or Busy.
            /// </summary>
            public enum State { None, Queue, Busy, Ready, Canceled, Active, Ended, Starting }
            /// <summary>
            /// Состояние объекта
            /// </summary>
            public State state { get; protected internal set; }
            /// <summary>
            /// Прогресс выполнения работы от 0 ло 1
            /// </summary>
            public float progress { get; protected internal set; }

            /// <summary>
            /// Задать предмет остановки
            /// </summary>
            public void cancel()
            {
                // requestCancel makes repeated calls do nothing; it stays true even when Cancel
                // finds the worker in a state it ignores.
                if (!requestCancel)
                {
                    requestCancel = true;
                    WorkersQueue.Cancel(this);
                }
            }

            /// <summary>
            /// Пользовательские данные
            /// </summary>
            public object data { get; private set; }

            protected internal Work work;

            protected internal bool requestCancel;

            /// <summary>
            /// Raised after Work.end, and only if end did not throw.
            /// </summary>
            public event Action<Worker> OnEnded;

            protected internal bool start()
            {
                try
                {
                    return work.start();
                }
                catch (Exception ex)
                {
                    Log.Write("Work.start exception: {0}", ex.ToString());
                    return false;
                }
            }

            protected internal bool update()
            {
                try
                {
                    // progress changes only when update returns normally; an exception leaves the
                    // previous value and ends the worker as if update returned false.
                    bool ret = work.update(out float p);
                    progress = p;
                    return ret;
                }
                catch (Exception ex)
                {
                    Log.Write("Work.update exception: {0}", ex.ToString());
                    return false;
                }
            }
            protected internal void doCancel()
            {
                try
                {
                    work.cancel();
                }
                catch (Exception ex)
                {
                    Log.Write("Work.cancel exception: {0}", ex.ToString());
                }
            }
            protected internal void end()
            {
                try
                {
                    // requestCancel tells the Work whether it ended through cancellation.
                    work.end(requestCancel);
                    OnEnded?.Invoke(this);
                }
                catch (Exception ex)
                {
                    Log.Write("Work.end exception: {0}", ex.ToString());
                }
            }

            protected internal Worker(Work work, object data)
            {
                state = State.None;
                progress = 0;

                this.work = work;
                this.data = data;
            }
        }

        /// <summary>
        /// Начать работу
        /// data - пользовательские данные для отображения (попадают в Worker.data)
        /// </summary>
        public static Worker BeginWork(Work work, object data = null)
        {
            // The worker only waits in the queue; nothing runs until a later update takes it.
            Worker w = new Worker(work, data);
            w.state = Worker.State.Queue;
            queue.AddLast(w);
            return w;
        }

        /// <summary>
        /// Отменить все работы
        /// </summary>
        public static void CancelAll()
        {
            // Each Cancel of a queued worker removes it from the queue, which moves this loop
            // forward.
            if (current != null)
                Cancel(current);
            while (queue.Count > 0)
            {
                Worker w = queue.First.Value;
                Cancel(w);
            }
        }

        /// <summary>
        /// Отменить работу
        /// </summary>
        public static void Cancel(Worker worker)
        {
            // Only queued or running workers are cancelled; for any other state the call returns
            // without calling cancel or end.
            switch (worker.state)
            {
                case Worker.State.Queue:
                    queue.Remove(worker);
                    break;
                case Worker.State.Busy:
                    // Clearing current lets the next update start the next queued worker, and the
                    // Work's update is not called again.
                    current = null;
                    break;
                default:
                    return; // не exception
            }

            // requestCancel is set before Work.cancel and end so that end receives true, and state
            // becomes Canceled before end so OnEnded handlers see it.
            worker.requestCancel = true;
            worker.doCancel();
            worker.state = Worker.State.Canceled;
            worker.end();
        }

        /// <summary>
        /// Обработка отмены рабочим с дополнительным ожиданием
        /// Добавляет работу в список ожидания отмены до конца
        /// При каждом update вызывается endWaitCancel и если false, уходит из списка
        /// 
        /// Для ожидания окончания асинхронных операций
        /// </summary>
        public static void AddWaitCancel(Work work)
        {
            // No lock is taken; update polls this list on each call.
            listWaitCanceled.Add(work);
        }

        /// <summary>
        /// Добавить действие, которое будет выполнено, в ближайшее время в основном потоке
        /// </summary>
        public static void AddAnswer(Action answer)
        {
            lock (answers)
            {
                answers.Add(answer);
            }
        }

        /// <summary>
        /// Установить действие, которое будет выполнено в основном потоке не ранее чем таймаут
        /// </summary>
        public static void AddTimeout(double sec, Action timeout)
        {
            lock (timeouts)
            {
                timeouts.Add(timeout);
                // The due time is fixed at the call, so sec 0.5 makes the action due half a second
                // later, and it runs on the first update after that.
                timeouts_time.Add(DateTime.Now.AddSeconds(sec));
            }
        }

        public static bool RemAction(Action action)
        {
            lock (answers)
            {
                // Pending actions are searched first, then timeouts, and only the first matching
                // entry is removed; delegates match by target and method.
                bool r = answers.Remove(action);
                if (r) return r;
            }
            lock (timeouts)
            {
                int index = timeouts.IndexOf(action);
                if (index >= 0)
                {
                    timeouts.RemoveAt(index);
                    timeouts_time.RemoveAt(index);
                    return true;
                }
                else return false;
            }
        }

        /// <summary>
        /// Слушатели исключений, перехваченных при выполнении операций
        /// </summary>
        public static void AddExceptionListener(Action<Exception> listener)
        {
            // Listeners are combined into one multicast delegate without a lock.
            exception_listeners += listener;
        }

        public static void AddTicker(Action ticker)
        {
            lock (tickers)
            {
                tickers.Add(ticker);
            }
        }

        public static bool RemTicker(Action ticker)
        {
            lock (tickers)
            {
                bool r = tickers.Remove(ticker);
                return r;
            }
        }

        /// <summary>
        /// An exception counts as false, so a throwing work leaves the wait list.
        /// </summary>
        static bool endWaitCancel(Work work)
        {
            try
            {
                return work.endWaitCancel();
            }
            catch (Exception ex)
            {
                Log.Write("Work.endWaitCancel exception: {0}", ex.ToString());
                return false;
            }
        }
    }
}
