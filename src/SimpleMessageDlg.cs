/*
 * Adapts the OPC-UA application message dialog to the console: Message stores the text and whether
 * it is a yes/no question, and ShowAsync, called afterwards, either prompts on the console and
 * reads one key or hands the text to the callback.
 */
using Opc.Ua.Configuration;
using System;
using System.Threading.Tasks;

namespace SumoOpc
{
    /// <summary>
    /// Implementation of OPC-UA required class without dependency on WinForms
    /// </summary>
    public class SimpleMessageDlg : IApplicationMessageDlg
    {
        private bool ask = false;
        private readonly Action<string> MessageCallback;
        /** Default to empty string to prevent NullReferenceException **/
        private string message = string.Empty;

        public SimpleMessageDlg(Action<string> messageCallback)
        {
            MessageCallback = messageCallback;
        }

        public override void Message(string text, bool ask)
        {
            message = text;
            this.ask = ask;
        }

        public override async Task<bool> ShowAsync()
        {
            if (ask)
            {
                message += " (y/n, default y): ";
                Console.Write(message);
            }
            else
            {
                MessageCallback.Invoke(message);
            }

            if (ask)
            {
                try
                {
                    ConsoleKeyInfo result = Console.ReadKey();
                    Console.WriteLine();
                    // Y, y or Enter ('\r') answer yes; any other key answers no.
                    return await Task.FromResult((result.KeyChar == 'y') || (result.KeyChar == 'Y') || (result.KeyChar == '\r'));
                }
                catch { }
            }

            // Plain messages, and questions whose key read throws, count as yes.
            return await Task.FromResult(true);
        }
    }
}
