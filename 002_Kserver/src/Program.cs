/*
 * Starts the server window, unless another instance already holds K_server.guid_, in which case
 * that instance is shown and this one exits. The LogDir property is set before log4net reads its
 * XML configuration, so that configuration can use it.
 */
namespace K_server
{
    using System;
    using System.Windows.Forms;

    using log4net;

    internal static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        [STAThread]
        static void Main()
        {
            if (SingleApplicationDetector.IsRunning(K_server.guid_)) {
                K_server.show_Prev_Instance();
                return;
            }

            log4net.GlobalContext.Properties["LogDir"] = Application.LocalUserAppDataPath;
            log4net.Config.XmlConfigurator.Configure();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new K_server());

            SingleApplicationDetector.Close();
        }
    }
}
