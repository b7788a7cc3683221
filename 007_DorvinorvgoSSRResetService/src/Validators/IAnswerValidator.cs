namespace Dorvinor.vgoSSR.ResetService.Validators
{
    /// <summary>
    /// An external answer validator plug-in: it holds the answers to the questions whose answer
    /// source names it, and checks a user's answer at reset time.
    /// </summary>
    public interface IAnswerValidator
    {
        /// <summary>
        /// The name the administrator chooses the validator by.
        /// </summary>
        string FriendlyName { get; }

        /// <summary>
        /// Whether the answer is the user's.
        /// </summary>
        bool IsValidAnswer(User user, string answer);
    }
}
