/*
 * Shows a date picker seeded with a given date. Once a day is picked, it opens a
 * TimePickerFragment for that day and passes on the caller's handler, so the handler gets the
 * final date and time. The month is shifted between DateTime's 1-based numbering and the dialog's
 * 0-based numbering in both directions.
 */
using System;

using Android.App;
using Android.OS;
using Android.Support.V7.App;
using Android.Support.V7.Widget.Helper;
using Android.Widget;

namespace SeldeTor.Droid
{
    public class DatePickerFragment : Android.Support.V4.App.DialogFragment, DatePickerDialog.IOnDateSetListener
    {
        private AppCompatActivity activity;

        DateTime presentedDate;

        // Initialize this value to prevent NullReferenceExceptions.
        Action<DateTime> _dateSelectedHandler = delegate { };


        /// <summary>
        /// The handler is not called here; it is handed on to the time step in OnDateSet.
        /// </summary>
        public DatePickerFragment(Action<DateTime> onDateSelected, AppCompatActivity act, DateTime pPresentedDate)
        {            
            _dateSelectedHandler = onDateSelected;
            activity = act;
            presentedDate = pPresentedDate;
        }

        public DatePickerFragment()
        {
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Recreated by the system, the fragment has lost its handler, so it closes.
            if (activity == null)
                Dismiss();
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {                      
            // The dialog takes a 0-based month, so a presented month of 3 (March) is passed as 2.
            return new DatePickerDialog(Activity, this, presentedDate.Year, presentedDate.Month - 1, presentedDate.Day);
        }

        public void OnDateSet(DatePicker view, int year, int monthOfYear, int dayOfMonth)
        {
            // Adds the offset back: a dialog month of 0 becomes January (1). The time stays at
            // midnight until the time step replaces it.
            DateTime selectedDate = new DateTime(year, monthOfYear + 1, dayOfMonth);
            TimePickerFragment frag = new TimePickerFragment(_dateSelectedHandler, activity, selectedDate);
            // The time picker is shown through the activity's support fragment manager under the
            // tag "time".
            frag.Show(activity.SupportFragmentManager, "time");
        }
    }
}
