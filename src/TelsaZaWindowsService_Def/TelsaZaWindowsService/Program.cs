/*
 * Hands one Service1 to the Windows service host, which blocks until it stops.
 */
using System.ServiceProcess;

namespace TelsaZa
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new Service1());
        }
    }
}
