/*
 * Disposable web view contract that raises events as each page starts and finishes loading.
 */
using System;
using System.ComponentModel;

namespace Galvira.BotWallet
{

	public interface IWebViewActivity : IDisposable
	{
		event EventHandler<AsyncCompletedEventArgs> PageStarted;
		event EventHandler<AsyncCompletedEventArgs> PageFinished;
	}
}
