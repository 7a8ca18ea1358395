using System;
using System.Threading;
using System.Windows.Forms;

static class Program
{
    const string MutexName     = "CybeNo_SingleInstance";
    const string ShowEventName = "CybeNo_ShowWindow";

    /// <summary>Owned for the life of the process; a second start finds it taken.</summary>
    internal static Mutex _appMutex;

    /// <summary>Set by a second start so the running window comes back from the tray.</summary>
    internal static EventWaitHandle ShowEvent;

    [STAThread]
    static void Main()
    {
        _appMutex = new Mutex(true, MutexName, out bool owned);
        if (!owned)
        {
            try { EventWaitHandle.OpenExisting(ShowEventName).Set(); } catch { }
            return;
        }
        ShowEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Loc.Init();

        using (var splash = new SplashScreen())
        {
            splash.Show();
            while (!splash.IsAnimationComplete)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        int? days = PassTrialGate();
        if (days == null) return;
        Application.Run(new MainForm(days.Value));
    }

    /// <summary>
    /// Days of trial left for the main window, or null when the user leaves without access.
    /// A running trial opens straight away; a fresh one offers TrialForm; a used, expired or
    /// moved trial shows TrialScreen. Both lead to the account login on request.
    /// </summary>
    static int? PassTrialGate()
    {
        switch (TrialManager.GetStatus())
        {
            case TrialStatus.Active:
                return TrialManager.GetDaysRemaining();

            case TrialStatus.Fresh:
                using (var trial = new TrialForm())
                {
                    var result = trial.ShowDialog();
                    if (result == DialogResult.OK)
                    {
                        TrialManager.StartTrial();
                        return TrialManager.GetDaysRemaining();
                    }
                    if (result != DialogResult.Retry) return null;
                }
                break;

            default:
                using (var screen = new TrialScreen())
                {
                    screen.ShowDialog();
                    if (!screen.WantsToEnterKey) return null;
                }
                break;
        }

        using var login = new AppLoginForm();
        if (login.ShowDialog() != DialogResult.OK) return null;
        // OK comes only after the licence validated: the trial can no longer be started afresh.
        TrialManager.MarkUsedInRegistry();
        return login.TrialDaysLeft;
    }
}
