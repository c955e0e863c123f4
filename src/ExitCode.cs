namespace AutonomicMgr
{
    /// <summary>
    /// The process exit code that Program.Main returns.
    /// </summary>
    internal enum ExitCode
    {
        Success = 0,
        UndefinedOption = 1,
        GeneralError = 2,
        InsufficientData = 3
    }
}
