// Stand-in for the Windows service control manager, for machines that have none (Mono on
// Linux): the members of System.ServiceProcess.ServiceController that the settings window
// calls, driving the service's program through mono-service. The program of each service is
// recorded, as `sc create` does on Windows, in ServiceControl.services in the window's folder:
// one line "service name=program", the program relative to that folder.
using System.Diagnostics;
using System.IO;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController
    {
        private ServiceControllerStatus mStatus = ServiceControllerStatus.Stopped;

        public string ServiceName { get; set; }

        public ServiceControllerStatus Status { get { return mStatus; } }

        /// <summary>
        /// mono-service's lock file: it holds the process id of the running service.
        /// </summary>
        private string LockFile { get { return Path.Combine(Path.GetTempPath(), ServiceName + ".lock"); } }

        private static string Folder { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        public void Refresh()
        {
            mStatus = ServiceProcess() != null ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
        }

        public void Start()
        {
            string program = null;
            foreach (string line in File.ReadAllLines(Path.Combine(Folder, "ServiceControl.services")))
            {
                string[] parts = line.Split(new char[] { '=' }, 2);
                if (parts.Length == 2 && parts[0].Trim() == ServiceName) program = Path.Combine(Folder, parts[1].Trim());
            }
            if (program == null) throw new InvalidOperationException(string.Format("Service {0} was not found.", ServiceName));

            Run("mono-service", string.Format("-l:\"{0}\" -d:\"{1}\" \"{2}\"", LockFile, Path.GetDirectoryName(program), program));
        }

        public void Stop()
        {
            Process service = ServiceProcess();
            if (service == null) throw new InvalidOperationException(string.Format("Service {0} is not running.", ServiceName));
            Run("kill", "-TERM " + service.Id);
        }

        private Process ServiceProcess()
        {
            try
            {
                Process p = Process.GetProcessById(int.Parse(File.ReadAllText(LockFile).Trim()));
                return p.HasExited ? null : p;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void Run(string program, string arguments)
        {
            ProcessStartInfo psi = new ProcessStartInfo(program, arguments);
            psi.UseShellExecute = false;
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
            }
        }
    }
}
