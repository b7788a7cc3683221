using System;

namespace Dorvinor.vgoSSR.ResetService.Reset
{
    /// <summary>
    /// The user cannot start a reset: the user is not enrolled.
    /// </summary>
    public class InvalidUserStateException : Exception
    {
        public InvalidUserStateException(User user)
            : base("USER_NOT_FOUND:" + user.Label)
        {
        }
    }

    /// <summary>
    /// The user has no answers to be interviewed on.
    /// </summary>
    public class UserNotEnrolledException : Exception
    {
        public UserNotEnrolledException()
            : base("The user is not enrolled.")
        {
        }
    }

    /// <summary>
    /// A reset step was asked for in a state that does not allow it.
    /// </summary>
    public class InvalidResetStateException : Exception
    {
        public InvalidResetStateException(ResetState state)
            : base("The reset session is in the state " + state.ToString() + ".")
        {
        }

        public InvalidResetStateException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// A response to a reset question was not valid.
    /// </summary>
    public class InvalidResetResponseException : Exception
    {
    }
}
