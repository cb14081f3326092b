using System;

namespace IXNETRO.Library.Attributes
{
    /// <summary>
    /// Lets a call through only when the validator that the application sets allows its values.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
    public class Permission : BaseAttributeIXNETRO
    {
        public override int Hierarchy
        {
            get { return -999998; }
        }

        public string Value1 { get; set; }
        public string Value2 { get; set; }
        public string Value3 { get; set; }
        public string Value4 { get; set; }

        public static Func<string, string, string, string, bool> ValidateAction { get; set; }

        public static object UnallowedResult { get; set; }

        public bool HasPermission(string value1, string value2, string value3, string value4)
        {
            bool _return = false;
            // With no validator set, the call is not allowed.
            if (ValidateAction != null)
            {
                _return = ValidateAction(value1, value2, value3, value4);
            }
            return _return;
        }
    }
}
