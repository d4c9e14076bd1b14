/*
 * Signals a conflicting local node operation as an argument error, keeping ArgumentException's
 * message and optional parameter name.
 */
using System;

namespace DraviLin.Bridge.Services;

public sealed class LocalNodeOperationConflictException : ArgumentException
{
   public LocalNodeOperationConflictException(string message, string? parameterName = null)
      : base(message, parameterName)
   {
   }
}
