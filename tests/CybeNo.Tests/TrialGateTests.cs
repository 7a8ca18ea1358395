// The trial gate as Program.Main passes through it: a fresh machine, StartTrial, then an active
// trial with its days left.
public class TrialGateTests
{
    [Fact]
    public void FreshTrialStartsAndCountsItsDays()
    {
        TrialManager.DeleteTrialFile();
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\CybeNo", false);

        Assert.Equal(TrialStatus.Fresh, TrialManager.GetStatus());
        TrialManager.StartTrial();
        Assert.Equal(TrialStatus.Active, TrialManager.GetStatus());
        Assert.Equal(TrialManager.TRIAL_DAYS, TrialManager.GetDaysRemaining());
    }
}
