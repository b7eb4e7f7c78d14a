using Xunit;

namespace RWSchedulerService1.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Drives the service as its host does.
        /// </summary>
        class HostedService : global::RWSchedulerService1.RWSchedulerService1
        {
            /// <summary>
            /// Exposes the service's protected timer.
            /// </summary>
            public System.Timers.Timer Timer { get { return timer; } }
            public void Start() { OnStart(new string[0]); }
            public void Pause() { OnPause(); }
            public void Continue() { OnContinue(); }
            /// <summary>
            /// 'new' hides the base Stop, so the test calls OnStop directly without a service
            /// controller.
            /// </summary>
            public new void Stop() { OnStop(); }
        }

        [Fact]
        public void TheTimerFollowsStartPauseContinueAndStop()
        {
            using (var service = new HostedService())
            {
                service.Start();
                Assert.True(service.Timer.Enabled);
                // The setting is in seconds and the interval in milliseconds, so 60 seconds gives
                // 60000.
                Assert.Equal(Settings1.Default.iElapsedTimeSecs * 1000, service.Timer.Interval);
                service.Pause();
                Assert.False(service.Timer.Enabled);
                service.Continue();
                Assert.True(service.Timer.Enabled);
                service.Stop();
                Assert.False(service.Timer.Enabled);
            }
        }
    }
}
