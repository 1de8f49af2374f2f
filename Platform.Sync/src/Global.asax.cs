/*
 * The assembly attribute runs PluginExecutor.LoadSyncPlugins before the application starts.
 * Application_End disposes the Hangfire job server through Stop.
 */
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Platform.Sync.Plugins;

[assembly: PreApplicationStartMethod(typeof(PluginExecutor), "LoadSyncPlugins")]

namespace Platform.Sync
{
  public class MvcApplication : HttpApplication
  {
    protected void Application_Start()
    {
      // MVC must not claim api/ paths, because the ServiceStack host created below serves them.
      RouteTable.Routes.IgnoreRoute("api/{*pathInfo}");
      RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}", new { controller = "Home", action = "Index", id = UrlParameter.Optional });
      new PlatformSyncAppHost().Init();
    }

    protected void Application_End()
    {
      PlatformSyncAppHost.Stop();
    }
  }
}
