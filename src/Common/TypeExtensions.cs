/*
 * Formats a type as its full name, a comma, then its assembly's simple name, which Type.GetType
 * accepts.
 */
using System;

namespace Melmedex.Tools.Common
{
    public static class TypeExtensions
    {
        public static string GetTypeAndAssemblyName(this Type type)
        {
            return type.FullName + ", " + type.Assembly.GetName().Name;
        }
    }
}
