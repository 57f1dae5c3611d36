// Stand-in for the phone's screen and touch: the front screen as text, views found by id name (or text), and the typed touches of the console.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.App;
using Android.Views;
using Android.Webkit;
using Android.Widget;

namespace Device
{
    public static class Phone
    {
        // The activity in front with its visible fragments, each view on screen (list rows as #N), then any dialog on it.
        public static string Render() => DeviceHost.Run(() =>
        {
            var text = new StringBuilder();
            var activity = DeviceHost.CurrentActivity;
            if (activity == null)
            {
                return "[home screen]\n";
            }
            text.Append('[').Append(activity.GetType().Name).Append(']').AppendJoin("", DeviceHost.Fragments.Select(f => " " + f.GetType().Name)).AppendLine();
            if (activity is ExternalActivity external)
            {
                text.AppendLine($"  {(external.IsDocumentPicker ? "document picker" : "browser")}: {external.Action} {external.Title} {external.MimeType} {external.Url}");
            }
            Views(activity.FindViewById(Android.Resource.Id.Content), 1, text);
            foreach (var dialog in DeviceHost.Dialogs)
            {
                text.Append("[dialog] ").AppendLine(DeviceHost.TitleOf(dialog));
                Views(dialog.FindViewById<View>(Android.Resource.Id.Content), 1, text);
            }
            return text.ToString();
        });

        static void Views(View view, int depth, StringBuilder text)
        {
            if (view == null || !view.IsShown)
            {
                return;
            }
            var line = Describe(view);
            if (line != null)
            {
                text.Append(' ', depth * 2).AppendLine(line);
                depth++;
            }
            var group = view as ViewGroup;
            for (int i = 0; group != null && i < group.ChildCount; i++)
            {
                if (view is ListView)
                {
                    text.Append(' ', depth * 2).Append('#').Append(i).AppendLine();
                }
                Views(group.GetChildAt(i), depth + (view is ListView ? 1 : 0), text);
            }
        }

        // "Type id "text" error "..." [x] (disabled)", an image's drawable, a picker's value; null for a layout without id and for the window's content frame.
        static string Describe(View view)
        {
            var id = DeviceHost.IdName(view.Id);
            var line = new StringBuilder(view.GetType().Name);
            if (id != null)
            {
                line.Append(' ').Append(id);
            }
            if (view is TextView textView)
            {
                line.Append(textView.Text.Length > 0 || textView.Hint == null ? $" \"{textView.Text}\"" : $" hint \"{textView.Hint}\"");
                if (!string.IsNullOrEmpty(textView.Error))
                {
                    line.Append($" error \"{textView.Error}\"");
                }
            }
            if (view is ImageView image && DeviceHost.DrawableName(image) is string drawable)
            {
                line.Append(" @drawable/").Append(drawable);
            }
            if (view is DatePicker date)
            {
                line.Append($" {date.Year:D4}-{date.Month + 1:D2}-{date.DayOfMonth:D2}");
            }
            if (view is TimePicker time)
            {
                line.Append($" {time.Hour:D2}:{time.Minute:D2}");
            }
            if (view is CompoundButton button)
            {
                line.Append(button.Checked ? " [x]" : " [ ]");
            }
            if (view is WebView web)
            {
                line.Append(' ').Append(web.Url);
            }
            if (!view.Enabled)
            {
                line.Append(" (disabled)");
            }
            return (id == null && view is ViewGroup) || view.Id == Android.Resource.Id.Content ? null : line.ToString();
        }

        // The first view on the front screen (the top dialog, else the activity) with this id name, else with this text, else a view without id
        // of this type (a dialog's DatePicker, TimePicker); null if none.
        public static View Find(string idOrText) => DeviceHost.Run(() =>
        {
            var all = new List<View>();
            Collect(DeviceHost.Screen, all, true);
            return all.FirstOrDefault(v => DeviceHost.IdName(v.Id) == idOrText) ?? all.FirstOrDefault(v => (v as TextView)?.Text == idOrText)
                ?? all.FirstOrDefault(v => v.Id == 0 && v.GetType().Name == idOrText);
        });

        static View Get(string idOrText) => Find(idOrText) ?? throw new ArgumentException("No view on screen named " + idOrText);

        static void Collect(View view, List<View> all, bool shownOnly)
        {
            if (view == null || (shownOnly && !view.IsShown))
            {
                return;
            }
            all.Add(view);
            var group = view as ViewGroup;
            for (int i = 0; group != null && i < group.ChildCount; i++)
            {
                Collect(group.GetChildAt(i), all, shownOnly);
            }
        }

        // The activity's web view, shown or not: the page's scripts run in it either way.
        public static WebView WebView() => DeviceHost.Run(() =>
        {
            var all = new List<View>();
            Collect(DeviceHost.CurrentActivity?.FindViewById(Android.Resource.Id.Content), all, false);
            return all.OfType<WebView>().FirstOrDefault() ?? throw new InvalidOperationException("No web view in the activity");
        });

        // One console command: tap ID, type ID TEXT, item ID N, back, js METHOD [ARGS], alert TEXT, confirm TEXT, download URL, pick PATH.
        // Returns what it has to say, or null; the page's alert and confirm say their answer when the user gives it.
        public static string Execute(string line)
        {
            var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var rest = words.Length > 1 ? words[1] : "";
            var args = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            switch (words.FirstOrDefault())
            {
                case null:
                    return null;
                case "tap":
                    DeviceHost.Tap(Get(rest));
                    return null;
                case "type":
                    DeviceHost.Type(Get(args[0]), args.Length > 1 ? args[1] : "");
                    return null;
                case "item":
                    DeviceHost.Item((ListView)Get(args[0]), int.Parse(args[1]));
                    return null;
                case "back":
                    DeviceHost.Back();
                    return null;
                case "js":
                    return "js: " + DeviceHost.CallJavascript(WebView(), args[0], args.Length > 1 ? args[1].Split(' ') : new string[0]);
                case "alert":
                case "confirm":
                    bool confirm = words[0] == "confirm";
                    DeviceHost.JsDialog(WebView(), rest, confirm).ContinueWith(answer => Console.WriteLine(confirm ? "confirm returned " + (answer.Result ? "true" : "false") : "alert closed"));
                    return null;
                case "download":
                    DeviceHost.Download(WebView(), rest);
                    return null;
                case "pick":
                    (DeviceHost.CurrentActivity as ExternalActivity ?? throw new InvalidOperationException("No document picker open")).Answer(rest);
                    return null;
                default:
                    return "commands: tap ID|TEXT, type ID TEXT, item ID N, back, js METHOD [ARGS], alert TEXT, confirm TEXT, download URL, pick PATH, quit";
            }
        }
    }
}
