using System;
using System.ComponentModel;

namespace Galvira.Util
{
    /// <summary>
    /// The sign-in side of a cloud service, as CloudActivity drives it: DoAuth raises
    /// Authorization once the service waits for the user (OAuthState TemporaryCredentials); the
    /// page of BuildAuthorizationUrl then leads to RedirectUrl with a code (RequestToken) or a
    /// token (SaveAccessTokenFromUri, ResponseType "token"); Authorized reports the outcome.
    /// </summary>
    public interface ICloudServiceAuth
    {
        event AsyncCompletedEventHandler Authorization;
        event AsyncCompletedEventHandler Authorized;

        string Name { get; }
        OAuthState OAuthState { get; }
        string RedirectUrl { get; }
        string ResponseType { get; }
        bool UseWebView { get; }

        void DoAuth();
        string BuildAuthorizationUrl();
        bool RequestToken(string sVerifier);
        bool SaveAccessTokenFromUri(string sUri);
        void DeleteTokenSecret();
        void Cancel();
    }
}
