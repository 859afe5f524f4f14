namespace Syvanix.SecureKey.Core;

/// <summary>
/// Progress/status sink used by core and shared helper operations.
/// </summary>
public interface IStatusLogger
{
    /// <summary>
    /// Start logging an operation with the given description.
    /// </summary>
    void StartLogging(string strOperation, bool bWriteOperationToLog);

    /// <summary>
    /// End logging.
    /// </summary>
    void EndLogging();

    /// <summary>
    /// Update an external progress indicator.
    /// </summary>
    bool SetProgress(uint uPercent);

    /// <summary>
    /// Update secondary status text.
    /// </summary>
    bool SetText(string strNewText, int nLogStatusType);

    /// <summary>
    /// Return false if the user has requested cancellation, otherwise true.
    /// </summary>
    bool ContinueWork();
}
