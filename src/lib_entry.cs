using System.Runtime.CompilerServices;

namespace SumoOpc
{
    /// <summary>
    /// An interface for any structure that can contain an <see cref="IError"/>.
    /// </summary>
    public interface IAppendError
    {
        /// <summary>
        /// Attempts to append an <see cref="IError"/>.
        /// </summary>
        /// <param name="err">The error to append.</param>
        /// <returns>If appending was successful, i.e. there was no error set prior to calling, then <see langword="true"/>. Otherwise <see langword="false"/>.</returns>
        bool Append(IError err);
    }

    /// <summary>
    /// Any structure that can contain information about any error that has occured, and more generally return it.
    /// </summary>
    public interface IError
    {
        /// <summary>
        /// If this error is set, returns it as a string.
        /// </summary>
        /// <returns><see langword="null"/> if no error was set; otherwise the underlying error in string form.</returns>
        string Error();
    }
}
