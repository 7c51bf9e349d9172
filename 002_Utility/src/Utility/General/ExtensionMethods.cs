/*
 * Closes a generic method definition over one type argument and calls it with the given target and
 * arguments.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;

namespace BelroMex.General;

public static class ExtensionMethods
{
  public static object Invoke(this MethodInfo mi, Type returnType, object instance, object[] args)
  {
    var generic = mi.MakeGenericMethod(returnType);
    return generic.Invoke(instance, args);
  }
}
