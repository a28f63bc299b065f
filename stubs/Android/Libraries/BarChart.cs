// Stand-in for BarChart (the BarChart view library): keeps the bars and legend settings it is given; draws nothing.
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Util;

namespace BarChart
{
    public class BarModel
    {
        public float Value { get; set; }

        public string Legend { get; set; }
    }

    public class BarChartView : Android.Views.View
    {
        public BarChartView(Context context) : base(context)
        {
        }

        public BarChartView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public IEnumerable<BarModel> ItemsSource { get; set; }

        public bool GridHidden { get; set; }

        public bool LegendHidden { get; set; }

        public Color LegendColor { get; set; }

        public float LegendFontSize { get; set; }
    }
}
