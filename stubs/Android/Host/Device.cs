// Stand-in for the phone the app runs on: starts the app on the Android stand-in, acts as its user and reads its screen.
using System;
using System.Collections.Generic;
using System.Diagnostics.Metrics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Preferences;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V4.App;
using Android.Support.V4.Widget;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Firebase.Messaging;
using AppDialog = Android.App.Dialog;
using ClassType = System.Type;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace Android.Host
{
    public static class Device
    {
        // Idle: nothing ran on the UI thread, no work waited and no HTTP request was open for this long.
        const int QuietMilliseconds = 600;
        const int LimitMilliseconds = 30000;

        static readonly object sync = new object();
        static readonly MeterListener http = new MeterListener();
        static long httpOpen;
        static Assembly app;
        static FirebaseMessagingService messaging;
        static bool online = true;
        static IWebProxy proxy;

        static Device()
        {
            http.InstrumentPublished = (instrument, listener) =>
            {
                if (instrument.Meter.Name == "System.Net.Http" && instrument.Name == "http.client.active_requests")
                    listener.EnableMeasurementEvents(instrument);
            };
            http.SetMeasurementEventCallback<long>((instrument, value, tags, state) => Interlocked.Add(ref httpOpen, value));
            http.Start();
            Firebase.Iid.FirebaseInstanceId.TokenCreated += token => OnWorker(service => service.OnNewToken(token));
        }

        // Starts the app afresh: its [Application] class, then its MainLauncher activity; returns once idle.
        public static void Start(Assembly appAssembly)
        {
            Stop();
            app = appAssembly;
            lock (Activity.Stack)
                Activity.Stack.Clear();
            lock (AppDialog.Showing)
                AppDialog.Showing.Clear();
            lock (Toast.Shown)
                Toast.Shown.Clear();
            Snackbar.Current?.Dismiss();
            Context.Forget();
            PreferenceManager.Forget();
            // The device starts on line unless the host switched it off line before.
            Online = online;
            // A phone's app always has its data folder.
            System.IO.Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify));
            MainThread.Start();
            MainThread.Send(() =>
            {
                ClassType type = app.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<ApplicationAttribute>() != null);
                Application application = type == null ? new Application()
                    : (Application)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { IntPtr.Zero, JniHandleOwnership.DoNotTransfer }, null);
                Application.Current = application;
                application.OnCreate();
                // Firebase makes the install's token at the first start.
                string token = Firebase.Iid.FirebaseInstanceId.Instance.Token;
                ClassType launcher = app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
                application.StartActivity(new Intent(application, launcher) { Action = "android.intent.action.MAIN" });
            });
            WaitIdle();
        }

        // Lets the app's work settle, finishes every activity and stops the UI thread.
        public static void Stop()
        {
            if (app == null)
                return;
            WaitIdle();
            MainThread.Send(() =>
            {
                Activity[] stack;
                lock (Activity.Stack)
                {
                    stack = Activity.Stack.ToArray();
                    Activity.Stack.Clear();
                }
                foreach (Activity activity in stack.Reverse())
                    activity.PerformDestroy();
            });
            MainThread.Stop();
            lock (sync)
            {
                app = null;
                messaging = null;
            }
            Application.Current = null;
            Online = true;
        }

        // Waits until the UI queue is empty and the app's work has settled (nothing ran on the UI thread, no work
        // waited for the thread pool and no HTTP request was open for a while), at most LimitMilliseconds.
        public static void WaitIdle()
        {
            Stopwatch total = Stopwatch.StartNew();
            Stopwatch quiet = Stopwatch.StartNew();
            long done = -1;
            while (quiet.ElapsedMilliseconds < QuietMilliseconds && total.ElapsedMilliseconds < LimitMilliseconds)
            {
                Thread.Sleep(20);
                long now = MainThread.Done;
                // WaitIdle polls every 20 ms. Any sign of work resets the quiet clock: a busy UI
                // loop, a newly finished UI action (Done moved), queued thread-pool items, or an
                // open HTTP request counted by the meter callback. The method returns after 600 ms
                // with none of these. It also returns silently after 30 s even if work is still
                // going, so a caller cannot tell a settled app from a timed-out one.
                if (!MainThread.IsIdle || now != done || ThreadPool.PendingWorkItemCount > 0 || Interlocked.Read(ref httpOpen) > 0)
                    quiet.Restart();
                done = now;
            }
        }

        public static Activity Current { get { return Activity.Top; } }

        // Off line the device has no network: the connectivity check says so and HTTP requests fail.
        public static bool Online
        {
            get { return online; }
            set
            {
                online = value;
                Plugin.Connectivity.CrossConnectivity.Current.IsConnected = value;
                // Unlike a phone that loses its network, going off line here only flips the
                // connectivity plugin's flag and points HttpClient.DefaultProxy at a loopback
                // port. That port was opened and closed just before, so nothing listens there. The
                // proxy in use before is kept in proxy, and switching back on line restores it
                // once.
                if (!value && proxy == null)
                {
                    proxy = HttpClient.DefaultProxy;
                    TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
                    closed.Start();
                    int port = ((IPEndPoint)closed.LocalEndpoint).Port;
                    closed.Stop();
                    HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + port);
                }
                else if (value && proxy != null)
                {
                    HttpClient.DefaultProxy = proxy;
                    proxy = null;
                }
            }
        }

        public static View Find(string id)
        {
            View found = null;
            MainThread.Send(() => found = Visible(id));
            return found;
        }

        public static void Tap(string id)
        {
            Act(() =>
            {
                View view = Require(id);
                CompoundButton button = view as CompoundButton;
                if (button != null)
                    button.Checked = button is RadioButton || !button.Checked;
                // A finger down and up on the view: a touch handler that takes them leaves no click.
                bool touched = view.DispatchTouchEvent(MotionEvent.Obtain(0, 0, MotionEventActions.Down, view.Width / 2f, view.Height / 2f, 0));
                if (!(view.DispatchTouchEvent(MotionEvent.Obtain(0, 0, MotionEventActions.Up, view.Width / 2f, view.Height / 2f, 0)) || touched))
                    view.PerformClick();
            });
        }

        public static void LongTap(string id)
        {
            Act(() => Require(id).PerformLongClick());
        }

        // Types into a field (or a search view); "dialog" is the open dialog's date or time picker (yyyy-MM-dd, HH:mm)
        // or its text field.
        public static void Type(string id, string text)
        {
            Act(() =>
            {
                AppDialog dialog = TopDialog();
                if (id == "dialog" && dialog is DatePickerDialog)
                {
                    // The text is parsed as yyyy-MM-dd and the month is lowered by one, because
                    // Android's DatePicker counts months from 0. For example, "2024-03-05" becomes
                    // UpdateDate(2024, 2, 5). Screen adds the one back when it prints the date.
                    DateTime date = DateTime.ParseExact(text, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                    ((DatePickerDialog)dialog).DatePicker.UpdateDate(date.Year, date.Month - 1, date.Day);
                    return;
                }
                if (id == "dialog" && dialog is TimePickerDialog)
                {
                    TimeSpan time = TimeSpan.ParseExact(text, "hh\\:mm", System.Globalization.CultureInfo.InvariantCulture);
                    ((TimePickerDialog)dialog).TimePicker.Hour = time.Hours;
                    ((TimePickerDialog)dialog).TimePicker.Minute = time.Minutes;
                    return;
                }
                View view = id == "dialog" ? new[] { dialog?.ContentView, dialog?.Alert.View }.SelectMany(All).OfType<EditText>().FirstOrDefault() : Require(id);
                if (view == null)
                    throw new ArgumentException("no field in an open dialog");
                Android.Support.V7.Widget.SearchView search = view as Android.Support.V7.Widget.SearchView;
                TextView field = view as TextView;
                if (search != null)
                {
                    search.RequestFocus();
                    search.SetQuery(text, true);
                }
                else if (field != null)
                {
                    field.RequestFocus();
                    field.Text = text;
                }
                else
                    throw new ArgumentException(id + " takes no text");
            });
        }

        // Presses the keyboard's search key in a field (typing into a search view submits it already).
        public static void Enter(string id)
        {
            Act(() =>
            {
                TextView field = Require(id) as TextView;
                if (field == null)
                    throw new ArgumentException(id + " takes no key");
                field.OnEditorAction(Android.Views.InputMethods.ImeAction.Search);
            });
        }

        // Pulls a list down to refresh it.
        public static void Pull(string id)
        {
            Act(() =>
            {
                SwipeRefreshLayout layout = Require(id) as SwipeRefreshLayout;
                if (layout == null)
                    throw new ArgumentException(id + " is not a pull-to-refresh layout");
                layout.Pull();
            });
        }

        // Clicks the item at the position of a list (or selects it in a spinner); "dialog" is the open dialog's list.
        public static void Item(string listId, int position)
        {
            Act(() =>
            {
                if (listId == "dialog")
                {
                    AppDialog dialog = TopDialog();
                    if (dialog == null || dialog.Alert.Items == null || position < 0 || position >= dialog.Alert.Items.Length)
                        throw new ArgumentException("no dialog item " + position);
                    AlertController alert = dialog.Alert;
                    if (alert.CheckedItems != null)
                    {
                        alert.CheckedItems[position] = !alert.CheckedItems[position];
                        alert.MultiChoiceHandler?.Invoke(dialog, new DialogMultiChoiceClickEventArgs(position, alert.CheckedItems[position]));
                        return;
                    }
                    alert.CheckedItem = position;
                    alert.ItemHandler?.Invoke(dialog, new DialogClickEventArgs(position));
                    if (alert.ButtonTexts.Count == 0)
                        dialog.Dismiss();
                    return;
                }
                View list = Require(listId);
                AbsSpinner spinner = list as AbsSpinner;
                if (spinner != null)
                {
                    if (spinner.Adapter == null || position < 0 || position >= spinner.Adapter.Count)
                        throw new ArgumentException("no item " + position + " in " + listId);
                    spinner.SetSelection(position);
                    return;
                }
                View item = (list as ViewGroup)?.GetChildAt(position);
                if (item == null)
                    throw new ArgumentException("no item " + position + " in " + listId);
                if (item is CompoundButton)
                    ((CompoundButton)item).Checked = item is RadioButton || !((CompoundButton)item).Checked;
                item.PerformClick();
            });
        }

        // Taps the view with this id in the item at the position of a list (a button of one row).
        public static void Item(string listId, int position, string id)
        {
            Act(() =>
            {
                View item = (Require(listId) as ViewGroup)?.GetChildAt(position);
                View view = item == null ? null : All(item).FirstOrDefault(v => v.Id == IdOf(id));
                if (view == null)
                    throw new ArgumentException("no visible view " + id + " in item " + position + " of " + listId);
                if (view is CompoundButton)
                    ((CompoundButton)view).Checked = view is RadioButton || !((CompoundButton)view).Checked;
                view.PerformClick();
            });
        }

        // Drags the item at a position of a list by its handle (the view of the item whose touch starts a drag) and
        // drops it over the item at another position.
        public static void Drag(string listId, int from, int to)
        {
            Act(() =>
            {
                RecyclerView list = Require(listId) as RecyclerView;
                Android.Support.V7.Widget.Helper.ItemTouchHelper helper = list?.Decorations.OfType<Android.Support.V7.Widget.Helper.ItemTouchHelper>().FirstOrDefault();
                View item = list?.GetChildAt(from);
                if (helper == null || item == null)
                    throw new ArgumentException("no item " + from + " to drag in " + listId);
                foreach (View view in All(item).ToList())
                    if (helper.Dragged == null)
                        view.DispatchTouchEvent(MotionEvent.Obtain(0, 0, MotionEventActions.Down, 0, 0, 0));
                if (helper.Dragged == null)
                    throw new ArgumentException("item " + from + " of " + listId + " has no handle");
                helper.MoveDragged(to);
            });
        }

        // Taps an item of the options menu (or of a visible navigation drawer, or an entry of a sliding panel's menu by
        // its text); "home" is the up button.
        public static void Menu(string itemId)
        {
            Act(() =>
            {
                Activity activity = Require();
                if (PanelEntry(activity, itemId))
                    return;
                int id = IdOf(itemId);
                IMenuItem item = activity.OptionsMenu?.FindItem(id);
                if (item == null && id == Android.Resource.Id.Home)
                    item = new Android.Views.MenuItem(id, null);
                if (item == null)
                {
                    NavigationView drawer = All(activity.ContentView).OfType<NavigationView>().FirstOrDefault(n => n.Menu.FindItem(id) != null);
                    if (drawer == null)
                        throw new ArgumentException("no menu item " + itemId);
                    drawer.SelectItem(drawer.Menu.FindItem(id));
                    return;
                }
                if (!item.IsVisible || !item.IsEnabled)
                    throw new ArgumentException("menu item " + itemId + " is not shown");
                // A share item sends its intent to the app the user picks.
                ShareActionProvider share = Android.Support.V4.View.MenuItemCompat.GetActionProvider(item) as ShareActionProvider;
                if (share?.ShareIntent != null)
                    activity.StartActivity(share.ShareIntent);
                else if (!activity.OnOptionsItemSelected(item) && item.ActionView != null)
                    item.ExpandActionView();
            });
        }

        // Opens the sliding panel (as a tap on its handle does) and taps its entry holding this text, shown or kept
        // hidden in the entry (as a destination).
        static bool PanelEntry(Activity activity, string text)
        {
            Com.Sothree.Slidinguppanel.SlidingUpPanelLayout layout = All(activity.ContentView).OfType<Com.Sothree.Slidinguppanel.SlidingUpPanelLayout>().FirstOrDefault();
            List<View> entries = layout == null || layout.ChildCount < 2 ? new List<View>() : Tree(layout.GetChildAt(1))
                .Where(v => v.Visibility == ViewStates.Visible && Tree(v).OfType<TextView>().Any(t => t.Text == text)).ToList();
            if (entries.Count == 0)
                return false;
            layout.SetPanelState(Com.Sothree.Slidinguppanel.SlidingUpPanelLayout.PanelState.Expanded);
            if (!entries.Any(v => v.PerformClick()))
                throw new ArgumentException("menu item " + text + " takes no tap");
            return true;
        }

        static IEnumerable<View> Tree(View view)
        {
            yield return view;
            ViewGroup group = view as ViewGroup;
            for (int i = 0; group != null && i < group.ChildCount; i++)
                foreach (View child in Tree(group.GetChildAt(i)))
                    yield return child;
        }

        // Presses a button of the open dialog: positive, negative or neutral.
        public static void Dialog(string button)
        {
            Act(() =>
            {
                AppDialog dialog = TopDialog();
                int which = button == "positive" ? AlertDialog.ButtonPositive : button == "negative" ? AlertDialog.ButtonNegative : button == "neutral" ? AlertDialog.ButtonNeutral : 0;
                if (dialog == null || !dialog.Alert.ButtonTexts.ContainsKey(which))
                    throw new ArgumentException("no " + button + " button");
                dialog.Click(which);
            });
        }

        // The back key: leaves another app the app opened, else closes the open dialog, else goes to the activity.
        public static void Back()
        {
            Act(() =>
            {
                AppDialog dialog = TopDialog();
                if (Activity.External != null)
                    Activity.ReturnFromExternal();
                else if (dialog != null)
                    dialog.Dismiss();
                else
                    Require().OnBackPressed();
            });
        }

        // Taps the n-th posted notification (from 0): its pending intent starts its activity.
        public static void Notif(int n)
        {
            Act(() =>
            {
                List<KeyValuePair<int, Notification>> posted = Posted();
                if (n < 0 || n >= posted.Count)
                    throw new ArgumentException("no notification " + n);
                if (posted[n].Value.AutoCancel)
                    Notifications().Cancel(posted[n].Key);
                posted[n].Value.ContentIntent?.Send();
            });
        }

        // Delivers a push with this data to the app's messaging service, on a worker thread as FCM does.
        public static void Push(IDictionary<string, string> data)
        {
            Thread worker = OnWorker(service => service.OnMessageReceived(new RemoteMessage(null, new Dictionary<string, string>(data), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())));
            worker?.Join();
            WaitIdle();
        }

        // The screen: another app the app opened, the top activity and its fragments, each visible view with an id or
        // a text (id name or -, type, text) indented by depth with list items numbered, the options menu, an open
        // dialog, the last toast and snackbar, the posted notifications and an exception that ended the app.
        public static string Screen()
        {
            StringBuilder sb = new StringBuilder();
            MainThread.Send(() =>
            {
                Intent external = Activity.External;
                if (external != null)
                    sb.Append("opened ").Append(external.Action).Append(external.Data == null ? "" : " " + external.Data)
                      .Append(external.GetStringExtra(Intent.ExtraText) == null ? "" : Quote(external.GetStringExtra(Intent.ExtraText))).Append('\n');
                Activity activity = Activity.Top;
                sb.Append(activity == null ? "no activity" : activity.GetType().Name).Append('\n');
                FragmentActivity host = activity as FragmentActivity;
                if (host != null && host.SupportFragmentManager.Fragments.Count > 0)
                    sb.Append("fragments ").Append(string.Join(" ", host.SupportFragmentManager.Fragments.Select(f => f.GetType().Name))).Append('\n');
                ViewGroup content = activity?.ContentView as ViewGroup;
                if (content != null)
                    for (int i = 0; i < content.ChildCount; i++)
                        Dump(sb, content.GetChildAt(i), 0);
                if (activity?.OptionsMenu != null)
                    foreach (Android.Views.MenuItem item in activity.OptionsMenu.Items.Where(m => m.IsVisible))
                        sb.Append("menu ").Append(IdName(item.ItemId)).Append(Quote(item.Title)).Append('\n');
                AppDialog dialog = TopDialog();
                if (dialog != null)
                {
                    AlertController alert = dialog.Alert;
                    sb.Append("dialog ").Append(dialog.GetType().Name).Append(Quote(alert.Title)).Append('\n');
                    if (alert.Message != null)
                        sb.Append("  message").Append(Quote(alert.Message)).Append('\n');
                    DatePicker date = (dialog as DatePickerDialog)?.DatePicker;
                    if (date != null)
                        sb.Append("  date").Append(Quote(new DateTime(date.Year, date.Month + 1, date.DayOfMonth).ToString("yyyy-MM-dd"))).Append('\n');
                    TimePicker time = (dialog as TimePickerDialog)?.TimePicker;
                    if (time != null)
                        sb.Append("  time").Append(Quote(time.Hour.ToString("00") + ":" + time.Minute.ToString("00"))).Append('\n');
                    for (int i = 0; alert.Items != null && i < alert.Items.Length; i++)
                    {
                        bool chosen = alert.CheckedItems != null ? alert.CheckedItems[i] : alert.CheckedItem == i;
                        sb.Append("  [").Append(i).Append(']').Append(Quote(alert.Items[i])).Append(chosen ? " [x]" : "").Append('\n');
                    }
                    foreach (View view in new[] { dialog.ContentView, alert.View }.Where(v => v != null).Distinct())
                        Dump(sb, view, 1);
                    foreach (var button in alert.ButtonTexts.OrderBy(b => -b.Key))
                        sb.Append("  ").Append(button.Key == AlertDialog.ButtonPositive ? "positive" : button.Key == AlertDialog.ButtonNegative ? "negative" : "neutral").Append(Quote(button.Value)).Append('\n');
                }
                Toast toast;
                lock (Toast.Shown)
                    toast = Toast.Shown.LastOrDefault();
                if (toast != null)
                    sb.Append("toast").Append(Quote(toast.Text)).Append('\n');
                Snackbar snackbar = Snackbar.Current;
                if (snackbar != null)
                    sb.Append("snackbar").Append(Quote(snackbar.Text)).Append(snackbar.ActionText == null ? "" : " action" + Quote(snackbar.ActionText)).Append('\n');
                List<KeyValuePair<int, Notification>> posted = Posted();
                if (posted.Count > 0)
                {
                    sb.Append("notifications ").Append(posted.Count).Append('\n');
                    for (int i = 0; i < posted.Count; i++)
                        sb.Append("  [").Append(i).Append(']').Append(Quote(posted[i].Value.Title)).Append(Quote(posted[i].Value.Text)).Append('\n');
                }
                if (MainThread.Crash != null)
                    sb.Append("crash ").Append(MainThread.Crash.GetType().FullName).Append(Quote(MainThread.Crash.Message)).Append('\n');
            });
            return sb.ToString();
        }

        static void Dump(StringBuilder sb, View view, int depth)
        {
            if (view.Visibility != ViewStates.Visible || OffScreen(view))
                return;
            string text = Text(view);
            if (view.Id != -1 || text != null)
            {
                sb.Append(' ', depth * 2).Append(view.Id == -1 ? "-" : IdName(view.Id)).Append(' ').Append(view.GetType().Name).Append(text).Append('\n');
                depth++;
            }
            ViewGroup group = view as ViewGroup;
            if (group == null)
                return;
            bool list = group is RecyclerView || group is AdapterView;
            for (int i = 0; i < group.ChildCount; i++)
            {
                if (!list)
                {
                    Dump(sb, group.GetChildAt(i), depth);
                    continue;
                }
                StringBuilder item = new StringBuilder();
                Dump(item, group.GetChildAt(i), depth + 1);
                // An item showing nothing but its own frame (all its content gone) takes no room on screen.
                if (item.ToString().TrimEnd('\n').Contains('\n') || item.ToString().Contains('"'))
                    sb.Append(' ', depth * 2).Append('[').Append(i).Append("]\n").Append(item);
            }
        }

        // What a view shows as text: its text (or hint), a toolbar's title, a page's address, a spinner's choice, a bar
        // chart's bars (legend value, ...).
        static string Text(View view)
        {
            TextView field = view as TextView;
            if (field != null)
            {
                string shown = field.Text.Length > 0 ? Quote(field.Text) : field.Hint != null ? " hint" + Quote(field.Hint) : null;
                CompoundButton button = view as CompoundButton;
                return button == null ? shown : shown + (button.Checked ? " [x]" : " [ ]");
            }
            Toolbar toolbar = view as Toolbar;
            if (toolbar != null && toolbar.Title != null)
                return Quote(toolbar.Title);
            WebView web = view as WebView;
            if (web != null && web.Url != null)
                return " " + web.Url;
            AbsSpinner spinner = view as AbsSpinner;
            if (spinner != null && spinner.Adapter != null && spinner.SelectedItemPosition >= 0)
                return Quote(spinner.Adapter.GetItem(spinner.SelectedItemPosition)?.ToString());
            BarChart.BarChartView chart = view as BarChart.BarChartView;
            if (chart != null && chart.ItemsSource != null)
                return Quote(string.Join(", ", chart.ItemsSource.Select(b => b.Legend + " " + b.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))));
            return null;
        }

        static string Quote(string text)
        {
            return text == null ? "" : " \"" + text.Replace("\n", "\\n") + "\"";
        }

        static string IdName(int id)
        {
            try
            {
                KeyValuePair<string, string> name = Package.Name(id);
                if (name.Key == "id")
                    return name.Value;
            }
            catch (Resources.NotFoundException)
            {
            }
            FieldInfo field = typeof(Android.Resource.Id).GetFields().FirstOrDefault(f => (int)f.GetValue(null) == id);
            // When the app's package has no id name for this number, the Android.Resource.Id field
            // holding it gives the name, with its first letter lowered. For example, the field
            // Home gives "home", which IdOf finds again through "@android:id/home".
            return field == null ? "-" : char.ToLowerInvariant(field.Name[0]) + field.Name.Substring(1);
        }

        static int IdOf(string name)
        {
            int id = Package.Reference("@id/" + name);
            if (id == 0)
                id = Package.Reference("@android:id/" + name);
            if (id == 0)
                throw new ArgumentException("no id " + name);
            return id;
        }

        // A host action: run on the UI thread, then wait until the app is idle.
        static void Act(Action action)
        {
            MainThread.Send(() => { Snackbar.Expire(); action(); });
            WaitIdle();
        }

        static Activity Require()
        {
            Activity activity = Activity.Top;
            if (activity == null)
                throw new InvalidOperationException("no activity");
            return activity;
        }

        static View Require(string id)
        {
            View view = Visible(id);
            if (view == null)
                throw new ArgumentException("no visible view " + id);
            return view;
        }

        // A visible view with this id: in the open dialog first, then the activity, then the options menu's action views.
        static View Visible(string name)
        {
            int id = IdOf(name);
            AppDialog dialog = TopDialog();
            Activity activity = Activity.Top;
            IEnumerable<View> roots = new[] { dialog?.ContentView, dialog?.Alert.View, activity?.ContentView };
            View found = roots.Where(r => r != null).SelectMany(All).FirstOrDefault(v => v.Id == id);
            if (found == null && activity?.OptionsMenu != null)
                found = activity.OptionsMenu.Items.FirstOrDefault(i => i.ItemId == id && i.IsVisible)?.ActionView;
            return found;
        }

        // The visible views of a tree, parents first.
        static IEnumerable<View> All(View view)
        {
            if (view == null || view.Visibility != ViewStates.Visible || OffScreen(view))
                yield break;
            yield return view;
            ViewGroup group = view as ViewGroup;
            for (int i = 0; group != null && i < group.ChildCount; i++)
                foreach (View child in All(group.GetChildAt(i)))
                    yield return child;
        }

        static bool OffScreen(View view)
        {
            Com.Sothree.Slidinguppanel.SlidingUpPanelLayout layout = (view.Parent as View)?.Parent as Com.Sothree.Slidinguppanel.SlidingUpPanelLayout;
            return layout != null && layout.OffScreen(view);
        }

        static AppDialog TopDialog()
        {
            Activity activity = Activity.Top;
            lock (AppDialog.Showing)
                return AppDialog.Showing.LastOrDefault(d => d.Context == activity || !(d.Context is Activity));
        }

        static NotificationManager Notifications()
        {
            return (NotificationManager)Application.Current?.GetSystemService(Context.NotificationService);
        }

        static List<KeyValuePair<int, Notification>> Posted()
        {
            NotificationManager manager = Notifications();
            if (manager == null)
                return new List<KeyValuePair<int, Notification>>();
            lock (manager.Posted)
                return manager.Posted.ToList();
        }

        // Runs a call to the app's messaging service (the [Service] with the MESSAGING_EVENT filter) on a new thread.
        static Thread OnWorker(Action<FirebaseMessagingService> call)
        {
            FirebaseMessagingService service;
            lock (sync)
            {
                if (app == null)
                    return null;
                if (messaging == null)
                {
                    // Unlike Android, which routes messaging events through the manifest, the
                    // service here is the first app type that derives from
                    // FirebaseMessagingService, has [Service] and has an intent filter for the
                    // MESSAGING_EVENT action. It is made and created once per app start, and Stop
                    // clears it.
                    ClassType type = app.GetTypes().FirstOrDefault(t => typeof(FirebaseMessagingService).IsAssignableFrom(t)
                        && t.GetCustomAttribute<ServiceAttribute>() != null
                        && t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains("com.google.firebase.MESSAGING_EVENT")));
                    if (type == null)
                        return null;
                    messaging = (FirebaseMessagingService)Activator.CreateInstance(type);
                    messaging.OnCreate();
                }
                service = messaging;
            }
            Thread worker = new Thread(() =>
            {
                try
                {
                    call(service);
                }
                catch (Exception e)
                {
                    if (MainThread.Crash == null)
                        MainThread.Crash = e;
                    Console.Error.WriteLine("E/AndroidRuntime: " + e);
                }
            });
            worker.Start();
            return worker;
        }
    }
}
