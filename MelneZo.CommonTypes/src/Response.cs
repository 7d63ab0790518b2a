/*
 * Carries an operation's outcome as a success flag, message and stack trace.
 */
namespace MelneZo.CommonTypes
{
    public class Response
    {
        public string Message { get; set; }
        public string StackTrace { get; set; }
        public bool Success { get; set; }
    }
}
