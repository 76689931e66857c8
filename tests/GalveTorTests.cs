/*
 * xUnit tests that pin down the library's behaviour in three groups. The first covers registered
 * properties: defaults, coercion, the change callback, single notification, inheritance,
 * diagnostic timers and Dispose. The second covers bindings: two-way flow, dotted and indexed
 * paths, the date converter, clearing, path resolution and equality. The third checks that misuse
 * throws. Small model and view types at the top are shared by all the tests. View's Count property
 * records every change callback in a per-instance list, which lets a test count how often the
 * callback ran.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Diagnostics;
using GalveTor;
using Xunit;

// The diagnostic timers are static and shared by every object, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalveTor.Tests
{
    /// <summary>
    /// Only Name and Child raise PropertyChanged. Items and When are plain auto-properties that
    /// notify nothing.
    /// </summary>
    public class Model : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private String _Name;
        public String Name { get { return _Name; } set { _Name = value; Raise("Name"); } }

        private Model _Child;
        public Model Child { get { return _Child; } set { _Child = value; Raise("Child"); } }

        public List<String> Items { get; set; }
        public DateTime When { get; set; }

        private void Raise(String name)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }

    public class View : SimpleDependencyObject
    {
        /// <summary>
        /// The change callback appends each event args to the instance's Changes list. The coercion
        /// caps the value at 10 with no lower bound, so 42 becomes 10 and -3 stays -3.
        /// </summary>
        public static readonly SimpleDependencyProperty CountProperty = SimpleDependencyProperty.Register("Count", typeof(int), typeof(View),
            (d, e) => ((View)d).Changes.Add(e), (d, value) => Math.Min((int)value, 10));
        public static readonly SimpleDependencyProperty TextProperty = SimpleDependencyProperty.Register("Text", typeof(String), typeof(View),
            defaultValue: "none");

        /// <summary>
        /// This list is filled by Count's change callback. Tests check its length to see how many
        /// times the callback ran.
        /// </summary>
        public readonly List<DependencyPropertyChangedEventArgs> Changes = new List<DependencyPropertyChangedEventArgs>();

        public int Count { get { return (int)GetValue(CountProperty); } set { SetValue(CountProperty, value); } }
        public String Text { get { return (String)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }
    }

    /// <summary>
    /// DerivedView adds nothing. It is used to show that properties registered on View work on a
    /// derived type.
    /// </summary>
    public class DerivedView : View { }

    /// <summary>
    /// OtherView registers no properties. Read exposes the protected GetValue so a test can ask it
    /// for another type's property, which is expected to throw ArgumentException.
    /// </summary>
    public class OtherView : SimpleDependencyObject
    {
        public object Read(SimpleDependencyProperty property) { return GetValue(property); }
    }

    /// <summary>
    /// TimedView gives the timer test a type with one registered property to construct.
    /// </summary>
    public class TimedView : SimpleDependencyObject
    {
        public static readonly SimpleDependencyProperty FirstProperty = SimpleDependencyProperty.Register("First", typeof(int), typeof(TimedView));
    }

    public class PropertyTests
    {
        [Fact]
        public void ReadsDefaultCoercesWritesAndNotifiesOnce()
        {
            var view = new View();
            var names = new List<String>();
            view.PropertyChanged += (s, e) => names.Add(e.PropertyName);

            // Count was registered without a defaultValue, so it reads as int's default of 0. Text
            // reads its registered default.
            Assert.Equal(0, view.Count);
            Assert.Equal("none", view.Text);

            // 42 is coerced to 10 before it is stored. The test expects exactly one callback with
            // old value 0 and new value 10, plus one PropertyChanged named "Count".
            view.Count = 42;
            Assert.Equal(10, view.Count);
            var change = Assert.Single(view.Changes);
            Assert.Equal(0, change.OldValue);
            Assert.Equal(10, change.NewValue);
            Assert.Same(View.CountProperty, change.Property);
            Assert.Equal(new[] { "Count" }, names);

            // This write coerces to the value already stored, so the test expects neither a
            // callback nor an event. A write that changes nothing is silent.
            view.Count = 10;
            Assert.Single(view.Changes);
            Assert.Single(names);
        }

        [Fact]
        public void BaseTypePropertyIsOnDerivedType()
        {
            var view = new DerivedView { Count = 3 };
            Assert.Equal(3, view.Count);
            Assert.Equal("none", view.Text);
        }

        [Fact]
        public void CreatingAnObjectRunsTheDiagnosticTimers()
        {
            // Reading the static field forces TimedView's registration to run before the snapshot,
            // so the timers are then measured across construction alone.
            Assert.NotNull(TimedView.FirstProperty);
            Stopwatch[] timers = { SimpleDependencyObject.getDepPropsTimer, SimpleDependencyObject.boundValueTimer,
                                   SimpleDependencyObject.addTimer, SimpleDependencyObject.assignTimer };
            // Each timer's ticks are taken before construction. Every timer must grow strictly and
            // must not be left running afterwards.
            long[] before = timers.Select(t => t.ElapsedTicks).ToArray();

            new TimedView();

            for (int i = 0; i < timers.Length; i++)
            {
                Assert.True(timers[i].ElapsedTicks > before[i], "timer " + i + " did not grow");
                Assert.False(timers[i].IsRunning);
            }
        }

        [Fact]
        public void DisposeRestoresDefaultsDropsBindingsAndEvents()
        {
            var model = new Model { Name = "a" };
            var view = new View { Count = 5 };
            BindingOperations.SetBinding(view, View.TextProperty, new Binding("Name", model));
            var names = new List<String>();
            view.PropertyChanged += (s, e) => names.Add(e.PropertyName);

            // After Dispose, values read as their defaults. The test also expects the binding to
            // stop pushing model changes and the PropertyChanged handlers to be dropped, so even
            // the later write to Count raises nothing.
            view.Dispose();
            Assert.Equal(0, view.Count);
            Assert.Equal("none", view.Text);

            model.Name = "b";
            view.Count = 7;
            Assert.Equal("none", view.Text);
            Assert.Empty(names);
        }
    }

    public class BindingTests
    {
        [Fact]
        public void SourcePropertyFlowsBothWays()
        {
            var model = new Model { Name = "a" };
            var view = new View();
            // The binding copies the source value at once, before any change is raised.
            BindingOperations.SetBinding(view, View.TextProperty, new Binding("Name", model));
            Assert.Equal("a", view.Text);

            model.Name = "b";
            Assert.Equal("b", view.Text);

            // A write on the view goes to the model's setter, which raises Name again. The view
            // must still hold "c" after that round trip.
            view.Text = "c";
            Assert.Equal("c", model.Name);
            Assert.Equal("c", view.Text);
        }

        [Fact]
        public void DottedPathFollowsLeafAndIntermediate()
        {
            var model = new Model { Child = new Model { Name = "a" } };
            var view = new View();
            BindingOperations.SetBinding(view, View.TextProperty, new Binding("Child.Name", model));
            Assert.Equal("a", view.Text);

            model.Child.Name = "b";
            Assert.Equal("b", view.Text);

            // The old child is kept so the test can show that its listener was detached once it
            // was replaced.
            var oldChild = model.Child;
            model.Child = new Model { Name = "c" };
            Assert.Equal("c", view.Text);
            oldChild.Name = "stale";
            Assert.Equal("c", view.Text);

            // A null intermediate breaks the path, so the view falls back to Text's default
            // "none".
            model.Child = null;
            Assert.Equal("none", view.Text);
        }

        [Fact]
        public void IndexedPathReadsAndReplacesElement()
        {
            var model = new Model { Items = new List<String> { "x", "y" } };
            var view = new View();
            // Items raises no notification. The binding reads element 1, and a write replaces that
            // element inside the same list.
            BindingOperations.SetBinding(view, View.TextProperty, new Binding("Items[1]", model));
            Assert.Equal("y", view.Text);

            view.Text = "z";
            Assert.Equal(new[] { "x", "z" }, model.Items);
            Assert.Equal("z", view.Text);
        }

        [Fact]
        public void DateTimeConverterFormatsOneWay()
        {
            // Three cases are tested. With a format parameter, the converter formats the date.
            // Without one, it matches DateTime.ToString(). A value that is not a DateTime gives an
            // empty string. ConvertBack throws, so the converter works one way only.
            var when = new DateTime(2020, 5, 17, 8, 30, 0);
            var model = new Model { Name = "a", When = when };
            var formatted = new View();
            var plain = new View();
            var notDate = new View();
            BindingOperations.SetBinding(formatted, View.TextProperty,
                new Binding("When", model) { Converter = new DateTimeStringConverter(), ConverterParameter = "yyyy-MM-dd" });
            BindingOperations.SetBinding(plain, View.TextProperty, new Binding("When", model) { Converter = new DateTimeStringConverter() });
            BindingOperations.SetBinding(notDate, View.TextProperty, new Binding("Name", model) { Converter = new DateTimeStringConverter() });

            Assert.Equal("2020-05-17", formatted.Text);
            Assert.Equal(when.ToString(), plain.Text);
            Assert.Equal("", notDate.Text);
            Assert.Throws<NotSupportedException>(() =>
                new DateTimeStringConverter().ConvertBack("2020", typeof(DateTime), null, CultureInfo.InvariantCulture));
        }

        [Fact]
        public void ClearBindingKeepsValueAndStopsUpdates()
        {
            var model = new Model { Name = "a" };
            var view = new View();
            BindingOperations.SetBinding(view, View.TextProperty, new Binding("Name", model));

            // Clearing the binding keeps the last value it supplied, but later source changes no
            // longer arrive.
            BindingOperations.ClearBinding(view, View.TextProperty);
            Assert.Equal("a", view.Text);

            model.Name = "b";
            Assert.Equal("a", view.Text);
        }

        [Fact]
        public void TryResolveWalksDottedIndexedPaths()
        {
            var model = new Model { Child = new Model { Items = new List<String> { "x", "y" } } };
            object value;

            Assert.True(BindingHelpers.TryResolve<object>(model, "Child.Items[1]", out value));
            Assert.Equal("y", value);
            // Several failures are checked: a blank path, an unknown member, a null intermediate
            // (the child's Child was never set), and a null collection (the root's Items was never
            // set). After the last failure the out value is null.
            Assert.False(BindingHelpers.TryResolve<object>(model, " ", out value));
            Assert.False(BindingHelpers.TryResolve<object>(model, "Child.Missing", out value));
            Assert.False(BindingHelpers.TryResolve<object>(model, "Child.Child.Name", out value));
            Assert.False(BindingHelpers.TryResolve<object>(model, "Items[0]", out value));
            Assert.Null(value);
        }

        [Fact]
        public void EqualityComparesSourcePathParameterAndConverterType()
        {
            var model = new Model();
            // This helper builds bindings that differ from a base binding in one field at a time.
            Func<String, object, object, ISimpleValueConverter, Binding> make = (path, source, parameter, converter) =>
                new Binding(path, source) { ConverterParameter = parameter, Converter = converter };
            // a and b hold separate converter instances yet compare equal, so converters are
            // compared by type rather than by instance.
            var a = make("Name", model, "d", new DateTimeStringConverter());
            var b = make("Name", model, "d", new DateTimeStringConverter());

            Assert.True(a == b);
            Assert.False(a != b);
            Assert.True(a.Equals(b));
            Assert.Equal(a.GetHashCode(), b.GetHashCode());

            // Each binding below differs from a in exactly one respect: a different source
            // instance, a different path, a different parameter, or no converter.
            Assert.True(a != make("Name", new Model(), "d", new DateTimeStringConverter()));
            Assert.True(a != make("Child", model, "d", new DateTimeStringConverter()));
            Assert.True(a != make("Name", model, "t", new DateTimeStringConverter()));
            Assert.True(a != make("Name", model, "d", null));
            Assert.False(a.Equals(null));
        }
    }

    public class ErrorTests
    {
        [Fact]
        public void CheckedMisusesThrow()
        {
            var model = new Model();
            var binding = new Binding("Name", model);
            var view = new View();

            // Setting Source after construction throws, even when the value is the same source.
            Assert.Throws<InvalidOperationException>(() => binding.Source = model);
            Assert.Throws<ArgumentNullException>(() => BindingOperations.SetBinding(null, View.TextProperty, binding));
            Assert.Throws<ArgumentNullException>(() => BindingOperations.SetBinding(view, null, binding));
            Assert.Throws<ArgumentNullException>(() => BindingOperations.SetBinding(view, View.TextProperty, null));
            // Reading a property registered on an unrelated type is rejected.
            Assert.Throws<ArgumentException>(() => new OtherView().Read(View.CountProperty));
            // A path naming a member the source lacks fails when the Binding is constructed, not
            // later when it is applied.
            Assert.Throws<InvalidOperationException>(() => new Binding("Missing", model));
        }
    }
}
