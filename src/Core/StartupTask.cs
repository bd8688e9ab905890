/*
 * Builds the Task Scheduler definition that starts the app at sign-in with --startup. BuildXml
 * only returns text and does not register anything itself. Both inputs are escaped once and then
 * placed in the trigger, the principal and the action.
 */
namespace TaskNest.Core;

using System.Security;

/// <summary>
/// Starting with Windows through a Task Scheduler task at logon.
///
/// The task runs with the <c>InteractiveToken</c> logon type and
/// <c>RunLevel=LeastPrivilege</c>, so it runs as the signed-in user with
/// standard rights.
/// </summary>
public static class StartupTask
{
    /// <summary>The task's name in Task Scheduler.</summary>
    public const string Name = "TaskNest";

    /// <summary>
    /// The task's XML, declared as UTF-16. <paramref name="exe"/> and
    /// <paramref name="user"/> are escaped for XML.
    /// </summary>
    public static string BuildXml(string exe, string user)
    {
        // Escape turns ampersands, angle brackets and quotes into entities, so a path such as
        // C:\A&B\app.exe stays well-formed XML; the null-forgiving operator takes both inputs to
        // be non-null.
        string u = SecurityElement.Escape(user)!;
        string e = SecurityElement.Escape(exe)!;
        // The indentation of the closing quotes is stripped from every line, so the declaration
        // starts at column zero. IgnoreNew stops a second copy from starting while one runs, and
        // the two battery flags let it start and keep running unplugged. PT0S lifts the time
        // limit, and StartWhenAvailable runs the task late when its trigger was missed.
        return $"""
            <?xml version="1.0" encoding="UTF-16"?>
            <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
              <RegistrationInfo>
                <Description>Starts TaskNest when you sign in. Turn it off in TaskNest's Settings, under Behaviour.</Description>
              </RegistrationInfo>
              <Triggers>
                <LogonTrigger>
                  <Enabled>true</Enabled>
                  <UserId>{u}</UserId>
                </LogonTrigger>
              </Triggers>
              <Principals>
                <Principal id="Author">
                  <UserId>{u}</UserId>
                  <LogonType>InteractiveToken</LogonType>
                  <RunLevel>LeastPrivilege</RunLevel>
                </Principal>
              </Principals>
              <Settings>
                <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
                <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
                <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
                <AllowHardTerminate>true</AllowHardTerminate>
                <StartWhenAvailable>true</StartWhenAvailable>
                <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
                <Priority>4</Priority>
                <Enabled>true</Enabled>
              </Settings>
              <Actions Context="Author">
                <Exec>
                  <Command>{e}</Command>
                  <Arguments>--startup</Arguments>
                </Exec>
              </Actions>
            </Task>
            """;
    }
}
