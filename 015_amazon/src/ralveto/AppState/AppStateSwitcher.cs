using System.Threading.Tasks;

namespace ralveto.AppState
{
    /// <summary>
    /// Captures IsStarted once at construction; Restore starts an app that was running then and
    /// stops one that was not, so a stopped app started here is stopped again.
    /// </summary>
    public class AppStateSwitcher
    {
        private readonly bool _isStartedInitState;
        private readonly IAppStateProvider _appStateProvider;

        private AppStateSwitcher(IAppStateProvider appStateProvider)
        {
            _isStartedInitState = appStateProvider.IsStarted;
            _appStateProvider = appStateProvider;
        }

        public static Task<AppStateSwitcher> GetAppStateSwitcher(IAppStateProvider appStateProvider) 
            => Task.FromResult(new AppStateSwitcher(appStateProvider));
        
        public Task Start() => _appStateProvider.Start();
        
        public Task Stop() => _appStateProvider.Stop();

        public Task Restore() 
            => _isStartedInitState 
                ? _appStateProvider.Start() 
                : _appStateProvider.Stop();
    }
}
