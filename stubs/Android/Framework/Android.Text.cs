// Stand-in for Android.Text and Android.Text.Format (Xamarin.Android binding): text change events, input types, HTML.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;

namespace Android.Text
{
    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(IEnumerable<char> text, int start, int before, int after)
        {
            Text = text;
            Start = start;
            BeforeCount = before;
            AfterCount = after;
        }

        public IEnumerable<char> Text { get; }

        public int Start { get; }

        public int BeforeCount { get; }

        public int AfterCount { get; }
    }

    [Flags]
    public enum InputTypes
    {
        ClassText = 1,
        TextVariationEmailAddress = 32
    }

    public interface ISpanned : Java.Lang.ICharSequence
    {
    }

    public static class Html
    {
        public static ISpanned FromHtml(string source)
        {
            // Only br becomes a line break; other tags vanish with their styling, while Android
            // also breaks at paragraphs and keeps styles as spans.
            string text = Regex.Replace(source ?? "", "<br\\s*/?>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, "<[^>]*>", "");
            return new Spanned(WebUtility.HtmlDecode(text));
        }

        class Spanned : Java.Lang.String, ISpanned
        {
            public Spanned(string text) : base(text)
            {
            }
        }
    }
}

namespace Android.Text.Format
{
    public static class DateFormat
    {
        public static bool Is24HourFormat(Android.Content.Context context)
        {
            return true;
        }
    }
}
