/*
 * Enumerates twelve states, from Splash to AutofillSelect. Their values count up from 0 in this
 * order, so inserting a state renumbers every state after it.
 */
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.Database;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

using Quatetec.BotUtil;

namespace Quatetec {
enum StartActivityState {
  Splash,
  List,
  Login,
  SetName,
  Create,
  Rename,
  Error,
  About,
  LoginChangePassword,
  ChangePassword,
  WaitForUpload,
  AutofillSelect,
}
} // namespace Quatetec
