namespace QuareLia.Windows.Controller;

/// <summary>
/// Pure first-run decisions, copy and presentation mapping. No WPF or native handles.
///
/// One screen: sign in (or wait for sign-in to finish), then ready.
/// </summary>
internal static class OnboardingFlow
{
    internal const int StepCount = 1;

    /// <summary>
    /// Shown when this copy was built without its backend configuration. The app is
    /// runnable but cannot sign anyone in, so the only real fix is a new installer.
    /// </summary>
    internal const string UnconfiguredMessage =
        "This copy of QuareLia isn’t fully configured. " +
        "Reinstall the latest version from quarelia.example to sign in.";

    internal enum Screen { SignIn, Ready }

    /// <summary>
    /// Recovery-only callers pass their explicit admission in place of a signed-in account.
    /// </summary>
    internal static bool CanFinish(bool modelInstalled, bool signedIn, bool recoveryOnly = false) =>
        modelInstalled && (signedIn || recoveryOnly);

    /// <summary>
    /// Recovery-only admission is not considered here, so silent completion always needs a
    /// signed-in account.
    /// </summary>
    internal static bool CompletesWithoutWindow(bool windowOpen, bool modelInstalled, bool signedIn) =>
        !windowOpen && CanFinish(modelInstalled, signedIn);

    internal static Screen Initial(bool hasAccount) =>
        hasAccount ? Screen.Ready : Screen.SignIn;

    internal static bool CanContinue(Screen screen, bool modelInstalled, bool signedIn) =>
        screen is Screen.Ready && modelInstalled && signedIn;

    /// <summary>
    /// The finish state says where the tray icon is, once the ready screen can continue.
    /// </summary>
    internal static bool ShowsTrayHint(Screen screen, bool modelInstalled, bool signedIn) =>
        CanContinue(screen, modelInstalled, signedIn);

    /// <summary>
    /// How the screen reacts to the account facts changing under it.
    /// Signing in mid-flow moves to Ready; sign-out without a saved session
    /// returns to sign-in; anything else leaves the screen unchanged.
    /// </summary>
    internal static Screen? AfterAccountChange(Screen screen, bool signedIn, bool hasSavedSession) =>
        screen switch
        {
            Screen.SignIn when signedIn => Screen.Ready,
            Screen.Ready when !signedIn && !hasSavedSession => Screen.SignIn,
            _ => null,
        };

    /// <summary>
    /// What the sign-in area says and whether it offers retry. A permanent
    /// configuration problem outranks a stale sign-in failure.
    /// </summary>
    internal static (string Text, bool Retry)? SignInStatus(
        bool awaiting, bool finishing, SignInFailure? failure, bool configured = true)
    {
        // Retry is offered even when unconfigured, where the button leads to the latest installer
        // instead of sign-in.
        if (!configured)
            return (UnconfiguredMessage, true);
        if (finishing)
            return ("Completing sign-in…", false);
        // A recorded failure outranks waiting, so a stale "waiting" message never hides it.
        if (failure is { } negative)
            return (FailureMessage(negative), true);
        return awaiting ? ("Waiting for you to sign in…", false) : null;
    }

    internal static string FailureMessage(SignInFailure failure) => failure switch
    {
        SignInFailure.ExchangeFailed => "Could not finish signing in. Please try again.",
        SignInFailure.NoMatchingAttempt => "That sign-in link has expired. Please sign in again.",
        SignInFailure.DeviceLimitReached =>
            "This account is signed in on the maximum number of computers. " +
            "Remove one in your account to sign in on this PC.",
        _ => "Sign-in expired. Please try again.",
    };

    /// <summary>The device limit is the one failure that names an action: go and remove one.</summary>
    internal static bool OffersAccount(bool finishing, SignInFailure? failure,
        bool configured = true) =>
        configured && !finishing && failure is SignInFailure.DeviceLimitReached;

    /// <summary>
    /// Cancel is offered only during a clean wait; once finishing or failed, it is withdrawn.
    /// </summary>
    internal static bool CanCancelSignIn(bool awaiting, bool finishing, SignInFailure? failure) =>
        awaiting && !finishing && failure is null;

    /// <summary>The sign-in button keeps its verb: retry of the same browser step says so.</summary>
    internal static string SignInButtonLabel(bool configured, bool awaiting) =>
        configured
            ? awaiting ? "Open browser again" : "Continue in browser"
            : "Get latest version";

    internal static string ProgressLabel(Screen screen) => screen switch
    {
        Screen.SignIn => "Step 1 of 1",
        _ => "All set",
    };

    /// <summary>
    /// Ready reports index 1, past the single step counted by StepCount.
    /// </summary>
    internal static int ProgressIndex(Screen screen) => screen is Screen.SignIn ? 0 : 1;
}
