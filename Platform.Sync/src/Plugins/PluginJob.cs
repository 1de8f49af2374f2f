/*
 * A plugin's Hangfire job request: the call to run, a one-off delay, or a recurring id and cron.
 */
using System;
using System.Linq.Expressions;
#pragma warning disable 1591

namespace Platform.Sync.Plugins
{
    public class PluginJob
    {
        public string RecurringJobId { get; set; }
        public Expression<Action> MethodCall { get; set; }
        public string CronExpression { get; set; }
        public TimeSpan Delay { get; set; }
    }
}
