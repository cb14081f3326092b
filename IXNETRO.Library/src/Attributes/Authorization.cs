using System;
using System.Reflection;


namespace IXNETRO.Library.Attributes
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
    public class Authorization : BaseAttributeIXNETRO
    {
        private static object m_UnauthorizedValue;
        private static Func<bool> m_ValidateAction1;
        public override int Hierarchy
        {
            get
            {
                // The lowest value makes this check run before other attributes.
                return -999999;
            }
        }

        public static Func<bool> ValidateAction1
        {
            get
            {
                // The delegate loads lazily once; if Parameter returns null, it is fetched again
                // on every call.
                if (m_ValidateAction1 == null)
                {
                    m_ValidateAction1 = BLL.Parameter.GetValidateMethod();
                }
                return m_ValidateAction1;
            }
            set
            {
                m_ValidateAction1 = value;
            }
        }

        public static object UnauthorizedValue
        {
            get
            {
                if (m_UnauthorizedValue == null)
                {
                    m_UnauthorizedValue = BLL.Parameter.GetUnauthorizedEntity();
                }
                return m_UnauthorizedValue;
            }
            set
            {
                m_UnauthorizedValue = value;
            }
        }

        public bool IsAuthorized()
        {
            bool _return = false;
            // With no validator configured, the call is treated as unauthorized.
            if (ValidateAction1 != null)
            {
                _return = ValidateAction1();
            }
            return _return;
        }

        public override bool IXNETROBeforeExecution(MethodInfo method, BLL.ILHelper il)
        {
            var bindAttr = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            // Emits code that calls IsAuthorized on a new Authorization, stores the result and
            // jumps past the fallback when it is true.
            il.CreateLocalVar("IXNETRO.IsAuthorized", typeof(bool), false)
                .NewObject(typeof(Authorization))
                .InvokeMethod(typeof(Authorization), "IsAuthorized", bindAttr)
                .SetVar("IXNETRO.IsAuthorized")
                .LoadVar("IXNETRO.IsAuthorized")
                .GotoIfNotNullOrTrue("IXNETROAfterAuthorization");

            // When unauthorized, the configured fallback becomes the return value, and the jump to
            // IXNETROAfterAll skips the method body. If that value is null, execution falls
            // through to the label and the body runs.
            il.InvokeMethod(typeof(Authorization).GetProperty("UnauthorizedValue").GetGetMethod())
                .SetVar("IXNETRO.ReturnValue")
                .LoadVar("IXNETRO.ReturnValue")
                .GotoIfNotNullOrTrue("IXNETROAfterAll");

            il.MarkLabel("IXNETROAfterAuthorization");

            return true;
        }

        public override bool IXNETROAfterExecution(MethodInfo method, BLL.ILHelper il)
        {
            return true;
        }
    }
}
