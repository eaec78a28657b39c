/*
 * Pairs a value with an optional label for a contact's multi-valued fields; both are set once in
 * the constructor.
 */
namespace SystemMigration.Data.Models
{
    public partial class Contact
    {
        public class LabeledValue<T>
        {
            public string? Label { get; }
            public T Value { get; }

            public LabeledValue(string? label, T value)
            {
                Label = label;
                Value = value;
            }
        }
    }
}
