/*
 * Base class for background jobs run by a daemon host: a subclass supplies WorkProcessAsync, and
 * this class drives its lifecycle through DaemonState on the shared DaemonInstanceInfo.
 * InitializeInstanceAsync must succeed first, because it binds the host, the logger and
 * CurrentInstance. StartDaemonAsync checks database availability and state, rebuilds the linked
 * cancellation sources and fires Run without awaiting it. Run admits one execution at a time
 * through a semaphore and maps each outcome (finish, cancel, missing config, closed database,
 * other failure) to a state and a message. Stop, Terminate and RunNow work through the run token,
 * the waiter token and that semaphore, while WaitAsync, called from the work, sets the next launch
 * time.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Briraria.Platform.Daemon.Containers;
using Briraria.Platform.Daemon.Enums;
using Briraria.Platform.Daemon.Exceptions;
using Briraria.Platform.Daemon.Interfaces;
using Briraria.Platform.Daemon.Interfaces.Services;
using Briraria.Platform.Daemon.Properties;
using Briraria.Platform.Daemon.Services;
using Briraria.Platform.Daemon.Types.Exceptions;
using Briraria.Platform.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Briraria.Platform.Daemon.Types;

public abstract class BaseDaemon : IDaemon
{
    /// <summary>
    /// Returned unchanged by GetMetric; a subclass can fill it or override GetMetric.
    /// </summary>
    protected DaemonMetric BaseMetric = new DaemonMetric();
    /// <summary>
    /// Run-level source, rebuilt as a child of the caller's token on each start that passes its
    /// checks; StopDaemonAsync and TerminateDaemonAsync cancel it, and Run and CheckCancel read it.
    /// </summary>
    protected CancellationTokenSource CancellationToken;
    /// <summary>
    /// Gives the next date for daemons that are not of kind Schedule, through
    /// CalculateNextTimeAsync.
    /// </summary>
    protected DelayProperties Delay { get; set; } = new DelayProperties();
    /// <summary>
    /// RunNowDaemonAsync cancels this to cut a WaitAsync delay short without cancelling the run
    /// itself.
    /// </summary>
    protected CancellationTokenSource WaiterCancellationToken;
    /// <summary>
    /// Count of one: Run takes it with a zero timeout, so a second concurrent Run is rejected
    /// instead of queued. TerminateDaemonAsync and RunNowDaemonAsync read CurrentCount == 0 as "a
    /// run is in progress".
    /// </summary>
    private readonly SemaphoreSlim _executionSemaphore = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Set only after a successful initialization, so members that read it need
    /// InitializeInstanceAsync to have succeeded first.
    /// </summary>
    public DaemonInstanceInfo CurrentInstance;
    protected ILogger Logger;
    protected IDaemonBindingService _bindingService;

    protected IDaemonHost DaemonHost { get; set; }

    /// <summary>
    /// Set to true by RunNowDaemonAsync and back to false by the next WaitAsync.
    /// </summary>
    protected bool LaunchedManual { get; set; }

    /// <summary>
    /// The job body, run while the state is Running; it can call CheckCancel to stop early and
    /// WaitAsync to set the next launch.
    /// </summary>
    protected abstract Task WorkProcessAsync();

	/// <inheritdoc />
	public async Task InitializeInstanceAsync(DaemonInstanceInfo dt)
	{
	    // Only a Created instance is initialized, so a repeated call leaves an initialized
	    // instance untouched.
	    if (dt.DaemonState != DaemonState.Created)
	    {
	        return;
	    }

	    DaemonHost = dt.VirtHost.DaemonsDomain;
	    // If the startup wait fails, the state stays Created and CurrentInstance stays unset, so a
	    // later call can try again.
	    bool isSuccess = await DaemonHost.WaitForAppStartup();
	    if (!isSuccess)
	    {
	        return;
	    }

	    // The state is set before the InitializeAsync hook runs, so the hook already sees
	    // Initialized.
	    dt.DaemonState = DaemonState.Initialized;
        CurrentInstance = dt;
		_bindingService = DaemonHost.ServicesCollection.BindingService;
		Logger = DaemonHost.GetLogger(GetType());
		await InitializeAsync();
	}
	
	
	/// <inheritdoc />
	public async Task StartDaemonAsync(CancellationToken cancellationToken)
	{
		// Done before the state check: a daemon that is not Technologic, whose host reports the
		// database closed, is skipped without any log.
		bool isDBAvailable = await IsDBAvailable();
		
	    if (isDBAvailable == false)
	    {
	        return;
	    }
	    
		// Running or Waiting means a run is still in progress; Initialized, Finished, Stopped and
		// Error may start.
		if (CurrentInstance.DaemonState == DaemonState.Running 
		    || CurrentInstance.DaemonState == DaemonState.Waiting)
		{
			return;
		}

        // A new linked pair is built on each start; the waiter token is a child of the run token,
        // so Stop also ends any delay in WaitAsync. The previous pair is disposed, which takes its
        // registrations off the host's token.
        CancellationToken?.Dispose();
        WaiterCancellationToken?.Dispose();
        CancellationToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        WaiterCancellationToken = CancellationTokenSource.CreateLinkedTokenSource(CancellationToken.Token);

		CurrentInstance.LastLaunchDate = DateTime.Now;
		// Run is async void, so this returns as soon as Run reaches its first pending await; the
		// outcome is visible only through DaemonState and the messages.
		Run();
	}
	
    /// <summary>
    /// Returns null when the host services are missing; a using on null is allowed in C#, so
    /// callers then log without a scope. A null user id or GUID becomes an empty string.
    /// </summary>
    protected virtual IDisposable GetLogContext(long? userId)
    {
        if (DaemonHost?.ServicesCollection == null)
        {
            return null;
        }

        ILogContext logContext = DaemonServiceProvider
            .GetRequiredService<ILogContext>();
    
        return logContext.SetProperties(
            ("eosuserid", userId?.ToString() ?? ""),
            ("eossessionid", CurrentInstance?.GUID ?? ""),
            ("Operation", CurrentInstance?.VirtualInstance?.Info.Type.FullName ?? ""));
    }

	/// <summary>
	///     Запуск процесса
	/// </summary>
	private async void Run()
	{
		long userId;

		if (!(await _executionSemaphore.WaitAsync(0))) // Если семафор уже занят, новый запуск не выполняется
		{
			StackTrace stack = new StackTrace(1, true); // Получаем стек вызовов
			userId = await CurrentInstance.VirtHost.GetCurrentUserId();
			
			using (GetLogContext(userId))
			{
				LogWarningWithContext($"Попытка параллельного запуска фоновой задачи отклонена — предыдущее выполнение ещё не завершено\nСтэк:\n{stack}", userId);
			}

			return;
		}
		
		// The user id is fetched once and reused for every log scope below.
		userId = await CurrentInstance.VirtHost.GetCurrentUserId();
		
		try
		{
			// Guarantees that control returns to StartDaemonAsync by this point, so Running is set
			// asynchronously; the wait loop in RunNowDaemonAsync allows for that delay.
			await Task.Yield();
			using (GetLogContext(userId))
			{
				// Clears the HttpContext seen through IHttpContextAccessor for this run, so the
				// work does not act on a request context carried from the caller.
				ClearHttpContext();
				CurrentInstance.DaemonState = DaemonState.Running;
				await WorkProcessAsync();

				// A cancellation that the work never observed still ends as Stopped. This
				// overwrites whatever WaitAsync left (Initialized or Finished).
				if (CancellationToken.IsCancellationRequested)
				{
					MarkInfoMessage(Resources.DaemonCancelMessage);
					CurrentInstance.DaemonState = DaemonState.Stopped;
				}
				else
				{
					MarkInfoMessage(Resources.DaemonFinishMessage);
					CurrentInstance.DaemonState = DaemonState.Finished;
				}
			}
		}
		catch (NoConfigException ex)
		{
			using (GetLogContext(userId))
			{
				LogErrorWithContext(ex.Message, userId);
			}
			
			// The CurrentErrorMessage setter also adds a timestamped entry to the host's error
			// container.
			CurrentInstance.CurrentErrorMessage = ex.Message;
			CurrentInstance.DaemonState = DaemonState.Error;
		}
		catch (DaemonCancelException)
		{
			using (GetLogContext(userId))
			{
				LogWarningWithContext(Resources.DaemonCancelMessage, userId);
			}
			
			CurrentInstance.DaemonState = DaemonState.Stopped;
			MarkInfoMessage(Resources.DaemonCancelMessage ?? "");
		}
		catch (Exception ex) when (ex.InnerException is DaemonCancelException)
		{
			using (GetLogContext(userId))
			{
				LogWarningWithContext(Resources.DaemonCancelMessage, userId);
			}
			
			CurrentInstance.DaemonState = DaemonState.Stopped;
			MarkInfoMessage(Resources.DaemonCancelMessage ?? "");
		}
		catch (OperationCanceledException ex)
		{
			// Turns off error storing on the host's shared error container; nothing in this class
			// turns it back on.
			DaemonHost.DaemonErrorContainer.NeedStoreErrors = false;
			using (GetLogContext(userId))
			{
				LogWarningWithContext(Resources.DaemonCancelMessage, ex, userId);
			}

			// A Finished state, for example one set by WaitAsync when no next date exists, is kept
			// rather than turned into Stopped.
			if (CurrentInstance.DaemonState != DaemonState.Finished)
			{
				CurrentInstance.DaemonState = DaemonState.Stopped;
			}

			MarkInfoMessage(Resources.DaemonCancelMessage ?? "");

			// System daemons go back to Initialized with both launch dates cleared instead of
			// staying Stopped.
			if (CurrentInstance?.VirtualInstance?.Info.Kind == DaemonKindType.System)
			{
				ResetInstance();
			}
		}
		catch (Exception ex) when (ex.InnerException is OperationCanceledException)
		{
			DaemonHost.DaemonErrorContainer.NeedStoreErrors = false;
			using (GetLogContext(userId))
			{
				LogWarningWithContext(Resources.DaemonCancelMessage, ex, userId);

			}

			if (CurrentInstance.DaemonState != DaemonState.Finished)
			{
				CurrentInstance.DaemonState = DaemonState.Stopped;
			}

			MarkInfoMessage(Resources.DaemonCancelMessage ?? "");

			if (CurrentInstance?.VirtualInstance?.Info.Kind == DaemonKindType.System)
			{
				ResetInstance();
			}
		}
        catch (DBLockException)
        {
			using (GetLogContext(userId))
			{
				LogInfoWithContext("БД закрыта. Остановка фоновой задачи", userId);
			}
			ResetInstance();
        }
        catch (Exception ex) when (ex.InnerException is DBLockException)
        {
			using (GetLogContext(userId))
			{
				LogInfoWithContext("БД закрыта. Остановка фоновой задачи", userId);
			}

			ResetInstance();
        }
		catch (Exception ex)
		{
			using (GetLogContext(userId))
			{
				LogErrorWithContext($"Необработанное исключение при выполнении фоновой задачи: {ex}", userId);
			}
			
			CurrentInstance.CurrentErrorMessage = ex.Message;
			
			// For a System daemon the error text is kept but the state is reset to Initialized;
			// every other kind ends in Error.
			if (CurrentInstance?.VirtualInstance?.Info.Kind == DaemonKindType.System)
			{
				ResetInstance();
			}
			else
			{
				CurrentInstance.DaemonState = DaemonState.Error;
			}
		}
		finally
		{
			_executionSemaphore.Release(); // Освобождаем семафор
		}
	}
	
    /// <summary>
    ///     Остановка процесса
    /// </summary>
    public async Task StopDaemonAsync()
    {
        // Because && binds tighter than ||, this returns for every state except Running and
        // Waiting.
        if (CurrentInstance.DaemonState == DaemonState.Stopped
            || CurrentInstance.DaemonState != DaemonState.Running 
            && CurrentInstance.DaemonState != DaemonState.Waiting)
        {
            return;
        }

        // The waiter source is linked to this one, so a pending WaitAsync delay also ends. The
        // work stops only where it observes the token or calls CheckCancel.
        CancellationToken.Cancel();
    }

    /// <summary>
    ///     Принудительная остановка процесса и запуск заново
    /// </summary>
    public async Task TerminateDaemonAsync()
    {
        // Only a Running daemon is terminated; a Waiting one is left alone.
        if (CurrentInstance.DaemonState != DaemonState.Running)
        {
            return;
        }

        CancellationToken.Cancel();

        // Polls each second until the run releases the execution semaphore, whatever state it
        // ends in: Stopped, or Error, Finished or Initialized.
        while (_executionSemaphore.CurrentCount == 0)
        {
            await Task.Delay(1000);
        }

        // Restarts on the virtual host's token: the source just cancelled would cancel the new run at once.
        await StartDaemonAsync(CurrentInstance.VirtHost.CancellationToken);
    }

    /// <summary>
    /// Запуск демона немедленно, ждет пока процесс запустится и остановится. Если демон уже работает, команда не выполняется.
    /// </summary>
    public async Task RunNowDaemonAsync()
    {
    	// Only a Stopped or a Waiting daemon can be run at once; any other state returns with
    	// nothing done.
    	bool daemonIsStopped = CurrentInstance.DaemonState == DaemonState.Stopped;
        bool daemonIsWaiting = CurrentInstance.DaemonState == DaemonState.Waiting;

        if (daemonIsStopped == false &&  daemonIsWaiting == false)
        {
            return;
        }

        LaunchedManual = true;
        // Ends a pending delay in WaitAsync, which swallows the cancellation and sets the state
        // from NextLaunchDate, so the cycle goes on without waiting out its interval.
        WaiterCancellationToken.Cancel();
        
        // Uses the virtual host's token because a Stopped daemon's own run source is already
        // cancelled.
        await StartDaemonAsync(CurrentInstance.VirtHost.CancellationToken);
        
        // A job that was Stopped is run once and then returned to Stopped; a Waiting job keeps its
        // normal cycle. The run marks Running only after it yields, so a run that holds the
        // semaphore while the state still reads Stopped is waited for too.
        if (daemonIsStopped)
        {
	        while (CurrentInstance.DaemonState == DaemonState.Running
	               || CurrentInstance.DaemonState == DaemonState.Stopped && _executionSemaphore.CurrentCount == 0)
	        {
		        await Task.Delay(1000);
	        }
	        // StopDaemonAsync cancels only if the state is now Running or Waiting, for example
	        // when the work has entered WaitAsync; a run that ended Finished, Error or Initialized
	        // is left as it is.
	        await StopDaemonAsync();
        }
    }

    /// <summary>
    /// Cancellation is checked before the database: a cancelled run throws DaemonCancelException,
    /// which Run turns into Stopped. Otherwise a closed database throws DBLockException, which Run
    /// turns into a reset. The database check blocks synchronously on IsDBAvailable.
    /// </summary>
    protected void CheckCancel()
    {
        if (CancellationToken != null
            && (CancellationToken.IsCancellationRequested))
        {
            throw new DaemonCancelException();
        }

        if (IsDBAvailable().Result == false)
        {
            throw new DBLockException();
        }
    }
    
    /// <summary>
    /// Прерывает выполнение демона на 3 секунды для диагностики.  
    /// </summary>
    [Obsolete("Не используемый функционал")]
    protected Task PulseAsync()
    {
        // Returns at once; there is no pause.
        return Task.CompletedTask;
    }

    public virtual DaemonMetric GetMetric()
    {
        return BaseMetric;
    }

    protected virtual Task InitializeAsync()
    {
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Does nothing when the state is already Initialized; otherwise it also clears both launch
    /// dates.
    /// </summary>
    private void ResetInstance()
    {
	    if (CurrentInstance.DaemonState == DaemonState.Initialized)
	    {
		    return;
	    }
	    
	    CurrentInstance.DaemonState = DaemonState.Initialized;
	    CurrentInstance.NextLaunchDate = null;
	    CurrentInstance.LastLaunchDate = null;
    }

    private async Task<bool> IsDBAvailable()
    {
	    // A Technologic daemon never asks the host and is always available. Any other kind is
	    // available only when IsDbClosed returns false, so "closed" from the host means false
	    // here.
	    bool isClosed = CurrentInstance.VirtualInstance.Info.Kind != DaemonKindType.Technologic;
	    
	    if (isClosed)
	    {
		    isClosed = await DaemonHost.IsDbClosed();
	    }
	    
	    if (isClosed)
	    {
		    return false;
	    }
	    
	    return true;
    }
    
    private void LogInfoWithContext(string message, long? userId)
    {
	    using (GetLogContext(userId))
	    {
		    Logger.LogInformation(message);
	    }
    }
    
    private void LogWarningWithContext(string message, Exception ex, long? userId)
    {
	    // Appends the exception's ToString(), stack trace included, after the message.
	    LogWarningWithContext($"{message} {ex}", userId);
    }

    private void LogWarningWithContext(string message, long? userId)
    {
	    using (GetLogContext(userId))
	    {
		    Logger.LogWarning(message);
	    }
    }

    private void LogErrorWithContext(string message, long? userId)
    {
	    using (GetLogContext(userId))
	    {
		    Logger.LogError(message);
	    }
    }
    
    /// <summary>
    /// Запускает демон с новым конфигом дочерний демон (планируемое действие).
    /// </summary>
    /// <param name="fillConfig">Задает новый конфиг.</param>
    /// <param name="displayName">Имя, отображаемое в таблице активных демонов.</param>
    public async Task<T> RunChildDaemon<T>(Action<T>? fillConfig = null, string displayName = "") where T : BaseDaemon
    {
        return await CurrentInstance
            .VirtHost
            .DaemonsDomain
            .RunChildDaemon(CurrentInstance, fillConfig, displayName);
    }
    
    /// <summary>
    /// Устанавливает следующее время запуска, в соответствии с указанным cron расписанием.
    /// Если расписание не указано, устанавливает расписание из конфигурации
    /// </summary>
    public async Task SetScheduleNextLaunchTimeAsync(string cronSchedule = null)
    {
        // Resolution order: the given cron string, then the job configuration under the instance's
        // ConfigProfile, then the default configuration under the "Default" profile. A
        // configuration that is not an IDaemonScheduleCfg yields null through the as cast, and the
        // next source is tried.
        if (string.IsNullOrEmpty(cronSchedule))
        {
            // Сначала пробуем получить из JobConfigurationType
            Type jobConfigType = CurrentInstance.VirtualInstance.Info.JobConfigurationType;
            cronSchedule = jobConfigType != null 
                ? (await DaemonHost.ServicesCollection.ConfigurationService.GetDaemonInstanceConfig(jobConfigType, CurrentInstance.VirtualInstance.ConfigProfile) as IDaemonScheduleCfg)?.UseDaemonSchedule
                : null;
            
            // Если не получилось - пробуем из DefaultConfigurationType
            if (string.IsNullOrEmpty(cronSchedule))
            {
                Type defaultConfigType = CurrentInstance.VirtualInstance.Info.DefaultConfigurationType;
                cronSchedule = defaultConfigType != null
                    ? (await DaemonHost.ServicesCollection.ConfigurationService.GetDaemonInstanceConfig(defaultConfigType, "Default") as IDaemonScheduleCfg)?.UseDaemonSchedule
                    : null;
                
                // Если и там не нашли - выходим
                if (string.IsNullOrEmpty(cronSchedule))
                {
                    // With no schedule found, NextLaunchDate keeps whatever value it already had.
                    return;
                }
            }
        }

        // Null when the cron expression gives no next occurrence.
        CurrentInstance.NextLaunchDate = CalculateScheduleNextLaunchTime(cronSchedule);
    }

    protected async Task WaitAsync()
    {
        // A fresh waiter source is built on each call, so a cancel by RunNowDaemonAsync affects
        // only the current wait. CancellationToken must already exist, so this works only inside a
        // started run.
        WaiterCancellationToken?.Dispose();
        WaiterCancellationToken = CancellationTokenSource.CreateLinkedTokenSource(CancellationToken.Token);

        LaunchedManual = false;
        CurrentInstance.DaemonState = DaemonState.Waiting;

        try
        {
            CurrentInstance.LastLaunchDate = DateTime.Now;

            // Schedule daemons only get a NextLaunchDate here and do not wait; other kinds wait
            // until that date.
            if (CurrentInstance.VirtualInstance.Info.Kind == DaemonKindType.Schedule)
            {
                await SetScheduleNextLaunchTimeAsync();
            } 
            else
            {
                CurrentInstance.NextLaunchDate = await CalculateNextTimeAsync();

                // A date that is now or already past causes no delay.
                if (CurrentInstance.NextLaunchDate.Value > DateTime.Now)
                {
                    await Task.Delay(
                        CurrentInstance.NextLaunchDate.Value - DateTime.Now,
                        WaiterCancellationToken.Token);
                }
            }
        }
        catch (TaskCanceledException)
        {
        }

        // A null date means there is no further launch. For example, a Schedule daemon with no
        // cron found and no earlier date ends Finished.
        CurrentInstance.DaemonState = CurrentInstance.NextLaunchDate == null
            ? DaemonState.Finished
            : DaemonState.Initialized;
    }

    /// <summary>
    /// The default reads Delay.GetNextDate(); the method has no awaits and completes synchronously.
    /// </summary>
    protected virtual async Task<DateTime> CalculateNextTimeAsync()
    {
        return Delay.GetNextDate();
    }

    protected void MarkInfoMessage(string message)
    {
        Logger.LogInformation(message);
        CurrentInstance.CurrentMessage = message;
    }

    /// <summary>
    /// When the current error already contains this text, it is logged only at Information level.
    /// For example, a current "… connection lost" followed by "connection lost" is logged as
    /// information. The setter still records a new entry in the host error container.
    /// </summary>
    protected void MarkInfoError(string error)
    {
        if (string.IsNullOrEmpty(CurrentInstance.CurrentErrorMessage) == false
            && CurrentInstance.CurrentErrorMessage.Contains(error))
        {
            Logger.LogInformation("Error: {er}", error);
        }
        else
        {
            Logger.LogError(error);
        }

        CurrentInstance.CurrentErrorMessage = error;
    }

    /// <summary>
    /// Same rule as the string overload, but it compares Message and passes the whole exception to
    /// the logger.
    /// </summary>
    protected void MarkInfoError(Exception error)
    {
        if (string.IsNullOrEmpty(CurrentInstance.CurrentErrorMessage) == false
            && CurrentInstance.CurrentErrorMessage.Contains(error.Message))
        {
            Logger.LogInformation("Error: {er}", error);
        }
        else
        {
            Logger.LogError("{Error}", error);
        }

        CurrentInstance.CurrentErrorMessage = error.Message;
    }

    protected virtual void Aborted(ThreadAbortException ex)
    {
        Logger.LogWarning("Процесс прерван.");
    }

    protected virtual void Cancelled(OperationCanceledException ex)
    {
        Logger.LogWarning("Процесс остановлен.");
    }

    protected virtual void Exception(Exception ex)
    {
        // Stores the full ToString() as the error, which the setter timestamps and records in the
        // host error container.
        CurrentInstance.CurrentErrorMessage = ex.ToString();
        Logger.LogError(CurrentInstance.CurrentErrorMessage);
    }

    /// <summary>
    /// внутренний обработчик, вызывается после завершения выполнения основного процесса 
    /// </summary>
    protected virtual void Finished()
    {
        Logger.LogWarning("Процесс завершен.");
    }

    private DateTime? CalculateScheduleNextLaunchTime(string cronSchedule)
    {
        // The .LocalDateTime below means the helper returns a nullable DateTimeOffset; it is
        // converted to local time, and null is kept.
        var nextDate = Briraria.Platform.Utils.Cron.CronHelper.GetNextDateLocal(cronSchedule);

        return nextDate.HasValue
            ? nextDate.Value.LocalDateTime
            : null;
    }
    
    private void ClearHttpContext()
    {
        // A scope is created only to resolve the accessor; a missing provider or registration
        // leaves nothing to clear.
        using var scope = DaemonHost.ServiceProvider?.CreateScope();
        var accessor = scope?.ServiceProvider?.GetService<IHttpContextAccessor>();
        if (accessor != null)
        {
            accessor.HttpContext = null;
        }
    }
}
