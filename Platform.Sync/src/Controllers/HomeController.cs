/*
 * Serves sign-in, sign-out and the sync dashboard. LogOn checks credentials through Membership and
 * sets a forms cookie. Index is for signed-in users: it counts entries in each form table, pages
 * through Hangfire's scheduled jobs and reads failed jobs from the control database, then packs
 * these with Hangfire statistics and plugin controllers into a HomeViewModel. Reschedule requeues
 * the posted job ids and answers with a plain-text count.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;

using Hangfire;

using Platform.Integration;
using Platform.Sync.ConnectionFactories;
using Platform.Sync.Data;
using Platform.Sync.Utils;
using Platform.ServiceModel.External;

using ServiceStack;
using ServiceStack.OrmLite;
using Platform.Sync.Plugins;

namespace Platform.Sync.Controllers
{
  public class LogOnViewModel
  {
    [Required]
    [Display(Name = "Email")]
    public string Email { get; set; }

    [Required]
    [DataType(DataType.Password)]
    [Display(Name = "Password")]
    public string Password { get; set; }

    [Display(Name = "Remember me?")]
    public bool RememberMe { get; set; }
  }

  public class AccountController : Controller
  {
    [AllowAnonymous]
    public ActionResult LogOn()
    {
      return View(new LogOnViewModel());
    }

    [AllowAnonymous]
    [HttpPost]
    public ActionResult LogOn(LogOnViewModel model, string returnUrl)
    {
      // Credentials are checked only when the model is valid, so a blank field and a wrong
      // password both fall through to the same error below.
      if (ModelState.IsValid && Membership.ValidateUser(model.Email, model.Password))
      {
        // Passing true makes the authentication cookie persistent across browser sessions.
        FormsAuthentication.SetAuthCookie(model.Email, true);
        // Only a URL on this site is followed; anything else, including no URL, lands on
        // Home/Index.
        if (Url.IsLocalUrl(returnUrl)) return Redirect(returnUrl);

        return RedirectToAction("Index", "Home");
      }

      ModelState.AddModelError("", "Incorrect user name or password.");
      return View(model);
    }

    [HttpPost]
    public ActionResult LogOff()
    {
      FormsAuthentication.SignOut();
      return RedirectToAction("Index", "Home");
    }
  }

  public class HomeController : Controller
  {
    [Authorize]
    public ActionResult Index()
    {
      var totalEntries = new Dictionary<string, int>();
      // Counts distinct Id values per form table; if a count fails, that table shows as 0 rather
      // than breaking the page.
      PlatformSyncAppHost.DataDbFactory.Run(conn =>
      {
        var cn = (conn as ServiceStack.OrmLite.OrmLiteConnection).DbConnection as SqlConnection;
        var tables = HelperFunctions.GetFormTables(cn);
        foreach (var table in tables)
        {
          using (var cmd = cn.CreateCommand())
          {
            try
            {
              cmd.CommandText = string.Format("select count(distinct(Id)) from {0}", table);
              var count = (int)cmd.ExecuteScalar();
              totalEntries.Add(table, count);
            }
            catch (Exception)
            {
              totalEntries.Add(table, 0);
            }
          }
        }

      });

      var scheduledJobs = new List<ScheduledJob>();
      var monitoring = Hangfire.JobStorage.Current.GetMonitoringApi();
      var jobCount = monitoring.ScheduledCount();
      var pageSize = 1000;
      // Pages of 1000 cover every scheduled job: 2500 jobs give ceil(2.5) = 3 pages at offsets 0,
      // 1000 and 2000, while 0 jobs give no pages and an empty list.
      var pages = Math.Ceiling((double)jobCount / pageSize);
      for (var page = 0; page < pages; page++)
      {
        // Only the job keys are kept here; each job is then loaded in full through JobDetails.
        var jobs = monitoring.ScheduledJobs(pageSize * page, pageSize).Select(j => j.Key);
        foreach (var jobId in jobs)
        {
          var job = monitoring.JobDetails(jobId);
          var scheduledJob = new ScheduledJob
          {
            JobId = jobId,
            Name = job.Job.Method.ToString(),
            Arguments = job.Job.Arguments
          };
          // A non-empty RetryCount property means Hangfire has already retried the job, so it is
          // not marked as a first run.
          if (job.Properties != null && job.Properties.ContainsKey("RetryCount") && string.IsNullOrEmpty(job.Properties["RetryCount"]) == false)
          {
            scheduledJob.FirstRun = false;
          }
          else
            scheduledJob.FirstRun = true;


          // The time comes from the job's first history record, with EnqueuedAt preferred over
          // EnqueueAt; when neither is present, the empty string leaves RunAt empty.
          var runAt = job.History[0].Data.ContainsKey("EnqueuedAt") ? job.History[0].Data["EnqueuedAt"] :
                 job.History[0].Data.ContainsKey("EnqueueAt") ? job.History[0].Data["EnqueueAt"] : string.Empty;

          scheduledJob.RunAt = runAt;
          scheduledJobs.Add(scheduledJob);
        }
      }

      var controlDb = PlatformSyncAppHost.ControlDbFactory;
      var failedJobs = new List<FailedJob>();
      controlDb.Run(conn =>
      {
        var cn = (conn as ServiceStack.OrmLite.OrmLiteConnection).DbConnection as SqlConnection;
        using (var cmd = cn.CreateCommand())
        {
          try
          {
            // Matching s.Id to j.StateId keeps only jobs whose current state is Failed, so a job
            // that failed and was later requeued drops out; newest failures come first.
            cmd.CommandText = @"select s.Data as [Data], j.Id
                                                from HangFire.Job as j 
                                                inner join HangFire.State s on j.Id = s.JobId and j.StateId = s.Id
                                                and s.Name = 'Failed'
                                                order by s.CreatedAt desc";

            using (var reader = cmd.ExecuteReader())
            {
              while (reader.Read())
              {
                var data = reader["Data"].ToString();
                var jobId = reader.GetInt64(1).ToString();
                // The state's Data column holds JSON whose FailedAt and ExceptionMessage fill the
                // FailedJob; JobId comes from the second column, read as a 64-bit integer.
                var details = ServiceStack.Text.JsonSerializer.DeserializeFromString<FailedJob>(data);
                details.JobId = jobId;
                failedJobs.Add(details);
              }
            }
          }
          catch (Exception ex)
          {
            // The list may be incomplete, so the page says why.
            TempData["InfoMessage"] = string.Format("Error loading failed jobs {0}", ex.Message);
          }
        }

      });

      var model = new HomeViewModel
      {
        PluginControllers = PluginExecutor.Controllers,
        StatsDto = monitoring.GetStatistics(),
        TotalEntries = totalEntries,
        FailedJobs = failedJobs,
        ScheduledJobs = scheduledJobs
      };

      // The message is shown once: it moves to ViewBag and TempData is cleared so it doesn't
      // reappear on the next request.
      ViewBag.InfoMessage = TempData["InfoMessage"] as string ?? string.Empty;
      TempData["InfoMessage"] = null;
      return View("Index", model);
    }

    [Authorize]
    public ActionResult Reschedule(List<string> jobId)
    {
      var message = string.Empty;
      var rescheduled = 0;
      try
      {
        foreach (var id in jobId)
        {
          // Requeue returns false when Hangfire doesn't move the job, so only true results are
          // counted.
          if (BackgroundJob.Requeue(id))
            rescheduled++;
        }

        // The plural s is added only above one, so 3 gives "3 jobs successfully rescheduled".
        message = string.Format("{0} job{1} successfully rescheduled ", rescheduled, rescheduled > 1 ? "s" : "");
      }
      catch (Exception ex)
      {
        // An exception replaces the count message, and any jobs requeued before it stay requeued.
        message = string.Format("Error rescheduling jobs {0}", ex.Message);
      }
      return Content(message);
    }
  }
}
