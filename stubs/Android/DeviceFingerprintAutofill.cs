// Stand-in for the device itself (no Android type): AndroidHost.Device's fingerprint sensor control and the autofill
// framework's part, which sends another app's login form to the app's autofill service and runs its unlock activity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Android.App;
using Android.App.Assist;
using Android.Content;
using Android.Hardware.Fingerprints;
using Android.OS;
using Android.Service.Autofill;
using Android.Views.Autofill;

namespace AndroidHost
{
    public static partial class Device
    {
        static AssistStructure s_autofillForm;
        static Activity s_autofillActivity;
        static Application s_autofillApplication;

        /// <summary>Touches the fingerprint sensor with the enrolled finger (good) or an unknown one; false when nothing listens.</summary>
        public static bool Finger(bool good)
        {
            bool heard = FingerprintSensor.Touch(good);
            Pump();
            return heard;
        }

        /// <summary>
        /// Another app asks to fill its login form (a username field, focused, and a password field, with those autofill
        /// hints): an app package ("com.example.shop"), or a web address ("https://www.example.com/login") shown in a
        /// browser. The app's autofill service gets the fill request; its answer is returned as text. When the answer
        /// is locked behind an activity of the app, that activity is started with the form in its intent
        /// (AutofillManager.ExtraAssistStructure); once it finishes, AutofillResult tells what it handed back.
        /// </summary>
        public static string RequestAutofill(string packageOrWebDomain)
        {
            Type serviceType = App?.GetTypes().FirstOrDefault(t => typeof(AutofillService).IsAssignableFrom(t) && !t.IsAbstract
                && t.GetCustomAttribute<ServiceAttribute>()?.Permission == "android.permission.BIND_AUTOFILL_SERVICE"
                && t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(AutofillService.ServiceInterface)))
                ?? throw new InvalidOperationException("the app declares no autofill service");

            bool web = packageOrWebDomain.Contains("://");
            string package = web ? "com.android.chrome" : packageOrWebDomain;
            var root = new AssistStructure.ViewNode { WebDomain = web ? new Uri(packageOrWebDomain).Host : null };
            root.Children.Add(new AssistStructure.ViewNode { AutofillId = new AutofillId(1), AutofillHints = new[] { "username" }, IsFocused = true });
            root.Children.Add(new AssistStructure.ViewNode { AutofillId = new AutofillId(2), AutofillHints = new[] { "password" } });
            var form = new AssistStructure(new ComponentName(package), new AssistStructure.WindowNode(root));
            s_autofillForm = form;
            s_autofillActivity = null;

            var service = (AutofillService)Activator.CreateInstance(serviceType, true);
            service.OnCreate();
            FillResponse response = null;
            bool answered = false;
            var request = new FillRequest(new List<FillContext> { new FillContext(form) });
            service.OnFillRequest(request, new CancellationSignal(), new FillCallback(r => { response = r; answered = true; }));
            WaitFor(() => answered, 10000);
            service.OnDestroy();

            var sb = new StringBuilder("autofill request for ")
                .AppendLine(web ? root.WebDomain + " (in " + package + ")" : package);
            if (response == null) return sb.Append("no response").ToString();
            Describe(sb, response);
            if (response.Authentication == null) return sb.ToString().TrimEnd();

            Intent intent = response.Authentication.Intent;
            intent.PutExtra(AutofillManager.ExtraAssistStructure, form);
            Launch(Application, intent, -1);
            Pump();
            s_autofillActivity = s_activities.LastOrDefault(a => a.Intent == intent);
            s_autofillApplication = Application;
            return sb.Append("started ").Append(intent.Component?.Name).ToString();
        }

        /// <summary>
        /// What the unlock activity of the last autofill request handed back, with the values for the form's fields;
        /// null when no request waits on one.
        /// </summary>
        public static string AutofillResult
        {
            get
            {
                Activity a = s_autofillActivity;
                if (a == null || s_autofillApplication != Application) return null;
                if (a.m_state != Activity.State.Destroyed) return a.GetType().Name + " is still open";
                var sb = new StringBuilder(a.GetType().Name).Append(" finished: ").AppendLine(a.m_resultCode.ToString());
                Java.Lang.Object result = a.m_resultCode == Result.Ok ? a.m_resultData?.GetParcelableExtra(AutofillManager.ExtraAuthenticationResult) : null;
                if (result is FillResponse response) Describe(sb, response);
                else if (result is Dataset dataset) Describe(sb, dataset);
                else sb.AppendLine("no result");
                return sb.ToString().TrimEnd();
            }
        }

        static void Describe(StringBuilder sb, FillResponse response)
        {
            if (response.Authentication != null)
                sb.Append("response locked behind ").Append(response.Authentication.Intent?.Component?.Name)
                  .Append(" for ").Append(string.Join(", ", response.AuthenticationIds.Select(FieldName)))
                  .Append(", shown as \"").Append(string.Join(" ", response.Presentation.Texts.Values)).AppendLine("\"");
            if (response.Datasets.Count > 0) sb.Append("response with ").Append(response.Datasets.Count).AppendLine(" dataset(s):");
            foreach (Dataset d in response.Datasets) Describe(sb, d);
        }

        static void Describe(StringBuilder sb, Dataset dataset)
        {
            string shown = string.Join(" / ", dataset.Values.Select(v => string.Join(" ", v.Presentation.Texts.Values)).Distinct());
            sb.Append("dataset \"").Append(shown).Append("\": ")
              .AppendLine(string.Join(", ", dataset.Values.Select(v => FieldName(v.Id) + "=" + v.Value?.TextValue)));
        }

        /// <summary>A field of the last form by its autofill hint.</summary>
        static string FieldName(AutofillId id)
        {
            var stack = new Stack<AssistStructure.ViewNode>();
            if (s_autofillForm != null)
                for (int i = 0; i < s_autofillForm.WindowNodeCount; i++) stack.Push(s_autofillForm.GetWindowNodeAt(i).RootViewNode);
            while (stack.Count > 0)
            {
                AssistStructure.ViewNode n = stack.Pop();
                if (n.AutofillId == id) return string.Join("|", n.AutofillHints);
                foreach (var c in n.Children) stack.Push(c);
            }
            return "#" + id;
        }
    }
}
