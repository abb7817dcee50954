/*
 * Sends the "PartReplacement" command to a local HTTP listener as a UTF-8 text POST and maps the
 * outcome to an exit code: 0 on success, 1 on any failure. Main hands the command name and dialog
 * title to Send, which reports every failure through an NX error message box rather than throwing.
 * GetUnloadOption tells NX when to unload the library after Main returns.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using NXOpen;

namespace CallaZo.NX.Launchers
{
    public class Program
    {
        public static int Main(string[] args)
        {
            return BrarevelCommandLauncher.Send("PartReplacement", "Part Replacement Error");
        }

        /// <summary>
        /// The argument is ignored; returning Immediately lets NX unload the library as soon as
        /// Main finishes.
        /// </summary>
        public static int GetUnloadOption(string arg)
        {
            return System.Convert.ToInt32(Session.LibraryUnloadOption.Immediately);
        }
    }

    internal static class BrarevelCommandLauncher
    {
        private const string CommandUrl = "http://localhost:4001/ribbon-command";
        private const int TimeoutMs = 5000;

        internal static int Send(string command, string errorTitle)
        {
            try
            {
                byte[] payload = Encoding.UTF8.GetBytes(command);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(CommandUrl);
                request.Method = "POST";
                request.ContentType = "text/plain; charset=utf-8";
                // The length must count bytes, not characters; "PartReplacement" is 15 ASCII
                // characters, so 15 bytes.
                request.ContentLength = payload.Length;
                request.Timeout = TimeoutMs;
                request.ReadWriteTimeout = TimeoutMs;
                // Without a proxy, the localhost call goes straight to the listener.
                request.Proxy = null;

                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(payload, 0, payload.Length);
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // Most error statuses make GetResponse throw a WebException that carries a
                    // Response, which the general catch handles instead.
                    if ((int)response.StatusCode >= 300)
                    {
                        ShowError(
                            errorTitle,
                            string.Format("CallaZo rejected '{0}' (HTTP {1}).", command, (int)response.StatusCode));
                        return 1;
                    }
                }

                return 0;
            }
            catch (WebException ex) when (ex.Response == null)
            {
                // Connection refused / no listener: the add-in is not running.
                ShowError(
                    errorTitle,
                    "CallaZo is not responding.\n\nThe add-in did not load, or NX was started before it was installed. Restart NX and try again.");
                return 1;
            }
            catch (Exception ex)
            {
                (ex as WebException)?.Response?.Dispose();
                ShowError(errorTitle, ex.Message);
                return 1;
            }
        }

        private static void ShowError(string title, string message)
        {
            try
            {
                UI.GetUI().NXMessageBox.Show(title, NXMessageBox.DialogType.Error, message);
            }
            catch
            {
                // Ribbon clicks must not throw.
            }
        }
    }
}
