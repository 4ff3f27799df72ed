/*
 * Starts the Windows Forms message loop on a SendMail form.
 */
using System;
using System.Windows.Forms;

namespace Mailer
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.Run(new SendMail());
        }
    }
}
