/*
 * Shows a reusable error or empty-state layout with a title, a subtitle, a picture and an optional
 * action button. Callers set Error, Title, Subtitle and ButtonTitle and subscribe to ButtonClick,
 * then call Update, which fills the inflated child views from those values. Setting the properties
 * alone changes nothing on screen. At most one button handler is kept: adding a new one drops the
 * previous one, and the button is shown only while a handler is set.
 */
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;
using EventHandler = System.EventHandler;

namespace SeldeTor.Droid
{
    public class ErrorView : LinearLayout
    {
        TextView titleTextView;
        TextView subtitleTextView;
        ImageView imageView;

        /// <summary>
        /// Holds the single handler that Update wires to the action button; the button is visible
        /// only while this is non-null.
        /// </summary>
        EventHandler buttonClick;
        Button actionButton;
        public enum ErrorType { Default, NoContent, NoResults, Connectivity, Custom };

        Context context;

        public ErrorType Error { get; set; }

        public string Title { get; set; }

        public string Subtitle { get; set; }

        public ImageView Image { get; set; }



        public event EventHandler ButtonClick
        {
            add
            {
                // Detaching the old handler from the button and then subtracting the delegate from
                // itself leaves buttonClick null, so the new value becomes the only handler.
                // Update must run afterwards to attach it to the button.
                if (buttonClick != null)
                {
                    actionButton.Click -= buttonClick;
                    buttonClick -= buttonClick;
                }
                buttonClick += value;
            }
            remove
            {
                // Removes the handler from both the button and the stored delegate; once none
                // remains, the next Update hides the button.
                actionButton.Click -= value;
                buttonClick -= value;
            }
        }

        public string ButtonTitle { get; set; }


        public Button ActionButton { get; set; }

        public ErrorView(Context context) : base(context)
        {
            Initialize(context);
        }

        public ErrorView(Context pContext, IAttributeSet attrs) : base(pContext, attrs)
        {
            Initialize(pContext, attrs);
        }

        void Initialize(Context pContext, IAttributeSet attrs = null)
        {
            context = pContext;

            // Inflation must come before InitComponents, which finds the child views inside the
            // inflated layout, and Update needs those views.
            Inflate(context, Resource.Layout.error_view, this);

            InitComponents();

            Update();
        }

        void InitComponents()
        {
            titleTextView = FindViewById<TextView>(Resource.Id.error_view_title);
            subtitleTextView = FindViewById<TextView>(Resource.Id.error_view_subtitle);
            imageView = FindViewById<ImageView>(Resource.Id.image_view);
            actionButton = FindViewById<Button>(Resource.Id.error_view_button_action);
        }

        public void Update()
        {
            // Title and Subtitle override the resource defaults in every case except Default,
            // which always uses the generic strings. NoResults falls back to an empty subtitle,
            // and Custom uses Subtitle as it is, with no default.
            switch (Error)
            {
                case ErrorType.Default:
                    titleTextView.Text = context.GetString(Resource.String.error_view_generic_title);
                    subtitleTextView.Text = context.GetString(Resource.String.error_view_generic_subtitle);
                    imageView.SetImageResource(Resource.Drawable.trail_study_results_message_icon);
                    break;
                case ErrorType.NoContent:
                    titleTextView.Text = Title ?? context.GetString(Resource.String.error_view_no_content_title);
                    subtitleTextView.Text = Subtitle ?? context.GetString(Resource.String.error_view_no_content_subtitle);
                    imageView.SetImageResource(Resource.Drawable.trail_study_results_message_icon);
                    break;
                case ErrorType.NoResults:
                    titleTextView.Text = Title ?? context.GetString(Resource.String.error_view_no_results_title);
                    subtitleTextView.Text = Subtitle ?? "";
                    imageView.SetImageResource(Resource.Drawable.study_svg_error);
                    break;
                case ErrorType.Connectivity:
                    titleTextView.Text = Title ?? context.GetString(Resource.String.error_view_no_connection_title);
                    subtitleTextView.Text = Subtitle ?? context.GetString(Resource.String.error_view_no_connection_subtitle);
                    imageView.SetImageResource(Resource.Drawable.no_connection);
                    break;
                case ErrorType.Custom:
                    titleTextView.Text = Title ?? context.GetString(Resource.String.error_view_generic_title);
                    subtitleTextView.Text = Subtitle;
                    imageView.SetImageResource(Resource.Drawable.trail_study_results_message_icon);
                    break;
            }

            if (buttonClick != null)
            {
                actionButton.Visibility = ViewStates.Visible;
                // Without a ButtonTitle, the button shows the retry string.
                actionButton.Text = ButtonTitle ?? Context.GetString(Resource.String.retry_button);
                // Unsubscribed first, so calling Update several times keeps one subscription.
                actionButton.Click -= buttonClick;
                actionButton.Click += buttonClick;
            }
            else
            {
                actionButton.Visibility = ViewStates.Gone;
            }
        }
    }
}
