/*
 * Defines the example's callable methods and the Order type that Total reads from the request.
 * Each method's AjaxMethod attribute sets how it is called: Sum and Hello by GET, Upload by a form
 * post carrying a file, and Total with the default request type. Hello answers as JSONP.
 */
using System.Linq;
using System.Web;
using IXNETRO.Library.Enums;
using IXNETRO.Library.Web.Ajax;

namespace Example
{
    public class Order
    {
        public string Customer { get; set; }
        public decimal[] Prices { get; set; }
    }

    /// <summary>
    /// The example's service: Default.aspx calls these methods through the proxies that the
    /// AjaxScripts control writes.
    /// </summary>
    [AjaxAtribute("Calc", true)]
    public class Calculator
    {
        [AjaxMethod(RequestType = RequestType.Get)]
        public static int Sum(int a, int b)
        {
            return a + b;
        }

        [AjaxMethod]
        public static string Total(Order order)
        {
            // A customer "c" with prices [1.5, 2] gives "c: 3.5". A null Prices array makes Sum
            // throw ArgumentNullException.
            return order.Customer + ": " + order.Prices.Sum();
        }

        [AjaxMethod(RequestType = RequestType.Form)]
        public static string Upload(HttpPostedFile file, string note)
        {
            return note + ": " + file.FileName + " (" + file.ContentLength + " bytes)";
        }

        [AjaxMethod(RequestType = RequestType.Get, ResponseType = ResponseType.JsonP)]
        public static string Hello(string name)
        {
            return "Hello, " + name;
        }
    }
}
