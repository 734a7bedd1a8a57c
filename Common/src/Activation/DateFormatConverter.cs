/*
 * Json.NET ISO date converter that reads and writes dates with a caller-chosen format string.
 */
using System;
using Newtonsoft.Json.Converters;

namespace Prisafen.CloudBackup.Common.Activation
  {
  public class DateFormatConverter : IsoDateTimeConverter
    {
    public DateFormatConverter(String format)
      {
      base.DateTimeFormat = format;
      }
    }
  }
