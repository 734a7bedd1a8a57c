/*
 * Defines a serializable exception type that only passes a message, inner exception or
 * serialization data to the base Exception constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Prisafen.CloudBackup.Common.Activation
  {
  [Serializable]
  public class CloudBackupUnauthorizedException : Exception
    {
    public CloudBackupUnauthorizedException()
      {
      }

    public CloudBackupUnauthorizedException(String message) :
      base(message)
      {
      }

    public CloudBackupUnauthorizedException(String message,
      Exception innerException) :
      base(message,
        innerException)
      {
      }

    /// <summary>
    /// Used when deserializing the exception; it adds no fields, so the base restores all state.
    /// </summary>
    protected CloudBackupUnauthorizedException(SerializationInfo info,
      StreamingContext context) :
      base(info,
        context)
      {
      }
    }
  }
