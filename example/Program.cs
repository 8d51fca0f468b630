using System;
using System.Reflection;
using TestComWriter;

namespace Example {
    // Example.exe <port number> <command> [text]: calls the ComPort method of that name and
    // prints the string it returns.
    class Program {
        [STAThread]
        static void Main(string[] args) {
            MethodInfo command = typeof(ComPort).GetMethod(args[1]);
            object[] arguments = command.GetParameters().Length > 1
                ? new object[] { int.Parse(args[0]), args[2] }
                : new object[] { int.Parse(args[0]) };
            Console.WriteLine(command.Invoke(new ComPort(), arguments));
        }
    }
}
