/*
 * Holds the action names that label IPC messages exchanged with Core. An extension passes them as
 * the action argument of ICoreClient's SendAsync, RequestAsync and On, so sender and handler must
 * use the same text. Each value is a dotted lower-case name whose prefix groups it by area.
 */
namespace MeldeTro.Agent.SDK.Ipc;

/// <summary>
/// Well-known IPC action constants.
/// </summary>
public static class WellKnownActions
{
    // Data Operations (Extension → Core)
    public const string DataInventory = "data.inventory";
    /// <summary>
    /// Actions are matched as exact strings, so changing a value here breaks the pairing with any
    /// handler still registered under the old text.
    /// </summary>
    public const string DataTaskResult = "data.task-result";
    public const string DataLogs = "data.logs";
    public const string DataMetrics = "data.metrics";
    public const string DataMonitoring = "data.monitoring";
    public const string DataCustom = "data.custom";

    // Event Operations (Extension → Core)
    public const string EventAlert = "event.alert";
    public const string EventStatus = "event.status";
    public const string EventProgress = "event.progress";

    // Credential Operations (Extension ↔ Core)
    public const string CredentialKeyExchange = "credential.key-exchange";
    public const string CredentialRequest = "credential.request";
    public const string CredentialRefresh = "credential.refresh";
    public const string CredentialKeyRotated = "credential.key-rotated";

    // Extension Lifecycle (Core → Extension)
    public const string ExtensionReady = "extension.ready";
    public const string ExtensionStart = "extension.start";
    public const string ExtensionStop = "extension.stop";
    public const string ExtensionStatus = "extension.status";
    public const string ExtensionHealthResponse = "extension.health-response";
    /// <summary>
    /// The constant name drops the Extension prefix, but its value keeps "extension.", so trace
    /// handlers by the value rather than the name.
    /// </summary>
    public const string HealthCheck = "extension.health-check";

    // Configuration (Core → Extension)
    public const string ConfigGet = "config.get";
    public const string ConfigUpdate = "config.update";

    // Control Operations (Core → Extension)
    public const string ControlExecute = "control.execute";
    /// <summary>
    /// An extension subscribes to these through On(action, handler), or through On&lt;TPayload&gt;
    /// to get the payload already converted to a typed object.
    /// </summary>
    public const string ControlCollectInventory = "control.collect-inventory";
    public const string ControlShellOpen = "control.shell-open";
    public const string ControlShellClose = "control.shell-close";
    public const string ControlShellCommand = "control.shell-command";
    public const string ControlTabCompletion = "control.tab-completion";
    public const string ControlPowerCommand = "control.power-command";

    // Shell Output (Extension → Core)
    public const string ShellOutput = "shell.output";
    public const string ShellInput = "shell.input";
    public const string ShellTabCompletions = "shell.tab-completions";
    public const string ShellCompleted = "shell.completed";
}
