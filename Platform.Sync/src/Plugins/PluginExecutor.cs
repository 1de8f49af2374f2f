/*
 * Discovers sync plugins once per AppDomain and starts their background jobs. LoadSyncPlugins
 * copies each DLL from pluginsbin into the dynamic directory and loads it. It records the DLL's
 * concrete plugin types and controllers, registers it with the ASP.NET build system, and copies
 * plugin views beside the app's views. ExecuteSyncPlugins works from the recorded types, so it
 * must run after loading. It creates and initializes each plugin and hands its jobs to Hangfire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using Hangfire;
using Platform.Integration;
using System.Web.Compilation;
#pragma warning disable 1591

namespace Platform.Sync.Plugins
{
    using System.Web.Http;
    using System.Web.Mvc;
    using Controllers;

    public class PluginExecutor
    {
        public static List<Type> pluginTypes = new List<Type>();
        /// <summary>
        /// Set on the first call, so later calls return at once.
        /// </summary>
        private static bool AlreadyRun = false;

        /// <summary>
        /// Paths of shadow copies already loaded, so a DLL with the same file name is not loaded
        /// twice.
        /// </summary>
        private static List<string> _assemblyPathCache = new List<string>();
        public static List<PluginControllerInfo> Controllers = new List<PluginControllerInfo>();

        public static void LoadSyncPlugins()
        {
            var pluginDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pluginsbin");

            if (AlreadyRun)
                return;

            AlreadyRun = true;

            pluginTypes = new List<Type>();

            // The empty default means a missing pluginsbin folder just yields no plugins.
            var assemblyFiles = new string[] { };
            try
            {
                assemblyFiles = Directory.GetFiles(pluginDir, "*.dll");
            }
            catch (DirectoryNotFoundException ex)
            {
            }

            // Mono's ASP.NET creates the dynamic directory later than the pre-start phase.
            if (assemblyFiles.Length > 0) Directory.CreateDirectory(AppDomain.CurrentDomain.DynamicDirectory);

            foreach (var file in assemblyFiles)
            {
                var shadowFile = Path.Combine(AppDomain.CurrentDomain.DynamicDirectory, Path.GetFileName(file));

                if (_assemblyPathCache.Contains(shadowFile)) continue;

                try
                {
                    // Loading from the copy leaves the file in pluginsbin free to be replaced; the
                    // copy overwrites any earlier one with the same name.
                    File.Copy(file, shadowFile, true);
                    var assembly = Assembly.LoadFile(shadowFile);
                    _assemblyPathCache.Add(shadowFile);

                    var plugins =
                        assembly.GetTypes().Where(type => typeof(ISyncPlugin).IsAssignableFrom(type) && !type.IsAbstract);

                    pluginTypes.AddRange(plugins);

                    // Registering the assembly lets pages compiled at run time, such as the copied
                    // plugin views, reference its types.
                    BuildManager.AddReferencedAssembly(assembly);
                    // Looked up by reflection and invoked only if BuildManager exposes a public
                    // static method of that name; otherwise the null-conditional skips it.
                    typeof(BuildManager).GetMethod("AddCompilationDependency")?.Invoke(null, new object[] { assembly.FullName });


                    assembly.GetTypes().Where(type => typeof(ISyncPluginController).IsAssignableFrom(type) && !type.IsAbstract).ToList()
                        .ForEach(type =>
                        {
                            // Each controller type needs a public parameterless constructor; the
                            // instance is created only to read its Name.
                            var controller = (ISyncPluginController)Activator.CreateInstance(type);
                            // Replace removes every "Controller" in the type name, for example
                            // "ReportController" becomes "Report".
                            Controllers.Add(new PluginControllerInfo
                            {
                                Name = controller.Name,
                                ControllerName = type.Name.Replace("Controller", ""),
                                Type = type
                            });
                        });
                }
                catch (FileLoadException ex)
                {
                    // The assembly has already been loaded.
                }
                catch (BadImageFormatException ex)
                {
                    // If a BadImageFormatException exception is thrown, the file is
                    // not an assembly, so skip it.
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // The plugin needs an assembly that is not there, so skip it.
                }
            }

            // Copy the plugin views next to the application's views.
            try
            {
                var sourceViewsDir = Path.Combine(pluginDir, "Views");
                if (Directory.Exists(sourceViewsDir))
                {
                    var source = new DirectoryInfo(sourceViewsDir);
                    // The target is the same path with the "pluginsbin" segment removed, for
                    // example ".../pluginsbin/Views" becomes ".../Views".
                    var target = new DirectoryInfo(sourceViewsDir.Replace("pluginsbin" + Path.DirectorySeparatorChar, string.Empty));
                    CopyFolder(source, target);
                }
            }
            catch (DirectoryNotFoundException ex)
            {
            }
        }

        private static void CopyFolder(DirectoryInfo source, DirectoryInfo target)
        {
            foreach (DirectoryInfo dir in source.GetDirectories())
                CopyFolder(dir, target.CreateSubdirectory(dir.Name));
            foreach (FileInfo file in source.GetFiles())
                file.CopyTo(Path.Combine(target.FullName, file.Name), true);
        }

        /// <summary>
        /// Recurring job ids already registered in this AppDomain, so repeated runs skip them.
        /// </summary>
        private static List<string> _jobsCache = new List<string>();

        public static void ExecuteSyncPlugins()
        {
            foreach (var pluginType in pluginTypes)
            {
                // The types were filtered to ISyncPlugin, so the cast succeeds; a parameterless
                // constructor is required.
                var plugin = Activator.CreateInstance(pluginType) as ISyncPlugin;

                plugin.Init();

                // Schedule() is called separately up to three times, and the result of the third
                // call is what gets scheduled.
                if (plugin.Schedule() != null && plugin.Schedule().MethodCall != null)
                {
                    var syncCall = plugin.Schedule();
                    // One-off jobs are not deduplicated, so each run of this method schedules them
                    // again after their delay.
                    BackgroundJob.Schedule(syncCall.MethodCall, syncCall.Delay);
                }

                if (plugin.AddRecurring() != null && plugin.AddRecurring().MethodCall != null &&
                    !string.IsNullOrEmpty(plugin.AddRecurring().CronExpression))
                {
                    var recSyncCall = plugin.AddRecurring();

                    // continue only moves on to the next plugin, since this is the last step of
                    // the loop.
                    if (_jobsCache.Contains(recSyncCall.RecurringJobId)) continue;

                    _jobsCache.Add(recSyncCall.RecurringJobId);

                    RecurringJob.AddOrUpdate(recSyncCall.RecurringJobId, recSyncCall.MethodCall,
                        recSyncCall.CronExpression);
                }
            }
        }
    }

    public class PluginControllerInfo
    {
        public string Name { get; set; }
        public string ControllerName { get; set; }
        public Type Type { get; set; }
    }
}
