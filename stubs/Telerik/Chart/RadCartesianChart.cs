// Stand-in for Telerik UI for Xamarin (RadCartesianChart): a chart with two axes and point series; the device draws its axis labels.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Xamarin.Forms;

namespace Telerik.XamarinForms.Chart
{
    /// <summary>
    /// Nothing is drawn here, unlike Telerik's chart, which renders its series and axes on the
    /// device; this stub only parents its axes and series and passes its binding context down to
    /// them.
    /// </summary>
    [ContentProperty(nameof(Series))]
    public class RadCartesianChart : View
    {
        public static readonly BindableProperty HorizontalAxisProperty = BindableProperty.Create(nameof(HorizontalAxis), typeof(Axis), typeof(RadCartesianChart),
            propertyChanged: (b, o, n) => ((RadCartesianChart)b).Adopt(o as Element, n as Element));

        public static readonly BindableProperty VerticalAxisProperty = BindableProperty.Create(nameof(VerticalAxis), typeof(Axis), typeof(RadCartesianChart),
            propertyChanged: (b, o, n) => ((RadCartesianChart)b).Adopt(o as Element, n as Element));

        private readonly ObservableCollection<ChartSeries> _series = new ObservableCollection<ChartSeries>();

        public RadCartesianChart()
        {
            _series.CollectionChanged += (s, e) =>
            {
                foreach (var old in e.OldItems?.OfType<Element>() ?? Enumerable.Empty<Element>())
                {
                    Adopt(old, null);
                }

                foreach (var added in e.NewItems?.OfType<Element>() ?? Enumerable.Empty<Element>())
                {
                    Adopt(null, added);
                }
            };
        }

        public Axis HorizontalAxis
        {
            get => (Axis)GetValue(HorizontalAxisProperty);
            set => SetValue(HorizontalAxisProperty, value);
        }

        public Axis VerticalAxis
        {
            get => (Axis)GetValue(VerticalAxisProperty);
            set => SetValue(VerticalAxisProperty, value);
        }

        public IList<ChartSeries> Series => _series;

        /// <summary>
        /// Telerik's chart lays out its own labels and offers no such call; this stub builds them
        /// from the X values of scatter-point series alone, drops nulls, and returns nothing
        /// without a horizontal axis.
        /// </summary>
        public IEnumerable<string> GetHorizontalLabels()
        {
            var xValues = _series.OfType<ScatterPointSeries>()
                .SelectMany(s => (s.ItemsSource?.Cast<object>() ?? Enumerable.Empty<object>()).Select(item => s.XValueBinding?.GetValue(item)))
                .Where(v => v != null)
                .ToList();
            return HorizontalAxis?.GetLabels(xValues) ?? Enumerable.Empty<string>();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            foreach (var child in _series.Cast<Element>().Concat(new Element[] { HorizontalAxis, VerticalAxis }).Where(c => c != null))
            {
                SetInheritedBindingContext(child, BindingContext);
            }
        }

        private void Adopt(Element oldChild, Element newChild)
        {
            if (oldChild != null && oldChild.Parent == this)
            {
                oldChild.Parent = null;
            }

            if (newChild != null)
            {
                newChild.Parent = this;
            }
        }
    }

    public enum TimeInterval
    {
        Second,
        Minute,
        Hour,
        Day,
        Week,
        Month,
        Year
    }

    public abstract class Axis : Element
    {
        internal abstract IEnumerable<string> GetLabels(IReadOnlyList<object> seriesValues);
    }

    public class DateTimeContinuousAxis : Axis
    {
        public static readonly BindableProperty LabelFormatterProperty = BindableProperty.Create(nameof(LabelFormatter), typeof(LabelFormatterBase<DateTime>), typeof(DateTimeContinuousAxis));

        public static readonly BindableProperty MajorStepProperty = BindableProperty.Create(nameof(MajorStep), typeof(double), typeof(DateTimeContinuousAxis), 1.0);

        public static readonly BindableProperty MajorStepUnitProperty = BindableProperty.Create(nameof(MajorStepUnit), typeof(TimeInterval), typeof(DateTimeContinuousAxis), TimeInterval.Day);

        public static readonly BindableProperty MinimumProperty = BindableProperty.Create(nameof(Minimum), typeof(DateTime?), typeof(DateTimeContinuousAxis));

        public static readonly BindableProperty MaximumProperty = BindableProperty.Create(nameof(Maximum), typeof(DateTime?), typeof(DateTimeContinuousAxis));

