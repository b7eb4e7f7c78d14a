/*
 * Runs as a Windows service that, once started, fires a repeating timer and on each tick hands
 * control to sMainFunc.RWRunScheduledTasks. OnStart creates the timer on first use and enables it.
 * OnPause and OnStop disable it, and OnContinue enables it again, so those handlers rely on
 * OnStart having created the timer. Main, RunCommands and each lifecycle handler first make sure
 * the RWSource event source exists in the RWLog log before writing entries to it.
 */
namespace RWSchedulerService1
{
    using System;
    using System.Diagnostics;
    using System.ServiceProcess;
    using System.Data.SqlClient;
    using System.Security.Principal;

    public class RWSchedulerService1 : System.ServiceProcess.ServiceBase
  {
        private System.ComponentModel.Container components = null;
        protected System.Timers.Timer timer;


        public static void Main()
        {
            if (!System.Diagnostics.EventLog.SourceExists("RWSource"))
            {
                System.Diagnostics.EventLog.CreateEventSource("RWSource", "RWLog");
            }

            EventLog.WriteEntry("RWSource", "RWSchedulerService Main");

            // Run blocks and passes start, stop, pause and continue requests from the service
            // control manager to this instance until the service stops.
            System.ServiceProcess.ServiceBase.Run(new RWSchedulerService1());
        }

        public RWSchedulerService1()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
            // This lets the service control manager send pause and continue requests, which reach
            // OnPause and OnContinue. The ServiceName set here replaces the one
            // InitializeComponent just set, so the service runs as "RWScheduler".
            CanPauseAndContinue = true;
            ServiceName = "RWScheduler";
        }


        private void InitializeComponent()
        {
            this.ServiceName = "RWSchedulerService1";
        }


        /// Clean up any resources being used.
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// Initialize the new timer
        protected void InitializeTimer()
        {
            // The timer is created only once, so an OnStart after a stop reuses the same instance
            // and its single Elapsed handler instead of attaching another.
            if (this.timer == null)
            {
                this.timer = new System.Timers.Timer();
                this.timer.AutoReset = true;
                // The setting is in seconds and Interval is in milliseconds; for example, 60 gives
                // 60000. With AutoReset true, Elapsed fires every interval until Enabled is set
                // false.
                this.timer.Interval = Settings1.Default.iElapsedTimeSecs * 1000;
                this.timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
            }
        }

        protected void timer_Elapsed(object source, System.Timers.ElapsedEventArgs e)
        {
            RunCommands();
        }

        protected void RunCommands()
        {
            try
            {
                if (!System.Diagnostics.EventLog.SourceExists("RWSource"))
                {
                    System.Diagnostics.EventLog.CreateEventSource("RWSource", "RWLog");
                }

                // Any exception from the scheduled run is caught below and written to the event
                // log, so the timer still fires on the next interval.
                sMainFunc.RWRunScheduledTasks();
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("RWSource", ServiceName + "RWScheduler Error: See Error Files on  '" + global::RWSchedulerService1.Properties.Settings.Default.DebLog + "'" + ex.ToString());
            }
        }

        protected override void OnStart(string[] args)
        {
            if (!System.Diagnostics.EventLog.SourceExists("RWSource"))
            {
                System.Diagnostics.EventLog.CreateEventSource("RWSource", "RWLog");
            }

            // Set up a timer that triggers OnTimer.
            // Usually, services work with timers. 
            // The interval property determines the how frequently the timer triggers an event.
            try
            {
                EventLog.WriteEntry("RWSource", "Service OnStart ");

                InitializeTimer();
                // Enabling starts the countdown, so the first run comes one full interval after
                // start, not at once.
                timer.Enabled = true;

            }
            catch (Exception ex)
            {
                // A failure in timer setup is only logged, so the service still reports as
                // started.
                EventLog.WriteEntry("RWSource", ex.Message + ex.InnerException + ex.StackTrace);

            }

        }

        protected override void OnStop()
        {
            if (!System.Diagnostics.EventLog.SourceExists("RWSource"))
            {
                System.Diagnostics.EventLog.CreateEventSource("RWSource", "RWLog");
            }
            // Ok. When the service is stop the timer has to be disabled.
            timer.Enabled = false;
            EventLog.WriteEntry("RWSource", "Service OnStop ");
        }

        protected override void OnPause()
        {
            if (!System.Diagnostics.EventLog.SourceExists("RWSource"))
            {
                System.Diagnostics.EventLog.CreateEventSource("RWSource", "RWLog");
            }

            EventLog.WriteEntry("RWSource", ServiceName + " Service paused");
            // Disabling stops further ticks; a handler already running is not interrupted.
            // OnContinue re-enables the same timer.
            timer.Enabled = false;

        }

        protected override void OnContinue()
        {
            if (!System.Diagnostics.EventLog.SourceExists("RWSource"))
            {
                System.Diagnostics.EventLog.CreateEventSource("RWSource", "RWLog");
            }

            EventLog.WriteEntry("RWSource", ServiceName + " Service continued");
            timer.Enabled = true;
        }


    }
}
