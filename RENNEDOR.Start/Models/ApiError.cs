/*
 * Builds error payloads that pair a numeric code with a message. The caller passes an enum value
 * and then either gets a fixed English message chosen by that code or supplies its own text. The
 * code is stored as the enum's integer, so clients see the member's position in the enum.
 */
namespace RENNEDOR.Start.Models
{
    public class ApiError
    {
        /// <summary>
        /// Members take implicit values from 0, so Unknown is 0 and AccessDenied is 12. Inserting a
        /// member anywhere but at the end renumbers every member after it.
        /// </summary>
        public enum ErrorCode
        {
            Unknown,
            DirectoryNotFound,
            ImageNotFound,
            ImageNotReadable,
            InvalidArguments,
            RecordNotFound,
            UserNotFound,
            UserAlreadyExists,
            PasswordValidationFailed,
            FormNotFound,
            SaveFormDefinitionError,
            DeleteFormDefinitionError,
            AccessDenied,
        }

        public ApiError(ErrorCode code)
        {
            this.Message = null;
            switch (code) {
                case ErrorCode.DirectoryNotFound:
                    this.Message = "Directory not found";
                    break;
                case ErrorCode.ImageNotFound:
                    this.Message = "Image not found";
                    break;
                case ErrorCode.ImageNotReadable:
                    this.Message = "Image not readable";
                    break;
                case ErrorCode.InvalidArguments:
                    this.Message = "Arguments are invalid";
                    break;
                case ErrorCode.RecordNotFound:
                    this.Message = "Record not found";
                    break;
                case ErrorCode.UserNotFound:
                    this.Message = "User not found";
                    break;
                case ErrorCode.UserAlreadyExists:
                    this.Message = "User already exists";
                    break;
                case ErrorCode.PasswordValidationFailed:
                    this.Message = "Password validation failed";
                    break;
                case ErrorCode.FormNotFound:
                    this.Message = "Form not found";
                    break;
                case ErrorCode.SaveFormDefinitionError:
                    this.Message = "Saving the form definition failed";
                    break;
                case ErrorCode.DeleteFormDefinitionError:
                    this.Message = "Deleting the form definition failed";
                    break;
                case ErrorCode.AccessDenied:
                    this.Message = "Access was denied";
                    break;
                // Unknown lands here, and so does any integer cast to ErrorCode outside the
                // defined members. For example, (ErrorCode)99 gives Code 99 with "Unknown error".
                default:
                    this.Message = "Unknown error";
                    break;
            }

            this.Code = (int)code;
        }

        /// <summary>
        /// The caller's text is used as given, including null, with no fallback message.
        /// </summary>
        public ApiError(ErrorCode code, string message)
        {
            this.Message = message;
            this.Code = (int)code;
        }

        public int Code { get; set; }
        public string Message { get; set; }
    }
}
