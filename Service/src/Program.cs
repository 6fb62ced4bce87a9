/*
 * Entry point that passes a single MainService to ServiceBase.Run, which blocks while the service
 * control manager drives it.
 */
using System.ServiceProcess;

namespace Service
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new MainService()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
