/*
 * Builds a fixed observable list of the two address style choices, multiline first and single line
 * second. Each entry pairs an AddressStyleOptions value with caption and tooltip text read from
 * resources. AddressStyle values are set once in its constructor and cannot be changed from
 * outside.
 */
using System.Collections.ObjectModel;
using GeocodeAddin.Properties;

namespace GeocodeAddin.Model
{
    public class AddressStyleCollection : ObservableCollection<AddressStyle>
    {
        public AddressStyleCollection()
        {
            Add(new AddressStyle(AddressStyleOptions.Multiline, Resources.MultiAddressStyle,
                                 Resources.MultiLineToolTip));
            Add(new AddressStyle(AddressStyleOptions.Singleline, Resources.SingleAddressStyle,
                                 Resources.SingleLineToolTip));
        }
    }

    public class AddressStyle
    {
        public AddressStyle(AddressStyleOptions id, string caption, string description)
        {
            Id = id;
            Caption = caption;
            Description = description;
        }

        public AddressStyleOptions Id { get; private set; }
        public string Caption { get; private set; }
        public string Description { get; private set; }
    }
}