        public LabelFormatterBase<DateTime> LabelFormatter
        {
            get => (LabelFormatterBase<DateTime>)GetValue(LabelFormatterProperty);
            set => SetValue(LabelFormatterProperty, value);
        }

        public double MajorStep
        {
            get => (double)GetValue(MajorStepProperty);
            set => SetValue(MajorStepProperty, value);
        }

        public TimeInterval MajorStepUnit
        {
            get => (TimeInterval)GetValue(MajorStepUnitProperty);
            set => SetValue(MajorStepUnitProperty, value);
        }

        public DateTime? Minimum
        {
            get => (DateTime?)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public DateTime? Maximum
        {
            get => (DateTime?)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        /// <summary>
        /// Labels are plain strings, one per step from the minimum (by default the earliest date)
        /// to the maximum, capped at 1000; no bounds and no dates give none. From 1 to 3 March with
        /// a one-day step there are three.
        /// </summary>
        internal override IEnumerable<string> GetLabels(IReadOnlyList<object> seriesValues)
        {
            var dates = seriesValues.OfType<DateTime>().ToList();
            var min = Minimum ?? (dates.Count > 0 ? dates.Min() : (DateTime?)null);
            var max = Maximum ?? (dates.Count > 0 ? dates.Max() : (DateTime?)null);
            var labels = new List<string>();
            var step = MajorStep > 0 ? MajorStep : 1;
            for (var tick = min; tick != null && tick <= max && labels.Count < 1000; tick = Next(tick.Value, step))
            {
                labels.Add(LabelFormatter != null ? LabelFormatter.FormatValue(tick.Value) : tick.Value.ToString(CultureInfo.CurrentCulture));
            }

            return labels;
        }

        private DateTime Next(DateTime value, double step)
        {
            switch (MajorStepUnit)
            {
                case TimeInterval.Second: return value.AddSeconds(step);
                case TimeInterval.Minute: return value.AddMinutes(step);
                case TimeInterval.Hour: return value.AddHours(step);
                case TimeInterval.Week: return value.AddDays(7 * step);
                case TimeInterval.Month: return value.AddMonths(Math.Max(1, (int)step));
                case TimeInterval.Year: return value.AddYears(Math.Max(1, (int)step));
                default: return value.AddDays(step);
            }
        }
    }

    public class NumericalAxis : Axis
    {
        public static readonly BindableProperty MajorStepProperty = BindableProperty.Create(nameof(MajorStep), typeof(double), typeof(NumericalAxis), 0.0);

        public static readonly BindableProperty MinimumProperty = BindableProperty.Create(nameof(Minimum), typeof(double?), typeof(NumericalAxis));

        public static readonly BindableProperty MaximumProperty = BindableProperty.Create(nameof(Maximum), typeof(double?), typeof(NumericalAxis));

        public double MajorStep
        {
            get => (double)GetValue(MajorStepProperty);
            set => SetValue(MajorStepProperty, value);
        }

        public double? Minimum
        {
            get => (double?)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public double? Maximum
        {
            get => (double?)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        /// <summary>
        /// With no MajorStep the range is split into four: values 0 and 100 give 0, 25, 50, 75,
        /// 100, and the step/1000 slack keeps a last tick lost to rounding.
        /// </summary>
        internal override IEnumerable<string> GetLabels(IReadOnlyList<object> seriesValues)
        {
            var numbers = seriesValues.Where(v => v is IConvertible && !(v is string) && !(v is DateTime)).Select(v => Convert.ToDouble(v, CultureInfo.InvariantCulture)).ToList();
            var min = Minimum ?? (numbers.Count > 0 ? numbers.Min() : 0);
            var max = Maximum ?? (numbers.Count > 0 ? numbers.Max() : 0);
            var step = MajorStep > 0 ? MajorStep : (max > min ? (max - min) / 4 : 1);
            var labels = new List<string>();
            for (var tick = min; tick <= max + step / 1000 && labels.Count < 1000; tick += step)
            {
                labels.Add(tick.ToString(CultureInfo.CurrentCulture));
            }

            return labels;
        }
    }

    public abstract class ChartSeries : Element
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(ChartSeries));

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }
    }

    public class ScatterPointSeries : ChartSeries
    {
        public PropertyNameDataPointBinding XValueBinding { get; set; }

        public PropertyNameDataPointBinding YValueBinding { get; set; }
    }

    public class PropertyNameDataPointBinding
    {
        public string PropertyName { get; set; }

        internal object GetValue(object item)
        {
            return string.IsNullOrEmpty(PropertyName) ? item : item?.GetType().GetRuntimeProperty(PropertyName)?.GetValue(item);
        }
    }
}
