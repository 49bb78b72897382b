namespace common
{
    /// <summary>
    /// Names of the Job.* states and flags that the server's queue and solver use.
    /// </summary>
    public enum SolverStatus : uint
    {
        None = Job.WAIT,
    }

    public enum SolverFlag : uint
    {
        IsRunning = Job.FLAG_RUN,
        NotQueued = Job.FLAG_PAUSE,
        Upload = Job.FLAG_USE_UPLOADED,
    }

    public enum Solver_State : uint
    {
        SS_UNK = Job.WAIT,
        SS_OK = Job.NORMAL_T,
        SS_ERR = Job.ERROR_T,
        SS_IN_TERM = Job.ERROR,
    }
}
