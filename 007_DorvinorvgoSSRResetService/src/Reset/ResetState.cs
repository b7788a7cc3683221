namespace Dorvinor.vgoSSR.ResetService.Reset
{
    /// <summary>
    /// The states of a reset session: the interview's own states, and the names the reset client
    /// reads (see ResetSessionData.ResetInterviewState).
    /// </summary>
    public enum ResetState
    {
        Unknown,
        Initialized,
        Started,
        Completed_Granted,
        Completed_Declined,
        Completed_Failed,
        Password_Change_Done,
        Password_Change_Fail,
        Request_Canceled,
        Unlock_Account_Done,
        TimedOut,
        ChangePassword,
        UnlockAccount,
        Complete,
        Suspended,
        Cancelled,
        NotStarted,
        WaitForAnswer,
        CleanupSuccess,
        CleanupSoftFail,
        CleanupFail,
        ResetSuccess,
        AccountUnlocked
    }
}
