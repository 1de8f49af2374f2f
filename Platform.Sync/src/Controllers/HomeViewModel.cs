/*
 * Holds dashboard data for the view. ScheduledJob turns Hangfire method signatures into display
 * names, and turns an ISO timestamp string into a full date plus a relative phrase. FailedJob is
 * filled from a failed state's JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;

using Hangfire.Storage.Monitoring;

using Platform.Sync.Plugins;


namespace Platform.Sync.Controllers
{
  public class HomeViewModel
  {
    public List<ScheduledJob> ScheduledJobs { get; set; }
    public List<PluginControllerInfo> PluginControllers { get; set; }
    public StatisticsDto StatsDto { get; set; }
    public IDictionary<string, int> TotalEntries { get; set; }
    public List<FailedJob> FailedJobs { get; set; }
  }

  public class FailedJob
  {
    public DateTime FailedAt { get; set; }
    public string ExceptionMessage { get; set; }
    public string JobId { get; set; }
  }

  public class ScheduledJob
  {
    private string _name;
    public string JobId { get; set; }

    public string Name
    {
      get { return _name; }
      set
      {
        // Known method signatures, as produced by the job method's ToString, get friendly names;
        // any other value is kept as given.
        switch (value)
        {
          case "Void SyncFormSafe(System.String)":
            _name = "Poll Form Entries";
            break;

          case "Void DownloadMediaFile(Platform.ServiceModel.External.MediaFile, System.String)":
            _name = "Download Media File";
            break;

          default:
            _name = value;
            break;
        }
      }
    }
    
    public string RunAtDateTime { get; set; }
    private string _runAt;
    public string RunAt
    {
      get
      {
        return _runAt;
      }
      set
      {
        // Resetting first means an empty or null value leaves RunAt empty and RunAtDateTime
        // unchanged.
        _runAt = string.Empty;
        if (!string.IsNullOrEmpty(value))
        {
          // Any text not in exactly this pattern, seven fraction digits and a trailing Z, throws
          // FormatException.
          var runAt = DateTime.ParseExact(value, "yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture);

          RunAtDateTime = runAt.ToString("F");

          var now = DateTime.Now;
          var timeSpan = runAt.Subtract(now);

          // The largest unit that reaches one is chosen. 90 minutes gives TotalHours 1.5 and so "1
          // Hour"; 45 minutes 30 seconds gives "45 Minutes"; under one second leaves the count
          // empty.
          if (Math.Abs(timeSpan.TotalHours) >= 1)
          {
            _runAt = string.Format("{0} {1}", (int)Math.Abs(timeSpan.TotalHours), (int)Math.Abs(timeSpan.TotalHours) == 1 ? "Hour" : "Hours");
          }
          else if (Math.Abs(timeSpan.TotalMinutes) >= 1)
          {
            _runAt = string.Format("{0} {1}", Math.Abs(timeSpan.Minutes), Math.Abs(timeSpan.Minutes) == 1 ? "Minute" : "Minutes");
          }
          else if (Math.Abs(timeSpan.TotalSeconds) >= 1)
          {
            _runAt = string.Format("{0} {1}", Math.Abs(timeSpan.Seconds), Math.Abs(timeSpan.Seconds) == 1 ? "Second" : "Seconds");
          }

          // A time before now gets "ago" appended, and any other time gets "in" prepended, for
          // example "in 2 Hours".
          if (timeSpan.TotalMilliseconds < 0)
          {
            _runAt = string.Format("{0} ago", _runAt);
          }
          else
          {
            _runAt = string.Format("in {0}", _runAt);
          }
        }
      }
    }
    public bool FirstRun { get; set; }

    public string[] Arguments { get; set; }
    public string JobParams
    {
      get
      {
        // Arguments are joined with " - ", so ["a", "b"] shows as "a - b".
        return string.Join(" - ", Arguments);
      }
    }
  }
}
