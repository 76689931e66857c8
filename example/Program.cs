/*
 * Shows one model kept in step with one view through bindings. Person and Address raise
 * PropertyChanged from every setter, and PersonView declares registered properties that it reads
 * and writes through GetValue and SetValue. Main binds each view property to a model path: one
 * binding goes through a date converter and one follows a dotted path. It then changes the model
 * step by step, replaces and clears the intermediate Address, and finally writes to the view.
 * After each step, Print shows both sides so the flow in each direction can be compared.
 */
using System;
using System.ComponentModel;
using GalveTor;

namespace GalveTor.Example
{
    /// <summary>
    /// A plain model: it raises PropertyChanged so that bound views follow its changes.
    /// </summary>
    abstract class Model : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void Raise(String name)
        {
            // The delegate is copied to a local before the null check, so a handler removed
            // between the check and the call cannot leave a null to invoke.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }

    class Address : Model
    {
        private String _City;
        /// <summary>
        /// The setter raises the event on every assignment, even when the value does not change.
        /// </summary>
        public String City { get { return _City; } set { _City = value; Raise("City"); } }
    }

    class Person : Model
    {
        private String _Name;
        private int _Age;
        private DateTime _Birthday;
        private Address _Address;

        public String Name { get { return _Name; } set { _Name = value; Raise("Name"); } }
        public int Age { get { return _Age; } set { _Age = value; Raise("Age"); } }
        public DateTime Birthday { get { return _Birthday; } set { _Birthday = value; Raise("Birthday"); } }
        public Address Address { get { return _Address; } set { _Address = value; Raise("Address"); } }
    }

    /// <summary>
    /// The view: its properties are registered on its type and read and written through
    /// GetValue/SetValue.
    /// </summary>
    class PersonView : SimpleDependencyObject
    {
        /// <summary>
        /// The static field means one registration per type, shared by every PersonView instance.
        /// </summary>
        public static readonly SimpleDependencyProperty NameProperty =
            SimpleDependencyProperty.Register("Name", typeof(String), typeof(PersonView));

        // Ages are kept between 0 and 130 on the view, whatever the model holds.
        public static readonly SimpleDependencyProperty AgeProperty =
            SimpleDependencyProperty.Register("Age", typeof(int), typeof(PersonView),
                coerceValueCallback: (d, value) => Math.Max(0, Math.Min((int)value, 130)));

        /// <summary>
        /// Birthday is registered as String even though the model holds a DateTime, so its binding
        /// below must supply a converter that produces text.
        /// </summary>
        public static readonly SimpleDependencyProperty BirthdayProperty =
            SimpleDependencyProperty.Register("Birthday", typeof(String), typeof(PersonView));

        /// <summary>
        /// The tests expect a path broken by a null intermediate to leave the property at its
        /// default, so this text is what the view shows once the model's Address is null.
        /// </summary>
        public static readonly SimpleDependencyProperty CityProperty =
            SimpleDependencyProperty.Register("City", typeof(String), typeof(PersonView), defaultValue: "(no address)");

        public String Name { get { return (String)GetValue(NameProperty); } set { SetValue(NameProperty, value); } }
        /// <summary>
        /// Writes pass through the coercion. For example, 200 becomes Min(200,130)=130 and then
        /// Max(0,130)=130, while -5 becomes Max(0,-5)=0.
        /// </summary>
        public int Age { get { return (int)GetValue(AgeProperty); } set { SetValue(AgeProperty, value); } }
        /// <summary>
        /// There is no setter, so only the binding feeds this value.
        /// </summary>
        public String Birthday { get { return (String)GetValue(BirthdayProperty); } }
        public String City { get { return (String)GetValue(CityProperty); } }
    }

    static class Program
    {
        static void Main()
        {
            var person = new Person
            {
                Name = "Ada",
                Age = 36,
                Birthday = new DateTime(1815, 12, 10),
                Address = new Address { City = "London" }
            };
            var view = new PersonView();

            // The tests expect each SetBinding to read the source immediately, so the first Print
            // already shows the model's values.
            BindingOperations.SetBinding(view, PersonView.NameProperty, new Binding("Name", person));
            BindingOperations.SetBinding(view, PersonView.AgeProperty, new Binding("Age", person));
            BindingOperations.SetBinding(view, PersonView.BirthdayProperty,
                new Binding("Birthday", person) { Converter = new DateTimeStringConverter(), ConverterParameter = "yyyy-MM-dd" });
            // The dotted path watches both the model's Address property and that Address's City,
            // so a change at either level reaches the view.
            BindingOperations.SetBinding(view, PersonView.CityProperty, new Binding("Address.City", person));
            Print("bound", view, person);

            person.Name = "Grace";
            person.Birthday = new DateTime(1906, 12, 9);
            // This changes City on the same Address object, so the update arrives through the leaf
            // of the path.
            person.Address.City = "New York";
            Print("model changed: Name, Birthday, Address.City", view, person);

            // Replacing the intermediate object makes the binding follow the new Address. The
            // tests expect changes on the old one to be ignored from then on.
            person.Address = new Address { City = "Arlington" };
            Print("model's Address replaced", view, person);

            person.Address = null;
            Print("model's Address set to null", view, person);

            // Writes on the view flow back to the source properties. Age is coerced by the view
            // first.
            view.Name = "Ada";
            view.Age = 200;
            Print("view written: Name = Ada, Age = 200 (the view coerces it)", view, person);
        }

        static void Print(String step, PersonView view, Person person)
        {
            Console.WriteLine(step);
            Console.WriteLine("  view:  Name={0}, Age={1}, Birthday={2}, City={3}", view.Name, view.Age, view.Birthday, view.City);
            // A null Address prints as "(none)" here. That differs from the view's "(no address)"
            // default, so the output shows which side produced the text.
            Console.WriteLine("  model: Name={0}, Age={1}, Birthday={2:yyyy-MM-dd}, City={3}",
                person.Name, person.Age, person.Birthday, person.Address == null ? "(none)" : person.Address.City);
        }
    }
}
