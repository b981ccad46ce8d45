using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Hardware.Fingerprints;
using Android.OS;
using Java.Security;

namespace Quatetec
{
    /// <summary>
    /// Listens to the device's fingerprint sensor for one scan and reports its outcome to the handler
    /// (on the UI thread).
    /// </summary>
    public class FingerprintHelper
    {
        public enum ResultCode
        {
            Success,
            Error,
            Cancel,
            Fail
        }

        const string USE_FINGERPRINT_PERMISSION = "android.permission.USE_FINGERPRINT";

        readonly QuatetecFingerprintCallbackHandler m_aHandler;
        readonly Activity m_aActivity;
        CancellationSignal m_aCancellationSignal;

        public FingerprintHelper(QuatetecFingerprintCallbackHandler aHandler, Activity aActivity)
        {
            m_aHandler = aHandler;
            m_aActivity = aActivity;
        }

        /// <summary>True when the app may use the sensor and the device has one with a finger enrolled.</summary>
        public static bool IsAvailable(Context aContext)
        {
            if (aContext.CheckSelfPermission(USE_FINGERPRINT_PERMISSION) != Permission.Granted)
            {
                return false;
            }
            var aManager = aContext.GetSystemService(Context.FingerprintService) as FingerprintManager;
            return aManager != null && aManager.IsHardwareDetected && aManager.HasEnrolledFingerprints;
        }

        /// <summary>
        /// Starts listening (a scan still awaited from an earlier Start is cancelled). False when the
        /// sensor is not available or the key store holds no usable key.
        /// </summary>
        public bool Start()
        {
            if (!IsAvailable(m_aActivity))
            {
                return false;
            }
            FingerprintManager.CryptoObject aCryptoObject;
            try
            {
                aCryptoObject = CryptoObjectHelper.BuildCryptoObject();
            }
            catch (GeneralSecurityException)
            {
                return false;
            }
            if (aCryptoObject == null)
            {
                return false;
            }

            m_aCancellationSignal?.Cancel();
            m_aCancellationSignal = new CancellationSignal();
            var aManager = (FingerprintManager)m_aActivity.GetSystemService(Context.FingerprintService);
            aManager.Authenticate(aCryptoObject, m_aCancellationSignal, FingerprintAuthenticationFlags.None, new AuthenticationCallback(m_aHandler), null);
            return true;
        }

        class AuthenticationCallback : FingerprintManager.AuthenticationCallback
        {
            readonly QuatetecFingerprintCallbackHandler m_aHandler;

            public AuthenticationCallback(QuatetecFingerprintCallbackHandler aHandler)
            {
                m_aHandler = aHandler;
            }

            public override void OnAuthenticationSucceeded(FingerprintManager.AuthenticationResult aResult)
            {
                m_aHandler.OnFingerprintResult(ResultCode.Success);
            }

            /// <summary>A finger the sensor does not know; the sensor keeps listening.</summary>
            public override void OnAuthenticationFailed()
            {
                m_aHandler.OnFingerprintResult(ResultCode.Fail);
            }

            /// <summary>The scan ended without success: cancelled, or an error (e.g. locked out after too many bad fingers).</summary>
            public override void OnAuthenticationError(FingerprintState nErrorCode, Java.Lang.ICharSequence sErrString)
            {
                bool fCancelled = nErrorCode == FingerprintState.ErrorCanceled || nErrorCode == FingerprintState.ErrorUserCanceled;
                m_aHandler.OnFingerprintResult(fCancelled ? ResultCode.Cancel : ResultCode.Error);
            }
        }
    }
}
