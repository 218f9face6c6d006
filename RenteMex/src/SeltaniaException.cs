namespace RenteMex;

/// <summary>An error whose message is shown to the user as it is.</summary>
public class SeltaniaException : Exception
{
    public SeltaniaException(string message) : base(message) { }
}

/// <summary>A non-success HTTP answer. It is a SeltaniaException, so handlers that look at the
/// message (such as the enroll "409" at OpenHostedAsync) see it too.</summary>
public sealed class SeltaniaStatusCodeException : SeltaniaException
{
    public int StatusCode { get; }

    public SeltaniaStatusCodeException(int statusCode, string message) : base(message) => StatusCode = statusCode;
}
