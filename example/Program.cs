using System;
using System.Linq;
using MultiplePayment;

namespace Example
{
    // Does the POS caller's part that COM does on Windows: creates the object, calls the IJkopay
    // method named by the first argument with the rest as its positional arguments, prints the result.
    internal static class Program
    {
        private static void Main(string[] args)
        {
            IJkopay jkopay = new Jkopay();
            var method = typeof(IJkopay).GetMethod(args[0]);
            var values = method.GetParameters().Select((p, i) => Convert.ChangeType(args[i + 1], p.ParameterType)).ToArray();
            Console.WriteLine(method.Invoke(jkopay, values));
        }
    }
}
