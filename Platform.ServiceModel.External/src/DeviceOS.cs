/*
 * Lists the device platforms a client may run on, from mobile systems to Windows 8 and web.
 */
namespace Platform.ServiceModel.External
{
    public enum DeviceOS
    {
        Android,
        IOS,
        WinPhone,
        Win8,
        Web,
    }
}
