// Stand-in for Mono.Android's Android autofill framework beyond the type level of Autofill.cs: the form of another app
// (Android.App.Assist.AssistStructure with its window and view nodes, Android.Content.ComponentName), the request and
// answer types of Android.Service.Autofill (FillRequest, FillContext, FillCallback, FillResponse.Builder,
// Dataset.Builder, SaveRequest, SaveCallback, the AutofillService base), Android.Views.Autofill (AutofillId,
// AutofillValue), Android.Widget.RemoteViews, and the manifest attributes [Service] and [IntentFilter] that declare a
// service. AndroidHost.Device.RequestAutofill plays the framework.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App.Assist;
using Android.Content;
using Android.OS;
using Android.Views.Autofill;
using Android.Widget;

namespace Android.Content
{
    public sealed class ComponentName : Java.Lang.Object
    {
        internal ComponentName(string pkg) { PackageName = pkg; }
        public string PackageName { get; }
    }
}

namespace Android.App
{
    /// <summary>Declares a service in the app's manifest (Xamarin writes the &lt;service&gt; element from it).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string Permission { get; set; }
    }

    /// <summary>An &lt;intent-filter&gt; of the component in the app's manifest.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
    }

    public abstract class Service : Context
    {
        public virtual void OnCreate() { }
        public virtual void OnDestroy() { }
    }
}

namespace Android.App.Assist
{
    /// <summary>The form of the app that asks for autofill: its activity and its windows of views.</summary>
    public partial class AssistStructure
    {
        readonly List<WindowNode> m_windows;

        internal AssistStructure(ComponentName activity, params WindowNode[] windows)
        {
            ActivityComponent = activity;
            m_windows = windows.ToList();
        }

        public ComponentName ActivityComponent { get; }
        public int WindowNodeCount => m_windows.Count;
        public WindowNode GetWindowNodeAt(int index) => m_windows[index];

        public class WindowNode : Java.Lang.Object
        {
            internal WindowNode(ViewNode root) { RootViewNode = root; }
            public ViewNode RootViewNode { get; }
        }

        public class ViewNode : Java.Lang.Object
        {
            internal readonly List<ViewNode> Children = new List<ViewNode>();
            internal string[] AutofillHints;

            public AutofillId AutofillId { get; internal set; }
            /// <summary>The domain of the web page the node shows; null outside a web view.</summary>
            public string WebDomain { get; internal set; }
            public bool IsFocused { get; internal set; }
            public int ChildCount => Children.Count;

            public string[] GetAutofillHints() => AutofillHints;
            public ViewNode GetChildAt(int index) => Children[index];
        }
    }
}

namespace Android.Views.Autofill
{
    /// <summary>Names one view of the form to fill.</summary>
    public sealed class AutofillId : Java.Lang.Object
    {
        readonly int m_id;
        internal AutofillId(int id) { m_id = id; }
        public override string ToString() => m_id.ToString();
    }

    public sealed class AutofillValue : Java.Lang.Object
    {
        AutofillValue(string text) { TextValue = text; }
        public static AutofillValue ForText(string value) => value == null ? null : new AutofillValue(value);
        public string TextValue { get; }
    }
}

namespace Android.Widget
{
    /// <summary>A view the autofill list shows: a layout with texts set by view id.</summary>
    public class RemoteViews : Java.Lang.Object, IParcelable
    {
        internal readonly Dictionary<int, string> Texts = new Dictionary<int, string>();

        public RemoteViews(string packageName, int layoutId) { }

        public void SetTextViewText(int viewId, string text) => Texts[viewId] = text;
    }
}

namespace Android.Service.Autofill
{
    /// <summary>The base of an app's autofill service; the framework calls it on the UI thread.</summary>
    public abstract class AutofillService : Android.App.Service
    {
        public const string ServiceInterface = "android.service.autofill.AutofillService";

