/*
 * Carries an activity Result code to event handlers; it is set once at construction and then only
 * read.
 */
using System;
using Android.App;

namespace Quatetec
{
    public class OAuthResultEventArgs : EventArgs
    {
        private Result m_nOAuthResult;

        public OAuthResultEventArgs(Result nResult)
        {
            this.m_nOAuthResult = nResult;
        }

        public Result OAuthResult
        {
            get { return m_nOAuthResult; }
        }
    }
}
