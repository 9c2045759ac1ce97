using System;
using System.Windows.Forms;
namespace UPG
{
    internal static class Program
    {
        /// <summary>
        /// Starts the program with the main window.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.Run(new Form1());
        }
    }
}
