using System;
using System.ServiceProcess;

namespace EposDatabase
{
    /// <summary>
    /// A Windows service that the server needs, such as SQL Express.
    /// </summary>
    public class cWindowsService
    {
        private readonly string m_szName;

        public cWindowsService(string szName)
        {
            m_szName = szName;
        }

        /// <summary>
        /// Starts the service when it is stopped and waits up to 30 seconds for it to run. False
        /// when it does not run in time or there is no such service (as under Mono).
        /// </summary>
        public bool WaitForStart()
        {
            try
            {
                using (var objService = new ServiceController(m_szName))
                {
                    if (objService.Status == ServiceControllerStatus.Stopped)
                        objService.Start();
                    objService.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
