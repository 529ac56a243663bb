/*
 * Starts the Windows Forms application with the command-line words and shows, in a message box,
 * any exception that escapes the form's constructor or message loop.
 */
using System;
using System.Windows.Forms;

namespace KeyProgrammer
{
    class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Program p = new Program();
            p.MyMain(args);
        }

        private void MyMain(string[] args)
        {

            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new KeyProgrammer(args));
            }
            catch (Exception ex)
            {
                // ToString includes the stack trace as well as the message.
                MessageBox.Show(ex.ToString());
            }
        }
    }
}
