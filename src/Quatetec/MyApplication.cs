/*
 * Tracks whether the app's UI is in the foreground by registering itself for activity lifecycle
 * callbacks. Resuming any activity sets the flag and tells the start activity that the screen is
 * on. A UiHidden memory trim clears the flag and sends the screen-off notification.
 */
using Android.App;
using Android.Runtime;
using Android.Content;
using System;
using Android.Util;
using Galvira;


namespace Quatetec
{

    [Application]
    class MyApplication : Application, Application.IActivityLifecycleCallbacks
    {
        private const string LOGTAG = "QUATETECDBG_MyApplication";


        /// <summary>
        /// Set to true only in OnActivityResumed and cleared only in OnTrimMemory.
        /// </summary>
        public static bool IsApplicationInForeground { get; private set; }

        public MyApplication(System.IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public override void OnCreate()
        {
            base.OnCreate();

            RegisterActivityLifecycleCallbacks(this);
        }


        public override void OnTerminate()
        {
            base.OnTerminate();

            UnregisterActivityLifecycleCallbacks(this);
        }

        public virtual void OnActivityResumed(Activity activity)
        {
            IsApplicationInForeground = true;
            if (Main.StartActivity != null)
                ((StartActivity)Main.StartActivity).OnReceiveScreenOn(null, null);
        }

        public override void OnTrimMemory(TrimMemory level)
        {
            
            // The &= can only clear the flag. For example, true with level UiHidden becomes false,
            // while any other level leaves it unchanged. The notification below runs on every trim
            // call while the flag is false, not only when it changes.
            IsApplicationInForeground &= (level != TrimMemory.UiHidden);
            if (!IsApplicationInForeground && Main.StartActivity != null)
                ((StartActivity)Main.StartActivity).OnReceiveScreenOff(null, null);
            base.OnTrimMemory(level);
        }

        public void OnActivityCreated(Activity activity, Android.OS.Bundle savedInstanceState)
        {
        }

        public void OnActivityDestroyed(Activity activity)
        {
        }

        public void OnActivityPaused(Activity activity)
        {
        }

        public void OnActivitySaveInstanceState(Activity activity, Android.OS.Bundle outState)
        {
        }

        public void OnActivityStarted(Activity activity)
        {
        }

        public void OnActivityStopped(Activity activity)
        {
        }
    }
}
