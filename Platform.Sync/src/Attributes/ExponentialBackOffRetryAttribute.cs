using System;
using Hangfire.Common;
using Hangfire.States;

namespace Platform.Sync.Attributes
{
  /// <summary>
  /// Schedules a failed job again after 2, 4, 8.. minutes until Attempts retries are spent; the
  /// retry number is kept in the job parameter "RetryCount". Attempts = 0 never retries.
  /// </summary>
  public class ExponentialBackOffRetryAttribute : JobFilterAttribute, IElectStateFilter
  {
    public int Attempts { get; set; } = 10;

    public void OnStateElection(ElectStateContext context)
    {
      var failed = context.CandidateState as FailedState;
      if (failed == null)
        return;

      var retryCount = context.GetJobParameter<int>("RetryCount") + 1;
      if (retryCount > Attempts)
        return;

      context.SetJobParameter("RetryCount", retryCount);
      context.CandidateState = new ScheduledState(TimeSpan.FromMinutes(Math.Pow(2, retryCount)))
      {
        Reason = string.Format("Retry attempt {0} of {1}: {2}", retryCount, Attempts, failed.Exception.Message)
      };
    }
  }
}
