/*
 * Reads named command-line options, opens the notification dialog with them, and returns 0 once it
 * closes. An absent message, status, path or arguments gets a default; an absent host stays null.
 */
using Telreria;

using System;
using System.Windows.Forms;

namespace TechIDNotify
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            string message = ParseArg(args, "--message") ?? "Notification";
            string status = ParseArg(args, "--status") ?? Consts.ElevateRequestStatus.denied;
            string exepath = ParseArg(args, "--exepath") ?? "";
            string exeargs = ParseArg(args, "--exeargs") ?? "";
            string host = ParseArg(args, "--host");

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(status, message, exepath, exeargs, host));

            return 0;
        }

        /// <summary>
        /// Matches names case-insensitively and takes the first match. It returns the next token,
        /// or "" when the name is the last token, and null when the name is absent.
        /// </summary>
        private static string ParseArg(string[] args, string name)
        {
            for (int i = 0; i < args.Length; i++)
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                    return i + 1 < args.Length ? args[i + 1] : "";
            return null;
        }
    }
}
