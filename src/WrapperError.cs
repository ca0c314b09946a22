/*
 * Wraps a fixed message string as an IError; Error returns it unchanged, including null.
 */
namespace SumoOpc
{
    internal sealed class WrapperError : IError
    {
        private readonly string msg;
        public WrapperError(string message)
        {
            msg = message;
        }

        public string Error()
        {
            return msg;
        }
    }
}
