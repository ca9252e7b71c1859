using System;
using System.Diagnostics;

namespace DeskInfo.Contracts.Data;

/// <summary>
/// Who is logged on and where: the owning user, the logon server that
/// authenticated the Windows session, and the numeric session id. LogonServer is
/// empty when no server is reported.
/// </summary>
public sealed class SessionInfo
{
    public string UserName { get; set; } = string.Empty;

    public string LogonServer { get; set; } = string.Empty;

    public int SessionId { get; set; }

    public static SessionInfo FromCurrentProcess()
    {
        // A missing LOGONSERVER variable yields an empty string, never null.
        string logonServer = Environment.GetEnvironmentVariable("LOGONSERVER") ?? string.Empty;
        return new SessionInfo
        {
            UserName = Environment.UserDomainName + "\\" + Environment.UserName,
            LogonServer = logonServer.TrimStart('\\'),
            SessionId = Process.GetCurrentProcess().SessionId
        };
    }
}
