/*
 * Starts the process module and device watcher singletons together and stops them in the same
 * order; each is created on first use.
 */
using Torrozo.Core.Util;
using Torrozo.TritonC.RT.Module;

namespace Torrozo.RT.Module
{
    public class RouteManager
    {
        public void Initialize()
        {
            Singleton<PMEntity>.Instance.Start();
            Singleton<DeviceEntity>.Instance.Start();
        }

        public void Terminate()
        {
            Singleton<PMEntity>.Instance.Stop();
            Singleton<DeviceEntity>.Instance.Stop();
        }
    }
}
