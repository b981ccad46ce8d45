using System.Security.Cryptography;

namespace Quatetec.Encryption
{
    /// <summary>
    /// Contains error codes.
    /// </summary>
    public enum ErrorCodes { RESULT_SUCCESS = 0, RESULT_ERROR = 1, RESULT_FILE_NOT_FOUND = 2, RESULT_PASSWORD_WRONG = 3 };
}
