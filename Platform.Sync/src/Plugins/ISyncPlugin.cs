namespace Platform.Sync.Plugins
{
    /// <summary>
    /// A sync plug-in that PluginExecutor loads from pluginsbin: a one-off job and a recurring job.
    /// </summary>
    public interface ISyncPlugin
    {
        void Init();
        PluginJob Schedule();
        PluginJob AddRecurring();
    }

    /// <summary>
    /// A plug-in's MVC controller, listed on the dashboard under its Name.
    /// </summary>
    public interface ISyncPluginController
    {
        string Name { get; }
    }
}
