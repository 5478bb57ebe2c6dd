// Stand-in for the maker's library Cyravo.Pilot.Models.Machine.Parameters (no registry serves it):
// only the members that ScanMachine calls, written from its callers. Values are kept in their own unit.
using System.Collections.ObjectModel;
using System.Globalization;

namespace Cyravo.Pilot.Models.Machine.Parameters
{
    public class MParameter
    {
        public MParameter(string name, string value, string max)
        {
            Name = name;
            Value = value;
            Max = max;
        }

        public string Name { get; }
        public string Value { get; private set; }
        public string Max { get; }

        public double GetValueAsDouble(string unit)
        {
            return double.Parse(Value, CultureInfo.InvariantCulture);
        }

        public int GetValueAsInt(string unit)
        {
            return (int)GetValueAsDouble(unit);
        }

        public void SetValue(string value, string unit)
        {
            Value = value;
        }
    }

    public class MParameterCollection : KeyedCollection<string, MParameter>
    {
        protected override string GetKeyForItem(MParameter item)
        {
            return item.Name;
        }
    }
}
