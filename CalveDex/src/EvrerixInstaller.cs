/*
 * Registers the program as a Windows service running under LocalSystem, with name, display name,
 * description and start mode taken from EvrerixSettings. StartWait creates a static event, and
 * EndWait blocks on it until an installer signals after install or rollback. The constructor
 * subscribes to those events only if the event already exists, so StartWait must run before the
 * installer is constructed for EndWait to return.
 */
using System.Configuration.Install;
using System.ServiceProcess;
using System.ComponentModel;
using Threading = System.Threading;

namespace CalveDex
{
    /// <summary>
    /// </summary>
    [RunInstaller(true)]
    public class EvrerixInstaller : Installer
    {
        /// <summary>
        /// </summary>
        private const bool m_bWaitCompletion = true;

        /// <summary>
        /// </summary>
        private ServiceProcessInstaller m_oProcessInstaller;

        /// <summary>
        /// </summary>
        private ServiceInstaller m_oServiceInstaller;

        /// <summary>
        /// </summary>
        private static Threading.AutoResetEvent m_oEndEv;

        /// <summary>
        /// </summary>
        public EvrerixInstaller()
        {
            m_oProcessInstaller = new ServiceProcessInstaller();
            m_oServiceInstaller = new ServiceInstaller();
            m_oProcessInstaller.Account = ServiceAccount.LocalSystem;
            // Service mode selects automatic start; otherwise the service is set to manual start.
            if (EvrerixSettings.ServiceMode())
            {
                m_oServiceInstaller.StartType = ServiceStartMode.Automatic;
            }
            else
            {
                m_oServiceInstaller.StartType = ServiceStartMode.Manual;
            }
            m_oServiceInstaller.ServiceName = EvrerixSettings.ServiceName();
            m_oServiceInstaller.DisplayName = EvrerixSettings.DisplayName();
            m_oServiceInstaller.Description = EvrerixSettings.Description();
            Installers.Add(m_oServiceInstaller);
            Installers.Add(m_oProcessInstaller);
            // Handlers are attached only when StartWait has already created the event, because
            // nothing else would signal it.
            if (m_oEndEv != null)
            {
                AfterInstall += new InstallEventHandler(this.NotifyEventHandler);
                AfterRollback += new InstallEventHandler(this.NotifyEventHandler);
            }
        }

        /// <summary>
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NotifyEventHandler(object sender, InstallEventArgs e)
        {
            if (m_oEndEv != null)
            {
                m_oEndEv.Set();
            }
        }

        /// <summary>
        /// </summary>
        public static void StartWait()
        {
            // The event starts unsignaled, so EndWait blocks until one Set call.
            m_oEndEv = new System.Threading.AutoResetEvent(false);
            EvrerixLog.TraceMessage("Installer execution was intiated.", PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);
        }

        /// <summary>
        /// </summary>
        public static void EndWait()
        {
            if (m_oEndEv != null)
            {
                // Waits for the install or rollback signal, then closes and clears the event so
                // that a later installer does not subscribe to a closed one.
                m_oEndEv.WaitOne();
                m_oEndEv.Close();
                m_oEndEv = null;
            }
            EvrerixLog.TraceMessage("Installer execution was completed.", PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);
        }
    }
}
