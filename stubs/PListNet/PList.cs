// Stand-in for the PListNet library, which no package registry here serves. It offers only the
// members that EvveVex calls; the parsing of XML and binary property lists (NSKeyedArchiver UIDs
// included) is handed to the plist-cil package, and its objects are turned into the node types below.
using System.IO;
using System.Linq;
using Claunia.PropertyList;
using PListNet.Nodes;

namespace PListNet
{
    /// <summary>
    /// Base of every node. A value of a type that no caller reads (a real number, say) stays a
    /// plain PNode.
    /// </summary>
    public class PNode
    {
    }

    /// <summary>
    /// Dates are given in local time, as the app shows and compares them with DateTime.Now.
    /// </summary>
    public static class PList
    {
        /// <summary>
        /// Parses the property list in the stream and returns its root node.
        /// </summary>
        public static PNode Load(Stream stream) => ToNode(PropertyListParser.Parse(stream));

        private static PNode ToNode(NSObject value) => value switch
        {
            NSDictionary dict => new DictionaryNode(dict.ToDictionary(pair => pair.Key, pair => ToNode(pair.Value))),
            NSArray array => new ArrayNode(array.Select(ToNode).ToList()),
            NSString text => new StringNode(text.Content),
            NSNumber number when number.isBoolean() => new BooleanNode(number.ToBool()),
            NSNumber number when number.isInteger() => new IntegerNode(number.ToLong()),
            NSDate date => new DateNode(date.Date.ToLocalTime()),
            NSData data => new DataNode(data.Bytes),
            UID uid => new UidNode(uid.ToUInt64()),
            _ => new PNode()
        };
    }
}
