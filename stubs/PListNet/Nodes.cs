// Stand-in for the PListNet library's node types (see PList.cs): only what EvveVex reads.
using System;
using System.Collections;
using System.Collections.Generic;

namespace PListNet.Nodes
{
    public class DictionaryNode : PNode
    {
        private readonly Dictionary<string, PNode> _items;

        public DictionaryNode(Dictionary<string, PNode> items) => _items = items;

        public PNode this[string key] => _items[key];
        public ICollection<string> Keys => _items.Keys;
        public bool ContainsKey(string key) => _items.ContainsKey(key);
    }

    public class ArrayNode : PNode, IEnumerable<PNode>
    {
        private readonly List<PNode> _items;

        public ArrayNode(List<PNode> items) => _items = items;

        public PNode this[int index] => _items[index];
        public int Count => _items.Count;
        public IEnumerator<PNode> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Base of the nodes that hold one value.
    /// </summary>
    public abstract class ValueNode<T> : PNode
    {
        protected ValueNode(T value) => Value = value;
        public T Value { get; }
    }

    public class StringNode : ValueNode<string>
    {
        public StringNode(string value) : base(value) { }
    }

    public class BooleanNode : ValueNode<bool>
    {
        public BooleanNode(bool value) : base(value) { }
    }

    public class IntegerNode : ValueNode<long>
    {
        public IntegerNode(long value) : base(value) { }
    }

    public class DateNode : ValueNode<DateTime>
    {
        public DateNode(DateTime value) : base(value) { }
    }

    public class DataNode : ValueNode<byte[]>
    {
        public DataNode(byte[] value) : base(value) { }
    }

    /// <summary>
    /// An NSKeyedArchiver reference: the index of an object in the archive's $objects array.
    /// </summary>
    public class UidNode : ValueNode<ulong>
    {
        public UidNode(ulong value) : base(value) { }
    }
}
