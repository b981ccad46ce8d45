/*
 * Callback contract through which a FingerprintHelper result code reaches its handler.
 */
namespace Quatetec
{
    public interface QuatetecFingerprintCallbackHandler
    {
        void OnFingerprintResult(FingerprintHelper.ResultCode iResult);
    }
}
