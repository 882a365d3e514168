// A plain stand-in for the game server's BSON values: only what src/utils.cs uses, printed as indented JSON-like text.
using System.Collections.Generic;
using System.Linq;

namespace Eco.Shared.Serialization
{
    public abstract class BSONValue
    {
        public override string ToString()
        {
            return ToStringIndented(0, new HashSet<BSONValue>());
        }

        protected internal virtual string ToStringIndented(int indentLevel, HashSet<BSONValue> visited)
        {
            return "null";
        }

        public static implicit operator BSONValue(string value)
        {
            return new BSONString(value);
        }
    }

    internal class BSONString : BSONValue
    {
        private readonly string value;

        public BSONString(string value)
        {
            this.value = value;
        }

        protected internal override string ToStringIndented(int indentLevel, HashSet<BSONValue> visited)
        {
            return value == null ? "null" : "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }

    public class BSONObject : BSONValue
    {
        private readonly Dictionary<string, BSONValue> entries = new Dictionary<string, BSONValue>();

        public BSONValue this[string key]
        {
            get { return entries.TryGetValue(key, out BSONValue value) ? value : null; }
            set { entries[key] = value; }
        }

        protected internal override string ToStringIndented(int indentLevel, HashSet<BSONValue> visited)
        {
            string indent = new string(' ', 2 * (indentLevel + 1));
            IEnumerable<string> lines = entries.Select(entry => indent + "\"" + entry.Key + "\": "
                + entry.Value.ToStringIndented(indentLevel + 1, visited));
            return "{\n" + string.Join(",\n", lines) + "\n" + new string(' ', 2 * indentLevel) + "}";
        }
    }
}
