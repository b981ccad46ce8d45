/*
 * Declares the page-started and page-finished events of a disposable web view activity.
 */
using System;
using Android.Webkit;
using System.ComponentModel;

namespace Quatetec.BotWallet {

public interface IWebViewActivity : IDisposable {
  event EventHandler<AsyncCompletedEventArgs> PageStarted;
  event EventHandler<AsyncCompletedEventArgs> PageFinished;
}

} // namespace Quatetec.BotWallet
