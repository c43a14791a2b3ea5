/*
 * Tests how WebServiceStateCoordinator starts and stops two services when one start fails or a
 * logout arrives during a start. One fake class takes the place of both the token-refresh and the
 * config-polling service. Its state changes only when StartAsync or StopAsync is called, so each
 * assertion shows exactly which calls the coordinator made.
 */
using tray.Services;
using Xunit;

namespace tray.Tests
{
    public class WebServiceStateCoordinatorTests
    {
        /// <summary>
        /// Stands in for either web service: start and stop only move its state.
        /// </summary>
        private class FakeService : ITokenRefreshService, IConfigPollingService
        {
            /// <summary>
            /// Each test sets this to make a start fail or wait. State becomes Running only after
            /// it completes, so a throw leaves the state unchanged.
            /// </summary>
            public Func<Task> OnStart = () => Task.CompletedTask;
            public ServiceState State { get; private set; }
            public event EventHandler<ServiceStateChangedEventArgs> StateChanged;
            public event EventHandler<TokenRefreshedEventArgs> TokenRefreshed;
            public event EventHandler<ConfigPolledEventArgs> ConfigPolled;
            public event EventHandler<ServiceErrorEventArgs> ErrorOccurred;

            public async Task StartAsync(CancellationToken cancellationToken = default)
            {
                await OnStart();
                State = ServiceState.Running;
            }

            public Task StopAsync()
            {
                State = ServiceState.Stopped;
                return Task.CompletedTask;
            }

            /// <summary>
            /// Reports an error that requires logout, which is how the tests make a logout happen.
            /// </summary>
            public void RaiseLogout() => ErrorOccurred?.Invoke(this, new ServiceErrorEventArgs("Logout required", requiresLogout: true));

            /// <summary>
            /// The remaining members return fixed values that these tests never depend on.
            /// </summary>
            public Task<bool> RefreshNowAsync() => Task.FromResult(true);
            public Task<bool> ValidateSessionAsync() => Task.FromResult(true);
            public TimeSpan? GetTimeUntilNextRefresh() => null;
            public Task EnterSoftAlertModeAsync() => Task.CompletedTask;
            public Task ExitSoftAlertModeAsync() => Task.CompletedTask;
            public bool IsInSoftAlertMode => false;
            public Task EnterReestablishModeAsync() => Task.CompletedTask;
            public Task ExitReestablishModeAsync() => Task.CompletedTask;
            public bool IsInReestablishMode => false;
            public TimeSpan ReestablishInterval { get; set; }
            public TimeSpan ReestablishMaxDuration { get; set; }
            public Task<bool> PollNowAsync() => Task.FromResult(true);
            public Task<bool> PollOnceAsync() => Task.FromResult(true);
            public TimeSpan? GetTimeUntilNextPoll() => null;
            public void SetPollingInterval(TimeSpan interval) { }
            public bool IsInExtendedBackoff => false;
            public TimeSpan ExtendedBackoffMaxDuration { get; set; }
        }

        private readonly FakeService _token = new FakeService();
        private readonly FakeService _polling = new FakeService();
        private readonly WebServiceStateCoordinator _coordinator = new WebServiceStateCoordinator();

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets two fresh fakes and a
        /// fresh coordinator.
        /// </summary>
        public WebServiceStateCoordinatorTests()
        {
            _coordinator.Initialize(_token, _polling);
        }

        [Fact]
        public async Task FailedStartStopsTheServiceAlreadyStarted()
        {
            // Polling start throws, and the test expects both the coordinator and the token
            // service to end up Stopped.
            _polling.OnStart = () => throw new InvalidOperationException("polling failed");

            await _coordinator.StartAllAsync();

            Assert.Equal(ServiceState.Stopped, _coordinator.State);
            Assert.Equal(ServiceState.Stopped, _token.State);
        }

        [Fact]
        public async Task LogoutDuringAStartStopsOnceTheStartHasFinished()
        {
            // The gate keeps the polling start open, so the logout below arrives while
            // StartAllAsync is still running.
            var gate = new TaskCompletionSource();
            _polling.OnStart = () => gate.Task;

            Task start = _coordinator.StartAllAsync();
            _token.RaiseLogout();
            gate.SetResult();
            await start;

            // The stop may come after StartAllAsync returns, so the test waits up to 50 × 100 ms,
            // about 5 seconds, for it.
            for (int i = 0; i < 50 && _coordinator.State != ServiceState.Stopped; i++)
            {
                await Task.Delay(100);
            }
            Assert.Equal(ServiceState.Stopped, _coordinator.State);
            Assert.Equal(ServiceState.Stopped, _polling.State);
        }
    }
}
