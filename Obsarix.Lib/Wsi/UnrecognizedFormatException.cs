/*
 * Reports a path whose format was not recognized, optionally with a further explanation. Message
 * is built on every read from localized text and the path, adding a note and the explanation only
 * when the explanation is non-empty.
 */
namespace Obsarix.Lib.Wsi
{
    public class UnrecognizedFormatException : WsiException
    {
        private string m_path;

        private string m_message;

        /// <summary>
        /// An empty explanation makes Message show only the text and the path.
        /// </summary>
        public UnrecognizedFormatException(string path) : this(path, string.Empty)
        {
            
        }

        public UnrecognizedFormatException(string path, string message)
        {
            this.Path = path;
            this.ExceptionMessage = message;
        }

        public string Path { get { return this.m_path; } protected set { this.m_path = value; } }

        public override string Message
        {
            get
            {
                // The explanation must not be null, because its Length is read here.
                if (this.ExceptionMessage.Length > 0)
                {
                    return SR.UnrecognizedFormat() + this.Path + SR.SeePossibleErrorReasonOnExceptionMessage() + this.ExceptionMessage;
                }

                return SR.UnrecognizedFormat() + this.Path;
            }
        }

        string ExceptionMessage { get { return this.m_message; } set { this.m_message = value; } }
    }
}
