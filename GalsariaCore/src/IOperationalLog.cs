/*
 * Writes log entries with a level, category, name and fields; three levels exist.
 */
using System;

namespace Galsaria.Core;
public interface IOperationalLog
{
    void Write(LogLevel level, string category, string name, params ReadOnlySpan<LogField> fields);
}

public enum LogLevel { Info, Warn, Error }
