/*
 * Every constructor funnels into the message/stack-trace/caption one, which puts the caption in
 * the bold label and the details in the read-only box. The exception-type constructor also
 * retitles the window.
 */
using System;
using System.Windows.Forms;
using CpuCoreParking3.Model;

namespace CpuCoreParking3
{
    /// <summary>
    /// Shows an error: what the application was doing, the message and the stack trace.
    /// </summary>
    public partial class FormApplicationError : Form
    {
        public FormApplicationError(Exception exception)
            : this(exception.Message, exception.StackTrace, "An unexpected error occurred")
        {
        }

        public FormApplicationError(Exception exception, string customError)
            : this(exception.Message, exception.StackTrace, customError)
        {
        }

        public FormApplicationError(Exception exception, ExceptionType exceptionType, string customError)
            : this(exception.Message, exception.StackTrace, customError)
        {
            // The title becomes "Application " followed by the enum name in lower case.
            Text = $"Application {exceptionType.ToString().ToLowerInvariant()}";
        }

        public FormApplicationError(string errorMessage)
            : this(errorMessage, null, "An error occurred")
        {
        }

        public FormApplicationError(string errorMessage, string stackTrace, string customError)
        {
            InitializeComponent();
            lblCustomError.Text = customError;
            // A stack trace, when present, follows the message after one blank line.
            txtErrorDetails.Text = string.IsNullOrEmpty(stackTrace)
                ? errorMessage
                : errorMessage + Environment.NewLine + Environment.NewLine + stackTrace;
        }
    }
}
