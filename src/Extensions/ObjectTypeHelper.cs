/*
 * Gets a managed object from a Java object through its public Instance property, found by
 * reflection.
 */
using System;
using System.Reflection;
using Android.Webkit;
using Java.Lang;

namespace Zenlanor.Extensions
{
    internal static class ObjectTypeHelper
    {
        public static T Cast<T>(this Java.Lang.Object obj) where T : class
        {
            var propInfo = obj.GetType().GetProperty("Instance");
            // Gives null when the property is missing or its value is not a T.
            return propInfo == null ? null : propInfo.GetValue(obj, null) as T;
        }
    }
}
