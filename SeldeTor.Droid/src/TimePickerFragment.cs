/*
 * Second step after DatePickerFragment: shows a time picker and, once a time is set, joins it with
 * the stored day and passes the result to the handler given at construction. The dialog opens at
 * the current hour with zero minutes, in 12- or 24-hour style per the device setting.
 */
using System;

using Android.App;
using Android.OS;
using Android.Support.V7.App;
using Android.Text.Format;
using Android.Widget;

namespace SeldeTor.Droid
{
    public class TimePickerFragment : Android.Support.V4.App.DialogFragment, TimePickerDialog.IOnTimeSetListener
    {
        private AppCompatActivity activity;

        DateTime date;

        // Called to notify parent Activity of selected time.
        Action<DateTime> _timeSelectedHandler = delegate { };


        /// <summary>
        /// The date holds the chosen day; only its year, month and day are used.
        /// </summary>
        public TimePickerFragment(Action<DateTime> onTimeSelected, AppCompatActivity act, DateTime pDate)
        {
            _timeSelectedHandler = onTimeSelected;
            activity = act;
            date = pDate;
        }

        public TimePickerFragment()
        {
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Recreated by the system, the fragment has lost its date and handler, so it closes.
            if (activity == null)
                Dismiss();
        }

        public void OnTimeSet(TimePicker view, int hourOfDay, int minute)
        {
            // Seconds are always zero. For example, a picked 14:30 on the stored day gives
            // 14:30:00.
            DateTime selectedTime = new DateTime(date.Year, date.Month, date.Day, hourOfDay, minute, 0);
            // The handler gets the full date and time; it is the one first given to
            // DatePickerFragment.
            _timeSelectedHandler(selectedTime);
        }
        
        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            DateTime currentTime = DateTime.Now;
            // Reads the device's 12/24-hour setting so the dialog matches the system clock style.
            bool is24HourFormat = DateFormat.Is24HourFormat(Activity);
            TimePickerDialog dialog = new TimePickerDialog(activity,
                this, 
                currentTime.Hour, 
                0, is24HourFormat);
            return dialog;
        }
    }
}
