/*
 * Contract for a platform service that returns a device folder path as a string.
 */
namespace RalvoVo.DependencyServices
{
    public interface IDeviceFolderPath
    {
        string GetDeviceFolderPath();
    }
}
