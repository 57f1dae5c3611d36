// Stand-in for Android.Text, Android.Graphics, Android.Util, Android.Runtime, Android.Database and Android.Provider: the small types the app names.
using System;
using System.Collections;
using System.Collections.Generic;
using Java.Lang;

namespace Android.Text
{
    public interface ISpanned : ICharSequence { }

    public interface IInputFilter
    {
        ICharSequence FilterFormatted(ICharSequence source, int start, int end, ISpanned dest, int dstart, int dend);
    }

    [Flags]
    public enum SpanTypes
    {
        ExclusiveExclusive = 33,
    }

    public class SpannableString : Java.Lang.Object, ISpanned
    {
        readonly string text;
        readonly List<(Java.Lang.Object What, int Start, int End)> spans = new List<(Java.Lang.Object, int, int)>();

        public SpannableString(string source) { text = source ?? ""; }

        public void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags)
        {
            if (start < 0 || end > text.Length || start > end)
            {
                // This throws System.IndexOutOfRangeException, where Android throws Java's
                // IndexOutOfBoundsException.
                throw new IndexOutOfRangeException("setSpan (" + start + " ... " + end + ") ends beyond length " + text.Length);
            }
            spans.Add((what, start, end));
        }

        public char CharAt(int index) => text[index];

        public int Length() => text.Length;

        public override string ToString() => text;

        public IEnumerator<char> GetEnumerator() => text.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class TextChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The before and after counts are dropped, so there are no BeforeCount and AfterCount
        /// properties like the ones Android gives.
        /// </summary>
        public TextChangedEventArgs(ICharSequence text, int start, int beforeCount, int afterCount)
        {
            Text = text;
            Start = start;
        }

        public ICharSequence Text { get; }
        public int Start { get; }
    }
}

namespace Android.Text.Style
{
    public class UnderlineSpan : Java.Lang.Object { }
}

namespace Android.Graphics
{
    public struct Color
    {
        readonly int argb;
        public Color(int argb) { this.argb = argb; }
        public override string ToString() => "#" + argb.ToString("X8");
    }
}

namespace Android.Graphics.Drawables
{
    public abstract class Drawable : Java.Lang.Object { }
}

namespace Android.Util
{
    /// <summary>
    /// This is empty here, with none of the density or screen size fields that Android fills in.
    /// </summary>
    public class DisplayMetrics : Java.Lang.Object { }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
        TransferLocalRef = 1,
        TransferGlobalRef = 2,
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }
}

namespace Android.Database
{
    public interface ICursor : IDisposable
    {
        bool MoveToFirst();
        int GetColumnIndex(string columnName);
        string GetString(int columnIndex);
        void Close();
    }
}

namespace Android.Provider
{
    public static class OpenableColumns
    {
        public const string DisplayName = "_display_name";
        public const string Size = "_size";
    }

    public sealed class MediaStore
    {
        public static class MediaColumns
        {
            public const string DisplayName = "_display_name";
        }
    }

    // The external storage's document provider, as the document picker hands out its folders: content://AUTHORITY/tree/ID[/document/ID],
    // where a document's id is its absolute path on the device. A new document never replaces one of the same name: it becomes "name (1).ext".
    public static class DocumentsContract
    {
        const string Authority = "com.android.externalstorage.documents";

        internal static Android.Net.Uri BuildTreeDocumentUri(string documentId) => Android.Net.Uri.Parse("content://" + Authority + "/tree/" + System.Uri.EscapeDataString(documentId));

        // The id after "tree" or "document" in such a URI; null for any other URI.
        internal static string Id(Android.Net.Uri uri, string kind)
        {
            var text = uri.ToString();
            var segments = text.Split('/');
            int i = Array.IndexOf(segments, kind);
            return text.StartsWith("content://" + Authority + "/tree/") && i > 0 && i + 1 < segments.Length ? System.Uri.UnescapeDataString(segments[i + 1]) : null;
        }

        public static string GetTreeDocumentId(Android.Net.Uri documentUri) => Id(documentUri, "tree") ?? throw new ArgumentException("Invalid URI: " + documentUri);

        public static Android.Net.Uri BuildDocumentUriUsingTree(Android.Net.Uri treeUri, string documentId) =>
            Android.Net.Uri.Parse(BuildTreeDocumentUri(GetTreeDocumentId(treeUri)) + "/document/" + System.Uri.EscapeDataString(documentId));

        public static Android.Net.Uri CreateDocument(Android.Content.ContentResolver content, Android.Net.Uri parentDocumentUri, string mimeType, string displayName)
        {
            var folder = Id(parentDocumentUri, "document") ?? throw new System.IO.FileNotFoundException("No document: " + parentDocumentUri);
            var path = System.IO.Path.Combine(folder, displayName);
            for (int n = 1; System.IO.File.Exists(path) || System.IO.Directory.Exists(path); n++)
            {
                path = System.IO.Path.Combine(folder, System.IO.Path.GetFileNameWithoutExtension(displayName) + " (" + n + ")" + System.IO.Path.GetExtension(displayName));
            }
            System.IO.File.Create(path).Dispose();
            return BuildDocumentUriUsingTree(parentDocumentUri, path);
        }
    }
}
