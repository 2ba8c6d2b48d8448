#pragma warning disable

namespace vim.AppOp
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Threading;

	/// <summary>
	/// Реализация синхронного отчета о прогрессе. Методы ProgressReporter абстрагируют процесс
	/// отображения прогресса от процесса исполнения долгих опреаций.
	/// 
	/// </summary>
	public class ProgressMiddleBase : IProgressMiddle
	{
		/// <summary>
		/// Базовый класс для создания процесса отображения прогресса - ProgressUi
		/// </summary>
		/// <param name="progressGui">передаетяс объект, управляющий диалогом с GUI и предоставляющий доступ к параметрам диалога - IProgressPresenter </param>
		/// <param name="useSwitchContext">если параметр установлен, то доступ к потоку GUI просиходит через аппликативный класс Progress<T> - он и отвечает за корректное обращение к ресурсам GUI. В случае безопасности обращения к GUI - он не нужен и может быть отменен установкой этого параметра в false</param>
		public ProgressMiddleBase(IProgressPresenter progressGui, bool useSwitchContext = true)
		{
			if (useSwitchContext)
			{
				// `Progress<T>` captures the synchronization context of the constructing thread.
				// This object must therefore be created on the GUI thread for callbacks to land
				// there.
				guiProgressReporter = new Progress<bool>(guiProgressReport);
				// The GUI thread is recorded so that `doGuiProgressReport` can skip posting when
				// the report already comes from it.
				guiProgressReporterManagedThreadId = Thread.CurrentThread.ManagedThreadId;
			}
			// With a null presenter, all reports are dropped by the null checks in `reportCmd` and
			// `guiProgressReport`.
			this.progressGui = progressGui;
			timer = new Stopwatch();
			timer.Start();
		}

		protected virtual IProgressReporter createReporter(float scale) => new ProgressReporterImpl(this, scale);

		/// <summary>
		/// Создание объекта, поддерживающего отчет о прогрессе исполнения. Лучше всего создавать его через ProgressMiddle*.CreateReport(scale),
		/// где ProgressMiddle* - ProgressUI или ProgressTask. Аргумент scale определяет вклад этого отчета о прогрессе в процесс отображения шкалы прогресса - обычно он 1, если ему важно, чтобы его прогресс был отображен так, как он завершался на 100%,
		/// или может быть < 1, если ему не так важно, как отображается его прогресс.
		/// 
		/// </summary>
		/// <param name="parent"> если этот параметр не 'null', то созданный ProgressReport становится дочерним для него. Из дочернего можно создавать отчеты с аргументами scale > 1 - тогда дочерний отчет может набегать на родительскую шкалу (например достигать больших отметок) даже раньше завершения работы родительского отчета. Тем самым можно, например, достичь монотонной анимации прогресса - остановки бы не происходило от перехода одного крупного этапа работы, когда "прогресс ещё не подъехал" к следующему </param>
		/// <param name="scale"> определяет вклад этого отчета о прогрессе в процесс отображения шкалы прогресса - обычно он 1, если ему важно, чтобы его прогресс был отображен так, как он завершался на 100%, или может быть < 1, если ему не так важно, как отображается его прогресс. Аргумент scale определяет вклад этого отчета о прогрессе в процесс отображения шкалы прогресса - обычно он 1, если ему важно, чтобы его прогресс был отображен так, как он завершался на 100%, или может быть < 1, если ему не так важно, как отображается его прогресс.</param>
		/// <returns>Объект IProgressReporter, поддерживающий отчет о прогрессе исполнения</returns>
		public virtual IProgressReporter CreateReporter(IProgressReporter parent = null, float scale = 1f)
		{
			var ret = createReporter(scale);
			if (parent != null)
			{
				// A child inherits the parent's compute-from-bytes mode and command mask, so it
				// filters and derives progress the same way.
				if (parent.IsComputeProgressFromComplete)
					ret.ComputeProgressFromComplete();
				ret.SetCmdMask(parent.CmdMask);

				ProgressReporterImpl impl = ret as ProgressReporterImpl;
				// Only `ProgressReporterImpl` instances are linked to a parent. A reporter of
				// another type from an overridden `createReporter` stays unlinked, and its changes
				// go straight to the root state.
				impl?.setParent(parent);
			}
			return ret;
		}

		/// <summary>
		/// Реализация по умолчанию высвобождения вспомогательных ресурсов. Освобождает объект, поддерживающий диалог с GUI.
		/// </summary>
		public virtual void Dispose()
		{
			// After disposal, the presenter is null. Further reports and pending GUI callbacks are
			// then ignored.
			progressGui?.Dispose();
			progressGui = null;
		}

		/// <summary>
		/// Ссылка на объект, поддерживающий диалог с GUI
		/// </summary>
		protected IProgressPresenter progressGui;

		/// <summary>
		/// Ключ, используемый для обеспечения потоковой защиты состояния
		/// </summary>
		private readonly object mutex = new object();

		/// <summary>
		/// Состояние (набор переменных, отражающих ход процесса длящейся операции
		/// доступ к переменным сост. производить через блокировку mutex)
		/// </summary>
		private State state;
		/// <summary>
		/// Состояние, переданное на GUI
		/// Доступно только в потоке, где работает GUI, эту переменную 
		/// создаем только когда надо выполнить какие-либо действия GUI, 
		/// и сразу после копирования из state - уничтожаем
		/// </summary>
		private State reported;

		/// <summary>
		/// Обработчик событий GUI - должен запускаться в его потоке, потому что
		/// система wpf не допускает обращения к её объектам из чужих потоков.
		/// На самом деле gui уже имеет свою очередь сообщений, но в нетривиальных
		/// (состоящих из различных окон, задач) программах трудно обеспечить их
		/// правильный посыл, а Progress&lt;T> позволяет это удобно.
		/// </summary>
		private readonly Progress<bool> guiProgressReporter;

		/// <summary>
		/// Идентификатор потока, создавшего guiProgressReporter.
		/// Если отчет приходит из этого же потока, GUI обновляется напрямую.
		/// </summary>
		private readonly int guiProgressReporterManagedThreadId;

		/// <summary>
		/// Счетчик мсек от создания объекта, нужен, чтобы не отображать значения
		/// промежуточных состояний слишком часто и не лимитировать GUI.
		/// </summary>
		private readonly Stopwatch timer;
		/// <summary>
		/// Примерное реальное время ловли сообщения о прогрессе на GUI в мсек.
		/// До этого периода просто бездействуем 
		/// </summary>
		public const long UpdateThresholdMSec = 30;
		/// <summary>
		/// Пороги для проверки на изменение прогресса 
		/// обновляем GUI, если прогресс изменился не менее, чем на ProgressThreshold или CompleteBytesThreshold или TotalBytesThreshold
		/// </summary>
		public const float ProgressThreshold = 0.005f;
		public const long CompleteBytesThreshold = 1024;
		public const long TotalBytesThreshold = 1024;

		/// <summary>
		/// Отображение состояния прогресса на GUI. Переопределяется в наследниках.
		/// </summary>
		/// <param name="progressGui">объект, поддерживающий диалог с GUI</param>
		/// <param name="report">состояние для отображения</param>
		protected virtual void GuiProgressReport(IProgressPresenter progressGui, State report)
		{
		}

		/// <summary>
		/// Процесс GUI, запускаемый при появлении сообщения о прогрессе.
		/// В общем случае нам может прийти много сообщений о прогрессе (default guiProgressReporter)
		/// Надо собрать их все и обработать завершающим
		/// Как только увидим 1 прогресс, запустим guiProgressReport, который обработает его и всё что ранее собралось
		/// но если сообщений нет - guiProgressReport не запустится
		/// </summary>
		private void guiProgressReport(bool unused)
		{
			if (progressGui == null)
				return;

			State reportedNow;
			lock (mutex)
			{
				// `Progress<T>` may queue several callbacks for one burst of reports. The first
				// one takes everything gathered so far and clears the flags, so the later ones
				// find nothing and return.
				if (reported.changed == 0)
					return;
				reportedNow = reported;
				// Only the flags are cleared. The values stay in `reported`, because `reportCmd`
				// uses them as the last-sent baseline for its thresholds.
				reported.changed = 0;
			}
			//Вызвать переопределенную процедуру отображения результатом прогресса с текущими параметрами
			GuiProgressReport(progressGui, reportedNow);
		}

		/// <summary>
		/// Передача накопленного состояния на GUI: через Progress&lt;T>, если вызов идет не из потока,
		/// создавшего его, иначе напрямую
		/// </summary>
		/// <param name="progress">объект для передачи в поток GUI</param>
		private void doGuiProgressReport(IProgress<bool> progress)
		{
			// Reports from the thread that created `guiProgressReporter` are handled directly,
			// without posting. With no reporter, when `useSwitchContext` was false, every call is
			// handled directly on the calling thread.
			if (progress != null && guiProgressReporterManagedThreadId != Thread.CurrentThread.ManagedThreadId)
				progress.Report(true);
			else
				guiProgressReport(true);
		}

		/// <summary>
		/// Обработчик событий, посылаемых IProgressReporter.Report,
		/// отражающих прогресс (documents added, bytes processed, etc)
		/// </summary>
		private void reportCmd(ProgressReporterImpl r, ProgressReporterCmd cmd)
		{
			if (progressGui == null)
				return;

			bool anythingChanged = false;
			lock (mutex)
			{
				// A text field is taken only if the command carries it and the reporter's mask
				// allows it. An unchanged value does not raise a change flag.
				if ((cmd.cmdEnum & ProgressReporterCmd.CmdEnum.CustomOperation) != 0 &&
					(r.CmdMask & ProgressReporterCmd.CmdEnum.CustomOperation) != 0)
				{
					if (state.customOperation != cmd.customOperation)
					{
						state.changed |= State.ChangedEnum.CustomOperation;
						state.customOperation = cmd.customOperation;
					}
				}
				if ((cmd.cmdEnum & ProgressReporterCmd.CmdEnum.OperationName) != 0 &&
					(r.CmdMask & ProgressReporterCmd.CmdEnum.OperationName) != 0)
				{
					if (state.operationName != cmd.operationName)
					{
						state.changed |= State.ChangedEnum.OperationName;
						state.operationName = cmd.operationName;
					}
				}
				if ((cmd.cmdEnum & ProgressReporterCmd.CmdEnum.Information) != 0 &&
					(r.CmdMask & ProgressReporterCmd.CmdEnum.Information) != 0)
				{
					if (state.information != cmd.information)
					{
						state.changed |= State.ChangedEnum.Information;
						state.information = cmd.information;
					}
				}
				// The Inc branches run before the Set branches. A command carrying both, for
				// example IncProgress and SetProgress, ends on the Set value.
				if ((cmd.cmdEnum & ProgressReporterCmd.CmdEnum.IncProgress) != 0)
				{
					setProgress(r, ProgressReporterCmd.CmdEnum.IncProgress, r.Progress + cmd.progress);
				}
				if ((cmd.cmdEnum & ProgressReporterCmd.CmdEnum.SetProgress) != 0)
				{
					setProgress(r, ProgressReporterCmd.CmdEnum.SetProgress, cmd.progress);
				}
				if ((cmd.cmdEnum & ProgressReporterCmd.CmdEnum.IncComplete) != 0)
				{
					setComplete(r, ProgressReporterCmd.CmdEnum.IncComplete, r.CompleteBytes + cmd.complete);
				}
				if ((cmd.cmdEnum & ProgressReporterCmd.CmdEnum.SetComplete) != 0)
				{
					setComplete(r, ProgressReporterCmd.CmdEnum.SetComplete, cmd.complete);
				}
				if ((cmd.cmdEnum & ProgressReporterCmd.CmdEnum.IncTotal) != 0)
				{
					setTotal(r, ProgressReporterCmd.CmdEnum.IncTotal, r.TotalBytes + cmd.total);
				}
				if ((cmd.cmdEnum & ProgressReporterCmd.CmdEnum.SetTotal) != 0)
				{
					setTotal(r, ProgressReporterCmd.CmdEnum.SetTotal, cmd.total);
				}
				//Вычисление прогресса по отношению байт process/total
				if (r.IsComputeProgressFromComplete &&
					(cmd.cmdEnum & (ProgressReporterCmd.CmdEnum.SetComplete |
									ProgressReporterCmd.CmdEnum.IncComplete |
									ProgressReporterCmd.CmdEnum.SetTotal |
									ProgressReporterCmd.CmdEnum.IncTotal)) != 0)
				{
					float progress = 0;
					if (r.TotalBytes > 0)
						progress = (float)((double)r.CompleteBytes / (double)r.TotalBytes);
					// The derived value goes through the same propagation as an explicit
					// SetProgress. It overrides any progress command handled earlier in the same
					// call.
					setProgress(r, ProgressReporterCmd.CmdEnum.SetProgress, progress);
				}
				if (state.changed != 0)
				{
					long ms = timer.ElapsedMilliseconds;
					bool informationChanged = (state.changed & (State.ChangedEnum.CustomOperation |
																State.ChangedEnum.OperationName |
																State.ChangedEnum.Information)) != 0;
					// A change of operation, name or information text always goes through at once.
					// A `timeMsec` of 0 means nothing has been sent yet, so the first change is
					// never held back. Otherwise at least `UpdateThresholdMSec` must have passed
					// since the last send.
					if (informationChanged || state.timeMsec == 0 || (ms - state.timeMsec) >= UpdateThresholdMSec)
					{
						///Обработка порогов может быть прервана безусловным информационным сообщением
						///Порог по времени и значению присутствует всегда
						if (!informationChanged)
						{
							bool belowThreshold = true;//Не превышено ни одно пороговое значение
							if ((state.changed & State.ChangedEnum.Progress) != 0)
								belowThreshold = (Math.Abs(reported.progress - state.progress) < ProgressThreshold);
							if (belowThreshold)
							{
								// Byte thresholds apply only to the Update and Commit operations.
								// For any other operation, a change in complete or total alone,
								// with progress below its threshold, stays pending.
								if (state.customOperation == ProgressCustomOperation.Update ||
									state.customOperation == ProgressCustomOperation.Commit)
								{
									if ((state.changed & State.ChangedEnum.Complete) != 0)
										belowThreshold = (Math.Abs(reported.complete - state.complete) < CompleteBytesThreshold);
									if (belowThreshold && (state.changed & State.ChangedEnum.Total) != 0)
										belowThreshold = (Math.Abs(reported.total - state.total) < TotalBytesThreshold);
								}
							}
							if (belowThreshold)
							{
								// Returning here leaves `state.changed` set. The pending flags and
								// values are therefore sent with the next message that passes the
								// gate.
								return; //Все остальные значения пороговые -> ждем следующего сообщения. Запись делаетя в конце. Здесь хватит проверки
							}
						}

						//Все пороги пережиты, сообщение о порогах должно быть отослано
						//Если было сообщение о времени -> надо сбросить таймер, чтобы следующее пороговое значение не попало в слишком ранний тайм-аут
						state.timeMsec = ms;
						State.ChangedEnum oldChanged = reported.changed;
						// The copy is taken under the lock, so the GUI side sees a consistent
						// snapshot of all fields even while workers keep changing state.
						reported = state;                        // Сообщение для отсыла - копия состояния
						// The flags that `reported` still holds were set by an earlier message
						// that the GUI thread has not yet taken. OR-ing them in keeps those
						// changes from being lost when a newer snapshot overwrites the values.
						reported.changed |= oldChanged;          // Старые сообщения надо не забыть послать
						// After this, `state` only gathers changes made after the snapshot. That
						// is why the threshold checks compare `state` against `reported` and not
						// against an older value.
						state.changed = 0;                       // Сообщение для отсыла создано, теперь состояние ни от чего еще не отличается
						anythingChanged = true;
					}
				}
			}
			if (anythingChanged)
			{
				// The hand-off to the GUI happens after the lock is released. A direct call on the
				// same thread then runs `guiProgressReport`, which takes the same lock itself.
				doGuiProgressReport(guiProgressReporter);
			}
		}

		/// <summary>
		/// Принять сообщение о новом значении прогресса исполнения
		/// </summary>
		/// <param name="r">объект, адресующий передачу (для формирования иерархии прогрессов)</param>
		/// <param name="mask">бит, извещающий о поступлении прогресса</param>
		/// <param name="newProgress">новое значение прогресса</param>
		private void setProgress(ProgressReporterImpl r, ProgressReporterCmd.CmdEnum mask, float newProgress)
		{
			float oldProgress = r.Progress;
			r.setProgress(clamp(newProgress));
			// The reporter's own value is always updated. A change is passed upward only if the
			// reporter's mask allows this kind of command.
			if ((r.CmdMask & mask) != 0)
			{
				// The change is measured after clamping, so a step past 1 only passes up the part
				// that actually moved the reporter. From 0.9, an increment of 0.5 passes up 0.1.
				float variation = r.Progress - oldProgress;
				if (r.Parent != null)
				{
					// The change is scaled once per level on its way up. For example, a child with
					// scale 0.5 moving from 0 to 0.4 adds 0.2 to its parent. If the parent also
					// has scale 0.5, the root state gains 0.1.
					setProgress(r.Parent as ProgressReporterImpl, mask, r.Parent.Progress + variation * r.scale);
				}
				else
				{
					// The root value is clamped again, because the scaled sums from several
					// children can exceed 1 or fall below 0.
					float newValue = clamp(state.progress + variation * r.scale);
					if (state.progress != newValue)
					{
						state.changed |= State.ChangedEnum.Progress;
						state.progress = newValue;
					}
				}
			}
		}

		/// <summary>
		/// Принять сообщение о новом абсолютном значении объема или кол-ве выполненных работ
		/// </summary>
		/// <param name="r">объект, адресующий передачу (для формирования иерархии прогрессов)</param>
		/// <param name="mask">бит, извещающий о поступлении прогресса</param>
		/// <param name="newComplete">новое значение прогресса</param>
		private void setComplete(ProgressReporterImpl r, ProgressReporterCmd.CmdEnum mask, long newComplete)
		{
			long oldComplete = r.CompleteBytes;
			r.setComplete(clamp(newComplete));
			if ((r.CmdMask & mask) != 0)
			{
				long variation = r.CompleteBytes - oldComplete;
				if (r.Parent != null)
				{
					// Byte counts are passed up unscaled. A parent's complete and total are the
					// plain sums of what its children reported.
					setComplete(r.Parent as ProgressReporterImpl, mask, r.Parent.CompleteBytes + variation);
				}
				else
				{
					long newValue = clamp(state.complete + variation);
					if (state.complete != newValue)
					{
						state.changed |= State.ChangedEnum.Complete;
						state.complete = newValue;
					}
				}
			}
		}

		/// <summary>
		/// Принять сообщение о новом ожидамом значении объема или кол-ве работ, надо выполнить
		/// </summary>
		/// <param name="r">объект, адресующий передачу (для формирования иерархии прогрессов)</param>
		/// <param name="mask">бит, извещающий о поступлении прогресса</param>
		/// <param name="newTotal">новое ожидаемое значение общего го объема или кол-ве работ</param>
		private void setTotal(ProgressReporterImpl r, ProgressReporterCmd.CmdEnum mask, long newTotal)
		{
			long oldTotal = r.TotalBytes;
			r.setTotal(clamp(newTotal));
			if ((r.CmdMask & mask) != 0)
			{
				long variation = r.TotalBytes - oldTotal;
				if (r.Parent != null)
				{
					setTotal(r.Parent as ProgressReporterImpl, mask, r.Parent.TotalBytes + variation);
				}
				else
				{
					long newValue = clamp(state.total + variation);
					if (state.total != newValue)
					{
						state.changed |= State.ChangedEnum.Total;
						state.total = newValue;
					}
				}
			}
		}

		/// <summary>
		/// Всякий прогресс - это диапазон 0...1. Эта функция зажимает значение в 0...1
		/// </summary>
		/// <param name="f">нормализуемое значение</param>
		/// <returns>нормализованное значение</returns>
		private static float clamp(float f)
		{
			// NaN fails both comparisons and is returned unchanged.
			if (f < 0) f = 0;
			if (f > 1) f = 1;
			return f;
		}

		/// <summary>
		/// Зажим значений объемов, которые не могут быть меньше нуля
		/// </summary>
		/// <param name="l">нормализуемое значение</param>
		/// <returns>нормализованное значение</returns>
		private static long clamp(long l)
		{
			// Byte counts are kept at zero or above. A negative increment larger than the current
			// value stops at 0.
			if (l < 0) l = 0; /* Complete bytes can't be less than zero */
			return l;
		}

		/// <summary>
		/// Реальная реализация IProgressReporter. Функции наследуемые от ProgressReporter - виртуальные, поэтому отсюда эти функции вызывать нормально
		/// Функции setParent, setProgress, setComplete и setTotal открывают доступ к защищенным свойствам базового класса
		/// </summary>
		protected class ProgressReporterImpl : ProgressReporter
		{
			// Дочерние типы могут обращаться к этим полям
			public ProgressMiddleBase THIS;
			public float scale;


			/// <summary>
			/// Переопеределение видимости для Parent
			/// </summary>
			/// <param name="parent"></param>
			public void setParent(IProgressReporter parent)
			{
				Parent = parent;
			}

			/// <summary>
			/// Переопределить видимость для функции SetProgress
			/// </summary>
			/// <param name="progress">Значение прогресса</param>
			public void setProgress(float progress)
			{
				Progress = progress;
			}

			/// <summary>
			/// Переопределяет видимость для функции SetComplete
			/// </summary>
			/// <param name="complete">Значение выполненного прогресса</param>
			public void setComplete(long complete)
			{
				CompleteBytes = complete;
			}

			/// <summary>
			/// Переопределяет видимость для функции SetTotal
			/// </summary>
			/// <param name="total">Значение общего прогресса</param>
			public void setTotal(long total)
			{
				TotalBytes = total;
			}

			/// <summary>
			/// Отчет о прогрессе
			/// </summary>
			/// <param name="cmd"></param>
			public override void Report(ProgressReporterCmd cmd)
			{
				// With no owning middle object, reports are ignored.
				THIS?.reportCmd(this, cmd);
			}

			/// <summary>
			/// Создает объект под ответственностью THIS - вызов делегируется THIS.CreateReporter(...)
			/// </summary>
			/// <param name="scale">Коэффициенты, на которые домножается прогресс</param>
			/// <returns>Дочерний объект</returns>
			public override IProgressReporter CreateChild(float scale) => THIS?.CreateReporter(this, scale);

			/// <summary>
			/// Конструктор реализации отчетов о прогрессе
			/// </summary>
			/// <param name="THIS">составляющая, отвечающая за обработку</param>
			/// <param name="scale">коэффициент шкалы прогресса</param>
			public ProgressReporterImpl(ProgressMiddleBase THIS, float scale)
			{
				this.THIS = THIS;
				ProgressMiddle = THIS;
				this.scale = scale;
			}
		}

		/// <summary>
		/// Структура, описывающаяя состояние объекта прогресса - сообщения об инфо, значения прогрессов
		/// </summary>
		protected struct State
		{
			/// <summary>
			/// Модификатор - как менялось состояние
			/// </summary>
			[Flags]
			public enum ChangedEnum
			{
				CustomOperation = 1,
				OperationName = 2,
				Information = 4,
				Progress = 8,
				Complete = 16,
				Total = 32,
			};

			/// <summary>
			/// Модификатор - как менялось состояние
			/// </summary>
			public ChangedEnum changed;

			/// <summary>
			/// Команда прогресса: множество сообщений и многострочность - анализ, выполнение
			/// </summary>
			public ProgressCustomOperation customOperation;
			/// <summary>
			/// Команда прогресса: выполнение операции - задаётся при сообщении о выполнении прогресса
			/// </summary>
			public string operationName;
			/// <summary>
			/// Команда прогресса: информация для отображения
			/// </summary>
			public string information;

			/// <summary>
			/// Прогресс
			/// </summary>
			public float progress;
			/// <summary>
			/// Значение объема или кол-ва работ
			/// </summary>
			public long complete;
			/// <summary>
			/// Общего значения объема или кол-ва работ
			/// </summary>
			public long total;

			/// <summary>
			/// Время отправки последнего сообщения на GUI в мсек
			/// </summary>
			public long timeMsec;

			/// <summary>
			/// Получение команды прогресса по текущему состоянию
			/// </summary>
			/// <returns>Команда для передачи по каналам сообщений</returns>
			public ProgressReporterCmd ToCmd()
			{
				// Only fields flagged in `changed` are placed in the command. This lets a snapshot
				// be replayed as a command carrying just its differences.
				var ret = new ProgressReporterCmd();
				if ((changed & ChangedEnum.CustomOperation) != 0)
					ret.CustomOperation(customOperation);
				if ((changed & ChangedEnum.OperationName) != 0)
					ret.OperationName(operationName);
				if ((changed & ChangedEnum.Information) != 0)
					ret.Information(information);
				if ((changed & ChangedEnum.Progress) != 0)
					ret.SetProgress(progress);
				if ((changed & ChangedEnum.Complete) != 0)
					ret.SetComplete(complete);
				if ((changed & ChangedEnum.Total) != 0)
					ret.SetTotal(total);
				return ret;
			}
		}
	}

	/// <summary>
	/// Базовый класс, содержащий механизм отслеживания и манипуляции процессом длящейся операции - изменение состояния процесса, конечный автомат
	/// Поведение отчетов задается командами-сигналами о прогрессе
	/// </summary>
	public abstract class ProgressReporter : IProgressReporter
	{
		public IProgressReporter Parent { get; protected set; }
		public float Progress { get; protected set; }
		public long CompleteBytes { get; protected set; }
		public long TotalBytes { get; protected set; }
		public bool IsComputeProgressFromComplete { get; protected set; }
		public IProgressMiddle ProgressMiddle { get; protected set; }
		/// <summary>
		/// The default mask has every command flag set, so a new reporter passes all kinds of
		/// commands upward.
		/// </summary>
		public ProgressReporterCmd.CmdEnum CmdMask { get; protected set; } = (ProgressReporterCmd.CmdEnum)0b111_111_111_111;

		public IProgressReporter ComputeProgressFromComplete()
		{
			IsComputeProgressFromComplete = true;
			return this;
		}

		public IProgressReporter SetCmdMask(ProgressReporterCmd.CmdEnum mask)
		{
			CmdMask = mask;
			return this;
		}

		/// <summary>
		/// Для передачи команд прогресса - из них потом получается итоговый прогресс
		/// </summary>
		/// <param name="cmd">Команда, которую надо отправить</param>
		public virtual void Report(ProgressReporterCmd cmd) { }

		/// <summary>
		/// Для создания дочернего объекта, который может выполнять отчет о прогрессе
		/// </summary>
		/// <param name="scale">Коэффициент масштабирования прогресса</param>
		/// <returns>Дочерний объект</returns>
		public virtual IProgressReporter CreateChild(float scale) => null;

		public static bool? ToBool(SkipEnum skip)
		{
			switch (skip)
			{
				case SkipEnum.Skip: return true;
				// Retry maps to null, Skip to true, and Cancel or any other value to false.
				case SkipEnum.Retry: return default;
				case SkipEnum.Cancel: return false;
				default: return false;
			}
		}
	}

	/// <summary>
	/// Описывает параметры окна прерывания длящейся операции.
	/// </summary>
	public struct InterruptionViewParams
	{
		public IconTypeEnum iconType;
		public string WindowTitle;

		public string DecisionTitle1;
		public KeyCodeEnum DecisionHotkey1;

		public string DecisionTitle2;
		public KeyCodeEnum DecisionHotkey2;

		public string DecisionTitle3;
		public KeyCodeEnum DecisionHotkey3;

		public void Reset()
		{
			// Reset sets every title to an empty string and every hotkey to None, leaving no
			// prompt text from an earlier use.
			iconType = IconTypeEnum.None;

			DecisionTitle1 = string.Empty;
			DecisionHotkey1 = KeyCodeEnum.None;

			DecisionTitle2 = string.Empty;
			DecisionHotkey2 = KeyCodeEnum.None;

			DecisionTitle3 = string.Empty;
			DecisionHotkey3 = KeyCodeEnum.None;

			WindowTitle = string.Empty;
		}
	}

	/// <summary>
	/// Команда обработке прогресса длящейся работы (Background Worker или Loop)
	/// Является GPB - оптимизирована для очень быстрого преобразования в бинарный формат
	/// </summary>
	public struct ProgressReporterCmd
	{
		/// <summary>An empty command (ClouderProject.ImportExport builds its commands from it).</summary>
		public static ProgressReporterCmd Create() => new ProgressReporterCmd();

		/// <summary>
		/// Сообщения в команде
		/// </summary>
		[Flags]
		public enum CmdEnum
		{
			CustomOperation = 0b000_000_000_001,
			OperationName = 0b000_000_000_010,
			Information = 0b000_000_000_100,
			Progress = 0b000_000_001_000, // the free bit; the scheduler's progress hub sends and filters it

			SetProgress = 0b000_000_010_000,
			IncProgress = 0b000_000_100_000,
			SetComplete = 0b000_001_000_000,
			IncComplete = 0b000_010_000_000,
			SetTotal = 0b000_100_000_000,
			IncTotal = 0b001_000_000_000,
			// the names ClouderProject.HeaderAndUpload's upload masks use: the title is the operation name; the confirmation bits are their own
			SetTitle = OperationName,
			SetConfirmationVisible = 0b010_000_000_000,
			SetSetConfirmationForce = 0b100_000_000_000,
		};
		public CmdEnum cmdEnum { get; set; }
		/// <summary>
		/// Тип сообщения - установка операции, операции процесса, шага процесса, информации
		/// </summary>
		public ProgressCustomOperation customOperation { get; set; }
		/// <summary>
		/// Имя операции и шага
		/// </summary>
		public string operationName { get; set; }
		/// <summary>
		/// имя шага
		/// </summary>
		public string information { get; set; }
		/// <summary>
		/// значение прогресса
		/// </summary>
		public float progress { get; set; }
		/// <summary>
		/// значение набора
		/// </summary>
		public long complete { get; set; }
		/// <summary>
		/// общее значение набора
		/// </summary>
		public long total { get; set; }

		/// <summary>
		/// Добавление команды операции прогресса
		/// </summary>
		/// <param name="customOperation">Команда, устанавливаемая для состояния сообщений.</param>
		/// <returns>Созданная команда прогресса.</returns>
		public ProgressReporterCmd CustomOperation(ProgressCustomOperation customOperation)
		{
			cmdEnum |= CmdEnum.CustomOperation;
			this.customOperation = customOperation;
			return this;
		}

		/// <summary>
		/// Добавление сообщения об операции
		/// </summary>
		/// <param name="operationName">Строка, описывающая состояние прогресса.</param>
		/// <returns>Созданная команда прогресса.</returns>
		public ProgressReporterCmd OperationName(string operationName)
		{
			cmdEnum |= CmdEnum.OperationName;
			this.operationName = operationName;
			return this;
		}

		/// <summary>
		/// Добавление информации для установки состояния прогресса
		/// </summary>
		/// <param name="information">Информационное сообщение для сообщений программы.</param>
		/// <returns>Созданная команда прогресса</returns>
		public ProgressReporterCmd Information(string information)
		{
			cmdEnum |= CmdEnum.Information;
			this.information = information;
			return this;
		}

		/// <summary>
		/// Добавление значения прогресса для последующего суммирования.
		/// </summary>
		/// <param name="progress">Прогресс для увеличения, передаваемый как число с плавающей точкой.</param>
		/// <returns>Созданная команда прогресса</returns>
		public ProgressReporterCmd IncProgress(float progress)
		{
			cmdEnum |= CmdEnum.IncProgress;
			this.progress = progress;
			return this;
		}

		/// <summary>
		/// Добавление значения установки начального прогресса.
		/// </summary>
		/// <param name="progress">Прогресс инициализации, передаваемый как число с плавающей точкой.</param>
		/// <returns>Созданная команда прогресса</returns>
		public ProgressReporterCmd SetProgress(float progress)
		{
			cmdEnum |= CmdEnum.SetProgress;
			this.progress = progress;
			return this;
		}

		/// <summary>
		/// Добавление значения для последующего увеличения объема выполненных работ.
		/// </summary>
		/// <param name="complete">Данные для последующей обработки (инкременты), передаваемые как 64-битное число.</param>
		/// <returns>Созданная команда прогресса</returns>
		public ProgressReporterCmd IncComplete(long complete)
		{
			cmdEnum |= CmdEnum.IncComplete;
			this.complete = complete;
			return this;
		}

		/// <summary>
		/// Добавление значения для установки начальных данных.
		/// </summary>
		/// <param name="complete">Объем выполненных работ, передаваемый как 64-битное число.</param>
		/// <returns>Созданная команда прогресса</returns>
		public ProgressReporterCmd SetComplete(long complete)
		{
			cmdEnum |= CmdEnum.SetComplete;
			this.complete = complete;
			return this;
		}

		/// <summary>
		/// Добавление целого числа данных для последующей обработки.
		/// </summary>
		/// <param name="total">Целевой объем данных для последующей инкременты, передаваемый как 64-битное число.</param>
		/// <returns>Созданная команда прогресса</returns>
		public ProgressReporterCmd IncTotal(long total)
		{
			cmdEnum |= CmdEnum.IncTotal;
			this.total = total;
			return this;
		}

		/// <summary>
		/// Добавление значения для установки количества данных в процессе.
		/// </summary>
		/// <param name="total">количество данных для иницианации процесса, передаваемых в виде 64-битного целого числа.</param>
		/// <returns>Созданная команда прогресса</returns>
		public ProgressReporterCmd SetTotal(long total)
		{
			cmdEnum |= CmdEnum.SetTotal;
			this.total = total;
			return this;
		}

		/// <summary>
		/// Десериализация из потока данных
		/// </summary>
		public static ProgressReporterCmd Deserialize(Stream stream)
		{
			var instance = new ProgressReporterCmd();
			Deserialize(stream, ref instance);
			return instance;
		}

		/// <summary>
		/// Считать и декодировать объект ProgressReporterCmd, который начинается с чтения длины потока.
		/// </summary>
		/// <param name="stream">Поток для чтения объекта.</param>
		/// <returns>Считанный объект ProgressReporterCmd</returns>
		public static ProgressReporterCmd DeserializeLengthDelimited(Stream stream)
		{
			var instance = new ProgressReporterCmd();
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}

		/// <summary>
		/// Читает и декодирует объект ProgressReporterCmd из потока.
		/// </summary>
		/// <param name="stream">Поток для чтения объекта.</param>
		/// <param name="length">Длина потока для чтения.</param>
		/// <returns>Считанный объект ProgressReporterCmd</returns>
		public static ProgressReporterCmd DeserializeLength(Stream stream, int length)
		{
			var instance = new ProgressReporterCmd();
			DeserializeLength(stream, length, ref instance);
			return instance;
		}

		/// <summary>
		/// Десериализация объекта ProgressReporterCmd из массива байт.
		/// </summary>
		/// <param name="buffer">Входной буфер для чтения объекта</param>
		/// <returns>Считанный объект ProgressReporterCmd</returns>
		public static ProgressReporterCmd Deserialize(byte[] buffer)
		{
			var instance = new ProgressReporterCmd();
			// The buffer is read as one whole message with no length prefix.
			using (var ms = new System.IO.MemoryStream(buffer))
			{
				Deserialize(ms, ref instance);
			}
			return instance;
		}

		/// <summary>
		/// Десериализация объекта ProgressReporterCmd и заполнение полей с данными указанным массивом
		/// </summary>
		/// <param name="buffer">Входной буфер для чтения данных</param>
		/// <param name="instance">Экземпляр ProgressReporterCmd и его поля для заполнения.</param>
		/// <returns>Полностью заполненный экземпляр Объекта ProgressReporterCmd</returns>
		public static ProgressReporterCmd Deserialize(byte[] buffer, ref ProgressReporterCmd instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
			{
				Deserialize(ms, ref instance);
			}
			return instance;
		}

		/// <summary>
		/// Чтение и десериализация ProgressReporterCmd из потока
		/// </summary>
		/// <param name="stream">Входной поток для чтения данных из</param>
		/// <param name="instance">Объект ProgressReporterCmd и его поля для заполнения</param>
		/// <returns>Полностью заполненный экземпляр Объекта</returns>
		public static ProgressReporterCmd Deserialize(Stream stream, ref ProgressReporterCmd instance)
		{
			// Defaults are set before reading. A message without field 1 is taken as a
			// CustomOperation command with the Default operation.
			instance.cmdEnum = CmdEnum.CustomOperation;
			instance.customOperation = ProgressCustomOperation.Default;
			while (true)
			{
				int keyByte = stream.ReadByte();
				// Without a length prefix, the message ends only at the end of the stream.
				// Everything up to the end is read as this one command.
				if (keyByte == -1)
					break;
				// Single-byte keys follow the Protocol Buffers scheme of field number times 8 plus
				// wire type. For example, 8 is field 1 as a varint and 45 is field 5 as a fixed
				// 32-bit value. Serialize must write the same keys.
				switch (keyByte)
				{
					case 8:
						instance.cmdEnum = (CmdEnum)(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 16:
						instance.customOperation = (ProgressCustomOperation)(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 26:
						instance.operationName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 34:
						instance.information = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 45:
						instance.progress = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
						continue;
					case 48:
						// The value is read as unsigned and cast back. Negative values written by
						// Serialize through a 64-bit cast round-trip unchanged.
						instance.complete = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 56:
						instance.total = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						// Unknown fields are skipped, so messages carrying extra fields can still
						// be read.
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								continue;
							case 0u:
								break;
						}
						// Field number 0 is not valid in Protocol Buffers, so it signals a corrupt
						// stream.
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				}
			}
			return instance;
		}

		/// <summary>
		/// Чтение и десериализация ProgressReporterCmd из потока с учётом длины
		/// </summary>
		/// <param name="stream">Входной поток для чтения данных из</param>
		/// <param name="instance">Объект ProgressReporterCmd и его поля для заполнения</param>
		/// <returns>Полностью заполненный экземпляр Объекта</returns>
		public static ProgressReporterCmd DeserializeLengthDelimited(Stream stream, ref ProgressReporterCmd instance)
		{
			instance.cmdEnum = CmdEnum.CustomOperation;
			instance.customOperation = ProgressCustomOperation.Default;
			// The length prefix counts the bytes that follow it. The limit becomes an absolute
			// position, so the stream must support `Position`.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				if (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					// Running out of data before the declared length is an error here, unlike the
					// unbounded `Deserialize`.
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 8:
							instance.cmdEnum = (CmdEnum)(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
							continue;
						case 16:
							instance.customOperation = (ProgressCustomOperation)(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
							continue;
						case 26:
							instance.operationName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 34:
							instance.information = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 45:
							instance.progress = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
							continue;
						case 48:
							instance.complete = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 56:
							instance.total = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						default:
							SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								default:
									SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
									continue;
								case 0u:
									break;
							}
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					}
				}
				else if (stream.Position == limit)
				{
					break;
				}
				else
					throw new System.InvalidOperationException("Read past max limit");
			}
			return instance;
		}

		/// <summary>
		/// Чтение и десериализация ProgressReporterCmd из потока с учётом длины
		/// </summary>
		/// <param name="stream">Входной поток для чтения данных из</param>
		/// <param name="length">чтение объекта с длиной сообщения</param>
		/// <param name="instance">Объект ProgressReporterCmd и его поля для заполнения</param>
		/// <returns>Полностью заполненный экземпляр Объекта</returns>
		public static ProgressReporterCmd DeserializeLength(Stream stream, int length, ref ProgressReporterCmd instance)
		{
			instance.cmdEnum = CmdEnum.CustomOperation;
			instance.customOperation = ProgressCustomOperation.Default;
			// The limit is `length` bytes from the current position. The caller must already have
			// consumed any length prefix.
			var limit = stream.Position + length;
			while (true)
			{
				if (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 8:
							instance.cmdEnum = (CmdEnum)(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
							continue;
						case 16:
							instance.customOperation = (ProgressCustomOperation)(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
							continue;
						case 26:
							instance.operationName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 34:
							instance.information = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 45:
							instance.progress = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
							continue;
						case 48:
							instance.complete = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 56:
							instance.total = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						default:
							SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								default:
									SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
									continue;
								case 0u:
									break;
							}
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					}
				}
				else if (stream.Position == limit)
				{
					break;
				}
				else
					throw new System.InvalidOperationException("Read past max limit");
			}
			return instance;
		}

		/// <summary>
		/// Сериализация объекта ProgressReporterCmd и запись в поток
		/// </summary>
		/// <param name="stream">Выходной поток для записи объекта</param>
		/// <param name="instance">Объект ProgressReporterCmd для регистрации данных</param>
		public static void Serialize(Stream stream, ProgressReporterCmd instance)
		{
			// cmdEnum and customOperation are always written, even when zero. This overrides the
			// defaults the reader sets before reading.
			stream.WriteByte(8);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.cmdEnum);
			stream.WriteByte(16);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.customOperation);
			// Null strings are not written. Reading into a fresh instance then leaves them null.
			if (instance.operationName != null)
			{
				stream.WriteByte(26);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.operationName);
			}
			if (instance.information != null)
			{
				stream.WriteByte(34);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.information);
			}
			// The numeric fields are always written, whether or not cmdEnum marks them as used.
			stream.WriteByte(45);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.progress);
			stream.WriteByte(48);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.complete);
			stream.WriteByte(56);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.total);
		}

		/// <summary>
		/// Сериализация объекта в массив байт
		/// </summary>
		/// <param name="instance">Объект ProgressReporterCmd для обработки сериализации.</param>
		/// <returns>Сериализованная экземпляр объекта ProgressReporterCmd в байтовом массиве.</returns>
		public static byte[] SerializeToBytes(ProgressReporterCmd instance)
		{
			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				// The bytes are copied out before `using` disposes the stream and returns its
				// buffer to the pool.
				return ms.ToArray();
			}
		}
	}
}
