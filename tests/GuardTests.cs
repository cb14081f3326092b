/*
 * Builds a small dynamic method around Body with ILHelper, lets Authorization emit its check in
 * front of the body, and runs it with the validation and refusal value switched. The body stores
 * its result in the local IXNETRO.ReturnValue and marks IXNETROAfterAll before loading that local.
 * Those are the names the test relies on the Authorization code to branch to and fill. BodyRuns is
 * static, so the counts assume this test runs once per process.
 */
using System;
using System.Reflection.Emit;
using IXNETRO.Library.Attributes;
using IXNETRO.Library.BLL;
using Xunit;

namespace IXNETRO.Library.Tests
{
    public class GuardTests
    {
        public static int BodyRuns;

        public static object Body()
        {
            BodyRuns++;
            return "body";
        }

        [Fact]
        public void AuthorizationGuardRunsOrSkipsTheBody()
        {
            var method = new DynamicMethod("Guarded", typeof(object), Type.EmptyTypes, typeof(GuardTests).Module);
            var generator = method.GetILGenerator();
            var il = new ILHelper(generator).CreateLocalVar("IXNETRO.ReturnValue", typeof(object), false);
            // Emitted before the body, so its branch to IXNETROAfterAll can skip the call to Body.
            new Authorization().IXNETROBeforeExecution(null, il);
            il.InvokeMethod(typeof(GuardTests).GetMethod("Body")).SetVar("IXNETRO.ReturnValue").MarkLabel("IXNETROAfterAll").LoadVar("IXNETRO.ReturnValue");
            generator.Emit(OpCodes.Ret);
            var guarded = (Func<object>)method.CreateDelegate(typeof(Func<object>));

            try
            {
                Authorization.ValidateAction1 = () => true;
                Authorization.UnauthorizedValue = "refused";
                Assert.Equal("body", guarded());
                Assert.Equal(1, BodyRuns);

                Authorization.ValidateAction1 = () => false;
                // When validation fails, the refusal value is returned and Body does not run, so
                // the count stays at 1.
                Assert.Equal("refused", guarded());
                Assert.Equal(1, BodyRuns);

                Authorization.UnauthorizedValue = null;
                // With no refusal value set, the body runs even though validation fails.
                Assert.Equal("body", guarded());
                Assert.Equal(2, BodyRuns);
            }
            finally
            {
                // The static settings are reset so that later tests start from null.
                Authorization.ValidateAction1 = null;
                Authorization.UnauthorizedValue = null;
            }
        }
    }
}
