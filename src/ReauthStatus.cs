/// <summary>
/// Connection outcomes passed to the ReauthenticateCallback delegate declared below.
/// </summary>
public enum ReauthStatus
{
    SuccessfulConnection,
    ConnectionFailure,
    RequireReauth
}

public delegate void ReauthenticateCallback(ReauthStatus reauthStatus);
