namespace QuareLia.Windows.Controller;

/// <summary>Why a browser sign-in did not land.</summary>
internal enum SignInFailure
{
    /// <summary>The code could not be exchanged for a session.</summary>
    ExchangeFailed,
    /// <summary>The account is signed in on as many computers as it may be.</summary>
    DeviceLimitReached,
    /// <summary>The callback matched no sign-in started here.</summary>
    NoMatchingAttempt,
    /// <summary>The started sign-in ran out of time.</summary>
    Expired,
}
