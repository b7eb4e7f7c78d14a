/*
 * Holds process-wide settings in static fields behind plain get/set accessors, and opens a topic
 * of a compiled help file by starting the "hh" program; ThisApplicationPath should be set before
 * GetHelpTopic runs, because it locates the help file.
 */
namespace EvreDor
{
    public static class Globals
    {
        private static int m_CommandTimeout = 0;
        private static int m_ConnectionTimeout = 20;

        /// <summary>
        /// Stays null until assigned; string concatenation then treats null as empty, leaving a
        /// help path that starts with a backslash.
        /// </summary>
        private static string m_ThisApplicationPath;
        public static int ConnectionTimeout
        {
            get
            {
                return m_ConnectionTimeout;
            }
            set
            {
                m_ConnectionTimeout = value;
            }
        }
        public static int CommandTimeout
        {
            get
            {
                return m_CommandTimeout;
            }
            set
            {
                m_CommandTimeout = value;
            }
        }

        public static string ThisApplicationPath
        {
            get
            {
                return m_ThisApplicationPath;
            }
            set
            {
                m_ThisApplicationPath = value;
            }
        }
        private static string m_WindowsUser;
        public static string WindowsUser
        {
            get
            {
                return m_WindowsUser;
            }
            set
            {
                m_WindowsUser = value;
            }
        }
        public static void GetHelpTopic(string topic)
        {

            // With path "C:\App" and topic "intro.htm", the argument is
            // "C:\App\ReconciliationWizardHelp.chm::/intro.htm".
            string commandString = ThisApplicationPath + "\\ReconciliationWizardHelp.chm::/" + topic;

            System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo("hh", commandString);
            // CreateNoWindow takes effect only when UseShellExecute is false.
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;


            System.Diagnostics.Process p = new System.Diagnostics.Process();
            p.StartInfo = psi;


            // Throws if "hh" cannot be found or started. Dispose releases only the process handle;
            // the viewer goes on.
            p.Start();
            p.Dispose();

        }
    }
}