        public abstract void OnFillRequest(FillRequest request, CancellationSignal cancellationSignal, FillCallback callback);
        public abstract void OnSaveRequest(SaveRequest request, SaveCallback callback);
    }

    public sealed class FillContext : Java.Lang.Object
    {
        internal FillContext(AssistStructure structure) { Structure = structure; }
        public AssistStructure Structure { get; }
    }

    public sealed class FillRequest : Java.Lang.Object
    {
        internal FillRequest(IList<FillContext> contexts) { FillContexts = contexts; }
        /// <summary>The forms of the session so far, the current one last.</summary>
        public IList<FillContext> FillContexts { get; }
    }

    /// <summary>The service's answer; one call only, as on Android.</summary>
    public sealed class FillCallback : Java.Lang.Object
    {
        readonly Action<FillResponse> m_success;
        bool m_called;

        internal FillCallback(Action<FillResponse> success) { m_success = success; }

        public void OnSuccess(FillResponse response)
        {
            if (m_called) throw new InvalidOperationException("already called");
            m_called = true;
            m_success(response);
        }
    }

    public sealed class SaveRequest : Java.Lang.Object
    {
        internal SaveRequest() { }
    }

    public sealed class SaveCallback : Java.Lang.Object
    {
        internal SaveCallback() { }
        public void OnFailure(string message) { }
    }

    public sealed partial class FillResponse
    {
        FillResponse() { }

        internal readonly List<Dataset> Datasets = new List<Dataset>();
        /// <summary>The views the response is locked for, the activity that unlocks it and what the list shows.</summary>
        internal AutofillId[] AuthenticationIds;
        internal IntentSender Authentication;
        internal RemoteViews Presentation;

        public sealed class Builder : Java.Lang.Object
        {
            readonly FillResponse m_response = new FillResponse();
            bool m_built;

            public Builder AddDataset(Dataset dataset)
            {
                Check();
                if (dataset != null) m_response.Datasets.Add(dataset);
                return this;
            }

            public Builder SetAuthentication(AutofillId[] ids, IntentSender authentication, RemoteViews presentation)
            {
                Check();
                if (ids == null || ids.Length == 0) throw new ArgumentException("ids cannot be null or empty");
                if (authentication != null && presentation == null) throw new ArgumentException("authentication needs a presentation");
                m_response.AuthenticationIds = ids;
                m_response.Authentication = authentication;
                m_response.Presentation = presentation;
                return this;
            }

            public FillResponse Build()
            {
                Check();
                if (m_response.Authentication == null && m_response.Datasets.Count == 0)
                    throw new InvalidOperationException("need to provide: at least one DataSet or an authentication");
                m_built = true;
                return m_response;
            }

            void Check()
            {
                if (m_built) throw new InvalidOperationException("already built");
            }
        }
    }

    public sealed partial class Dataset
    {
        Dataset() { }

        /// <summary>The value for each view, and how the autofill list shows the dataset at that view.</summary>
        internal readonly List<(AutofillId Id, AutofillValue Value, RemoteViews Presentation)> Values =
            new List<(AutofillId, AutofillValue, RemoteViews)>();

        public sealed class Builder : Java.Lang.Object
        {
            readonly Dataset m_dataset = new Dataset();
            bool m_built;

            /// <summary>A second value for the same view replaces the first, as on Android.</summary>
            public Builder SetValue(AutofillId id, AutofillValue value, RemoteViews presentation)
            {
                if (m_built) throw new InvalidOperationException("already built");
                if (id == null) throw new ArgumentNullException(nameof(id));
                if (presentation == null) throw new ArgumentNullException(nameof(presentation));
                m_dataset.Values.RemoveAll(v => v.Id == id);
                m_dataset.Values.Add((id, value, presentation));
                return this;
            }

            public Dataset Build()
            {
                if (m_built) throw new InvalidOperationException("already built");
                if (m_dataset.Values.Count == 0) throw new InvalidOperationException("at least one value must be set");
                m_built = true;
                return m_dataset;
            }
        }
    }
}
