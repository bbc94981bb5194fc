/*
 * Pairs an untyped value with a Type, and nothing checks that the two match.
 */
using System;

namespace test
{
    public class ResultTable
    {
        object _value;
        Type _columnType;
        public object Value { get {return _value;} set {_value = value;} }
        public Type columnType { get { return _columnType; } set { _columnType = value; } }
    }
}
