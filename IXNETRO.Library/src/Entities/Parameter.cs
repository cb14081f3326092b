using System;

namespace IXNETRO.Library.Entities
{
    /// <summary>
    /// A parameter of an ajax method, or a value sent for one by the request.
    /// </summary>
    public class Parameter
    {
        public Parameter(string name, object value, int position, string typeName, Type type)
        {
            Name = name;
            Value = value;
            Position = position;
            TypeName = typeName;
            Type = type;
        }

        public string Name { get; set; }
        public object Value { get; set; }
        public int Position { get; set; }
        public string TypeName { get; set; }
        public Type Type { get; set; }
    }
}
