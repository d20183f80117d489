/*
 * Loads an assembly and finds a static method by name and argument count. It converts the
 * remaining string arguments to that method's parameter types, invokes it and prints its result
 * after "RESULT=".
 */
using System;
using System.Linq;
using System.Reflection;

namespace Velnera.Tests.Invoke
{
    /// <summary>
    /// 测试辅助程序：在子进程（自己的 HOME 与注册表）里调用某个程序集的静态方法并打印返回值。
    /// 用法：mono Invoke.exe 程序集路径 类型全名 方法名 [参数...]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Passing true makes a wrong type name throw instead of returning null.
            var type = Assembly.LoadFrom(args[0]).GetType(args[1], true);
            var values = args.Skip(3).ToArray();
            // Only the name and the parameter count are matched, so among overloads with the same
            // count the first one listed is called; if none match, First throws
            // InvalidOperationException.
            var method = type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .First(m => m.Name == args[2] && m.GetParameters().Length == values.Length);
            // Each string goes through Convert.ChangeType, so for example "42" becomes an int for
            // an int parameter; any other parameter type must accept conversion from a string.
            var parameters = method.GetParameters().Select((p, i) => Convert.ChangeType(values[i], p.ParameterType)).ToArray();
            // The target is null because the method is static; a void method returns null, so the
            // output is just "RESULT=".
            Console.WriteLine("RESULT=" + method.Invoke(null, parameters));
            return 0;
        }
    }
}
